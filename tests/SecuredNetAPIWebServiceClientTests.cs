/*
 * Exercises SecuredNetAPIWebServiceClient against NetAPIServer processes started by the shared
 * fixture; most tests start their own server, so credentials one test registers never reach
 * another. Connect resets the singleton to a given address, and LoggedIn adds Register and
 * Authenticate on a new server. Each Fact then checks the NetAPIWebReturnCodes or answers the
 * client returns. Some tests make no request: they check the singleton's identity, refusals of
 * empty credentials, and, through the CertificateRule subclass, which certificate subjects the
 * inherited ValidateRemoteCertificate accepts.
 */
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using HttpsNetAPIConstants;
using Mono.Security.X509;
using Xunit;

namespace NetAPIClientForServiceStack.Tests
{
    /// <summary>
    /// The client's jobs over HTTPS against the NetAPI stand-in. The client is a singleton, so these
    /// tests share one collection and run one at a time.
    /// </summary>
    [Collection(@"NetAPI")]
    public class SecuredNetAPIWebServiceClientTests
    {
        private const string UserName = @"operator";
        /// <summary>
        /// The slash, plus and ampersand have meaning in URL and form encoding, so a successful
        /// register and login shows the password arrives unchanged.
        /// </summary>
        private const string Password = @"s3cret/+&";

        private readonly NetAPIServerFixture fixture;

