using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using BelnoRel.Stubs.Meter;

namespace BelnoRel.Tests
{
    /// <summary>
    /// A serial line made of ptys by socat: two ends (Path and Peer), or one end bridged to a TCP
    /// port on this machine. Disposing ends the socat process.
    /// </summary>
    public sealed class SerialLine : IDisposable
    {
        readonly Process m_socat;
        public readonly string Path;
        public readonly string Peer;

        public SerialLine(int tcpPort = 0)
        {
            string dir = System.IO.Path.GetTempPath();
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            Path = System.IO.Path.Combine(dir, "tty" + id + "a");
            Peer = tcpPort == 0 ? System.IO.Path.Combine(dir, "tty" + id + "b") : null;
            string other = tcpPort == 0 ? "pty,raw,echo=0,link=" + Peer : "tcp:127.0.0.1:" + tcpPort;
            m_socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Path + " " + other) { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(Path) && (Peer == null || File.Exists(Peer))); i++)
                Thread.Sleep(20);
        }

        /// <summary>
        /// Mono's SerialPort never raises DataReceived; this raises it as the operating system
        /// would, through the port's own OnDataReceived.
        /// </summary>
        public static void RaiseDataReceived(SerialPort port)
        {
            object args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { SerialData.Chars }, null);
            typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(SerialDataReceivedEventArgs) }, null).Invoke(port, new[] { args });
        }

        public void Dispose()
        {
            if (!m_socat.HasExited)
                m_socat.Kill();
            m_socat.WaitForExit();
            m_socat.Dispose();
        }
    }

    /// <summary>
    /// A meter stand-in on a free port with a serial line bridged to it.
    /// </summary>
    public sealed class MeterLine : IDisposable
    {
        public readonly RSMeterServer Meter;
        public readonly SerialLine Line;

        public MeterLine(string protocol)
        {
            Meter = new RSMeterServer(protocol);
            Line = new SerialLine(Meter.Port);
        }

        public void Dispose()
        {
            Line.Dispose();
            Meter.Dispose();
        }
    }
}
