/*
 * Sends commands and image-preview requests to a controller over HTTPS with HttpWebRequest. Each
 * request method builds a URL on the scheme-and-server base captured at construction and arms a
 * 60-second cancellation token. It then hands off to a sender that attaches network credentials
 * from UserName and Password plus any stored cookies, races the response against the token, and
 * turns failures into return values instead of exceptions. Command replies arrive as text and are
 * reduced to the value of a JSON Result member when one is present, while previews come back as a
 * status string and raw bytes. RegisterValidator changes a process-wide setting, so it affects
 * every request made after it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Web;
using System.Text;
using System.IO;
using HttpsNetAPIConstants;

namespace NetAPIClientForServiceStack
{
    public class NetAPIWebServiceClient
    {
        /// <summary>
        /// Parameters for one preview request, which GetImageCmdResponse turns into query
        /// arguments.
        /// </summary>
        public class NetAPIImagePreview
        {
            public NetAPIImagePreview(string sourceName, int previewWidth, int previewHeight, bool continuous = false)
            {
                SourceName     = sourceName;
                PreviewWidth   = previewWidth;
                PreviewHeight  = previewHeight;
                Continuous     = continuous;
            }

            public string SourceName { get; set; }
            public int PreviewWidth { get; set; }
            public int PreviewHeight { get; set; }
            public bool Continuous { get; set; }
        }

        protected readonly string uriString = string.Empty;

        /// <summary>
        /// Added to every request when not null; this class never assigns it, so it stays null
        /// unless a derived class sets it.
        /// </summary>
        protected CookieCollection Cookies { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public NetAPIWebServiceClient(Uri uri)
        {
            uriString = uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);
        }

        /// <summary>
        /// Sets ServicePointManager.SecurityProtocol, which applies to the whole process, not just
        /// this client.
        /// </summary>
        public static void RegisterValidator()
        {
            //Specify which security protocol to use
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
        
        /// <summary>
        /// Installed as the server-certificate callback on each request by SendAsync and
        /// SendImageAsync.
        /// </summary>
        protected static bool ValidateRemoteCertificate(
              object sender,
              X509Certificate cert,
              X509Chain chain,
              SslPolicyErrors policyErrors)
        {
            //Check that the subject name matches
            if (cert.Subject.ToUpperInvariant().Contains("CN=NETAPICA_SSL") || cert.Subject.ToUpperInvariant().Contains("CN=VENDOR.EXAMPLE"))
            {
                // Return true, to inform layer above that SSL/TLS certificate is correct
                return true;
            }
            //Return the result
            return policyErrors == SslPolicyErrors.None;
        }

        public async Task<string> GetCmdResponse(string netAPICommand)
        {
            string result;

            try
            {
                // The source cancels itself after 60000 ms, so a reply that has not arrived within
                // 60 seconds is abandoned by SendAsync.
                var cancellationTokenSource = new CancellationTokenSource(60000);
                var encodedCommand          = HttpUtility.UrlEncode(netAPICommand, Encoding.UTF8);
                // UrlEncode emits lowercase hex, so a slash arrives here as %2f and is encoded a
                // second time, meaning the server has to decode twice to recover it; for example
                // a/b c becomes a%2fb+c and then a%252Fb%20c.
                encodedCommand              = encodedCommand.Replace(@"%2f", @"%252F");
                // UrlEncode writes spaces as plus signs, and these are rewritten to %20, while a
                // literal plus in the command was already encoded as %2b and is left alone.
                encodedCommand              = encodedCommand.Replace(@"+", @"%20");
                var uri                     = uriString + @"/NetAPICmd?command=" + encodedCommand;
                result                      = await SendAsync(@"GET", uri, cancellationTokenSource.Token).ConfigureAwait(false);

                // Replaces the raw body with the Result value when the body is such a JSON object;
                // any exception thrown while parsing lands in the catch below.
                DeserializeJsonResult(ref result);
            }
            catch
            {
                // Every failure, including parse errors and cancellation exceptions, is reported
                // as this code rather than thrown.
                result = NetAPIWebReturnCodes.HTTPsInternalError;
            }

            return result;
        }

        public async Task<Tuple<string, byte[]>> GetImageCmdResponse(NetAPIImagePreview netAPIPreviewAttributes)
        {
            try
            {
                var cancellationTokenSource = new CancellationTokenSource(60000);
                var continuous              = netAPIPreviewAttributes.Continuous ? 1:0;
                // For SourceName Cam 1, a 320x240 preview and Continuous true, this yields
                // ?SourceName=Cam+1&width=320&height=240&Continuous=1, with no rewriting of plus
                // signs, unlike GetCmdResponse.
                var encodedCommand          = @"?SourceName=" + HttpUtility.UrlEncode(netAPIPreviewAttributes.SourceName, Encoding.UTF8) + 
                                              @"&width=" + netAPIPreviewAttributes.PreviewWidth +
                                              @"&height=" + netAPIPreviewAttributes.PreviewHeight +
                                              @"&Continuous=" + continuous.ToString();
                var uri                     = uriString + @"/NetAPI/ImagePreview/" + encodedCommand;
                return await SendImageAsync(@"GET", uri, cancellationTokenSource.Token).ConfigureAwait(false);
            }
            catch
            {
                // A null byte array with an empty status marks failure to the caller.
                return new Tuple<string, byte[]>(string.Empty, null);
            }
        }

        /// <summary>
        /// Returns false and adds nothing when the request is not an HttpWebRequest; the callers
        /// ignore this result.
        /// </summary>
        private bool AddCookieToRequest(WebRequest webRequest, CookieCollection cookies)
        {
            if (!(webRequest is HttpWebRequest httpRequest))
            {
                return false;
            }

            // A fresh container is created only when none exists, so cookies already on the
            // request are kept.
            if (httpRequest.CookieContainer == null)
            {
                httpRequest.CookieContainer = new CookieContainer();
            }

            foreach (Cookie cookie in cookies)
            {
                httpRequest.CookieContainer.Add(cookie);
            }

            return true;
        }

        /// <summary>
        /// Writes an url-encoded form, if any, as the body of the request, so that no credential travels in its url.
        /// </summary>
        protected static async Task WriteFormAsync(HttpWebRequest webRequest, string form)
        {
            // A null form writes nothing, leaving the request without a body. The form is encoded
            // as ASCII, so it must already be url-encoded.
            if (form != null)
            {
                byte[] body = Encoding.ASCII.GetBytes(form);
                webRequest.ContentType = @"application/x-www-form-urlencoded";
                using (Stream requestStream = await webRequest.GetRequestStreamAsync().ConfigureAwait(false))
                {
                    await requestStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Returns the response body as text, or a return code on timeout or failure. Only
        /// TaskCanceledException escapes the try block.
        /// </summary>
        protected async Task<string> SendAsync(string method, string baseUri, CancellationToken cancellationToken, string form = null)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(baseUri);
            httpWebRequest.ServerCertificateValidationCallback = ValidateRemoteCertificate;
            // A WebProxy with no address makes the request connect directly instead of going
            // through a system default proxy.
            httpWebRequest.Proxy = new WebProxy();
            httpWebRequest.Method = method;
            httpWebRequest.Accept = "application/json";
            httpWebRequest.Credentials = new NetworkCredential(this.UserName, this.Password);
            if (this.Cookies != null)
            {
                // The boolean result is discarded.
                AddCookieToRequest(httpWebRequest, this.Cookies);
            }
            // This check sits outside the try block, so a token that has already fired throws
            // OperationCanceledException straight to the caller.
            cancellationToken.ThrowIfCancellationRequested();
            var cancellationTaskCompletionSource = new TaskCompletionSource<bool>();
            // On timeout the registration completes the TaskCompletionSource, which wins the race
            // below. Disposing the registration stops it from firing after this method returns.
            using (cancellationToken.Register(() => cancellationTaskCompletionSource.TrySetResult(true)))
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The body has to be written before GetResponseAsync sends the request.
                    await WriteFormAsync(httpWebRequest, form).ConfigureAwait(false);

                    Task<WebResponse> requestTask = httpWebRequest.GetResponseAsync();

                    // WhenAny returns whichever finishes first, the response or the timeout,
                    // without throwing even when the response task has faulted.
                    var task = await Task.WhenAny(requestTask, cancellationTaskCompletionSource.Task).ConfigureAwait(false);

                    // Task completed, but was it the task or the cancellation?
                    if (task == cancellationTaskCompletionSource.Task)
                    {
                        // Abort the request, and attach a callback that closes the eventual response
                        httpWebRequest.Abort();
                        // The response may still arrive after Abort; this continuation closes it
                        // in that case, and does nothing if the task faults.
                        requestTask.ContinueWith(taskCompleted => taskCompleted.Result.Close(), TaskContinuationOptions.OnlyOnRanToCompletion);

                        // Caller is expecting the task to be cancelled.
                        return NetAPIWebReturnCodes.NotAllowed;
                    }
                    else
                    {
                        // The task has already finished, so this await returns at once with the
                        // response or rethrows its exception, typically a WebException for an
                        // error status.
                        using (WebResponse httpResponse = await requestTask)
                        {
                            using (Stream stream = httpResponse.GetResponseStream())
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    return reader.ReadToEnd();
                                }
                            }
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    // OperationCanceledException from the inner ThrowIfCancellationRequested is
                    // not a TaskCanceledException, so it falls through to the general catch below.
                    throw;
                }
                // Any web exception is a return code: a refusal is NotAllowed, any other failure an internal error.
                catch (Exception exception)
                {
                    // A 401 or 403 yields NotAllowed. A 500, or a failure with no response at all
                    // such as an unreachable host, yields HTTPsInternalError.
                    HttpWebResponse response = (exception as WebException)?.Response as HttpWebResponse;
                    bool refused = response != null && (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden);
                    return refused ? NetAPIWebReturnCodes.NotAllowed : NetAPIWebReturnCodes.HTTPsInternalError;
                }
            }
        }

        /// <summary>
        /// Mirrors SendAsync but returns the body as bytes. The status is Success, an empty string
        /// on timeout, or the exception message on failure.
        /// </summary>
        protected async Task<Tuple<string, byte[]>> SendImageAsync(string method, string baseUri, CancellationToken cancellationToken)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(baseUri);
            httpWebRequest.ServerCertificateValidationCallback = ValidateRemoteCertificate;
            httpWebRequest.Proxy = new WebProxy();
            httpWebRequest.Method = method;
            httpWebRequest.Accept = "application/json";
            httpWebRequest.Credentials = new NetworkCredential(this.UserName, this.Password);
            if (this.Cookies != null)
            {
                AddCookieToRequest(httpWebRequest, this.Cookies);
            }
            cancellationToken.ThrowIfCancellationRequested();
            var cancellationTaskCompletionSource = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(() => cancellationTaskCompletionSource.TrySetResult(true)))
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    Task<WebResponse> requestTask = httpWebRequest.GetResponseAsync();

                    var task = await Task.WhenAny(requestTask, cancellationTaskCompletionSource.Task).ConfigureAwait(false);

                    // Task completed, but was it the task or the cancellation?
                    if (task == cancellationTaskCompletionSource.Task)
                    {
                        // Abort the request, and attach a callback that closes the eventual response
                        httpWebRequest.Abort();
                        requestTask.ContinueWith(taskCompleted => taskCompleted.Result.Close(), TaskContinuationOptions.OnlyOnRanToCompletion);

                        // Caller is expecting the task to be cancelled.
                        return new Tuple<string, byte[]>(@"", null);
                    }
                    else
                    {
                        using (WebResponse httpResponse = await requestTask)
                        {
                            using (Stream stream = httpResponse.GetResponseStream())
                            {
                                // Copies the body in 4096-byte chunks until Read returns 0,
                                // because the length of the response stream is not known in
                                // advance.
                                MemoryStream responseMemoryStream = new MemoryStream();
                                int bytesRead;
                                byte[] buffer = new byte[0x1000];
                                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    responseMemoryStream.Write(buffer, 0, bytesRead);
                                }

                                return new Tuple<string, byte[]>(@"Success", responseMemoryStream.ToArray());
                            }
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    throw;
                }
                // Any web exception is a return code.
                catch (Exception exception)
                {
                    // There was a problem
                    return new Tuple<string, byte[]>(exception.Message, null);
                }
            }
        }

        /// <summary>
        /// Returns true and overwrites result only when the body holds the exact text {"Result":
        /// and parses to a non-empty string map. Otherwise result is left unchanged and false is
        /// returned.
        /// </summary>
        protected bool DeserializeJsonResult(ref string result)
        {
            // The match is literal, so a body written as {"Result" : "Ok"} with spaces fails it
            // and is returned raw.
            if (result.Contains("{\"Result\":"))
            {
                JavaScriptSerializer js           = new JavaScriptSerializer();
                Dictionary<string, string> resObj = js.Deserialize<Dictionary<string, string>>(result);
                if (resObj.Count > 0)
                {
                    // The value of the first entry in enumeration order is taken, so for
                    // {"Result":"Ok"} result becomes Ok.
                    KeyValuePair<string, string> entry = resObj.First();
                    result = entry.Value;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }
    }
}
