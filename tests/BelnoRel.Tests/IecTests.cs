/*
 * Drives the IEC 62056-21 local client against a stub meter server, reached through a socat pty
 * bridged to the server's TCP port. The tests cover readout, addressing, programming mode,
 * passwords, display formats, BCC checks and Stop. xUnit builds a new instance for each test, so
 * every test gets its own server and line, and Dispose tears them down. OnComm records the raw
 * tx/rx text and OnDataMessage records whole protocol messages; the tests index both lists in
 * sending order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelnoRel.IECLocal;
using BelnoRel.Serial;
using Xunit;

namespace BelnoRel.Tests
{
    public class IecTests : IDisposable
    {
        readonly MeterLine m_meter = new MeterLine("iec");
        readonly RSIECLocal m_iec = new RSIECLocal();
        readonly List<string> m_comm = new List<string>();
        readonly List<string> m_messages = new List<string>();

        public IecTests()
        {
            m_iec.Serial.PortName = m_meter.Line.Path;
            m_iec.OnComm += (s, msg, tx) => m_comm.Add((tx ? "tx " : "rx ") + msg);
            m_iec.OnDataMessage += (s, msg, tx) => m_messages.Add((tx ? "tx " : "rx ") + msg);
        }

        public void Dispose()
        {
            m_meter.Dispose();
        }

        string ProgRead(string item)
        {
            // A single-item read must yield exactly one data set, and that set's values are
            // returned joined.
            List<RSIECLocalDataSet> list = m_iec.ProgRead(item);
            Assert.Single(list);
            return list[0].GetValues();
        }

        [Fact]
        public void DataReadoutParsesTheMetersDataSets()
        {
            List<string> seen = new List<string>();
            // The callback fires once per data set, in the same order as the returned list.
            List<RSIECLocalDataSet> list = m_iec.DataReadout((s, ds) => seen.Add(ds.DI));
            Assert.Equal(new[] { "0.0.0", "0.9.1", "0.9.2", "1.8.0", "32.7.0" }, list.Select(d => d.DI));
            Assert.Equal("001234.567", list[3].GetValues());
            Assert.Equal("kWh", list[3].Unit);
            Assert.Equal("V", list[4].Unit);
            Assert.Equal(list.Select(d => d.DI), seen);
            // In the default format, control characters show as bracketed names such as [CR][LF].
            Assert.Equal("tx /?![CR][LF]", m_comm[0]);
            Assert.Equal("rx /TST5STANDIN[CR][LF]", m_messages[1]);
            Assert.Equal("tx [ACK]050[CR][LF]", m_messages[2]);
            Assert.StartsWith("rx [STX]0.0.0(123456789012)[CR][LF]", m_messages[3]);
            // DataReadout closes the port when it finishes.
            Assert.False(m_iec.Serial.IsOpen);
        }

        [Fact]
        public void DataReadoutByAddress()
        {
            m_iec.DeviceAddress = "123456789012";
            Assert.Equal(5, m_iec.DataReadout().Count);
            m_iec.DeviceAddress = "000000000001";
            m_iec.MessageTimeout = 300;
            // No reply comes for an address the server does not answer, so the request times out
            // after 300 ms and the list is empty.
            Assert.Empty(m_iec.DataReadout());
            Assert.Equal("wait message timeout!", m_iec.LastErrorMsg);
        }

        [Fact]
        public void ProgrammingModeReadsWritesAndExecutes()
        {
            m_meter.Meter.Registers.IecSeed = "B0B0";
            Assert.Equal("001234.567", ProgRead("1.8.0()"));
            // Programming mode acknowledges with 051 where plain readout used 050, then sends the
            // default password 00000000 in a P1 message with its BCC.
            Assert.Equal("[ACK]051[CR][LF]", m_messages[2].Substring(3));
            Assert.Equal("tx [SOH]P1[STX](00000000)[ETX][BCC=61]", m_messages[4]);

            List<RSIECLocalProgObject> list = new List<RSIECLocalProgObject>
            {
                new RSIECLocalProgObject { Contnet = "0.9.2()" },
                new RSIECLocalProgObject { Contnet = "32.7.0()" },
            };
            List<string> results = new List<string>();
            Assert.True(m_iec.ProgRead(list, (s, po) => results.Add(po.DataSetList[0].GetValues())));
            Assert.Equal(new[] { "261213", "230.1" }, results);

            // An item the server does not know makes the whole list fail with a format error.
            Assert.False(m_iec.ProgRead(new List<RSIECLocalProgObject> { new RSIECLocalProgObject { Contnet = "9.9.9()" } }));
            Assert.Equal("protocol format error!", m_iec.LastErrorMsg);

            // The write is checked by reading the same item back.
            Assert.True(m_iec.ProgWrite("0.9.1(101112)"));
            Assert.Equal("101112", ProgRead("0.9.1()"));

            // Executing 0.1.0 succeeds, and the item then reads 01; executing 1.8.0 is refused.
            Assert.True(m_iec.ProgExecute("0.1.0()"));
            Assert.Equal("01", ProgRead("0.1.0()"));
            Assert.False(m_iec.ProgExecute("1.8.0()"));
        }

        [Fact]
        public void AWrongPasswordIsBrokenOff()
        {
            m_iec.Password = "11111111";
            Assert.False(m_iec.ProgRead(new List<RSIECLocalProgObject> { new RSIECLocalProgObject { Contnet = "1.8.0()" } }));
            // A wrong password ends with a break message from the meter rather than a timeout.
            Assert.Equal("received break message!", m_iec.LastErrorMsg);
        }

        [Fact]
        public void MessagesShowInEachFormat()
        {
            // Hex_Format shows each byte as two hex digits followed by a space.
            m_iec.MessageFormat = RSIECLocalMessageFormat.Hex_Format;
            m_iec.DataReadout();
            Assert.Equal("tx 2F 3F 21 0D 0A ", m_comm[0]);
            m_comm.Clear();
            m_iec.MessageFormat = RSIECLocalMessageFormat.Ascii;
            m_iec.DataReadout();
            Assert.Equal("tx /?!\r\n", m_comm[0]);
            // Ascii shows control characters raw; here that is the end of the data message, ETX
            // and its BCC byte.
            Assert.EndsWith("!\r\n\x03" + "\x12", m_messages.Last());
        }

        [Fact]
        public void ABadBccIsRefusedAndStopEndsAWait()
        {
            using (SerialLine line = new SerialLine())
            using (RSSerial meter = new RSSerial())
            {
                meter.PortName = line.Peer;
                meter.Open();
                m_iec.Serial.PortName = line.Path;
                // The other end of the line plays the meter by hand. It waits for the request,
                // answers with an identification and, after a pause, sends a data message whose
                // BCC character Z is wrong.
                Task<List<RSIECLocalDataSet>> readout = Task.Run(() => m_iec.DataReadout());
                Assert.True(meter.WaitForData(2000) > 0);
                meter.Write("/TST5X\r\n");
                Thread.Sleep(500);
                meter.Write("\x02" + "1.8.0(1)\r\n!\r\n\x03" + "Z");
                Assert.Empty(readout.Result);
                Assert.Equal("BCC check error!", m_iec.LastErrorMsg);

                m_iec.MessageTimeout = 5000;
                Stopwatch sw = Stopwatch.StartNew();
                readout = Task.Run(() => m_iec.DataReadout());
                Thread.Sleep(300);
                // Stop is called from the test thread while DataReadout waits on a 5000 ms
                // timeout, and it must end that wait well before the timeout.
                m_iec.Stop();
                Assert.Empty(readout.Result);
                Assert.True(sw.ElapsedMilliseconds < 3000);
            }
        }
    }
}
