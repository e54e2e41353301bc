/*
 * Keeps one shared client that registers accounts, authenticates, changes credentials and logs out
 * against the address stored by Initialize. Initialize must run before the first GetInstance,
 * because GetInstance hands that stored Uri to the base constructor once and then reuses the same
 * instance until Disconnect drops it. Register, UpdateCredentials and Logout go through the base
 * SendAsync. Authenticate builds its own HttpWebRequest in SendAsyncAuthentication and copies the
 * response cookies into the shared Cookies property. Every request method catches all exceptions
 * and returns a NetAPIWebReturnCodes string instead of throwing.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using HttpsNetAPIConstants;
using static HttpsNetAPIConstants.HTTPReturnCodes;

namespace NetAPIClientForServiceStack
{
    public class SecuredNetAPIWebServiceClient : NetAPIWebServiceClient
    {

        #region singleton support

        /// <summary>
        /// Null until the first GetInstance call, and null again after Disconnect.
        /// </summary>
        static SecuredNetAPIWebServiceClient instance = null;

        /// <summary>
        /// Guards creation of the instance so that concurrent first calls construct only one
        /// client.
        /// </summary>
        private static object lockInstance = new object();

        // For initialization from the library
        static Uri URI = null;

        private SecuredNetAPIWebServiceClient(Uri uri)
            : base(uri)
        {
        }

        #endregion


        // To be called by the library, prior to using the class.
        public static void Initialize(Uri uri)
        {
            // Once an instance exists, the stored Uri is ignored. A new address only takes effect
            // after Disconnect, then Initialize, then GetInstance.
            if (instance == null)
            {
                URI = uri;
            }
        }


        #region Public Methods

        /// <summary>
        /// GetInstance: to be called instead of the constructor:
        ///     SecuredNetAPIWebServiceClient wsClient = SecuredNetAPIWebServiceClient.GetInstance();
        /// </summary>
        /// <returns></returns>
        public static SecuredNetAPIWebServiceClient GetInstance()
        {
            // Double-lock pattern, thread-safe
            if (instance == null)
            {
                lock (lockInstance)
                {
                    // Checked again inside the lock because two threads may both have seen null
                    // before one of them took the lock.
                    if (instance == null)
                    {
                        // If Initialize never ran, the base constructor receives a null Uri.
                        instance = new SecuredNetAPIWebServiceClient(URI);
                    }
                }
            }
            return instance;

        }



        /// <summary>
        /// Disconnect the client from the web service
        /// Has to be called when the application is closed, or to force a new
        /// authentication the next time.
        /// </summary>
        public void Disconnect()
        {
            // The next GetInstance constructs a new client. Callers still holding the old
            // reference keep using the old object.
            instance = null;
        }




        // Register
        public async Task<string> Register(string username, string password)
        {
            if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
            {
                return NetAPIWebReturnCodes.EmptyUsernameOrPassword;
            }

            // The token cancels itself after 60000 ms, so the request has at most one minute.
            CancellationTokenSource tokenSource = new CancellationTokenSource(60000);
            // Encoding keeps '&' or '=' inside a credential from splitting the form. For example,
            // "a&b" is sent as "a%26b".
            username = HttpUtility.UrlEncode(username);
            password = HttpUtility.UrlEncode(password);
            string request = uriString + "/register";
            string form = "Username=" + username + "&Password=" + password;

            try
            {
                string returnInformation = await SendAsync("POST", request, tokenSource.Token, form);
                // Replaces the raw reply with its deserialized form through the ref parameter, and
                // that result is what the caller gets.
                DeserializeJsonResult(ref returnInformation);

                return returnInformation;
            }
            catch
            {
                // Every failure, whether in sending or deserializing, collapses into this one
                // code, so the caller cannot tell the causes apart.
                return NetAPIWebReturnCodes.HTTPsInternalError;
            }
        }


        /// <summary>
        /// Update the credentials of the NetAPIClient
        /// </summary>
        /// <param name="newUsername"></param>
        /// <param name="newPassword"></param>
        /// <returns NetAPIWebReturnCodes="a NetAPIClient class field"></returns>
        public async Task<string> UpdateCredentials(string newUsername, string newPassword)
        {
            if (String.IsNullOrEmpty(newUsername) || String.IsNullOrEmpty(newPassword))
            {
                return NetAPIWebReturnCodes.EmptyUsernameOrPassword;
            }

            CancellationTokenSource tokenSource = new CancellationTokenSource(60000);

            // Needed for passwords with symbols
            newUsername = HttpUtility.UrlEncode(newUsername);
            newPassword = HttpUtility.UrlEncode(newPassword);

            string request = uriString + "/updateCredentials";
            // These field names differ from the Username and Password fields that Register sends.
            string form = "NewUsername=" + newUsername + "&NewPassword=" + newPassword;

            try
            {
                string returnInformation = await SendAsync("POST", request, tokenSource.Token, form);
                DeserializeJsonResult(ref returnInformation);

                return returnInformation;
            }
            catch
            {
                return NetAPIWebReturnCodes.HTTPsInternalError;
            }

        }





        /// <summary>
        /// Logout from the NetAPIClient
        /// </summary>
        /// <returns NetAPIWebReturnCodes="a NetAPIClient class field"></returns>
        public async Task<string> Logout()
        {
            CancellationTokenSource tokenSource = new CancellationTokenSource(60000);

            string request = uriString  + "/auth/logout";

            try
            {
                await SendAsync("GET", request, tokenSource.Token);

                // Cookies are cleared only after the GET completes without throwing. If it fails,
                // the old cookies remain.
                Cookies = null;

                return NetAPIWebReturnCodes.LogoutSucceeded;
            }
            catch
            {
                return NetAPIWebReturnCodes.HTTPsInternalError;
            }
        }



        /// <summary>
        /// Authenticate from the NetAPIClient with credentials
        /// Validate the password on the credentials
        /// </summary>
        /// <returns NetAPIWebReturnCodes="a NetAPIClient class field"></returns>
        public async Task<string> Authenticate(string username, string password)
        {
            if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
            {
                return NetAPIWebReturnCodes.EmptyUsernameOrPassword;
            }

            CancellationTokenSource tokenSource = new CancellationTokenSource(60000);

            try
            {
                // Passes basicAuthentication as false, so this path always posts a credentials
                // form and never uses the Basic header.
                return await SendAsyncAuthentication("POST", username, password, tokenSource.Token, false);
            }
            catch
            {
                return NetAPIWebReturnCodes.HTTPsInternalError;
            }
        }


        #endregion Public Methods


        #region Private Methods


        /// <summary>
        /// Send asynchronously an HTTPS authentication request.
        /// </summary>
        /// <param name="method"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="basicAuthentication"></param>
        /// <returns></returns>
        private async Task<string> SendAsyncAuthentication(string method, string username, string password, CancellationToken cancellationToken, bool basicAuthentication = false)
        {
            HttpWebRequest webRequest = null;
            string form = null;
            // Encoding happens here, which is why Authenticate passes the raw values straight
            // through.
            username = HttpUtility.UrlEncode(username);
            password = HttpUtility.UrlEncode(password);

            if (basicAuthentication)
            {
                // In Basic mode, the encoded user and password are joined with a colon, converted
                // to ASCII bytes and Base64-encoded into the header. No form body is built.
                string userAndPassword = username + ":" + password;
                byte[] byteArray = Encoding.ASCII.GetBytes(userAndPassword);
                string basicAuth = Convert.ToBase64String(byteArray);

                webRequest = (HttpWebRequest)WebRequest.Create(uriString + "/auth/basic");
                webRequest.Headers.Add("Authorization", "Basic " + basicAuth);
            }
            else
            {
                form = "UserName=" + username + "&Password=" + password;
                webRequest = (HttpWebRequest)WebRequest.Create(uriString + "/auth/credentials");
            }

            // Each request gets its own CookieContainer, so the cookies collected come only from
            // this response.
            webRequest.ServerCertificateValidationCallback = ValidateRemoteCertificate;
            webRequest.Proxy = new WebProxy();
            webRequest.CookieContainer = new CookieContainer();
            webRequest.Method = method;
            webRequest.Accept = "application/json";

            // A token that is already cancelled throws here, outside the try block. Authenticate's
            // catch then reports HTTPsInternalError instead of AuthenticationFailed.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var cancellationTaskCompletionSource = new TaskCompletionSource<bool>();

                // When the token fires, the registration completes this TaskCompletionSource.
                // Disposing the registration at the end of the block removes the callback.
                using (cancellationToken.Register(() => cancellationTaskCompletionSource.TrySetResult(true)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await WriteFormAsync(webRequest, form).ConfigureAwait(false);

                    var responseTask = webRequest.GetResponseAsync();

                    // Races the response against cancellation. If cancellation finishes first, the
                    // method gives up without waiting for the response.
                    if (await Task.WhenAny(responseTask, cancellationTaskCompletionSource.Task).ConfigureAwait(false) == cancellationTaskCompletionSource.Task)
                    {
                        // Operation has been cancelled
                        webRequest.Abort();
                        // If a response still arrives after the abort, it is closed so its
                        // connection is released. Faulted or cancelled responses are skipped.
                        responseTask.ContinueWith(taskCompleted => taskCompleted.Result.Close(), TaskContinuationOptions.OnlyOnRanToCompletion);
                        return NetAPIWebReturnCodes.AuthenticationFailed;
                    }

                    using (var webResponse = (HttpWebResponse)await responseTask)
                    {
                        // HttpWebRequest throws for error status codes, so only a successful
                        // response reaches this line and supplies the stored cookies.
                        Cookies = webResponse.Cookies;

                        return NetAPIWebReturnCodes.Ok;        // Authenticated
                    }
                }
            }
            catch (Exception ex)
            {
                // Check for locked machine
                if (ex.Message.Contains(deviceLockedStatusCode.ToString()))
                {
                    // A WebException message normally contains the numeric HTTP status. If the
                    // text of deviceLockedStatusCode appears in the message, the result is
                    // ControllerLocked.
                    return NetAPIWebReturnCodes.ControllerLocked;
                }

                // Every other exception, including a rejected login or a network error, is
                // reported as AuthenticationFailed.
                return NetAPIWebReturnCodes.AuthenticationFailed;
            }
        }
 

        #endregion
    }
}