        public SecuredNetAPIWebServiceClientTests(NetAPIServerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The instance for uri, as a caller gets it after Initialize, whatever instance was there before.
        /// </summary>
        private static SecuredNetAPIWebServiceClient Connect(Uri uri)
        {
            // The first Initialize makes sure an instance exists to Disconnect; Disconnect makes
            // GetInstance give another instance, so the second Initialize leaves one built for
            // uri.
            SecuredNetAPIWebServiceClient.Initialize(uri);
            SecuredNetAPIWebServiceClient.GetInstance().Disconnect();
            SecuredNetAPIWebServiceClient.Initialize(uri);
            return SecuredNetAPIWebServiceClient.GetInstance();
        }

        /// <summary>
        /// A client of a new stand-in, registered and logged in.
        /// </summary>
        private async Task<SecuredNetAPIWebServiceClient> LoggedIn()
        {
            // A fresh server has no credentials yet, which is why Register can expect
            // RegistrationSucceeded.
            SecuredNetAPIWebServiceClient client = Connect(fixture.Start());
            Assert.Equal(NetAPIWebReturnCodes.RegistrationSucceeded, await client.Register(UserName, Password));
            Assert.Equal(NetAPIWebReturnCodes.Ok, await client.Authenticate(UserName, Password));
            return client;
        }

        [Fact]
        public async Task Register()
        {
            SecuredNetAPIWebServiceClient client = Connect(fixture.Start());
            Assert.Equal(NetAPIWebReturnCodes.RegistrationSucceeded, await client.Register(UserName, Password));
            // The server holds a single set of credentials, so a second registration under another
            // name is refused.
            Assert.Equal(NetAPIWebReturnCodes.AlreadyRegistered, await client.Register(@"other", Password));
        }

        [Fact]
        public async Task Authenticate()
        {
            SecuredNetAPIWebServiceClient client = await LoggedIn();
            Assert.Equal(NetAPIWebReturnCodes.AuthenticationFailed, await client.Authenticate(UserName, @"wrong"));

            // This server answers every login with 423, which the client must report as
            // ControllerLocked; the Register result is not checked here.
            client = Connect(fixture.Start(@"--locked"));
            await client.Register(UserName, Password);
            Assert.Equal(NetAPIWebReturnCodes.ControllerLocked, await client.Authenticate(UserName, Password));
        }

        [Fact]
        public async Task GetCmdResponse()
        {
            SecuredNetAPIWebServiceClient client = await LoggedIn();
            // The server answers with the command itself, so the slash checks that the command's
            // encoding comes back to the same text.
            Assert.Equal(@"wall/layout load 2", await client.GetCmdResponse(@"wall/layout load 2"));
        }

        [Fact]
        public async Task GetImageCmdResponse()
        {
            SecuredNetAPIWebServiceClient client = await LoggedIn();
            var preview = new NetAPIWebServiceClient.NetAPIImagePreview(@"Input1", 64, 48);
            Tuple<string, byte[]> response = await client.GetImageCmdResponse(preview);
            // The header is 13 bytes, so the whole image is 13 + 64 × 48 × 3 = 9229 bytes.
            byte[] header = Encoding.ASCII.GetBytes("P6\n64 48\n255\n");
            Assert.Equal(@"Success", response.Item1);
            Assert.Equal(header, response.Item2.Take(header.Length));
            Assert.Equal(header.Length + 64 * 48 * 3, response.Item2.Length);
        }

        [Fact]
        public async Task UpdateCredentials()
        {
            SecuredNetAPIWebServiceClient client = await LoggedIn();
            Assert.Equal(NetAPIWebReturnCodes.CredentialsUpdateSucceeded, await client.UpdateCredentials(@"admin", @"n3w pass"));
            // Only the new pair logs in afterwards; the old pair now fails.
            Assert.Equal(NetAPIWebReturnCodes.Ok, await client.Authenticate(@"admin", @"n3w pass"));
            Assert.Equal(NetAPIWebReturnCodes.AuthenticationFailed, await client.Authenticate(UserName, Password));
        }

        [Fact]
        public async Task Logout()
        {
            SecuredNetAPIWebServiceClient client = await LoggedIn();
            Assert.Equal(NetAPIWebReturnCodes.LogoutSucceeded, await client.Logout());
            // After Logout the session is gone, so the same command that works while logged in is
            // refused.
            Assert.Equal(NetAPIWebReturnCodes.NotAllowed, await client.GetCmdResponse(@"wall/layout load 2"));
        }

        [Fact]
        public void Disconnect()
        {
            // Port 1 is used because the test makes no request and checks only which instance
            // GetInstance returns.
            SecuredNetAPIWebServiceClient client = Connect(new Uri(@"https://127.0.0.1:1"));
            Assert.Same(client, SecuredNetAPIWebServiceClient.GetInstance());
            client.Disconnect();
            Assert.NotSame(client, SecuredNetAPIWebServiceClient.GetInstance());
        }

        [Fact]
        public async Task PlainClientSendsItsCredentialsWithoutLogin()
        {
            Uri uri = fixture.Start();
            await Connect(uri).Register(UserName, Password);
            // No Authenticate call is made: the answer shows the plain client's credentials alone
            // are enough for the server.
            var client = new NetAPIWebServiceClient(uri) { UserName = UserName, Password = Password };
            Assert.Equal(@"source list", await client.GetCmdResponse(@"source list"));
        }

        [Fact]
        public async Task EmptyUserNameOrPasswordIsRefusedBeforeSending()
        {
            SecuredNetAPIWebServiceClient client = Connect(new Uri(@"https://127.0.0.1:1"));
            // Empty strings and null both count as empty, for the user name or the password, in
            // Register, Authenticate and UpdateCredentials alike.
            Assert.Equal(NetAPIWebReturnCodes.EmptyUsernameOrPassword, await client.Register(@"", Password));
            Assert.Equal(NetAPIWebReturnCodes.EmptyUsernameOrPassword, await client.Authenticate(UserName, null));
            Assert.Equal(NetAPIWebReturnCodes.EmptyUsernameOrPassword, await client.UpdateCredentials(@"", @""));
        }

        [Fact]
        public void CertificateWithAnotherSubjectIsRefusedWhenItsChainHasErrors()
        {
            // With chain errors only these two subjects pass, while with no policy errors any
            // subject passes.
            Assert.True(CertificateRule.Accepts(@"CN=NETAPICA_SSL", SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.True(CertificateRule.Accepts(@"CN=vendor.example", SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.False(CertificateRule.Accepts(@"CN=other.example", SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.True(CertificateRule.Accepts(@"CN=other.example", SslPolicyErrors.None));
        }

        /// <summary>
        /// Reaches the client's certificate check with a certificate of the given subject.
        /// </summary>
        private class CertificateRule : NetAPIWebServiceClient
        {
            /// <summary>
            /// Never instantiated; deriving only lets Accepts reach the inherited protected check.
            /// </summary>
            private CertificateRule(Uri uri)
                : base(uri)
            {
            }

            public static bool Accepts(string subject, SslPolicyErrors policyErrors)
            {
                using (RSA key = RSA.Create())
                {
                    // The certificate is self-issued (issuer equals subject), has serial 1, is
                    // valid from a day before now to a day after, and is signed with its own key.
                    var builder = new X509CertificateBuilder(3)
                    {
                        SerialNumber = new byte[] { 1 },
                        IssuerName = subject,
                        SubjectName = subject,
                        SubjectPublicKey = key,
                        NotBefore = DateTime.Now.AddDays(-1),
                        NotAfter = DateTime.Now.AddDays(1)
                    };
                    // Sender and chain are passed as null, so only the certificate's subject and
                    // the policy errors vary between calls.
                    return ValidateRemoteCertificate(null, new X509Certificate2(builder.Sign(key)), null, policyErrors);
                }
            }
        }
    }
}
