/*
 * Drives RSSocketServer and RSSocket over loopback in three xUnit tests: a TCP session,
 * asynchronous connects that succeed or are refused, and a UDP request and reply. Event handlers
 * push short strings into a shared blocking queue, and Next takes them in arrival order with a
 * timeout, so each assertion checks both that an event fired and which one. xUnit builds a fresh
 * instance per test, so each test gets its own server and port, and Dispose stops that server
 * afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BelnoRel.Sockets;
using Xunit;

namespace BelnoRel.Tests
{
    public class SocketTests : IDisposable
    {
        readonly RSSocketServer m_server = new RSSocketServer();
        readonly BlockingCollection<string> m_events = new BlockingCollection<string>();
        readonly int m_port = FreePort();

        /// <summary>
        /// Binding port 0 lets the OS choose a free port, which is read back and then released; the
        /// refusal test relies on nothing listening there afterwards.
        /// </summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        string Next()
        {
            string e;
            // Fails the test if no event arrives within 3 seconds.
            Assert.True(m_events.TryTake(out e, 3000), "no event came");
            return e;
        }

        static string Text(SocketAsyncEventArgs e)
        {
            // Decodes only the bytes this operation transferred, starting at the buffer offset.
            return Encoding.UTF8.GetString(e.Buffer, e.Offset, e.BytesTransferred);
        }

        /// <summary>
        /// One send may be pending per token; PostSend refuses the next until it completes.
        /// </summary>
        void Post(RSSocketToken token, string text)
        {
            // Retries until PostSend returns true, or fails after 2 seconds.
            Assert.True(SpinWait.SpinUntil(() => m_server.PostSend(token, text), 2000));
        }

        RSSocket Client()
        {
            RSSocket c = new RSSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            c.OnDisconnect += (s, e) => m_events.Add("client disconnect");
            return c;
        }

        public void Dispose()
        {
            m_server.Stop();
        }

        [Fact]
        public void TcpServerAndClientTalkBothWays()
        {
            RSSocketToken token = null;
            m_server.OnAccept += (s, t) => { token = t; m_events.Add("accept " + t.RemoteEndPoint); };
            m_server.OnReceive += (s, t) => m_events.Add("server got " + Text(t.RecvEventArg));
            m_server.OnClose += (s, t) => m_events.Add("close");
            m_server.Start("127.0.0.1", m_port);
            Assert.True(m_server.Active);
            // A second Start on a running server must throw exactly Exception, not a subtype.
            Assert.Throws<Exception>(() => m_server.Start("127.0.0.1", m_port));

            RSSocket client = Client();
            client.ConnectEx("127.0.0.1", m_port);
            // The server sees the client's local endpoint as the remote end.
            Assert.Equal("accept " + client.LocalEndPoint, Next());
            Assert.Equal(1, m_server.ClientCount);

            client.Send("hello");
            Assert.Equal("server got hello", Next());
            Assert.True(client.PostSend("again"));
            Assert.Equal("server got again", Next());

            Post(token, "world");
            byte[] buf = new byte[16];
            // Data lands at offset 2, so the text is decoded from there for n bytes.
            int n = client.WaitForData(buf, 2, 2000);
            Assert.Equal("world", Encoding.UTF8.GetString(buf, 2, n));

            Post(token, "more");
            SpinWait.SpinUntil(() => client.AvailableEx > 0, 2000);
            Assert.Equal(4, client.ReceiveEx(buf, 0, buf.Length));
            Assert.Equal("more", Encoding.UTF8.GetString(buf, 0, 4));
            Post(token, "one");
            // "one" and then "two" accumulate to 6 available bytes. A read of 4 returns "onet",
            // and the next read returns only the remaining 2 even with room for 12, giving
            // "onetwo".
            SpinWait.SpinUntil(() => client.AvailableEx == 3, 2000);
            Post(token, "two");
            SpinWait.SpinUntil(() => client.AvailableEx == 6, 2000);
            Assert.Equal(4, client.ReceiveEx(buf, 0, 4));
            Assert.Equal(2, client.ReceiveEx(buf, 4, 12));
            Assert.Equal("onetwo", Encoding.UTF8.GetString(buf, 0, 6));
            Post(token, "drop");
            SpinWait.SpinUntil(() => client.AvailableEx > 0, 2000);
            // Discards the buffered "drop" without reading it.
            client.ClearAvailableEx();
            Assert.Equal(0, client.AvailableEx);

            // Once a handler is attached, incoming data is expected to arrive through the event.
            client.OnReceive += (s, e) => m_events.Add("client got " + Text(e));
            Post(token, "event");
            Assert.Equal("client got event", Next());

            // Keeps only the first 9 characters, so just the "PostSend:" prefix is compared.
            m_server.OnException += (s, msg) => m_events.Add(msg.Substring(0, 9));
            // A new token with no connection makes PostSend return false and report through
            // OnException.
            Assert.False(m_server.PostSend(new RSSocketToken(), "nobody"));
            Assert.Equal("PostSend:", Next());

            // A server-side close shows up as a client disconnect and leaves no counted clients.
            m_server.CloseSocket(token);
            Assert.Equal("client disconnect", Next());
            Assert.Equal(0, m_server.ClientCount);

            RSSocket second = Client();
            second.ConnectEx("127.0.0.1", m_port);
            // Consumes the second client's accept event.
            Next();
            // A client-side close makes the server raise OnClose.
            second.Close();
            Assert.Equal("close", Next());
            Assert.Equal(0, m_server.ClientCount);

            m_server.Stop();
            Assert.False(m_server.Active);
            // After Stop, nothing listens on the port, so a connect throws.
            Assert.Throws<SocketException>(() => Client().ConnectEx("127.0.0.1", m_port));
        }

        [Fact]
        public void PostConnectReportsSuccessAndRefusal()
        {
            m_server.Start(new IPEndPoint(IPAddress.Loopback, m_port));
            RSSocket client = Client();
            // Also records whether the event's sender is the connecting socket.
            client.OnConnect += (s, e) => m_events.Add("connect " + e.SocketError + " " + (s == client));
            client.PostConnect("127.0.0.1", m_port);
            Assert.Equal("connect Success True", Next());

            RSSocket refused = Client();
            refused.OnConnect += (s, e) => m_events.Add("connect " + e.SocketError);
            // A port just freed with no listener yields ConnectionRefused.
            refused.PostConnect("127.0.0.1", FreePort());
            Assert.Equal("connect ConnectionRefused", Next());
        }

        [Fact]
        public void UdpServerAnswersAClient()
        {
            m_server.OnReceiveFrom += (s, e) =>
            {
                m_events.Add("server got " + Text(e));
                // Replies to the endpoint the datagram came from.
                m_server.PostSendTo("pong", (IPEndPoint)e.RemoteEndPoint);
            };
            m_server.OnException += (s, msg) => m_events.Add(msg);
            m_server.Start("127.0.0.1", m_port, ProtocolType.Udp);

            RSSocket client = new RSSocket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            client.OnReceiveFrom += (s, e) => m_events.Add("client got " + Text(e) + " from " + e.RemoteEndPoint);
            // Only acceptance of this broadcast send is checked; the next event must be "ping", so
            // "lost" must not raise an event.
            Assert.True(client.PostSendTo("lost", "255.255.255.255", m_port));
            // Retried like Post until the send is accepted.
            Assert.True(SpinWait.SpinUntil(() => client.PostSendTo("ping", "127.0.0.1", m_port), 2000));
            Assert.Equal("server got ping", Next());
            Assert.Equal("client got pong from 127.0.0.1:" + m_port, Next());
        }
    }
}
