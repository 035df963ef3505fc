/*
 * Extends Socket with an event-driven mode built on three reused SocketAsyncEventArgs objects for
 * connect, send and receive, whose completions all pass through onIOCompletedEvent and are routed
 * by LastOperation. For TCP, PostConnect or ConnectEx starts a receive loop that appends each
 * completion to m_asyncData under lock(this) and reposts until the peer closes, an error occurs or
 * Close sets m_closed. AvailableEx, ReceiveEx and WaitForData then take bytes from that queue
 * instead of from the socket. For UDP, a successful PostSendTo starts a ReceiveFrom loop, unless
 * one has already run, and that loop only raises OnReceiveFrom. m_outSend allows one outstanding
 * send, so PostSend and PostSendTo return false while a send is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.ComponentModel;


namespace BelnoRel.Sockets
{
    public class RSSocket : Socket
    {
        [Description("每次有异步接收消息需要处理时触发")]
        public event EventHandler<SocketAsyncEventArgs> OnReceive;
        [Description("每次有异步UPD消息需要处理时触发")]
        public event EventHandler<SocketAsyncEventArgs> OnReceiveFrom;
        [Description("每次异步连接断开时触发")]
        public event EventHandler<SocketAsyncEventArgs> OnDisconnect;
        [Description("每次异步连接请求有结果时触发")]
        public event EventHandler<SocketAsyncEventArgs> OnConnect;

        /// <summary>
        /// Ends a running WaitForData; each wait clears this flag on entry, so an earlier Stop has
        /// no effect.
        /// </summary>
        bool m_stop;
        public void Stop()
        {
            m_stop = true;
        }

        /// <summary>
        /// Each args object is created once and reused, with UserToken set to this socket, so every
        /// event's sender is the RSSocket itself.
        /// </summary>
        SocketAsyncEventArgs m_connectEventArg;
        SocketAsyncEventArgs m_sendEventArg;
        SocketAsyncEventArgs m_recvEventArg;
        /// <summary>
        /// True from posting a send until it completes, which keeps the single send args from being
        /// used twice.
        /// </summary>
        bool m_outSend;
        /// <summary>
        /// Set after one SendTo retry, so a second failure gives up; PostSendTo clears it.
        /// </summary>
        bool m_resend;
        /// <summary>
        /// Once set, completed receives stop reposting.
        /// </summary>
        bool m_closed;

        void onIOCompletedEvent(object sender, SocketAsyncEventArgs e)
        {
            switch (e.LastOperation)
            {
                case SocketAsyncOperation.Receive:
                    processReceive(e);
                    break;
                case SocketAsyncOperation.Send:
                    processSend(e);
                    break;
                case SocketAsyncOperation.ReceiveFrom:
                    processReceiveFrom(e);
                    break;
                case SocketAsyncOperation.SendTo:
                    processSendTo(e);
                    break;
                case SocketAsyncOperation.Connect:
                    processConnect(e);
                    break;
                default:
                    // The shown code posts only the five operations above; any other throws on the
                    // completion thread.
                    throw new ArgumentException("The last operation completed on the socket was not a receive or send");
            }
        }

        private void processConnect(SocketAsyncEventArgs e)
        {
            // On success, OnConnect runs before the receive loop is posted, so handlers can
            // prepare before the first OnReceive. A failed connect raises OnConnect too and starts
            // no receive; handlers tell the cases apart by e.SocketError.
            if (e.SocketError == SocketError.Success)
            {
                if (OnConnect != null)
                {
                    RSSocket newSock = (RSSocket)e.UserToken;
                    OnConnect(newSock, e);
                }
                // A false return means the operation finished synchronously and Completed will not
                // fire, so it is processed here; the same pattern follows each async call in this
                // class.
                if (!this.ReceiveAsync(m_recvEventArg))
                {
                    this.processReceive(m_recvEventArg);
                }
            }
            else
            {
                if (OnConnect != null)
                {
                    RSSocket newSock = (RSSocket)e.UserToken;
                    OnConnect(newSock, e);
                }
            }
        }



        private bool processSend(SocketAsyncEventArgs e)
        {
            // Cleared first so a new send can be posted whether this one succeeded or not. The
            // return value reaches a caller only when PostSend completed synchronously; after an
            // asynchronous completion it is dropped.
            this.m_outSend = false;
            if (e.SocketError == SocketError.Success)
            {
                return true;
            }
            else
            {
                if (OnDisconnect != null)
                {
                    RSSocket s = e.UserToken as RSSocket;
                    OnDisconnect(s, e);
                }
                // A failed send is treated as a lost connection: OnDisconnect is raised, then the
                // socket is closed.
                this.Close();
                return false;
            }

        }

        private void processReceive(SocketAsyncEventArgs e)
        {
            // Zero bytes with Success means the peer closed the connection, so that case falls to
            // the else branch like an error.
            if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
            {
                // ReceiveEx takes from m_asyncData under the same lock. Each completion is added
                // to what is not taken yet; past one receive buffer's worth the oldest bytes go.
                lock (this)
                {
                    m_asyncData.AddRange(e.Buffer.Skip(e.Offset).Take(e.BytesTransferred));
                    // Example: with a 4096-byte receive buffer, 4000 waiting bytes plus 300
                    // received make 4300, so the first 204 are dropped to leave 4096.
                    if (m_asyncData.Count > e.Buffer.Length)
                        m_asyncData.RemoveRange(0, m_asyncData.Count - e.Buffer.Length);
                    m_asyncAvailable = m_asyncData.Count;
                }
                
                // Copied to a local so that a handler removed between the check and the call, for
                // instance by WaitForData, does not leave a null to invoke.
                EventHandler<SocketAsyncEventArgs> onReceive = OnReceive;
                if (onReceive != null)
                {
                    RSSocket s = e.UserToken as RSSocket;
                    onReceive(s, e);
                }
                // The next receive reuses the same buffer, so OnReceive handlers must take the
                // data out of e before new data overwrites it.
                if (!m_closed)
                {
                    if (!this.ReceiveAsync(e))
                        processReceive(e);
                }

            }
            else
            {
                // OperationAborted comes from closing the socket locally, so no OnDisconnect is
                // raised for it.
                if (e.SocketError != SocketError.OperationAborted)
                {
                    if (OnDisconnect != null)
                    {
                        RSSocket s = e.UserToken as RSSocket;
                        OnDisconnect(s, e);
                    }
                    this.Close();
                }
            }
        }
        private bool processSendTo(SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
            {
                this.m_outSend = false;
                // Starts the ReceiveFrom loop on the shared receive args if that args has not yet
                // run a ReceiveFrom, so datagrams sent back after the first send are received
                // without a separate call.
                if (this.m_recvEventArg.LastOperation != SocketAsyncOperation.ReceiveFrom)
                {
                    if (!this.ReceiveFromAsync(this.m_recvEventArg))
                        processReceiveFrom(m_recvEventArg);
                }
                return true;
            }
            else
            {
                //rebuild sendto
                // On failure the same bytes are resent once to the same endpoint with a fresh args
                // object; when that fails too, m_outSend is cleared and the send gives up.
                if (m_resend)
                {
                    this.m_outSend = false;
                    return false;
                }
                m_resend = true;
                SocketAsyncEventArgs newResend = new SocketAsyncEventArgs();
                newResend.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
                newResend.UserToken = this;
                newResend.SetBuffer(e.Buffer, e.Offset, e.Count);
                newResend.RemoteEndPoint = e.RemoteEndPoint;
                // The retry args replaces m_sendEventArg, so later PostSendTo calls use it.
                m_sendEventArg = newResend;
                if (!this.SendToAsync(newResend))
                    return processSendTo(newResend);

                return true;

            }

        }
        private void processReceiveFrom(SocketAsyncEventArgs e)
        {
            if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
            {
                // e.RemoteEndPoint holds the sender of this datagram; the buffer is reused by the
                // next ReceiveFrom, so handlers must copy what they need.
                if (OnReceiveFrom != null)
                {
                    RSSocket s = e.UserToken as RSSocket;
                    OnReceiveFrom(s, e);
                }
                if (!m_closed && !this.ReceiveFromAsync(e))
                    processReceiveFrom(e);
            }
            else
            {
                // A zero-byte datagram ends the loop without reposting or raising an event.
                if (e.SocketError == SocketError.Success)
                    return;
                // Other errors repost without raising any event, so the UDP loop keeps running;
                // OperationAborted from a local close ends it.
                if (e.SocketError != SocketError.OperationAborted)
                {
                    if (!this.ReceiveFromAsync(e))
                        processReceiveFrom(e);
                }
            }
        }
        /// <summary>
        /// Setting this also gives the receive args a new buffer of the same size, and that size is
        /// the cap on the async queue in processReceive.
        /// </summary>
        public new int ReceiveBufferSize
        {
            get { return base.ReceiveBufferSize; }
            set
            {
                base.ReceiveBufferSize = value;
                m_recvEventArg.SetBuffer(new byte[value], 0, value);
            }
        }
        /// <summary>
        /// True once ConnectEx or PostConnect has started the TCP receive loop, which switches
        /// AvailableEx and ReceiveEx to the queue; Close and Dispose clear it.
        /// </summary>
        private bool m_asyncRecv;
        /// <summary>
        /// In async mode this is the byte count received and not taken yet (one receive buffer's
        /// worth at most), not what the OS has queued.
        /// </summary>
        public int AvailableEx
        {
            get
            {
                if (m_asyncRecv)
                    return m_asyncAvailable;
                else
                    return base.Available;
            }
        }

        public void ClearAvailableEx()
        {
            // Drops queued async bytes under the same lock the receive loop uses. In direct mode
            // it instead reads and discards, with one blocking Receive, whatever the socket holds
            // at this moment.
            lock (this)
            {
                m_asyncData.Clear();
                m_asyncAvailable = 0;
            }
            if (!m_asyncRecv)
            {
                if (Available > 0)
                {
                    byte[] buf = new byte[this.Available];
                     this.Receive(buf);
                }
            }
        }
        /// <summary>
        /// A free slot for the caller; nothing in this class reads it.
        /// </summary>
        public object UserObject { get; set; }

        public RSSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
            : base(addressFamily, socketType, protocolType)
        {
            // All three args send their completions to onIOCompletedEvent.
            m_connectEventArg=new SocketAsyncEventArgs();
            m_connectEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
            m_connectEventArg.UserToken = this;

            m_sendEventArg = new SocketAsyncEventArgs();
            m_sendEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
            m_sendEventArg.UserToken = this;
            m_outSend = false;

            m_recvEventArg = new SocketAsyncEventArgs();
            // The receive buffer starts at the socket's ReceiveBufferSize at construction, which
            // also sets the initial queue cap.
            m_recvEventArg.SetBuffer(new byte[ReceiveBufferSize], 0, ReceiveBufferSize);
            m_recvEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
            m_recvEventArg.UserToken = this;
            m_asyncData = new List<byte>();
            // ReceiveFromAsync needs a RemoteEndPoint to fill in, so a wildcard of the socket's
            // family is given; any family other than InterNetwork gets the IPv6 wildcard.
            if (addressFamily == AddressFamily.InterNetwork)
            {
                m_recvEventArg.RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
            }
            else
            {
                m_recvEventArg.RemoteEndPoint = new IPEndPoint(IPAddress.IPv6Any, 0);
            }
            m_asyncAvailable = 0;
        }
        public new void Close()
        {
            // m_closed is set before closing, so a receive that completes meanwhile does not post
            // the next one on the closed socket.
            m_closed = true;
            base.Close();
            // Afterwards AvailableEx and ReceiveEx go back to reading the socket directly.
            m_asyncRecv = false;
        }
        protected override void Dispose(bool disposing)
        {
            // Disposes the socket first, then the three args; m_sendEventArg may by now be the
            // retry args made in processSendTo.
            base.Dispose(disposing);
            this.m_sendEventArg.Dispose();
            this.m_recvEventArg.Dispose();
            m_connectEventArg.Dispose();
            m_asyncRecv = false;
            m_closed = true;
        }
        public void ConnectEx(IPEndPoint remoteEP)
        {
            // A blocking connect: a failure throws here, before any receive is posted or async
            // mode is set.
            this.Connect(remoteEP);
            if (!this.ReceiveAsync(m_recvEventArg))
                processReceive(m_recvEventArg);
            m_asyncRecv = true;
        }
        public void ConnectEx(string host, int port)
        {
            // IPAddress.Parse accepts only address literals; a host name throws FormatException.
            IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(host), port);
            ConnectEx(remoteEP);
        }
        private int m_asyncAvailable;
        private List<byte> m_asyncData;

        /// <summary>
        /// Async mode copies from the queue and never blocks, returning 0 when nothing is queued;
        /// direct mode is a plain blocking Socket.Receive. The argument checks mirror those of
        /// Socket.Receive.
        /// </summary>
        public int ReceiveEx(byte[] buffer, int offset, int size)
        {
            int nums;

            //异步接收
            if (m_asyncRecv)
            {
                if (buffer == null)
                {
                    throw new ArgumentNullException("buffer");
                }
                if (offset < 0 || offset > buffer.Length)
                {
                    throw new ArgumentOutOfRangeException("offset");
                }
                if (size < 0 || size > buffer.Length - offset)
                {
                    throw new ArgumentOutOfRangeException("size");
                }
                lock (this)
                {
                    // At most size bytes are taken; the rest stays for the next call.
                    size = Math.Min(size, m_asyncAvailable);
                    // Example: with 10 bytes queued and size 4, the oldest 4 are copied into
                    // buffer at offset, 6 remain, and the call returns 4.
                    m_asyncData.CopyTo(0, buffer, offset, size);
                    m_asyncData.RemoveRange(0, size);
                    m_asyncAvailable = m_asyncData.Count;
                    nums = size;
                }
            }
            else
            //同步接收
            {
                return this.Receive(buffer, offset, size, SocketFlags.None);
            }

            return nums;
        }
        /// <summary>
        /// OnReceive subscribers are detached while waiting and put back after it, even when
        /// ReceiveEx throws; the async receive loop keeps running. The timeout works in 20 ms
        /// steps as on the serial port. handleMessage is called each step to pump messages; the
        /// copy starts at offset in recv, with no length check beyond ReceiveEx's.
        /// </summary>
        public int WaitForData(byte[] recv, int offset, int millisecondsTimeout, EventHandler handleMessage = null)
        {
            // With a timeout of 100 it polls at 0, 20, …, 100, so it returns 0 after about 120 ms
            // if nothing arrives; it also returns 0 after Stop.
            int alltime = 0;
            m_stop = false;
            int count = 0;
            EventHandler<SocketAsyncEventArgs> h = this.OnReceive;
            // The queue keeps filling while handlers are detached, so bytes that arrive during the
            // wait are seen by AvailableEx.
            this.OnReceive = null;
            try
            {
                while (alltime <= millisecondsTimeout)
                {
                    if (m_stop)
                        break;
                    if (AvailableEx > 0)
                    {
                        // Takes all bytes queued at this moment, which may span more than one
                        // receive completion.
                        count = ReceiveEx(recv, offset, AvailableEx);
                        break;
                    }
                    if (handleMessage != null)
                        handleMessage(this, null);
                    Thread.Sleep(20);
                    alltime += 20;
                    if (AvailableEx > 0)
                    {
                        count = ReceiveEx(recv, offset, AvailableEx);
                        break;
                    }

                }
            }
            finally
            {
                this.OnReceive = h;
            }
            return count;
        }
        /// <summary>
        /// 非异步发送
        /// </summary>
        public int Send(string msg)
        {
            // Encodes as UTF-8 and sends with the blocking Socket.Send; the result counts bytes,
            // not characters.
            byte[] data = Encoding.UTF8.GetBytes(msg);
            return Send(data);
        }

        public void PostConnect(string host, int port)
        {
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(host), port);
            PostConnect(endpoint);
        }
        public void PostConnect(IPEndPoint remoteEndPoint)
        {
            m_connectEventArg.RemoteEndPoint = remoteEndPoint;
            // A failed connection is reported through OnConnect with e.SocketError set.
            if (!this.ConnectAsync(m_connectEventArg))
            {
                processConnect(m_connectEventArg);
            }
            // Set right after posting, before the connect completes, so AvailableEx and ReceiveEx
            // read the queue from now on.
            m_asyncRecv = true;
        }
        /// <summary>
        /// 异步发送
        /// </summary>
        public bool PostSend(string msg)
        {
            byte[] data = Encoding.UTF8.GetBytes(msg);
            return PostSend(data, 0, data.Length);
        }
        public bool PostSend(byte[] buffer, int offset, int len)
        {
            // Returns false without sending when the socket is closed or a previous send is
            // pending, and the caller must retry later. True means the send was posted, or
            // completed successfully at once.
            if (m_closed)
                return false;
            if (this.m_outSend)
            {
                return false;
            }
            else
            {
                this.m_outSend = true;
                // The args refers to the caller's array, so that array must stay unchanged until
                // the send completes.
                this.m_sendEventArg.SetBuffer(buffer, offset, len);
                if (!this.SendAsync(m_sendEventArg))
                {
                    return processSend(m_sendEventArg);
                }
            }
            return true;
        }
        public bool PostSendTo(string msg, string host, int port)
        {
            byte[] data = Encoding.UTF8.GetBytes(msg);
            IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Parse(host), port);
            return PostSendTo(data, 0, data.Length, remoteEndPoint);
        }
        public bool PostSendTo(string msg, IPEndPoint remoteEndPoint)
        {
            byte[] data = Encoding.UTF8.GetBytes(msg);
            return PostSendTo(data, 0, data.Length, remoteEndPoint);
        }
        public bool PostSendTo(byte[] buffer, int offset, int len, string host, int port)
        {
            IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Parse(host), port);
            return PostSendTo(buffer, offset, len, remoteEndPoint);
        }
        public bool PostSendTo(byte[] buffer, int offset, int len, IPEndPoint remoteEndPoint)
        {
            if (this.m_outSend)
            {
                return false;
            }
            else
            {
                this.m_outSend = true;
                // Resets the retry allowance, so each call gets one resend on failure.
                m_resend = false;
                this.m_sendEventArg.SetBuffer(buffer, offset, len);
                this.m_sendEventArg.RemoteEndPoint = remoteEndPoint;
                // As with PostSend, true means the send was posted; a synchronous completion
                // returns processSendTo's result, which may include the retry.
                if (!this.SendToAsync(m_sendEventArg))
                {
                    return processSendTo(m_sendEventArg);
                }
                return true;
            }
        }

    }
}
