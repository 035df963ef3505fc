/*
 * Drives the DL/T 645 client over the serial device path of a MeterLine built for "dlt645", with a
 * new line and client for each test. Request builds a frame from an address, a control code and
 * data bytes. Comm sends it and returns the parsed reply, or null once every attempt has timed
 * out. The AutoReceive tests wait for no event: they let the bytes arrive, then call
 * SerialLine.RaiseDataReceived by hand, so delivery to OnReceive happens on the test thread in a
 * known order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BelnoRel.DLT645;
using Xunit;

namespace BelnoRel.Tests
{
    public class Dlt645Tests : IDisposable
    {
        readonly MeterLine m_meter = new MeterLine("dlt645");
        readonly RSCommDLT645 m_comm = new RSCommDLT645();

        public Dlt645Tests()
        {
            m_comm.Serial.PortName = m_meter.Line.Path;
            m_comm.Serial.Open();
            m_comm.WaitTimeout = 2000;
        }

        public void Dispose()
        {
            m_comm.Serial.Close();
            m_meter.Dispose();
        }

        static RSFrame645 Request(string address, byte ctrl, params byte[] data)
        {
            RSFrame645 f = new RSFrame645();
            f.Address = address;
            f.CtrlWord = ctrl;
            f.DLen = data.Length;
            data.CopyTo(f.Data, 0);
            f.PrefixCharCount = 4;
            return f;
        }

        [Fact]
        public void CommReadsWritesAndReportsErrors()
        {
            // Control 0x11 reads. Identifier bytes go low byte first, so 00 00 01 00 asks for
            // 0x00010000, and the normal reply 0x91 echoes the identifier before the four data
            // bytes held for it.
            RSFrame645 rx = m_comm.Comm(Request("123456789012", 0x11, 0x00, 0x00, 0x01, 0x00));
            Assert.Equal(0x91, rx.CtrlWord);
            Assert.Equal("123456789012", rx.Address);
            Assert.Equal("00 00 01 00 56 34 12 00", rx.GetDataString());

            rx = m_comm.Comm(Request("123456789012", 0x11, 0x00, 0x01, 0x01, 0x02));
            Assert.Equal("00 01 01 02 01 22", rx.GetDataString());

            // Write 0x14 to 0x04000101. The data is the identifier, then four password bytes
            // starting with level 02, then four operator-code bytes, then the new date 05 14 12
            // 26, which the next read must return.
            rx = m_comm.Comm(Request("123456789012", 0x14, 0x01, 0x01, 0x00, 0x04, 0x02, 0, 0, 0, 1, 2, 3, 4, 0x05, 0x14, 0x12, 0x26));
            Assert.Equal(0x94, rx.CtrlWord);
            rx = m_comm.Comm(Request("123456789012", 0x11, 0x01, 0x01, 0x00, 0x04));
            Assert.Equal("01 01 00 04 05 14 12 26", rx.GetDataString());

            // The all-AA address is answered whatever the meter's own address is. Control 0x13
            // reads the address, which comes back low byte first, as in AddressBytes.
            rx = m_comm.Comm(Request("AAAAAAAAAAAA", 0x13));
            Assert.Equal(0x93, rx.CtrlWord);
            Assert.Equal("12 90 78 56 34 12", rx.GetDataString());

            // An identifier the meter lacks gives 0xD1, the read reply with bit 0x40 set, followed
            // by one error byte 02.
            rx = m_comm.Comm(Request("123456789012", 0x11, 0x00, 0x00, 0x09, 0x09));
            Assert.Equal(0xD1, rx.CtrlWord);
            Assert.Equal("02", rx.GetDataString());
        }

        [Fact]
        public void CommGivesNullWhenNoMeterAnswers()
        {
            using (SerialLine silent = new SerialLine())
            {
                RSCommDLT645 comm = new RSCommDLT645();
                comm.Serial.PortName = silent.Path;
                comm.Serial.Open();
                // Two attempts of 300 ms each take at least 600 ms before null; the lower bound of
                // 550 allows for timer coarseness, and 3000 caps it.
                comm.AttemptTimes = 2;
                comm.WaitTimeout = 300;
                Stopwatch sw = Stopwatch.StartNew();
                Assert.Null(comm.Comm(Request("123456789012", 0x11, 0x00, 0x00, 0x01, 0x00)));
                Assert.InRange(sw.ElapsedMilliseconds, 550, 3000);
                comm.Serial.Close();
            }
        }

        [Fact]
        public void AutoReceiveHandsOnEachWholeFrame()
        {
            List<RSFrame645> got = new List<RSFrame645>();
            m_comm.OnReceive += (s, f) => got.Add(f);
            m_comm.Send(Request("123456789012", 0x11, 0x00, 0x00, 0x01, 0x00));
            m_comm.Serial.WaitForData(2000);
            // The pause lets the whole reply arrive before the event is raised. With AutoReceive
            // off nothing is delivered, and the bytes stay buffered.
            System.Threading.Thread.Sleep(100);
            SerialLine.RaiseDataReceived(m_comm.Serial);
            Assert.Empty(got);

            m_comm.AutoReceive = true;
            // Raised again after AutoReceive is switched on, the same buffered reply is handed
            // over as one frame.
            SerialLine.RaiseDataReceived(m_comm.Serial);
            Assert.Single(got);
            Assert.Equal("00 00 01 00 56 34 12 00", got[0].GetDataString());
        }

        [Fact]
        public void AutoReceiveSkipsNoiseAndDropsBadCheckSums()
        {
            using (SerialLine line = new SerialLine())
            using (Serial.RSSerial peer = new Serial.RSSerial())
            {
                RSCommDLT645 comm = new RSCommDLT645();
                comm.Serial.PortName = line.Path;
                comm.Serial.Open();
                comm.AutoReceive = true;
                List<string> got = new List<string>();
                comm.OnReceive += (s, f) => got.Add(f.Address + " " + f.GetDataString());
                peer.PortName = line.Peer;
                peer.Open();

                byte[] good = Request("000000000001", 0x91, 0x01, 0x02).ToBuffer();
                byte[] bad = Request("000000000002", 0x91, 0x01, 0x02).ToBuffer();
                // The byte before the final 0x16 is the checksum, so this breaks only that frame's
                // check.
                bad[bad.Length - 2]++;
                // The chunks arrive one at a time: the bad frame, then noise whose stray 0x68 and
                // 0x16 make no frame, then the good frame. Only the good one may reach OnReceive.
                foreach (byte[] chunk in new[] { bad, new byte[] { 0x00, 0x68, 0x16 }, good })
                {
                    peer.Write(chunk, 0, chunk.Length);
                    comm.Serial.WaitForData(1000);
                    System.Threading.Thread.Sleep(100);
                    SerialLine.RaiseDataReceived(comm.Serial);
                }
                Assert.Equal(new[] { "000000000001 01 02" }, got);
                comm.Serial.Close();
            }
        }
    }
}
