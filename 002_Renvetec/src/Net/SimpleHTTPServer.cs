using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Renvetec.Core;

namespace Renvetec.Net
{
    /// <summary>
    /// Handles one request. <paramref name="responseCode"/> starts as 404 "Not Found",
    /// <paramref name="responseHeaders"/> as an empty list of "Name: value" strings and
    /// <paramref name="responseStream"/> as null; the server sends and closes the stream.
    /// </summary>
    /// <param name="action">Request method, e.g. "GET".</param>
    /// <param name="uri">Request path as sent (still URL-encoded, without query), e.g. "/dir/file.xml".</param>
    /// <param name="headers">Request headers as "Name: value" strings.</param>
    /// <param name="body">Request body text; empty when there is none.</param>
    public delegate void HttpIncomingRequestHandler(string action, string uri, ArrayList headers, string body,
        ref int responseCode, ref string responseCodeDescription, ref ArrayList responseHeaders, ref Stream responseStream);

    /// <summary>
    /// A request was answered; <paramref name="success"/> is true when a 2xx response was sent in full.
    /// </summary>
    public delegate void HttpRequestCompleteHandler(string action, string uri, int responseCode, bool success);

    /// <summary>
    /// Small HTTP/1.1 server: one request per connection (answered with "Connection: close"), each
    /// served on the thread pool by the <see cref="IncomingRequest"/> handlers; the response
    /// stream is sent with a Content-Length.
    /// </summary>
    /// <remarks>
    /// Requests whose decoded path has a ".." segment are refused with 400 before any handler
    /// runs, so handlers mapping paths to files cannot be led outside their folder.
    /// </remarks>
    public class SimpleHTTPServer : IDisposable
    {
        /// <summary> Timeout of each socket read or write, in milliseconds. </summary>
        private const int IoTimeout = 30000;

        private readonly IPEndPoint _localEndPoint;
        private readonly object _syncRoot = new object();
        private volatile TcpListener _listener;
        private IPEndPoint _boundEndPoint;
        private bool _disposed;

        public SimpleHTTPServer(IPEndPoint localEndPoint)
        {
            ArgHelper.AssertNotNull(localEndPoint, "localEndPoint");
            _localEndPoint = new IPEndPoint(localEndPoint.Address, localEndPoint.Port);
        }

        public event HttpIncomingRequestHandler IncomingRequest;

        public event HttpRequestCompleteHandler RequestComplete;

        /// <summary>
        /// The endpoint listened on; while listening its port is the one actually bound.
        /// </summary>
        public IPEndPoint LocalIPEndPoint
        {
            get { return _boundEndPoint ?? _localEndPoint; }
        }

        public int Port
        {
            get { return LocalIPEndPoint.Port; }
        }

        public bool IsListening
        {
            get { return _listener != null; }
        }

        /// <summary>
        /// Binds the endpoint and starts accepting connections; does nothing when already listening.
        /// </summary>
        /// <param name="state">Not used; callers pass null.</param>
        /// <exception cref="SocketException">The endpoint cannot be bound.</exception>
        public void StartListening(object state)
        {
            lock (_syncRoot)
            {
                if (_disposed) throw new ObjectDisposedException(GetType().Name);
                if (_listener != null) return;
                var listener = new TcpListener(_localEndPoint);
                listener.Start();
                _boundEndPoint = (IPEndPoint)listener.LocalEndpoint;
                _listener = listener;
                var thread = new Thread(() => AcceptLoop(listener));
                thread.IsBackground = true;
                thread.Name = "SimpleHTTPServer " + _boundEndPoint;
                thread.Start();
            }
        }

        /// <summary>
        /// Stops accepting connections; requests already accepted are still answered.
        /// </summary>
        public void StopListening()
        {
            TcpListener listener;
            lock (_syncRoot)
            {
                listener = _listener;
                _listener = null;
                _boundEndPoint = null;
            }
            if (listener != null) listener.Stop();
        }

