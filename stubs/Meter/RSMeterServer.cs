// Device stand-in: serves each TCP connection on 127.0.0.1 as one line to one meter. The meter's
// registers live in one RSMeterRegisters per server, so what one connection writes the next reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BelnoRel.Stubs.Meter
{
    public class RSMeterServer : IDisposable
    {
        readonly TcpListener m_listener;
        readonly string m_protocol;
        readonly List<TcpClient> m_clients = new List<TcpClient>();
        public readonly RSMeterRegisters Registers = new RSMeterRegisters();
        public int Port { get; private set; }

        /// <summary>
        /// Port 0 takes a free port; Port then tells which.
        /// </summary>
        public RSMeterServer(string protocol, int port = 0)
        {
            m_protocol = protocol;
            createSession();
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            new Thread(accept) { IsBackground = true }.Start();
        }

        RSMeterSession createSession()
        {
            switch (m_protocol)
            {
                case "dlt645": return new RSMeter645(Registers);
                case "dlt698": return new RSMeter698(Registers);
                case "dlms": return new RSMeterDLMS(Registers);
                case "iec": return new RSMeterIEC(Registers);
            }
            throw new ArgumentException("unknown protocol " + m_protocol);
        }

        void accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    lock (m_clients)
                        m_clients.Add(client);
                    RSMeterSession session = createSession();
                    new Thread(() => session.Run(client.GetStream())) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            m_listener.Stop();
            lock (m_clients)
                foreach (TcpClient c in m_clients)
                    c.Close();
        }
    }

    /// <summary>
    /// One line to the meter: bytes are gathered into m_rx, and Process takes whole requests out
    /// of it and answers them.
    /// </summary>
    public abstract class RSMeterSession
    {
        protected readonly List<byte> m_rx = new List<byte>();
        protected readonly RSMeterRegisters m_reg;
        Stream m_stream;

        protected RSMeterSession(RSMeterRegisters registers)
        {
            m_reg = registers;
        }

        public void Run(Stream stream)
        {
            m_stream = stream;
            byte[] buf = new byte[4096];
            try
            {
                int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    for (int i = 0; i < n; i++)
                        m_rx.Add(buf[i]);
                    lock (m_reg)
                        Process();
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        protected abstract void Process();

        /// <summary>
        /// Takes the next whole frame from 0x68 to 0x16 out of m_rx, skipping what comes before it;
        /// null while none is whole. length tells a frame's size from its first head bytes, or -1
        /// when they begin no frame.
        /// </summary>
        protected byte[] TakeFrame(int head, Func<List<byte>, int> length)
        {
            while (true)
            {
                int start = m_rx.IndexOf(0x68);
                if (start < 0)
                {
                    m_rx.Clear();
                    return null;
                }
                m_rx.RemoveRange(0, start);
                if (m_rx.Count < head)
                    return null;
                int total = length(m_rx);
                if (total < 0 || (m_rx.Count >= total && m_rx[total - 1] != 0x16))
                {
                    m_rx.RemoveAt(0);
                    continue;
                }
                if (m_rx.Count < total)
                    return null;
                byte[] frame = m_rx.GetRange(0, total).ToArray();
                m_rx.RemoveRange(0, total);
                return frame;
            }
        }

        protected void Send(byte[] buf)
        {
            m_stream.Write(buf, 0, buf.Length);
        }
    }
}
