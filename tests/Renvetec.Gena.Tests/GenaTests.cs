/*
 * Tests the GENA client classes against Publisher, a loopback TCP server that answers one request
 * per connection, and against hand-built NOTIFY messages sent straight to the callbacks.
 * GenaSubscription sends SUBSCRIBE, renewal and UNSUBSCRIBE to the publisher's /event URL and
 * advertises its callback's URL. The tests read that URL back from the recorded request to aim
 * NOTIFYs at it over TCP or UDP. The Status field sets the answer for later requests, which lets
 * one test switch between refusal and success. Events reach a BlockingCollection through
 * EventReceived, and waits on it time out after 500 ms or 5 s, so a missing event fails the test
 * instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Renvetec.Gena;
using Xunit;

namespace Renvetec.Gena.Tests
{
    /// <summary>
    /// A small event publisher on 127.0.0.1: answers SUBSCRIBE/UNSUBSCRIBE and records each request
    /// (the request line under the key ""). Like a strict device it refuses a TIMEOUT that is not
    /// "Second-N" or "Second-infinite".
    /// </summary>
    sealed class Publisher : IDisposable
    {
        /// <summary>
        /// Port 0 has the OS pick a free port, which Uri reads back through LocalEndpoint.
        /// </summary>
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Appended under lock by the listener thread; tests read it after their client calls have
        /// returned.
        /// </summary>
        public readonly List<Dictionary<string, string>> Requests = new List<Dictionary<string, string>>();
        /// <summary>
        /// The status sent for any request whose TIMEOUT, if present, is well formed. For example,
        /// 412 refuses every subscription and renewal.
        /// </summary>
        public int Status = 200;

        public Publisher()
        {
            _listener.Start();
            new Thread(Run) { IsBackground = true }.Start();
        }

        public Uri Uri { get { return new Uri("http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/event"); } }

        /// <summary> The callback URL the first SUBSCRIBE advertised, without its angle brackets. </summary>
        public Uri CallbackUrl { get { return new Uri(Requests[0]["CALLBACK"].Trim('<', '>')); } }

        void Run()
        {
            try
            {
                // Serves one connection at a time, answering it and then closing it.
                // AcceptTcpClient throws once Dispose stops the listener, which ends the thread.
                for (;;)
                    using (var client = _listener.AcceptTcpClient())
                        Answer(client.GetStream());
            }
            catch (Exception) { } // stopped
        }

        void Answer(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            var request = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "", reader.ReadLine() } };
            // Reads headers up to the blank line and no body. Each header is split at its first
            // colon, so a value that holds colons, such as a callback URL, stays whole.
            for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
                request[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
            lock (Requests) Requests.Add(request);

            string timeout;
            // A TIMEOUT such as "Second-30" or "Second-infinite" passes, while "Second-abc" or
            // "Infinite" gets 400 whatever Status is. A request with no TIMEOUT header, as
            // UNSUBSCRIBE sends, gets Status.
            int status = request.TryGetValue("TIMEOUT", out timeout) && !Regex.IsMatch(timeout, "^Second-([0-9]+|infinite)$") ? 400 : Status;
            string text = "HTTP/1.1 " + status + (status == 200 ? " OK\r\n" : " Failed\r\n");
            // Only a successful SUBSCRIBE, whether first or renewal, gets a SID and a 1800 s
            // timeout.
            if (status == 200 && request[""].StartsWith("SUBSCRIBE")) text += "SID: uuid:sub-1\r\nTIMEOUT: Second-1800\r\n";
            // Zero length and Connection: close tell the client that the answer is complete.
            byte[] bytes = Encoding.ASCII.GetBytes(text + "Content-Length: 0\r\nConnection: close\r\n\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() { _listener.Stop(); }
    }

    public class GenaTests
    {
        static readonly IPEndPoint AnyLoopbackPort = new IPEndPoint(IPAddress.Loopback, 0);

        static GenaSubscription Subscribe(Publisher publisher, GenaCallback callback, BlockingCollection<GenaMessage> received)
        {
            // The callback supplies the URL sent in CALLBACK. The handler is hooked before
            // subscribing, and Subscribe must succeed for the helper to return.
            var subscription = new GenaSubscription(AddressFamily.InterNetwork) { RequestUri = publisher.Uri, Callback = callback };
            subscription.EventReceived += (sender, msg) => received.Add(msg);
            Assert.True(subscription.Subscribe());
            return subscription;
        }

        static byte[] Notify(string sid, Uri to)
        {
            // CONTENT-LENGTH uses the body's character count, which equals its byte count in
            // ASCII. SID is the one given, and SEQ is 0.
            const string body = "<?xml version=\"1.0\"?><e:propertyset xmlns:e=\"urn:schemas-upnp-org:event-1-0\">"
                + "<e:property><Status>1</Status></e:property></e:propertyset>";
            return Encoding.ASCII.GetBytes("NOTIFY " + to.AbsolutePath + " HTTP/1.1\r\nHOST: " + to.Authority
                + "\r\nCONTENT-TYPE: text/xml\r\nCONTENT-LENGTH: " + body.Length
                + "\r\nNT: upnp:event\r\nNTS: upnp:propchange\r\nSID: " + sid + "\r\nSEQ: 0\r\n\r\n" + body);
        }

        /// <summary> Sends over TCP as a publisher does (no half-close) and returns the whole answer. </summary>
        static string SendTcp(Uri to, byte[] data)
        {
            using (var client = new TcpClient())
            {
                client.Connect(to.Host, to.Port);
                // ReadToEnd returns when the callback closes the connection, and the 5 s timeout
                // makes a silent callback throw instead of hanging.
                client.ReceiveTimeout = 5000;
                var stream = client.GetStream();
                stream.Write(data, 0, data.Length);
                return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
            }
        }

        /// <summary> Sends one datagram and returns the answer, or null when none comes within the wait. </summary>
        static string SendUdp(Uri to, byte[] data, int waitMs = 5000)
        {
            // Bound on loopback so the callback's answer comes back to this socket.
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                client.Client.ReceiveTimeout = waitMs;
                client.Send(data, data.Length, to.Host, to.Port);
                var from = new IPEndPoint(IPAddress.Any, 0);
                // A receive timeout raises SocketException, which is turned into null.
                try { return Encoding.ASCII.GetString(client.Receive(ref from)); }
                catch (SocketException) { return null; }
            }
        }

        [Fact]
        public void SubscribeRenewAndUnsubscribeSendGenaRequestsAndKeepTheSid()
        {
            using (var publisher = new Publisher())
            using (var callback = new GenaTcpCallback(AnyLoopbackPort, null))
            {
                callback.StartListening();
                var subscription = Subscribe(publisher, callback, new BlockingCollection<GenaMessage>());
                Assert.Equal("uuid:sub-1", subscription.SubscriptionId);
                // The renewal interval follows the Second-1800 that the publisher granted.
                Assert.Equal(TimeSpan.FromSeconds(1800), subscription.RenewInterval);
                Assert.True(subscription.IsSubscribed);
                Assert.True(subscription.Renew());
                subscription.Unsubscribe();
                Assert.False(subscription.IsSubscribed);

                var requests = publisher.Requests;
                // Three requests in order: subscribe, renewal, unsubscribe.
                Assert.Equal(3, requests.Count);
                Assert.Equal("SUBSCRIBE /event HTTP/1.1", requests[0][""]);
                Assert.Equal("upnp:event", requests[0]["NT"]);
                Assert.Matches("^<http://127.0.0.1:[1-9][0-9]*/>$", requests[0]["CALLBACK"]);
                // The first SUBSCRIBE asks for no expiry, and the renewal asks again for the 1800
                // s that was granted.
                Assert.Equal("Second-infinite", requests[0]["TIMEOUT"]);
                Assert.Equal("SUBSCRIBE /event HTTP/1.1", requests[1][""]);
                Assert.Equal("uuid:sub-1", requests[1]["SID"]);
                Assert.Equal("Second-1800", requests[1]["TIMEOUT"]);
                // A renewal identifies the subscription by its SID alone.
                Assert.False(requests[1].ContainsKey("NT") || requests[1].ContainsKey("CALLBACK"));
                Assert.Equal("UNSUBSCRIBE /event HTTP/1.1", requests[2][""]);
                Assert.Equal("uuid:sub-1", requests[2]["SID"]);
            }
        }

        [Fact]
        public void NotifyOverTheTcpCallbackIsAnsweredAndReachesEventReceived()
        {
            var received = new BlockingCollection<GenaMessage>();
            using (var publisher = new Publisher())
            using (var callback = new GenaTcpCallback(AnyLoopbackPort, null))
            {
                callback.StartListening();
                Subscribe(publisher, callback, received);

                // The NOTIFY goes to the callback path the subscription advertised, carrying the
                // SID the publisher gave.
                string answer = SendTcp(publisher.CallbackUrl, Notify("uuid:sub-1", publisher.CallbackUrl));
                Assert.StartsWith("HTTP/1.1 200 OK\r\n", answer);
                GenaMessage msg;
                // Delivery may happen on another thread, so the test waits up to 5 s.
                Assert.True(received.TryTake(out msg, 5000));
                Assert.Equal("uuid:sub-1", msg.SubscriptionId);
                Assert.Equal("upnp:propchange", msg.NotificationSubType);
            }
        }

        [Fact]
        public void NotifyOverTheUdpCallbackIsAnsweredAndReachesEventReceived()
        {
            var received = new BlockingCollection<GenaMessage>();
            using (var publisher = new Publisher())
            using (var callback = new GenaUdpCallback(AnyLoopbackPort, null))
            {
                callback.StartListening();
                Subscribe(publisher, callback, received);
                // A UDP callback advertises an httpu URL, the UPnP scheme for HTTP over UDP.
                Assert.Equal("httpu", publisher.CallbackUrl.Scheme);

                string answer = SendUdp(publisher.CallbackUrl, Notify("uuid:sub-1", publisher.CallbackUrl));
                Assert.StartsWith("HTTP/1.1 200 OK\r\n", answer);
                GenaMessage msg;
                Assert.True(received.TryTake(out msg, 5000));
                Assert.Equal("uuid:sub-1", msg.SubscriptionId);
                Assert.Equal("upnp:propchange", msg.NotificationSubType);
            }
        }

        [Fact]
        public void RefusedOrUnreachableSubscribeAndRenewFailWithoutASid()
        {
            using (var publisher = new Publisher { Status = 412 })
            using (var callback = new GenaTcpCallback(AnyLoopbackPort, null))
            {
                var subscription = new GenaSubscription(AddressFamily.InterNetwork) { RequestUri = publisher.Uri, Callback = callback };
                // A 412 answer makes Subscribe return false and leaves the SID empty.
                Assert.False(subscription.Subscribe());
                Assert.False(subscription.IsSubscribed);
                Assert.Equal("", subscription.SubscriptionId);
                Assert.False(subscription.Renew());
                Assert.Equal(1, publisher.Requests.Count); // Renew without a SID sends nothing

                publisher.Status = 200;
                Assert.True(subscription.Subscribe());
                publisher.Status = 412;
                Assert.False(subscription.Renew());
                Assert.True(subscription.IsSubscribed); // a refused renewal keeps the SID until it expires

                Uri gone = publisher.Uri;
                // Stops the listener, so a new subscription to the same URL finds nothing
                // listening.
                publisher.Dispose();
                subscription = new GenaSubscription(AddressFamily.InterNetwork) { RequestUri = gone, Callback = callback };
                Assert.False(subscription.Subscribe());
            }
        }

        [Fact]
        public void JunkAndNotifiesForOtherOrEndedSubscriptionsAreNotDelivered()
        {
            var received = new BlockingCollection<GenaMessage>();
            using (var publisher = new Publisher())
            using (var tcp = new GenaTcpCallback(AnyLoopbackPort, null))
            using (var udp = new GenaUdpCallback(AnyLoopbackPort, null))
            {
                tcp.StartListening();
                udp.StartListening();
                var overTcp = Subscribe(publisher, tcp, received);
                var overUdp = Subscribe(publisher, udp, received);
                // Requests 0 and 1 are the TCP and UDP subscriptions, in the order they were made
                // above. Both were given the SID uuid:sub-1.
                Uri tcpUrl = new Uri(publisher.Requests[0]["CALLBACK"].Trim('<', '>'));
                Uri udpUrl = new Uri(publisher.Requests[1]["CALLBACK"].Trim('<', '>'));

                // Junk gets an empty answer over TCP, meaning the connection closes with no reply,
                // and no datagram at all over UDP within 500 ms.
                Assert.Equal("", SendTcp(tcpUrl, Encoding.ASCII.GetBytes("junk\r\n\r\n")));
                Assert.Null(SendUdp(udpUrl, Encoding.ASCII.GetBytes("junk\r\n\r\n"), 500));
                // A well-formed NOTIFY for an unknown SID is still answered with 200, but the
                // final check shows it is not delivered.
                Assert.StartsWith("HTTP/1.1 200 OK", SendTcp(tcpUrl, Notify("uuid:other", tcpUrl)));
                Assert.StartsWith("HTTP/1.1 200 OK", SendUdp(udpUrl, Notify("uuid:other", udpUrl)));
                overTcp.Unsubscribe();
                overUdp.Unsubscribe();
                // After unsubscribing, even the real SID is not delivered; the answers are not
                // checked here.
                SendTcp(tcpUrl, Notify("uuid:sub-1", tcpUrl));
                SendUdp(udpUrl, Notify("uuid:sub-1", udpUrl));

                GenaMessage msg;
                // An empty collection after 500 ms shows that none of the junk, unknown-SID or
                // post-unsubscribe messages reached EventReceived.
                Assert.False(received.TryTake(out msg, 500));
            }
        }
    }
}
