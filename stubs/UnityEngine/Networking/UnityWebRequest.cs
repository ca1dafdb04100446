// Stands in for Unity's UnityWebRequest: real HTTP through one shared HttpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// SendWebRequest starts the call in the background; the returned operation is done when the
    /// call has finished, and a coroutine yielding it resumes on the frame loop. Results are read
    /// through the same members and with the same texts as in Unity.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        private const string kHttpVerbGET = "GET";
        private const string kHttpVerbPOST = "POST";
        private const string kHttpVerbPUT = "PUT";
        private const string kHttpVerbDELETE = "DELETE";

        private const string OutsideHostsVariable = "SYLERIO_OUTSIDE_HOSTS_URL";
        private const string OutsideHostsSuffix = ".example";

        private static readonly HttpClient Client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 32,
            AutomaticDecompression = DecompressionMethods.All,
            UseCookies = false,
        })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        private static readonly object OutsideHostsLock = new object();
        private static string outsideHostsURL;
        private static bool outsideHostsURLRead;

        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private Task<Response> sending;
        private bool completed;
        private Result mResult = Result.InProgress;
        private long mResponseCode = -1;
        private string mError;
        private Dictionary<string, string> responseHeaders;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        /// <summary>
        /// Base URL that requests to the fixed outside hosts (a host ending in ".example") go to
        /// instead, keeping their path and query. Read at first use from SYLERIO_OUTSIDE_HOSTS_URL;
        /// when it is empty such requests fail as an unknown host does.
        /// </summary>
        public static string OutsideHostsURL
        {
            get
            {
                lock (OutsideHostsLock)
                {
                    if (!outsideHostsURLRead)
                    {
                        outsideHostsURL = Environment.GetEnvironmentVariable(OutsideHostsVariable);
                        outsideHostsURLRead = true;
                    }
                    return outsideHostsURL;
                }
            }
            set
            {
                lock (OutsideHostsLock)
                {
                    outsideHostsURL = value;
                    outsideHostsURLRead = true;
                }
            }
        }

        public string url { get; set; }

        public string method { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public UploadHandler uploadHandler { get; set; }

        /// <summary>
        /// Whole seconds; 0 means no limit.
        /// </summary>
        public int timeout { get; set; }

        public bool isDone
        {
            get
            {
                Complete();
                return completed;
            }
        }

        public Result result
        {
            get
            {
                Complete();
                return mResult;
            }
        }

        public long responseCode
        {
            get
            {
                Complete();
                return mResponseCode;
            }
        }

        public string error
        {
            get
            {
                Complete();
                return mError;
            }
        }

        [Obsolete("UnityWebRequest.isNetworkError is deprecated. Use (UnityWebRequest.result == UnityWebRequest.Result.ConnectionError) instead.")]
        public bool isNetworkError
        {
            get { return result == Result.ConnectionError; }
        }

        [Obsolete("UnityWebRequest.isHttpError is deprecated. Use (UnityWebRequest.result == UnityWebRequest.Result.ProtocolError) instead.")]
        public bool isHttpError
        {
            get { return result == Result.ProtocolError; }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            }
            if (value == null)
            {
                throw new ArgumentException("Cannot set a Request header with a null value");
            }
            if (sending != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent and its request headers cannot be altered");
            }
            // This stub accepts any header name. Unity throws for names it controls itself, such
            // as Host or Transfer-Encoding.
            requestHeaders[name] = value;
        }

        /// <summary>
        /// Null until a response has been received.
        /// </summary>
        public Dictionary<string, string> GetResponseHeaders()
        {
            Complete();
            return responseHeaders;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (sending != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its properties cannot be modified");
            }
            Uri target = ResolveTarget(out string failure);
            if (target == null)
            {
                sending = Task.FromResult(new Response { Failure = failure });
            }
            else if (target.IsFile)
            {
                sending = Task.Run(() => ReadFile(LocalFilePath(url)));
            }
            else
            {
                HttpRequestMessage message = BuildMessage(target);
                int seconds = timeout;
                sending = Task.Run(() => SendAsync(message, seconds, cancellation.Token));
            }
            return new UnityWebRequestAsyncOperation(this);
        }

        public void Dispose()
        {
            if (sending != null && !sending.IsCompleted)
            {
                cancellation.Cancel();
            }
            // This stub always disposes both handlers. Unity does so only while its
            // dispose-on-dispose flag for each handler is set, which is the default.
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
            downloadHandler = null;
            uploadHandler = null;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        }

        public static UnityWebRequest Delete(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbDELETE);
        }

        public static UnityWebRequest Put(string uri, string bodyData)
        {
            return new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(bodyData)));
        }

        /// <summary>
        /// Sends the form's body with the form's own headers (its Content-Type among them).
        /// </summary>
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            UnityWebRequest request = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), null);
            if (formData != null)
            {
                request.uploadHandler = new UploadHandlerRaw(formData.data);
                foreach (KeyValuePair<string, string> header in formData.headers)
                {
                    request.SetRequestHeader(header.Key, header.Value);
                }
            }
            return request;
        }

        /// <summary>
        /// Sends the sections as a multipart/form-data body with a fresh boundary.
        /// </summary>
        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            byte[] boundary = GenerateBoundary();
            UnityWebRequest request = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), null);
            if (multipartFormSections != null && multipartFormSections.Count > 0)
            {
                UploadHandler upload = new UploadHandlerRaw(SerializeFormSections(multipartFormSections, boundary));
                upload.contentType = "multipart/form-data; boundary=" + Encoding.ASCII.GetString(boundary);
                request.uploadHandler = upload;
            }
            return request;
        }

        /// <summary>
        /// Unity's escaping: UTF-8 bytes, a space as '+', reserved and non-ASCII bytes as %xx.
        /// </summary>
        public static string EscapeURL(string s)
        {
            if (s == null)
            {
                return null;
            }
            if (s == "")
            {
                return "";
            }
            const string forbidden = "@&;:<>=?\"'/\\!#%+$,{}|^[]`";
            const string hex = "0123456789abcdef";
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                if (b == (byte)' ')
                {
                    sb.Append('+');
                }
                else if (b < 32 || b > 126 || forbidden.IndexOf((char)b) >= 0)
                {
                    sb.Append('%').Append(hex[b >> 4]).Append(hex[b & 15]);
                }
                else
                {
                    sb.Append((char)b);
                }
            }
            return sb.ToString();
        }

        internal static byte[] GenerateBoundary()
        {
            const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            byte[] boundary = new byte[40];
            for (int i = 0; i < boundary.Length; i++)
            {
                boundary[i] = (byte)chars[System.Random.Shared.Next(chars.Length)];
            }
            return boundary;
        }

        private static byte[] SerializeFormSections(List<IMultipartFormSection> sections, byte[] boundary)
        {
            string dashes = "--" + Encoding.ASCII.GetString(boundary);
            List<byte> body = new List<byte>();
            foreach (IMultipartFormSection section in sections)
            {
                StringBuilder head = new StringBuilder();
                head.Append(dashes).Append("\r\n");
                head.Append("Content-Disposition: form-data");
                if (!string.IsNullOrEmpty(section.sectionName))
                {
                    head.Append("; name=\"").Append(section.sectionName).Append('"');
                }
                if (!string.IsNullOrEmpty(section.fileName))
                {
                    head.Append("; filename=\"").Append(section.fileName).Append('"');
                }
                head.Append("\r\n");
                if (!string.IsNullOrEmpty(section.contentType))
                {
                    head.Append("Content-Type: ").Append(section.contentType).Append("\r\n");
                }
                head.Append("\r\n");
                body.AddRange(Encoding.UTF8.GetBytes(head.ToString()));
                if (section.sectionData != null)
                {
                    body.AddRange(section.sectionData);
                }
                body.AddRange(Encoding.ASCII.GetBytes("\r\n"));
            }
            body.AddRange(Encoding.ASCII.GetBytes(dashes + "--\r\n"));
            return body.ToArray();
        }

        // Null with a failure text when the URL can't be sent anywhere.
        private Uri ResolveTarget(out string failure)
        {
            failure = null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && !uri.IsFile))
            {
                failure = "Cannot resolve destination host";
                return null;
            }
            // Only this stub sends hosts ending in ".example" to another base URL. Unity sends
            // every URL to the host it names.
            if (uri.IsFile || !uri.Host.EndsWith(OutsideHostsSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return uri;
            }
            string baseUrl = OutsideHostsURL;
            if (string.IsNullOrEmpty(baseUrl) || !Uri.TryCreate(baseUrl.TrimEnd('/') + uri.PathAndQuery, UriKind.Absolute, out Uri local))
            {
                failure = "Cannot resolve destination host";
                return null;
            }
            return local;
        }

        private HttpRequestMessage BuildMessage(Uri target)
        {
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(method) ? kHttpVerbGET : method), target);
            byte[] body = uploadHandler?.data;
            if (body != null)
            {
                message.Content = new ByteArrayContent(body);
                if (!string.IsNullOrEmpty(uploadHandler.contentType))
                {
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
            }
            foreach (KeyValuePair<string, string> header in requestHeaders)
            {
                if (message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    continue;
                }
                // Content headers only go out with a body.
                if (message.Content != null)
                {
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return message;
        }

        private static async Task<Response> SendAsync(HttpRequestMessage message, int timeoutSeconds, CancellationToken aborted)
        {
            using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(aborted))
            using (message)
            {
                if (timeoutSeconds > 0)
                {
                    limit.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                }
                try
                {
                    using (HttpResponseMessage response = await Client.SendAsync(message, HttpCompletionOption.ResponseContentRead, limit.Token).ConfigureAwait(false))
                    {
                        Response answer = new Response
                        {
                            Code = (long)response.StatusCode,
                            StatusLine = "HTTP/" + response.Version.Major + "." + response.Version.Minor + " " + (int)response.StatusCode + " " + response.ReasonPhrase,
                            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                        };
                        AddHeaders(answer.Headers, response.Headers);
                        AddHeaders(answer.Headers, response.Content.Headers);
                        answer.Body = await response.Content.ReadAsByteArrayAsync(limit.Token).ConfigureAwait(false);
                        return answer;
                    }
                }
                catch (OperationCanceledException)
                {
                    return new Response { Failure = aborted.IsCancellationRequested ? "Request aborted" : "Request timeout" };
                }
                catch (HttpRequestException e)
                {
                    return new Response { Failure = FailureText(e) };
                }
            }
        }

        // "file:///C:/a" and "file:////home/a" alike: the path after the slashes, unescaped.
        private static string LocalFilePath(string fileUrl)
        {
            string rest = Uri.UnescapeDataString(fileUrl.Substring(fileUrl.IndexOf(':') + 1)).TrimStart('/');
            bool hasDrive = rest.Length > 1 && rest[1] == ':';
            return hasDrive ? rest : "/" + rest;
        }

        // A local file answers with its bytes and no status or headers, as in Unity.
        private static Response ReadFile(string path)
        {
            try
            {
                return new Response { Code = 0, Body = File.ReadAllBytes(path) };
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return new Response { Failure = "Cannot connect to destination host" };
            }
        }

        private static void AddHeaders(Dictionary<string, string> into, HttpHeaders headers)
        {
            foreach (KeyValuePair<string, IEnumerable<string>> header in headers)
            {
                into[header.Key] = string.Join(", ", header.Value);
            }
        }

        private static string FailureText(HttpRequestException e)
        {
            switch (e.HttpRequestError)
            {
                case HttpRequestError.NameResolutionError:
                    return "Cannot resolve destination host";
                case HttpRequestError.ConnectionError:
                case HttpRequestError.ProxyTunnelError:
                    return "Cannot connect to destination host";
                case HttpRequestError.SecureConnectionError:
                    return "Unable to complete SSL connection";
                case HttpRequestError.ResponseEnded:
                case HttpRequestError.InvalidResponse:
                    return "Failed to receive data";
                case HttpRequestError.ConfigurationLimitExceeded:
                    return "Redirect limit exceeded";
                default:
                    return "Unknown Error";
            }
        }

        // Takes over the finished call's outcome, on the thread that reads the request.
        private void Complete()
        {
            if (completed || sending == null || !sending.IsCompleted)
            {
                return;
            }
            completed = true;
            Response response = sending.Result;
            if (response.Failure != null)
            {
                mResponseCode = 0;
                mResult = Result.ConnectionError;
                mError = response.Failure;
                return;
            }

            mResponseCode = response.Code;
            responseHeaders = response.Headers;
            // The handler gets the whole body in one call, and only when a result member is read
            // after the call has ended. Unity feeds its download handler while the response
            // streams in.
            bool processed = downloadHandler == null || downloadHandler.ReceiveData(response.Body);
            if (response.Code >= 400)
            {
                mResult = Result.ProtocolError;
                mError = response.StatusLine.TrimEnd();
            }
            else if (!processed)
            {
                mResult = Result.DataProcessingError;
                mError = "Data Processing Error, see Download Handler error";
            }
            else
            {
                mResult = Result.Success;
            }
        }

        private sealed class Response
        {
            public string Failure;
            public long Code;
            public string StatusLine;
            public Dictionary<string, string> Headers;
            public byte[] Body;
        }
    }
}
