/*
 * Exercises the low-level networking classes over loopback: a UDP listener delivering one datagram
 * to its callback, the HTTP message parser and builders round-tripping a request and a response,
 * the parser rejecting malformed input, and a small HTTP server answering through an
 * IncomingRequest handler. The socket tests bind to port 0 so the OS picks a free port, then read
 * the bound port back (LocalEp, Port) to aim the client at it.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Renvetec.Net;
using Xunit;

namespace Renvetec.Tests
{
    public class NetTests
    {
        [Fact]
        public void UdpListenerReceivesDatagram()
        {
            // Written on the listener's receive thread and read after the using block; waiting on
            // the event orders the two.
            UdpBuffer received = null;
            var done = new ManualResetEvent(false);
            using (var listener = new UdpListener(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The callback is set before StartListening so the first datagram cannot arrive
                // with no handler; it signals done so the test thread can stop waiting.
                listener.ReceiveCallback = (s, b) => { received = b; done.Set(); };
                listener.StartListening();
                sender.Send(new byte[] { 1, 2, 3 }, 3, listener.LocalEp);
                // The 5-second bound turns a lost datagram into a test failure instead of a hang.
                Assert.True(done.WaitOne(5000));
            }
            // Checked after the listener is disposed: the buffer is expected to keep the 3 bytes,
            // a Size of 3 and the sender's loopback address.
            Assert.Equal(new byte[] { 1, 2, 3 }, received.Data);
            Assert.Equal(3, received.Size);
            Assert.Equal(IPAddress.Loopback, received.IPEndPoint.Address);
        }

        [Fact]
        public void HttpMessageParsesAndBuildsRequestAndResponse()
        {
            // Header names are in mixed case and the lookup below uses "nt", so tag lookup is
            // expected to ignore case; a tag that is absent, such as SID, comes back as an empty
            // string rather than null.
            const string request = "NOTIFY /ev HTTP/1.1\r\nHOST: 127.0.0.1:1900\r\nNT: upnp:event\r\nContent-Length: 4\r\n\r\nbody";
            var msg = new HttpMessage();
            msg.Parse(Encoding.UTF8.GetBytes(request));
            Assert.Equal("NOTIFY", msg.Directive);
            Assert.Equal("/ev", msg.DirectiveObj);
            Assert.Equal("upnp:event", msg.GetTag("nt"));
            Assert.Equal("", msg.GetTag("SID"));
            // BuildPacket is expected to reproduce the original text exactly, including the header
            // order and the body after the blank line.
            Assert.Equal(request, Encoding.UTF8.GetString(msg.BuildPacket()));

            const string response = "HTTP/1.1 200 OK\r\nSID: uuid:1\r\nContent-Length: 0\r\n\r\n";
            // The same instance is reused through the TextReader overload; after a status line,
            // Directive is expected to be an empty string again, so a second Parse must reset what
            // the first one set.
            msg.Parse(new StringReader(response));
            Assert.Equal(200, msg.ResponseCode);
            Assert.Equal("OK", msg.ResponseCodeDesc);
            Assert.Equal("", msg.Directive);
            Assert.Equal(response, Encoding.UTF8.GetString(msg.BuildResponse()));
        }

        /// <summary>
        /// Each input is expected to throw ArgumentException: an empty packet, non-text bytes, a
        /// request line with only two parts, a non-numeric status code, and a header line without a
        /// colon.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("\u0001\u00ff garbage")]
        [InlineData("GET /\r\n\r\n")]
        [InlineData("HTTP/1.1 abc OK\r\n\r\n")]
        [InlineData("GET / HTTP/1.1\r\nno colon here\r\n\r\n")]
        public void HttpMessageRejectsJunk(string junk)
        {
            Assert.Throws<ArgumentException>(() => new HttpMessage().Parse(Encoding.UTF8.GetBytes(junk)));
        }

        [Fact]
        public void SimpleHttpServerAnswersGetAndHandlerNotFound()
        {
            // Completion callbacks can run on server threads, so the list is locked both when
            // added to and when read.
            var completed = new ArrayList();
            using (var server = new SimpleHTTPServer(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                server.IncomingRequest += ServeHello;
                server.RequestComplete += (action, uri, code, success) => { lock (completed) completed.Add(uri + " " + code + " " + success); };
                server.StartListening(null);
                // The endpoint asked for port 0, so Port gives the port actually bound.
                string root = "http://127.0.0.1:" + server.Port;

                Assert.Equal("hello", Http.GetResponseString(root + "/hello.txt"));
                // A 404 set by the handler is expected to reach the client as a WebException
                // carrying an HttpWebResponse; the response is closed so its connection is
                // released.
                var error = Assert.Throws<WebException>(() => Http.GetResponseString(root + "/missing.txt"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);
                error.Response.Close();
            }
            // RequestComplete entries are formatted as uri, code and success, so a served GET
            // appears as "/hello.txt 200 True".
            lock (completed)
                Assert.Contains("/hello.txt 200 True", completed.ToArray());
        }

        /// <summary>
        /// Results go back through the ref parameters: code and desc form the status line,
        /// responseHeaders takes "Name: value" strings and responseStream supplies the body. Any
        /// request other than GET /hello.txt gets 404 and no body stream.
        /// </summary>
        private static void ServeHello(string action, string uri, ArrayList headers, string body, ref int code,
            ref string desc, ref ArrayList responseHeaders, ref Stream responseStream)
        {
            if (action != "GET" || uri != "/hello.txt")
            {
                code = 404;
                desc = "File Not Found";
                return;
            }
            code = 200;
            desc = "OK";
            responseHeaders.Add("Content-Type: text/plain");
            responseStream = new MemoryStream(Encoding.UTF8.GetBytes("hello"));
        }
    }
}
