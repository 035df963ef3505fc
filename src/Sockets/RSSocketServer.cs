/*
 * Runs a TCP or UDP server on SocketAsyncEventArgs. For TCP, Start listens on a socket with five
 * outstanding accepts; for UDP, it binds a socket with Backlog pairs of receive and send args.
 * Every completion goes through onIOCompletedEvent to a process method. An accepted client gets a
 * token with its own receive and send args, is stored in m_tokenList, announced by OnAccept and
 * then read in a loop that raises OnReceive. Closing goes through closeClientSocket, which removes
 * the token under a lock so each client is closed once, and UDP sends borrow args from a pool
 * guarded by a lock on m_listenToken.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;

namespace BelnoRel.Sockets
{
    /// <summary>
    /// 通过扩展SocketAsyncEventArgs对象的方式实现一个统一、简易的套接字网络通信框架
    /// 从设计来看，这是一个类似于Iocp通信模型的组件
    /// 
    /// 使用方法：
    /// 1，创建RSSocketServer对象
    /// 2，根据需要，为OnReceive、OnReceiveFrom、OnAccept、OnClose等事件添加处理函数
    /// 3，调用Start()方法启动，至此服务已经运行
    /// 
    /// 注意：
    /// 1，当客户端关闭连接（比如关闭输入端输出端），或者网络由于物理原因造成的链路中断等都会导致不同时期的引发异常，
    /// 此时可能是Send出现异常（比如网络中断），可能是Reveice出现异常（比如客户端关闭连接），也有可能是系统错误导致
    /// 2，根据源码中的调用方式，在Receive或者Send中产生异常，都可以调用CloseSocket(token)方法来关闭一个活动连接，
    /// 从而保证所有的处理都在一个地方实现，使得系统更加稳定
    /// （其实也可以通过检测token.RecvEventArg.BytesTransferred == 0来判断一个连接是否还活着，但是就不知道是什么原因导致的了）
    /// 3，当使用一个UDP协议的服务时，创建服务的方式和TCP协议开始的代码是一样的，但是想要发送和接收数据结构和TCP协议不同，
    /// 需要使用OnReceiveFrom事件来合适的收取数据和PostSendTo()方法来合适的发送数据
    /// </summary>
    [DefaultEvent("OnAccept")]
    public class RSSocketServer : Component
    {
        /// <summary>
        /// 服务使用的主机名称或者IP地址信息
        /// </summary>
        [Browsable(true)]
        [Description("服务使用的主机名称或者IP地址信息")]
        public IPEndPoint LocalEndPoint { get; private set; }

        /// <summary>
        /// 每次有新的连接请求时触发
        /// </summary>
        [Description("每次有新的连接请求时触发")]
        public event EventHandler<RSSocketToken> OnAccept;

        /// <summary>
        /// 每次活动连接有消息需要处理时触发
        /// </summary>
        [Description("每次活动连接有消息需要处理时触发")]
        public event EventHandler<RSSocketToken> OnReceive;

        /// <summary>
        /// 每次UDP协议有消息需要处理时触发
        /// </summary>
        [Description("每次UDP协议有消息需要处理时触发")]
        public event EventHandler<SocketAsyncEventArgs> OnReceiveFrom;

        /// <summary>
        /// 每次活动连接关闭时触发
        /// </summary>
        [Description("每次活动连接关闭时触发")]
        public event EventHandler<RSSocketToken> OnClose;

        /// <summary>
        /// 每次服务内部出现异常时触发
        /// </summary>
        [Description("每次服务内部出现异常时触发")]
        public event EventHandler<string> OnException;

        /// <summary>
        /// 为每一个活动的连接分配的接收缓存大小
        /// </summary>
        [Browsable(true)]
        [Description("为每一个活动的连接分配的接收缓存大小")]
        public int ReceiveBufferSize { get; set; }

        /// <summary>
        /// TCP Listen监听允许的积压数量，数值越大吞吐量越大,UDP 服务中表示启动的异步接收器的数量
        /// </summary>
        [Browsable(true)]
        [Description("TCP Listen监听允许的积压数量，数值越大吞吐量越大,UDP 服务中表示启动的异步接收器的数量")]
        public int Backlog { get; set; }

        /// <summary>
        /// 当前维持的连接字典
        /// </summary>
        private Dictionary<RSSocketToken, RSSocketToken> m_tokenList = new Dictionary<RSSocketToken, RSSocketToken>(100);
        /// <summary>
        /// Holds the listening TCP socket or the bound UDP socket. Null means stopped, which
        /// startAccept and processSendTo check. PostSendTo and processSendTo also lock on this
        /// object.
        /// </summary>
        private RSSocketToken m_listenToken = null;
        /// <summary>
        /// Accept args created by startAccept; they are kept here only so Stop can dispose them.
        /// </summary>
        private List<SocketAsyncEventArgs> m_acceptList = new List<SocketAsyncEventArgs>();
        /// <summary>
        /// One receive arg per Backlog slot in UDP mode; they are kept only for disposal in Stop.
        /// </summary>
        private List<SocketAsyncEventArgs> m_recvfromList = new List<SocketAsyncEventArgs>();
        /// <summary>
        /// Pool of idle SendTo args. PostSendTo takes the first one and processSendTo puts it back,
        /// so at most Backlog datagram sends are in flight at once.
        /// </summary>
        private List<SocketAsyncEventArgs> m_sendtoList = new List<SocketAsyncEventArgs>();

        /// <summary>
        /// 当前活动的Client数量
        /// </summary>
        [Browsable(false)]
        [Description("当前活动的Client数量")]
        public int ClientCount { get { return m_tokenList.Count; } }

        /// <summary>
        /// 服务是否正在运行，已经被激活
        /// </summary>
        [Browsable(true)]
        [Description("服务是否正在运行，已经被激活")]
        public bool Active { get; private set; }

        /// <summary>
        /// Defaults: the end point is the first string from RSTools.GetLocalIp parsed as an
        /// address, on port 7000. Start replaces this with its own end point.
        /// </summary>
        public RSSocketServer()
        {
            this.LocalEndPoint = new IPEndPoint(IPAddress.Parse(RSTools.GetLocalIp()[0]), 7000);
            this.m_tokenList = new Dictionary<RSSocketToken, RSSocketToken>(100);
            this.m_acceptList = new List<SocketAsyncEventArgs>();
            this.m_recvfromList = new List<SocketAsyncEventArgs>();
            this.m_sendtoList = new List<SocketAsyncEventArgs>();
            // Receive buffers are allocated when a connection is accepted or when UDP receivers
            // are created. A later change to this size affects only TCP connections accepted
            // afterwards.
            this.ReceiveBufferSize = 2048;
            this.Active = false;
            this.Backlog = 200;
        }

        /// <summary>
        /// 当I/O操作完成后将触发一次该函数，这表示I/O操作已经成功完成，每次发起一个异步请求操作之后就会触发一次该函数的调用以处理请求结果
        /// </summary>
        /// <param name="sender">发起异步I/O操作的实体，即SocketAsyncEventArgs对象</param>
        /// <param name="e">一个SocketAsyncEventArgs对象</param>
        private void onIOCompletedEvent(object sender, SocketAsyncEventArgs e)
        {
            // OK，到这里已经成功完成了一次异步的I/O操作
            switch (e.LastOperation)
            {
                // Each arg is reused for one kind of operation, so LastOperation alone picks the
                // handler.
                case SocketAsyncOperation.Accept:
                    // 如果是一次异步的Accept监听操作
                    processAccept(e);
                    break;
                case SocketAsyncOperation.Receive:
                    // 如果是一次异步的Receive读操作
                    processReceive(e);
                    break;
                case SocketAsyncOperation.Send:
                    // 如果是一次异步的Send写操作
                    processSend(e);
                    break;
                case SocketAsyncOperation.ReceiveFrom:
                    // 如果是一次异步的ReceiveFrom读操作
                    processReceiveFrom(e);
                    break;
                case SocketAsyncOperation.SendTo:
                    // 如果是一次异步的SendTo写操作
                    processSendTo(e);
                    break;
                // Any other operation throws, and nothing in this method catches it.
                default:
                    // 如果不是上述几种操作，将会抛出异常，对于这里的实现机制来说这都是非法的和不允许的
                    throw new ArgumentException("The last operation completed on the socket was not a receive or send");
            }
        }

        /// <summary>
        /// Returns true on success. The result matters only when PostSend called this because the
        /// send completed synchronously; on an async completion the return value is dropped.
        /// </summary>
        private bool processSend(SocketAsyncEventArgs e)
        {
            RSSocketToken token = (RSSocketToken)e.UserToken;
            // OutSend is cleared first, on success and failure alike, so PostSend accepts the next
            // message as soon as this one completes.
            token.OutSend = false;
            try
            {
                // 检查I/O操作是否顺利完成，未顺利完成时关闭连接
                if (e.SocketError == SocketError.Success)
                {
                    return true;
                }
                else
                {
                    // A failed send closes the connection with notify left true, so OnClose fires.
                    closeClientSocket(token);
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, "processSend: " + ex.Message + "\r\n" + ex.StackTrace);
            }

            return false;
        }

        private void processReceive(SocketAsyncEventArgs e)
        {
            // 取出当前异步操作的SocketAsyncEventArgs对象中的用户定义的状态数据token
            RSSocketToken token = (RSSocketToken)e.UserToken;

            // The loop ends on zero bytes (the peer shut down its side) or on an error, and either
            // case closes the client. For example, a graceful peer close gives BytesTransferred 0
            // with Success, so OnClose fires. OperationAborted, as when the socket is closed
            // locally, closes without OnClose.
            try
            {
                // 检查I/O操作是否真的是顺利完成，以及对方是否还处于连接状态
                // 处理异常： 如果BytesTransferred == 0表示客户端已经关闭，需要关闭服务器端，进行套接字的关闭和I/O操作的释放
                while (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
                {
                    // Handlers read the data through the token's RecvEventArg buffer and
                    // BytesTransferred. The buffer is reused by the next ReceiveAsync right after
                    // the handler returns, so a handler must copy whatever it keeps.
                    OnReceive?.Invoke(this, token);

                    // 连接已关闭，或者下一次接收已异步挂起时退出，同步完成时继续处理
                    if (token.Closed || token.Socket.ReceiveAsync(e))
                    {
                        // ReceiveAsync returning true means the receive is pending and will come
                        // back through onIOCompletedEvent. A false result (synchronous completion)
                        // loops here instead of recursing. Checking Closed first stops a token
                        // flagged closed from posting again.
                        return;
                    }
                }

                // 处理断开，操作被中止时不触发OnClose事件
                closeClientSocket(token, e.SocketError != SocketError.OperationAborted);
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, "processReceive: " + ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        private bool processSendTo(SocketAsyncEventArgs e)
        {
            // 取出当前异步操作的SocketAsyncEventArgs对象中的用户定义的状态数据token,获得信息
            RSSocketToken token = (RSSocketToken)e.UserToken;

            // 把发送对象放回缓存，以备重复利用
            RSSocketToken m_listenSocket = m_listenToken;
            // Locks on m_listenToken, the same object PostSendTo locks on, so the pool list is
            // never changed from two threads at once. After Stop there is no pool to return to.
            if (m_listenSocket != null)
            {
                // When PostSendTo completed synchronously, this thread already holds the same
                // lock; C# locks are reentrant, so this does not block.
                lock (m_listenSocket)
                {
                    // The arg returns to the pool before its result is checked, so a failed send
                    // still frees its slot.
                    m_sendtoList.Add(e);
                }
            }

            try
            {
                // 检查I/O操作是否真的是顺利完成
                bool rv = false;
                // There is no retry on failure. The bool reaches a caller only through the
                // synchronous path of PostSendTo.
                if (e.SocketError == SocketError.Success)
                {
                    rv = true;
                }
                else
                {
                    rv = false;
                }

                return rv;
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, "processSendTo: " + ex.Message + "\r\n" + ex.StackTrace);
                // 不用关闭，因为udp是无连接的
            }

            return false;
        }

        private void processReceiveFrom(SocketAsyncEventArgs e)
        {
            // 取出当前异步操作的SocketAsyncEventArgs对象中的用户定义的状态数据token,获得信息
            RSSocketToken token = (RSSocketToken)e.UserToken;

            try
            {
                // UDP是无连接的，出错时只要不是操作被中止，就继续投递下一次接收
                while (true)
                {
                    // OnReceiveFrom gets the arg itself: RemoteEndPoint holds the sender and the
                    // buffer holds BytesTransferred bytes. The buffer is reused right after the
                    // handler returns.
                    if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
                    {
                        OnReceiveFrom?.Invoke(this, e);
                    }
                    else if (e.SocketError == SocketError.OperationAborted)
                    {
                        // OperationAborted retires this receiver for good. Other errors and empty
                        // datagrams are skipped, and the receive is posted again.
                        break;
                    }

                    // 下一次接收已异步挂起时退出，同步完成时继续处理
                    if (token.Socket.ReceiveFromAsync(e))
                    {
                        // A pending receive returns later through onIOCompletedEvent; a
                        // synchronous one is handled by the next loop pass.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, "processReceiveFrom: " + ex.Message + "\r\n" + ex.StackTrace);
                // 不用处理，因为UDP是无连接的无状态的，不需要维护一个长连接
            }
        }

        /// <summary>
        /// 处理一个监听Accept操作完成的信息
        /// </summary>
        /// <param name="e"></param>
        private void processAccept( SocketAsyncEventArgs e)
        {
            // On any error except ConnectionReset this accept arg is not posted again, so the
            // number of outstanding accepts drops by one. An exception caught below also skips
            // startAccept.
            try
            {
                // 检查I/O操作是否真的是顺利完成和未关闭当前节点
                if (e.SocketError != SocketError.Success)
                {
                    // 没有顺利完成Accept，什么也不做，不再继续下一次Accept
                    // 但由于是异步操作，所以可以直接进行下一次异步操作
                    if (e.SocketError == SocketError.ConnectionReset)
                    {   // 双方不是安全退出时会导致这个错误，所以这个错误需要特殊处理（其实和Receive时使用ShutDown关闭是一样性质的异常）
                        // 直接进行下一次Accept
                        startAccept(e);
                    }

                    return;
                }

                // 接收客户端的套接字
                RSSocketToken token = new RSSocketToken();
                token.Socket = e.AcceptSocket;
                token.RemoteEndPoint = (IPEndPoint)e.AcceptSocket.RemoteEndPoint;

                // 创建接收网络数据的SocketAsyncEventArgs对象
                token.RecvEventArg = new SocketAsyncEventArgs();
                // Each connection owns its receive buffer, sized from ReceiveBufferSize at accept
                // time.
                token.RecvEventArg.SetBuffer(new byte[ReceiveBufferSize], 0, ReceiveBufferSize);
                token.RecvEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
                token.RecvEventArg.UserToken = token;

                // 创建发送网络数据的SocketAsyncEventArgs对象
                token.SendEventArg = new SocketAsyncEventArgs();
                // The send arg gets no buffer here; PostSend sets one for every message.
                token.SendEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
                token.SendEventArg.UserToken = token;

                // 加入连接列表
                lock (m_tokenList)
                {
                    // The token is registered before OnAccept, so CloseSocket called from inside
                    // the handler finds and closes it.
                    m_tokenList.Add(token, token);
                }
                OnAccept?.Invoke(this, token);
                // 应当在启动下一次Accept前，先进行Recv投递通知操作，这样已经连接的客户端可以发送消息过来的消息的同时，可以处理下一次的Accept连接
                if (!token.Closed)
                {
                    // Receiving starts before the next accept is posted. A synchronous completion
                    // is processed inline, so OnReceive can run before startAccept.
                    if (!token.Socket.ReceiveAsync(token.RecvEventArg))
                    {
                        processReceive(token.RecvEventArg);
                    }
                }
                
                // 把当前的Accept再次放到等待请求数列中
                startAccept(e);
            }
            catch(Exception ex)
            {
                OnException?.Invoke(this, "processAccept: " + ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// 这一步是启动一个异步Accept，假设此时没有用户连接，那么，这个异步请求就会挂起，直到有客户端Connect()或者ConnectAsync()
        /// </summary>
        /// <param name="acceptEventArg"></param>
        private void startAccept(SocketAsyncEventArgs acceptEventArg)
        {
            // m_listenToken == null表示服务已经停止，此时不应该继续投递Accept请求
            if (m_listenToken == null) 
            {
                // Stop sets m_listenToken to null, so accept args that complete after Stop are not
                // reposted.
                return; 
            }

            // Only Start passes null, and each such call adds one new arg to m_acceptList.
            if (acceptEventArg == null)
            {
                // 第一次投递某个Accept时进入此
                acceptEventArg = new SocketAsyncEventArgs();
                acceptEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
                // 监听socket
                // 用户自定义数据
                acceptEventArg.UserToken = m_listenToken;
                m_acceptList.Add(acceptEventArg);
            }
            else
            {
                // 如果不是第一次投递某个Accept，说明服务器此时正在运行且这个Accept已经处理过一个连接请求了
                // 这样就需要让这个异步请求继续处于等待状态，等待下一个客户端的连接请求，所以这里一定要把AcceptSocket重置为一个空的Socket
                acceptEventArg.AcceptSocket = null;
            }

            // A synchronous accept is processed inline, and processAccept calls startAccept again,
            // so a run of immediate accepts recurses through these two methods.
            if (!m_listenToken.Socket.AcceptAsync(acceptEventArg))
            {
                // 同步完成时直接处理这次Accept
                processAccept(acceptEventArg);
            }
        }

        /// <summary>
        /// notify controls only whether OnClose is raised; removal and disposal happen either way.
        /// </summary>
        private void closeClientSocket(RSSocketToken token, bool notify = true)
        {
            // avoid repeat close
            lock (m_tokenList)
            {
                // 这里应该先锁住m_tokenList
                // 从连接列表中移除成功才进行关闭，从而保证一个客户端只实际上的关闭一次
                if (!m_tokenList.Remove(token))
                {
                    return;
                }
            }

            // Exceptions from Dispose are swallowed so that OnClose can still be raised.
            try
            {
                // 彻底关闭
                token.Dispose();
            }
            catch
            {
            }

            // 只处理被动关闭的OnClose事件
            // 设置为false的情况有：主动调用CloseSocket关闭，或者接收操作被中止
            if (notify)
            {
                // By the time OnClose runs, the token is out of m_tokenList and token.Dispose has
                // already run.
                OnClose?.Invoke(this, token);
            }
        }

        #region -------------------------------------------------------User Operate--------------------------------------------------------

        /// <summary>
        /// 启动服务
        /// </summary>
        public void Start(string host, int port, ProtocolType pt = ProtocolType.Tcp)
        {
            // IPAddress.Parse accepts only an address literal; a host name throws FormatException.
            Start(new IPEndPoint(IPAddress.Parse(host), port), pt);
        }
        public void Start(IPEndPoint ep, ProtocolType pt = ProtocolType.Tcp)
        {
            // A second Start is refused until Stop sets Active back to false.
            if (Active)
                throw new Exception("Service has been activated!");

            this.LocalEndPoint = ep;
            this.m_listenToken = new RSSocketToken();

            // Any protocol other than Tcp takes the UDP branch.
            if (pt == ProtocolType.Tcp)
            {
                this.m_listenToken.Socket = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                this.m_listenToken.Socket.Bind(ep);
                this.m_listenToken.Socket.Listen(Backlog);

                // 初始化投递Accept异步投递数量
                startAccept(null);
                // Five accepts are posted whatever Backlog is; Backlog only sets the listen queue
                // length.
                startAccept(null);
                startAccept(null);
                startAccept(null);
                startAccept(null);
            }
            else
            {
                this.m_listenToken.Socket = new Socket(ep.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                this.m_listenToken.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                this.m_listenToken.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                if (ep.AddressFamily == AddressFamily.InterNetwork)
                {
                    // 在网际协议(IP)头中设置“不分段”(Don't Fragment, DF) 标志。
                    this.m_listenToken.Socket.DontFragment = true;
                }
                this.m_listenToken.Socket.EnableBroadcast = true;
                this.m_listenToken.Socket.Ttl = 5;
                this.m_listenToken.Socket.Bind(ep);

                // In UDP mode Backlog counts receivers, and each one has its own buffer. With the
                // defaults that is 200 × 2048 = 409,600 bytes, plus 200 send args for the SendTo
                // pool.
                for (int ii = 0; ii < Backlog; ii++)
                {
                    SocketAsyncEventArgs recvArg = new SocketAsyncEventArgs();
                    recvArg.SetBuffer(new byte[ReceiveBufferSize], 0, ReceiveBufferSize);
                    // 用户自定义数据
                    recvArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
                    recvArg.UserToken = m_listenToken;
                    m_recvfromList.Add(recvArg);

                    
                    SocketAsyncEventArgs sendArg = new SocketAsyncEventArgs();
                    // 用户自定义数据
                    sendArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
                    sendArg.UserToken = m_listenToken;
                    m_sendtoList.Add(sendArg);

                    // ReceiveFromAsync needs RemoteEndPoint set before posting, and it fills the
                    // field with each sender's address. The wildcard end point matches the
                    // socket's address family.
                    if (ep.AddressFamily == AddressFamily.InterNetwork)
                    {
                        recvArg.RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    }
                    else if (ep.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        recvArg.RemoteEndPoint = new IPEndPoint(IPAddress.IPv6Any, 0);
                    }

                    // A synchronous completion is handled inline, so OnReceiveFrom can fire before
                    // Start returns and before Active is true.
                    if (!this.m_listenToken.Socket.ReceiveFromAsync(recvArg))
                    {
                        processReceiveFrom(recvArg);
                    }
                }
            }

            this.Active = true;
        }

        /// <summary>
        /// Send Message
        /// </summary>
        /// <param name="token"></param>
        /// <param name="msg"></param>
        public bool PostSend(RSSocketToken token, string msg)
        {
            // The text is encoded as UTF-8, with no length prefix or terminator added.
            Byte[] buffer = Encoding.UTF8.GetBytes(msg);
            return PostSend(token, buffer, 0, buffer.Length);
        }

        /// <summary>
        /// 投递一个发送消息
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public bool PostSend(RSSocketToken token, Byte[] buffer, int offset, int len)
        {
            try
            {
                // Returns false without sending when the token is flagged closed.
                if (token.Closed)
                {
                    return false;
                }

                // Only one send per connection may be in flight. A call made while one is pending
                // returns false and the message is not queued, so the caller has to retry.
                if (token.OutSend)
                {
                    return false;
                }
                
                token.OutSend = true;
                token.SendEventArg.SetBuffer(buffer, offset, len);
                // A synchronous send gets its result from processSend, which also clears OutSend.
                if (!token.Socket.SendAsync(token.SendEventArg))
                {
                    // 同步发送时处理数据
                    return processSend(token.SendEventArg);
                }
                // True means the send was posted, not that it was delivered.
                return true;
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, "PostSend: " + ex.Message + "\r\n" + ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// 投递一个SendTo操作
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="remoteEndPoint"></param>
        /// <returns></returns>
        public bool PostSendTo(string msg, IPEndPoint remoteEndPoint)
        {
            Byte[] buffer = Encoding.UTF8.GetBytes(msg);
            return PostSendTo(buffer, 0, buffer.Length, remoteEndPoint);
        }

        /// <summary>
        /// 投递一个SendTo操作
        /// </summary>
        /// <param name="buffer"></param>
        public bool PostSendTo(Byte[] buffer, int offset, int len, IPEndPoint remoteEndPoint)
        {
            // The lock keeps two callers from taking the same pooled arg.
            lock (m_listenToken)
            {
                if (m_listenToken.Closed)
                {
                    return false;
                }

                // An empty pool means every send arg is in flight, so the call fails instead of
                // waiting.
                if (m_sendtoList.Count <= 0)
                {
                    return false;
                }

                SocketAsyncEventArgs sendArg = m_sendtoList[0];
                m_sendtoList.RemoveAt(0);

                sendArg.SetBuffer(buffer, offset, len);
                sendArg.RemoteEndPoint = remoteEndPoint;
                // On a synchronous completion, processSendTo puts the arg back in the pool and its
                // result is returned.
                if (!this.m_listenToken.Socket.SendToAsync(sendArg))
                {
                    return processSendTo(sendArg);
                }
            }

            // True means the datagram was posted.
            return true;
        }

        /// <summary>
        /// 关闭当前连接
        /// </summary>
        public void CloseSocket(RSSocketToken token)
        {
            // A local close raises no OnClose. Because the token is removed here, a later failing
            // receive on it also ends without OnClose.
            closeClientSocket(token, false);
        }

        /// <summary>
        /// 关闭服务，关闭后会关闭每一个活动的连接
        /// </summary>
        public void Stop()
        {
            if (m_listenToken != null)
            {
                // Clearing m_listenToken first stops startAccept from reposting accepts and stops
                // processSendTo from returning args to the pool.
                m_listenToken.Dispose();
                m_listenToken = null;

                foreach (SocketAsyncEventArgs e in m_acceptList)
                {
                    e.Dispose();
                }
                foreach (SocketAsyncEventArgs e in m_recvfromList)
                {
                    e.Dispose();
                }
                foreach (SocketAsyncEventArgs e in m_sendtoList)
                {
                    e.Dispose();
                }

                m_acceptList.Clear();
                m_recvfromList.Clear();
                m_sendtoList.Clear();
            }

            // Clients are only flagged and shut down here, not passed through closeClientSocket,
            // so OnClose is not raised. Their pending receives then complete, find no entry in
            // m_tokenList and return quietly.
            lock (m_tokenList)
            {
                foreach (var kv in m_tokenList)
                {
                    kv.Value.Closed = true;
                    kv.Value.Socket.Shutdown(SocketShutdown.Both);
                }
                m_tokenList.Clear();
            }
            // Setting Active to false allows Start to be called again.
            Active = false;
        }
        #endregion 
    }
}
