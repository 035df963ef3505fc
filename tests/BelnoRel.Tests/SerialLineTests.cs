/*
 * Exercises RSSerial waits over a socat pty pair. Each test gets a fresh pair with one opened
 * RSSerial on each end, and Dispose closes both before ending socat. The tests cover reading into
 * a buffer, waiting without reading, ending a wait with Stop, DataReceived being held back during
 * a wait, and whether a wait pumps Windows Forms messages.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelnoRel.Serial;
using Xunit;

namespace BelnoRel.Tests
{
    public class SerialLineTests : IDisposable
    {
        readonly SerialLine m_line = new SerialLine();
        readonly RSSerial m_port = new RSSerial();
        readonly RSSerial m_peer = new RSSerial();

        public SerialLineTests()
        {
            m_port.PortName = m_line.Path;
            m_port.Open();
            m_peer.PortName = m_line.Peer;
            m_peer.Open();
        }

        public void Dispose()
        {
            m_port.Close();
            m_peer.Close();
            m_line.Dispose();
        }

        [Fact]
        public void WaitForDataReturnsWhatThePeerWrote()
        {
            m_peer.Write(new byte[] { 0x68, 0x01, 0x16 }, 0, 3);
            byte[] buf = new byte[5];
            // The bytes land at offset 2, the first two zeros stay untouched, and the call returns
            // the count read.
            Assert.Equal(3, m_port.WaitForData(buf, 2, 3, 1000));
            Assert.Equal(new byte[] { 0, 0, 0x68, 0x01, 0x16 }, buf);

            m_peer.Write(new byte[] { 1, 2 }, 0, 2);
            // The count-only form reports the bytes waiting without taking them. Asking for three
            // when only two are there returns 0 after the timeout and leaves both bytes unread.
            Assert.Equal(2, m_port.WaitForData(1000));
            Assert.Equal(0, m_port.WaitForData(buf, 0, 3, 200));
            Assert.Equal(2, m_port.BytesToRead);
        }

        [Fact]
        public void StopEndsAWaitEarly()
        {
            Stopwatch sw = Stopwatch.StartNew();
            Task.Delay(200).ContinueWith(t => m_port.Stop());
            Assert.Equal(0, m_port.WaitForData(5000));
            Assert.True(sw.ElapsedMilliseconds < 2000);
        }

        [Fact]
        public void DataReceivedIsHeldBackWhileAWaitRuns()
        {
            int calls = 0;
            m_port.DataReceived += (s, e) => calls++;
            SerialLine.RaiseDataReceived(m_port);
            Assert.Equal(1, calls);

            // An event raised during the wait is not passed on, not even after the wait ends; only
            // the later one reaches the handler.
            Task.Delay(100).ContinueWith(t => SerialLine.RaiseDataReceived(m_port));
            Assert.Equal(0, m_port.WaitForData(400));
            Assert.Equal(1, calls);

            SerialLine.RaiseDataReceived(m_port);
            Assert.Equal(2, calls);

            // Waiting on a closed port throws, but the event still reaches the handler.
            m_port.Close();
            Assert.Throws<InvalidOperationException>(() => m_port.WaitForData(100));
            SerialLine.RaiseDataReceived(m_port);
            Assert.Equal(3, calls);
        }

        [Fact]
        public void OnlyANonBlockingWaitPumpsMessages()
        {
            int ticks = 0;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                timer.Interval = 50;
                timer.Tick += (s, e) => ticks++;
                timer.Start();
                // A Windows Forms timer ticks only while messages are pumped, so the tick count
                // shows whether each wait pumped them.
                m_port.Blocking = true;
                m_port.WaitForData(300);
                Assert.Equal(0, ticks);
                m_port.Blocking = false;
                m_port.WaitForData(300);
                Assert.True(ticks > 0);
            }
        }
    }
}