        public void Dispose()
        {
            lock (_syncRoot)
                _disposed = true;
            StopListening();
            GC.SuppressFinalize(this);
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Stop makes the accept fail; other failures are retried after a pause.
                    if (!ReferenceEquals(listener, _listener)) return;
                    Thread.Sleep(100);
                    continue;
                }
                ThreadPool.QueueUserWorkItem(HandleClient, client);
            }
        }

        private void HandleClient(object data)
        {
            var client = (TcpClient)data;
            Stream responseStream = null;
            string action = null, uri = null;
            int code = 0;
            bool success = false;
            try
            {
                client.ReceiveTimeout = IoTimeout;
                client.SendTimeout = IoTimeout;
                NetworkStream network = client.GetStream();

                var request = new HttpMessage();
                try
                {
                    request.Parse(new StreamReader(network, Encoding.UTF8, false));
                }
                catch (ArgumentException)
                {
                    WriteResponse(network, false, 400, "Bad Request", null, null);
                    return;
                }
                string path = GetPath(request.DirectiveObj);
                if (request.Directive.Length == 0 || path == null)
                {
                    WriteResponse(network, false, 400, "Bad Request", null, null);
                    return;
                }

                action = request.Directive;
                uri = path;
                code = 404;
                string description = "Not Found";
                var responseHeaders = new ArrayList();
                try
                {
                    var handler = IncomingRequest;
                    if (handler != null)
                        handler(action, uri, request.TagLines, request.Body,
                            ref code, ref description, ref responseHeaders, ref responseStream);
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    ErrorLog.WriteWarning("HTTP request handler failed for " + action + " " + uri, ex);
                    if (responseStream != null) responseStream.Dispose();
                    responseStream = null;
                    responseHeaders = null;
                    code = 500;
                    description = "Internal Server Error";
                }

                bool head = String.Equals(action, "HEAD", StringComparison.OrdinalIgnoreCase);
                WriteResponse(network, head, code, description, responseHeaders, responseStream);
                success = code >= 200 && code < 300;
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                if (responseStream != null) responseStream.Dispose();
                client.Close();
                if (action != null) OnRequestComplete(action, uri, code, success);
            }
        }

        private void OnRequestComplete(string action, string uri, int code, bool success)
        {
            var handler = RequestComplete;
            if (handler == null) return;
            try
            {
                handler(action, uri, code, success);
            }
            catch (Exception ex)
            {
                ErrorLog.WriteWarning("HTTP request-complete handler failed for " + action + " " + uri, ex);
            }
        }

        /// <summary>
        /// Sends the status line, headers and (unless <paramref name="headOnly"/>) the body.
        /// A stream that cannot seek is read into memory first to learn its length.
        /// </summary>
        private static void WriteResponse(Stream network, bool headOnly, int code, string description,
            ArrayList headers, Stream body)
        {
            var response = new HttpMessage();
            response.ResponseCode = code;
            // A reason phrase must stay on the status line.
            response.ResponseCodeDesc = (description ?? String.Empty).Replace('\r', ' ').Replace('\n', ' ');
            if (headers != null)
            {
                foreach (object header in headers)
                {
                    string line = header == null ? String.Empty : header.ToString();
                    int colon = line.IndexOf(':');
                    if (colon <= 0 || line.IndexOfAny(new[] { '\r', '\n' }) >= 0) continue;
                    response.SetTag(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                }
            }

            if (body != null && !body.CanSeek)
            {
                var copy = new MemoryStream();
                body.CopyTo(copy);
                copy.Position = 0;
                body = copy;
            }
            long length = body == null ? 0 : Math.Max(0, body.Length - body.Position);
            response.SetTag("Content-Length", length.ToString(CultureInfo.InvariantCulture));
            response.SetTag("Date", DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture));
            response.SetTag("Connection", "close");

            byte[] head = response.BuildResponse();
            network.Write(head, 0, head.Length);
            if (headOnly || body == null) return;

            var buffer = new byte[65536];
            while (length > 0)
            {
                int read = body.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                if (read <= 0) throw new IOException("The response stream ended before its length.");
                network.Write(buffer, 0, read);
                length -= read;
            }
            network.Flush();
        }

        /// <summary>
        /// Path part of the request target (origin or absolute form), without the query;
        /// null when it is not a path or decodes to one with a ".." segment.
        /// </summary>
        private static string GetPath(string target)
        {
            if (String.IsNullOrEmpty(target)) return null;
            if (!target.StartsWith("/", StringComparison.Ordinal))
            {
                Uri absolute;
                if (!Uri.TryCreate(target, UriKind.Absolute, out absolute)) return null;
                target = absolute.GetComponents(UriComponents.Path | UriComponents.KeepDelimiter, UriFormat.UriEscaped);
                if (!target.StartsWith("/", StringComparison.Ordinal)) target = "/" + target;
            }
            int query = target.IndexOfAny(new[] { '?', '#' });
            if (query >= 0) target = target.Substring(0, query);

            // Windows drops trailing dots and spaces of a name, so ". ." or "..." count as ".." too.
            foreach (string segment in Http.UrlDecode(target).Split('/', '\\'))
            {
                if (segment.IndexOf('.') != segment.LastIndexOf('.') && segment.Trim(' ', '.').Length == 0)
                    return null;
            }
            return target;
        }
    }
}
