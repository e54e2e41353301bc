/*
 * Drives one session of the secured client from the command line. Run registers and logs in with
 * args[1] and args[2], then sends each later argument as a command. It saves an image preview of
 * the source named by args[3] to the temp folder, then logs out and disconnects. The report lambda
 * both prints each answer and gathers it into one text, which Main shows in a UserMessageForm with
 * the left button hidden, printing the chosen DialogResult.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using NetAPIClientForServiceStack;

namespace NetAPIClientExample
{
    /// <summary>
    /// Example of use: NetAPIClientExample.exe URL USERNAME PASSWORD SOURCENAME [COMMAND ...]
    /// Registers and logs in, sends each command, saves an image preview of the source, logs out,
    /// then shows the answers in UserMessageForm and prints the button that was chosen.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Main stays synchronous for the STA thread the form needs, so it blocks on Run;
            // GetAwaiter().GetResult() rethrows Run's own exception rather than an
            // AggregateException.
            string summary = Run(args).GetAwaiter().GetResult();

            using (var form = new UserMessageForm())
            {
                form.labelInfoText.Text = summary;
                form.buttons = MessageBoxButtons.OKCancel;
                form.buttonLeft.Visible = false;
                form.buttonMiddle.Text = @"OK";
                form.buttonRight.Text = @"Cancel";
                form.BuyUrl = @"https://vendor.example/buy";
                Console.WriteLine(@"Dialog: " + form.ShowDialog());
            }
        }

        private static async Task<string> Run(string[] args)
        {
            var summary = new StringBuilder();
            Action<string> report = line =>
            {
                Console.WriteLine(line);
                summary.AppendLine(line);
            };

            NetAPIWebServiceClient.RegisterValidator();
            SecuredNetAPIWebServiceClient.Initialize(new Uri(args[0]));
            SecuredNetAPIWebServiceClient client = SecuredNetAPIWebServiceClient.GetInstance();

            report(@"Register: " + await client.Register(args[1], args[2]));
            report(@"Authenticate: " + await client.Authenticate(args[1], args[2]));
            // The first four arguments are URL, user, password and source, so with six arguments
            // only args[4] and args[5] are sent, in order, each awaited before the next.
            foreach (string command in args.Skip(4))
            {
                report(command + @": " + await client.GetCmdResponse(command));
            }

            var preview = new NetAPIWebServiceClient.NetAPIImagePreview(args[3], 320, 180);
            Tuple<string, byte[]> image = await client.GetImageCmdResponse(preview);
            // A null image becomes an empty array, so the file is still written and reported as 0
            // bytes.
            byte[] bytes = image.Item2 ?? new byte[0];
            // For example, source Input1 is saved as Input1.ppm in the temp folder, overwriting
            // any earlier run.
            string file = Path.Combine(Path.GetTempPath(), args[3] + @".ppm");
            File.WriteAllBytes(file, bytes);
            report(@"Image preview: " + image.Item1 + @", " + bytes.Length + @" bytes saved to " + file);

            report(@"Logout: " + await client.Logout());
            // Disconnect comes after Logout; the tests show GetInstance then hands out a different
            // instance.
            client.Disconnect();
            return summary.ToString();
        }
    }
}
