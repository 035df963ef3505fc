/*
 * Groups the state of one connection: its socket, receive and send args, remote endpoint, Closed
 * and OutSend flags, and a free UserObject. Nothing here fills these members; the owner sets them,
 * and Dispose releases them.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace BelnoRel.Sockets
{
    /// <summary>
    /// 服务端接受时用
    /// </summary>
    public class RSSocketToken : IDisposable
    {

        public object UserObject { get; set; }

        public IPEndPoint RemoteEndPoint { get; set; }

        public bool Closed { get; set; }

        internal Socket Socket { get; set; }


        public SocketAsyncEventArgs RecvEventArg { get; set; }


        internal SocketAsyncEventArgs SendEventArg { get; set; }


        internal bool OutSend { get; set; }

        public RSSocketToken()
        {
            OutSend = false;
            Closed = false;
        }


        public void Dispose()
        {
            // Marks the token closed first, then closes and disposes whatever was set, skipping
            // null members.
            Closed = true;
            if (Socket != null)
            {
                Socket.Close();
                Socket.Dispose();
            }

            if (RecvEventArg != null)
                RecvEventArg.Dispose();
            if (SendEventArg != null)
                SendEventArg.Dispose();
        }
    }
}
