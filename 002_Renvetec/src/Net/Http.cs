/*
 * Static helpers that send HTTP requests through HttpWebRequest: HEAD checks, GET and POST calls
 * that return a response or its body as a string, URL and path encoding, and request copying. A
 * shared timeout, set to DefaultHttpTimeout at startup, is used by every overload that takes no
 * explicit timeout. The plain GetResponse overloads chain from string to Uri to a request with
 * method and timeout set, keep-alive off and 100-continue off. The cookie-aware GetRequest and
 * PostRequest build requests that the matching out-parameter overloads send; those overloads catch
 * WebException, trace any error body and return null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Renvetec.Core;

namespace Renvetec.Net {
    public static class Http {
        /// <summary>
        /// Both values are in milliseconds, the unit of HttpWebRequest.Timeout.
        /// </summary>
        public const int DefaultHttpTimeout = 2000;
        public const int DefaultPostTimeout = 3000;
        private static int _httpTimeout;

        static Http() {
            _httpTimeout = DefaultHttpTimeout;
            // Sets the process-wide WebRequest.DefaultWebProxy, once, when the class is first
            // used, to a WebProxy created without an address.
            WebRequest.DefaultWebProxy = new WebProxy();
        }

        public static int HttpRequestTimeout {
            get {
                return _httpTimeout;
            }
            set {
                // The value is passed to AssertGreaterThan with 0 as the bound; requests read it
                // only when they are created, so a change affects later requests only.
                value.AssertGreaterThan("HttpRequestTimeout", 0);
                _httpTimeout = value;
            }
        }

        /// <summary>
        /// Discards any response.
        /// </summary>
        /// <param name="url"></param>
        /// <returns>Returns true if the statuscode was 200.</returns>
        public static bool Head(string url) {
            return Head(url, HttpRequestTimeout);
        }

        /// <summary>
        /// Discards any response.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="timeout"></param>
        /// <returns>Returns true if the statuscode was 200.</returns>
        public static bool Head(string url, int timeout) {
            // An error status or a timeout raises WebException; its Response, if any, is kept so
            // the finally block closes it as well. Other exceptions, such as UriFormatException
            // from a malformed URL, are not caught.
            HttpWebResponse response = null;
            try {
                response = GetResponse(url, "HEAD", timeout);
                // Any other success status, such as 204, falls through to return false.
                if (response.StatusCode == HttpStatusCode.OK) return true;
            } catch (WebException e) {
                response = (HttpWebResponse)e.Response;
            } finally {
                if (response != null) response.Close();
            }
            return false;
        }

        /// <summary>
        /// Encodes spaces as '+', which is why UrlPathEncode swaps them for %20.
        /// </summary>
        public static string UrlEncode(string data) {
            return HttpUtility.UrlEncode(data);
        }

        public static string UrlDecode(string data) {
            return HttpUtility.UrlDecode(data);
        }

        /// <summary>
        /// Splits the path with Path, encodes each segment on its own and joins the segments with
        /// '/'; "docs/my file.txt" becomes "docs/my%20file.txt".
        /// </summary>
        public static string UrlPathEncode(string path) {
            var fileName = new StringBuilder();
            fileName.Append(UrlEncode(Path.GetFileName(path)).Replace("+", "%20"));
            // Each pass strips one trailing segment and inserts it at the front; the loop ends
            // when GetDirectoryName gives null or empty, at a root or after the first segment of a
            // relative path.
            for (string current = Path.GetDirectoryName(path); !String.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
                fileName.Insert(0, '/');
                fileName.Insert(0, UrlEncode(Path.GetFileName(current)).Replace("+", "%20"));
            }

            return fileName.ToString();
        }

        /// <summary>
        /// Reverses UrlPathEncode but joins with the platform separator, so on Windows
        /// "docs/my%20file.txt" becomes "docs\my file.txt"; segments are split before they are
        /// decoded, so a '+' also turns into a space.
        /// </summary>
        public static string UrlPathDecode(string path) {
            var fileName = new StringBuilder();
            fileName.Append(UrlDecode(Path.GetFileName(path)));
            for (string current = Path.GetDirectoryName(path); !String.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
                fileName.Insert(0, Path.DirectorySeparatorChar);
                fileName.Insert(0, UrlDecode(Path.GetFileName(current)));
            }

            return fileName.ToString();
        }

        public static HttpWebResponse GetResponse(string url) {
            // new Uri throws UriFormatException for a malformed or relative URL before any request
            // is made.
            return GetResponse(new Uri(url));
        }

        public static HttpWebResponse GetResponse(Uri url) {
            return GetResponse(url, _httpTimeout);
        }

        public static HttpWebResponse GetResponse(string url, int timeout) {
            return GetResponse(new Uri(url), timeout);
        }

        public static HttpWebResponse GetResponse(Uri url, int timeout) {
            return GetResponse(url, "GET", timeout);
        }

        public static HttpWebResponse GetResponse(string url, string method, int timeout) {
            return GetResponse(new Uri(url), method, timeout);
        }

        /// <summary>
        /// Shared by the GET and HEAD overloads: with KeepAlive false the connection is closed
        /// after the response. The ServicePoint is shared per host, so turning off
        /// Expect100Continue also affects other requests to that host.
        /// </summary>
        public static HttpWebResponse GetResponse(Uri uri, string method, int timeout) {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Timeout = timeout;
            request.KeepAlive = false;
            request.ServicePoint.Expect100Continue = false;
            return GetResponse(request);
        }

        public static HttpWebResponse GetResponse(HttpWebRequest request) {
            // Unlike the cookie-aware overloads, this lets WebException from error statuses and
            // timeouts reach the caller.
            return request.GetResponse() as HttpWebResponse;
        }

        /// <summary>
        /// Builds a new request to the same URI with the typed settings and unrestricted headers;
        /// the body is not copied, so a POST copy needs its body written again.
        /// </summary>
        public static HttpWebRequest CopyRequest(HttpWebRequest request) {
            var copy = (HttpWebRequest)WebRequest.Create(request.RequestUri);
            copy.Accept = request.Accept;
            copy.AllowAutoRedirect = request.AllowAutoRedirect;
            copy.AllowWriteStreamBuffering = request.AllowWriteStreamBuffering;
            copy.Connection = request.Connection;
            copy.ConnectionGroupName = request.ConnectionGroupName;
            // ContentLength is -1 when it was never set, and the setter rejects negative values,
            // so it is copied only when a length was given.
            if (request.ContentLength >= 0) copy.ContentLength = request.ContentLength;
            copy.ContentType = request.ContentType;
            copy.ContinueDelegate = request.ContinueDelegate;
            // Cookies, credentials and proxy objects are shared by reference with the original.
            copy.CookieContainer = request.CookieContainer;
            copy.Credentials = request.Credentials;
            copy.Expect = request.Expect;
            // Headers are copied after the typed properties; restricted headers such as Host are
            // rejected by Headers.Set, so they are skipped.
            foreach (string key in request.Headers.Keys)
                if (!WebHeaderCollection.IsRestricted(key))
                    copy.Headers.Set(key, request.Headers[key]);
            copy.IfModifiedSince = request.IfModifiedSince;
            copy.KeepAlive = request.KeepAlive;
            copy.MaximumAutomaticRedirections = request.MaximumAutomaticRedirections;
            copy.MaximumResponseHeadersLength = request.MaximumResponseHeadersLength;
            copy.MediaType = request.MediaType;
            copy.Method = request.Method;
            copy.Pipelined = request.Pipelined;
            copy.PreAuthenticate = request.PreAuthenticate;
            copy.ProtocolVersion = request.ProtocolVersion;
            copy.Proxy = request.Proxy;
            copy.ReadWriteTimeout = request.ReadWriteTimeout;
            copy.Referer = request.Referer;
            copy.SendChunked = request.SendChunked;
            copy.Timeout = request.Timeout;
            copy.TransferEncoding = request.TransferEncoding;
            copy.UnsafeAuthenticatedConnectionSharing = request.UnsafeAuthenticatedConnectionSharing;
            copy.UserAgent = request.UserAgent;
            return copy;
        }

        public static string GetResponseString(Uri url) {
            return GetResponseString(url, _httpTimeout);
        }

        public static string GetResponseString(string url) {
            return GetResponseString(new Uri(url));
        }

        public static string GetResponseString(string url, int timeout) {
            return GetResponseString(new Uri(url), timeout);
        }

        /// <summary>
        /// Both usings dispose the response and the reader even if reading fails; the StreamReader
        /// guesses the encoding from a byte-order mark and defaults to UTF-8, not the response
        /// charset.
        /// </summary>
        public static string GetResponseString(Uri url, int timeout) {
            using (HttpWebResponse ret = GetResponse(url, "GET", timeout))
            using (var reader = new StreamReader(ret.GetResponseStream()))
                return reader.ReadToEnd();
        }

        public static HttpWebRequest CreateHttpWebRequest(string url) {
            return (HttpWebRequest)WebRequest.Create(url);
        }

        /// <summary>
        /// The created request is dropped; callers that need it use the overload with the out
        /// parameter.
        /// </summary>
        public static HttpWebResponse GetResponse(Uri uri, CookieCollection cookies = null, int? timeout = null, Action<HttpWebRequest> setupRequest = null) {
            HttpWebRequest request;
            return GetResponse(uri, out request, cookies, timeout, setupRequest);
        }

        /// <summary>
        /// Error statuses and timeouts are caught: the error body, if the server sent one, is
        /// written to Trace and null is returned, so callers must check for null.
        /// </summary>
        public static HttpWebResponse GetResponse(Uri uri, out HttpWebRequest request, CookieCollection cookies = null, int? timeout = null, Action<HttpWebRequest> setupRequest = null) {
            request = GetRequest(uri, cookies, timeout, setupRequest);
            try {
                return (HttpWebResponse)request.GetResponse();
            } catch (WebException err) {
                if (err.Response != null)
                    Trace.WriteLine(new StreamReader(err.Response.GetResponseStream()).ReadToEnd());
                return null;
            }
        }

        /// <summary>
        /// Each request gets a new CookieContainer, so cookies pass between calls only if the
        /// caller hands them in again. setupRequest runs last and can override any default set
        /// here.
        /// </summary>
        public static HttpWebRequest GetRequest(Uri uri, CookieCollection cookies = null, int? timeout = null, Action<HttpWebRequest> setupRequest = null) {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.ContentType = "application/x-www-form-urlencoded";
            request.CookieContainer = new CookieContainer();
            // A null timeout falls back to HttpRequestTimeout as read now, which is 2000 ms unless
            // it was changed.
            request.Timeout = timeout ?? HttpRequestTimeout;
            request.KeepAlive = false;
            request.ServicePoint.Expect100Continue = false;

            if (cookies != null) {
                request.CookieContainer.Add(cookies);
            }
            if (setupRequest != null) setupRequest(request);
            return request;
        }

        /// <summary>
        /// postData is written exactly as given, so callers must encode form values themselves, for
        /// example with UrlEncode.
        /// </summary>
        public static string Post(Uri uri, string postData = "", CookieCollection cookies = null, int? timeout = null) {
            using (var response = (PostResponse(uri, postData, cookies, timeout)))
            using (var dataStream = response.GetResponseStream())
                return new StreamReader(dataStream).ReadToEnd();
        }

        public static HttpWebResponse PostResponse(Uri uri, string postData = "", CookieCollection cookies = null, int? timeout = null) {
            HttpWebRequest request;
            return PostResponse(uri, out request, postData, cookies, timeout);
        }

        /// <summary>
        /// Same null-on-WebException rule as the GET version; PostRequest has already sent the body
        /// before GetResponse is called.
        /// </summary>
        public static HttpWebResponse PostResponse(Uri uri, out HttpWebRequest request, string postData = "", CookieCollection cookies = null, int? timeout = null, Action<HttpWebRequest> setupRequest = null) {
            request = PostRequest(uri, postData, cookies, timeout, setupRequest);
            HttpWebResponse r;
            try {
                r = (HttpWebResponse)request.GetResponse();
            } catch (WebException err) {
                if (err.Response != null)
                    Trace.WriteLine(new StreamReader(err.Response.GetResponseStream()).ReadToEnd());
                return null;
            }
            return r;
        }

        /// <summary>
        /// Unlike GetRequest, setupRequest runs before the body is written, since HttpWebRequest
        /// rejects header changes once the request stream is open; the returned request is only fit
        /// for GetResponse.
        /// </summary>
        public static HttpWebRequest PostRequest(Uri uri, string postData, CookieCollection cookies = null, int? timeout = null, Action<HttpWebRequest> setupRequest = null) {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.CookieContainer = new CookieContainer();
            request.Timeout = timeout ?? HttpRequestTimeout;
            request.KeepAlive = false;
            request.ServicePoint.Expect100Continue = false;
            if (cookies != null) {
                request.CookieContainer.Add(cookies);
            }

            if (setupRequest != null) setupRequest(request);
            // StreamWriter writes UTF-8 without a byte-order mark; disposing it closes the request
            // stream, which completes the body before the response is requested.
            using (var writer = new StreamWriter(request.GetRequestStream()))
                writer.Write(postData);
            return request;
        }
    }
}
