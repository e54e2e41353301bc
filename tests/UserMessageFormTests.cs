/*
 * Tests UserMessageForm through real ShowDialog runs. A Shown handler clicks the given buttons in
 * order once the dialog is on screen, and the value ShowDialog returns is what is checked. The
 * first test maps each MessageBoxButtons set and button position to the DialogResult it gives. The
 * second checks that the Buy now button starts the BuyUrl target without closing the dialog,
 * whether or not the target can be started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NetAPIClientForServiceStack.Tests
{
    /// <summary>
    /// The dialog as a caller uses it: buttons set, ShowDialog, a click, and the DialogResult that comes back.
    /// </summary>
    public class UserMessageFormTests
    {
        private static DialogResult ShowAndClick(UserMessageForm form, params Button[] clicks)
        {
            // A form shown with ShowDialog is only hidden when it closes, so the using block
            // disposes it afterwards.
            using (form)
            {
                // Clicks wait for Shown because PerformClick does nothing on a button that cannot
                // be selected yet; the last click must close the dialog, or ShowDialog never
                // returns.
                form.Shown += (sender, e) => Array.ForEach(clicks, button => button.PerformClick());
                return form.ShowDialog();
            }
        }

        private static DialogResult ShowAndClick(MessageBoxButtons buttons, Func<UserMessageForm, Button> click)
        {
            // The buttons set is applied before the selector picks the button to click from the
            // same form.
            var form = new UserMessageForm { buttons = buttons };
            return ShowAndClick(form, click(form));
        }

        [Fact]
        public void EachButtonReturnsTheResultThatItsSetGivesIt()
        {
            // Three-button sets use left, middle and right; two-button sets use middle and right;
            // OK alone sits on the right.
            Assert.Equal(DialogResult.Abort, ShowAndClick(MessageBoxButtons.AbortRetryIgnore, form => form.buttonLeft));
            Assert.Equal(DialogResult.Retry, ShowAndClick(MessageBoxButtons.AbortRetryIgnore, form => form.buttonMiddle));
            Assert.Equal(DialogResult.Ignore, ShowAndClick(MessageBoxButtons.AbortRetryIgnore, form => form.buttonRight));
            Assert.Equal(DialogResult.Retry, ShowAndClick(MessageBoxButtons.RetryCancel, form => form.buttonMiddle));
            Assert.Equal(DialogResult.Cancel, ShowAndClick(MessageBoxButtons.RetryCancel, form => form.buttonRight));
            Assert.Equal(DialogResult.OK, ShowAndClick(MessageBoxButtons.OK, form => form.buttonRight));
            Assert.Equal(DialogResult.OK, ShowAndClick(MessageBoxButtons.OKCancel, form => form.buttonMiddle));
            Assert.Equal(DialogResult.Cancel, ShowAndClick(MessageBoxButtons.OKCancel, form => form.buttonRight));

            // A button to which the set gives no result closes the dialog as Cancel.
            Assert.Equal(DialogResult.Cancel, ShowAndClick(MessageBoxButtons.OKCancel, form => form.buttonLeft));
        }

        [Fact]
        public void BuyNowOpensTheBuyUrlAndLeavesTheDialogOpen()
        {
            // A new folder name each run; it is not created yet, so the first BuyUrl names a file
            // that does not exist.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(@"N"));
            string buyUrl = Path.Combine(folder, @"buy.sh");
            string mark = Path.Combine(folder, @"opened");

            // Cannot be opened: the failure is swallowed, the dialog stays open with no result.
            var form = new UserMessageForm { buttons = MessageBoxButtons.OK, BuyUrl = buyUrl };
            bool stayedOpen = false;
            // Records, at click time, that the form is still visible and no result has been set.
            form.buttonBuyNow.Click += (sender, e) => stayedOpen = form.Visible && form.DialogResult == DialogResult.None;
            // The Buy now click alone would leave the dialog open, so the right button then closes
            // it with OK.
            Assert.Equal(DialogResult.OK, ShowAndClick(form, form.buttonBuyNow, form.buttonRight));
            Assert.True(stayedOpen);

            // Can be opened: it is started.
            Directory.CreateDirectory(folder);
            // A script that creates the mark file, made executable so that starting the BuyUrl
            // path runs it.
            File.WriteAllText(buyUrl, "#!/bin/sh\ntouch '" + mark + "'\n");
            Process.Start(@"chmod", @"+x " + buyUrl).WaitForExit();
            form = new UserMessageForm { buttons = MessageBoxButtons.OK, BuyUrl = buyUrl };
            Assert.Equal(DialogResult.OK, ShowAndClick(form, form.buttonBuyNow, form.buttonRight));
            // The script runs in its own process, so the test polls for the mark up to 100 times,
            // 100 ms apart, 10 seconds in all.
            for (int wait = 0; wait < 100 && !File.Exists(mark); wait++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(mark));
            // Removes the script and the mark only after the mark has been seen.
            Directory.Delete(folder, true);
        }
    }
}
