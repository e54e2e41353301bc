/*
 * A message window offering up to three positional buttons, a buy button and a progress bar with
 * bound labels. The caller sets `buttons` and the public controls. Each left, middle or right
 * click maps that button position to a DialogResult through `buttons`, then closes the form. The
 * buy button opens BuyUrl and leaves the form open.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Resources;

public class UserMessageForm : Form
{
    private IContainer components = null;

    public Label labelInfoText;
    public Button buttonRight;
    public Button buttonMiddle;
    public Button buttonLeft;
    public Button buttonBuyNow;

    /// <summary>
    /// Selects which DialogResult each button position yields; a layout without a case for a
    /// position closes without setting one.
    /// </summary>
    public MessageBoxButtons buttons;

    public string BuyUrl;
    public ProgressBar ProgressBar1;
    public Label LabelProgressBarLowerBound;
    public Label LabelProgressBarUpperBound;
    public Label LabelProgressBar;
    private Label labelTitle;

    public UserMessageForm()
    {
        InitializeComponent();
    }

    private void buttonLeft_Click(object sender, EventArgs e)
    {
        // Only AbortRetryIgnore gives the left button a result; other layouts close with whatever
        // DialogResult already holds.
        switch (buttons)
        {
            case MessageBoxButtons.AbortRetryIgnore:
                DialogResult = DialogResult.Abort;
                break;
        }
        Close();
    }

    private void buttonMiddle_Click(object sender, EventArgs e)
    {
        switch (buttons)
        {
            case MessageBoxButtons.AbortRetryIgnore:
                DialogResult = DialogResult.Retry;
                break;

            case MessageBoxButtons.RetryCancel:
                DialogResult = DialogResult.Retry;
                break;

            case MessageBoxButtons.OKCancel:
                DialogResult = DialogResult.OK;
                break;
        }
        Close();
    }

    private void buttonRight_Click(object sender, EventArgs e)
    {
        // The right button is each layout's last choice: Ignore, Cancel, or OK when it is the sole
        // button.
        switch (buttons)
        {
            case MessageBoxButtons.AbortRetryIgnore:
                DialogResult = DialogResult.Ignore;
                break;

            case MessageBoxButtons.RetryCancel:
                DialogResult = DialogResult.Cancel;
                break;

            case MessageBoxButtons.OK:
                DialogResult = DialogResult.OK;
                break;

            case MessageBoxButtons.OKCancel:
                DialogResult = DialogResult.Cancel;
                break;
        }
        Close();
    }

    private void buttonBuyNow_Click(object sender, EventArgs e)
    {
        try
        {
            // Any exception from starting the process is swallowed, so a bad or null URL leaves
            // the form as it was.
            Process.Start(BuyUrl);
        }
        catch
        {
            // ignored
        }
    }

    protected override void Dispose(bool disposing)
    {
        // `components` is never assigned, so only the base disposal runs here.
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.buttonRight = new System.Windows.Forms.Button();
        this.buttonMiddle = new System.Windows.Forms.Button();
        this.labelInfoText = new System.Windows.Forms.Label();
        this.buttonLeft = new System.Windows.Forms.Button();
        this.buttonBuyNow = new System.Windows.Forms.Button();
        this.ProgressBar1 = new System.Windows.Forms.ProgressBar();
        this.LabelProgressBarLowerBound = new System.Windows.Forms.Label();
        this.LabelProgressBarUpperBound = new System.Windows.Forms.Label();
        this.LabelProgressBar = new System.Windows.Forms.Label();
        this.labelTitle = new System.Windows.Forms.Label();
        this.SuspendLayout();
        // 
        // buttonRight
        // 
        this.buttonRight.Location = new System.Drawing.Point(204, 231);
        this.buttonRight.Name = "buttonRight";
        this.buttonRight.Size = new System.Drawing.Size(90, 23);
        this.buttonRight.TabIndex = 3;
        this.buttonRight.Text = "button3";
        this.buttonRight.UseVisualStyleBackColor = true;
        this.buttonRight.Click += new System.EventHandler(this.buttonRight_Click);
        // 
        // buttonMiddle
        // 
        this.buttonMiddle.Location = new System.Drawing.Point(108, 231);
        this.buttonMiddle.Name = "buttonMiddle";
        this.buttonMiddle.Size = new System.Drawing.Size(90, 23);
        this.buttonMiddle.TabIndex = 2;
        this.buttonMiddle.Text = "button2";
        this.buttonMiddle.UseVisualStyleBackColor = true;
        this.buttonMiddle.Click += new System.EventHandler(this.buttonMiddle_Click);
        // 
        // labelInfoText
        // 
        this.labelInfoText.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
        this.labelInfoText.Location = new System.Drawing.Point(12, 32);
        this.labelInfoText.Name = "labelInfoText";
        this.labelInfoText.Size = new System.Drawing.Size(282, 196);
        this.labelInfoText.TabIndex = 5;
        this.labelInfoText.Text = "No License Found";
        // 
        // buttonLeft
        // 
        this.buttonLeft.Location = new System.Drawing.Point(12, 231);
        this.buttonLeft.Name = "buttonLeft";
        this.buttonLeft.Size = new System.Drawing.Size(90, 23);
        this.buttonLeft.TabIndex = 1;
        this.buttonLeft.Text = "button1";
        this.buttonLeft.UseVisualStyleBackColor = true;
        this.buttonLeft.Click += new System.EventHandler(this.buttonLeft_Click);
        // 
        // buttonBuyNow
        // 
        this.buttonBuyNow.Location = new System.Drawing.Point(204, 160);
        this.buttonBuyNow.Name = "buttonBuyNow";
        this.buttonBuyNow.Size = new System.Drawing.Size(90, 23);
        this.buttonBuyNow.TabIndex = 4;
        this.buttonBuyNow.Text = "Buy Now";
        this.buttonBuyNow.UseVisualStyleBackColor = true;
        this.buttonBuyNow.Click += new System.EventHandler(this.buttonBuyNow_Click);
        // 
        // ProgressBar1
        // 
        this.ProgressBar1.Location = new System.Drawing.Point(12, 186);
        this.ProgressBar1.Name = "ProgressBar1";
        this.ProgressBar1.Size = new System.Drawing.Size(282, 23);
        this.ProgressBar1.Step = 1;
        this.ProgressBar1.TabIndex = 7;
        // 
        // LabelProgressBarLowerBound
        // 
        this.LabelProgressBarLowerBound.AutoSize = true;
        this.LabelProgressBarLowerBound.Location = new System.Drawing.Point(13, 210);
        this.LabelProgressBarLowerBound.Name = "LabelProgressBarLowerBound";
        this.LabelProgressBarLowerBound.Size = new System.Drawing.Size(13, 13);
        this.LabelProgressBarLowerBound.TabIndex = 8;
        this.LabelProgressBarLowerBound.Text = "0";
        // 
        // LabelProgressBarUpperBound
        // 
        this.LabelProgressBarUpperBound.AutoSize = true;
        this.LabelProgressBarUpperBound.Location = new System.Drawing.Point(260, 210);
        this.LabelProgressBarUpperBound.Name = "LabelProgressBarUpperBound";
        this.LabelProgressBarUpperBound.Size = new System.Drawing.Size(31, 13);
        this.LabelProgressBarUpperBound.TabIndex = 9;
        this.LabelProgressBarUpperBound.Text = "1000";
        this.LabelProgressBarUpperBound.TextAlign = System.Drawing.ContentAlignment.TopRight;
        // 
        // LabelProgressBar
        // 
        this.LabelProgressBar.AutoSize = true;
        this.LabelProgressBar.Location = new System.Drawing.Point(21, 168);
        this.LabelProgressBar.Name = "LabelProgressBar";
        this.LabelProgressBar.Size = new System.Drawing.Size(37, 13);
        this.LabelProgressBar.TabIndex = 10;
        this.LabelProgressBar.Text = "Day(s)";
        // 
        // labelTitle
        // 
        this.labelTitle.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
        this.labelTitle.Location = new System.Drawing.Point(9, 9);
        this.labelTitle.Name = "labelTitle";
        this.labelTitle.Size = new System.Drawing.Size(282, 23);
        this.labelTitle.TabIndex = 11;
        this.labelTitle.Text = "Display wall application";
        this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // UserMessageForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(306, 260);
        this.Controls.Add(this.labelTitle);
        this.Controls.Add(this.LabelProgressBar);
        this.Controls.Add(this.LabelProgressBarUpperBound);
        this.Controls.Add(this.LabelProgressBarLowerBound);
        this.Controls.Add(this.ProgressBar1);
        this.Controls.Add(this.buttonBuyNow);
        this.Controls.Add(this.buttonLeft);
        this.Controls.Add(this.labelInfoText);
        this.Controls.Add(this.buttonMiddle);
        this.Controls.Add(this.buttonRight);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "UserMessageForm";
        this.ShowIcon = false;
        this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "UserMessageForm";
        this.ResumeLayout(false);
        this.PerformLayout();

    }
}
