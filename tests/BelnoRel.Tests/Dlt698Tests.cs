using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using BelnoRel.DLT698;
using BelnoRel.Stubs.Meter;
using Xunit;

namespace BelnoRel.Tests
{
    public class Dlt698Tests : IDisposable
    {
        readonly RSMeterServer m_meter = new RSMeterServer("dlt698");
        readonly RSDLT698 m_dlt = new RSDLT698();
        readonly BlockingCollection<RSDLT698Frame> m_unasked = new BlockingCollection<RSDLT698Frame>();
        readonly List<byte[]> m_sent = new List<byte[]>();

        public Dlt698Tests()
        {
            m_dlt.Option.CommInterface = RSDLT698_CommInterface.Remote_Net;
            m_dlt.Option.Host = "127.0.0.1";
            m_dlt.Option.Port = m_meter.Port;
            m_dlt.Option.WaitTimeout = 3000;
            m_dlt.OnComm += (s, flag, frame, recv) =>
            {
                if (flag == 2)
                    m_unasked.Add(frame);
                if (flag == 0)
                    m_sent.Add(frame.FrameBuffer);
            };
        }

        public void Dispose()
        {
            m_dlt.Disconnect();
            m_meter.Dispose();
        }

        RSDLT698Frame Sent(int i)
        {
            RSDLT698Frame f = new RSDLT698Frame();
            RSDLT698Frame.PickFrame(m_sent[i], f);
            return f;
        }

        /// <summary>
        /// Connects over TCP and waits until the reply to the link-connect request is in.
        /// </summary>
        void ConnectNet()
        {
            // Waiting up to 3 s for the link reply on the queue keeps it from mixing with the
            // test's first request.
            m_dlt.Connect();
            RSDLT698Frame link;
            Assert.True(m_unasked.TryTake(out link, 3000));
        }

        static RSDLT698Property Property(string oad)
        {
            RSDLT698Property p = new RSDLT698Property();
            p.ObjectID = oad.Substring(0, 4);
            // "40010200" gives object "4001" and attribute 0x02; the last two digits are not used.
            p.PropertyIndex = Convert.ToInt32(oad.Substring(4, 2), 16);
            return p;
        }

        static byte[] DateTimeS(string value)
        {
            RSDLT698Data d = new RSDLT698Data(RSDLT698_DataType.DLT698_DATA_TYPE_DATETIME_S);
            d.EditValue = value;
            return d.BuildDataBuffer();
        }

        string Read(string oad)
        {
            RSDLT698Property p = Property(oad);
            Assert.True(m_dlt.GetNormal(p));
            // A result that has a list, such as an array, reads as its elements' values joined by
            // commas; any other result reads as its single value.
            return p.Data.DataList.Count > 0 ? string.Join(",", p.Data.DataList.Select(d => d.EditValue)) : p.Data.EditValue;
        }

        [Fact]
        public void ConnectOverTcpSendsTheLinkRequest()
        {
            m_dlt.Connect();
            Assert.True(m_dlt.Connected);
            RSDLT698Frame link;
            Assert.True(m_unasked.TryTake(out link, 3000));
            // The link reply's first APDU byte is 0x81. After connecting, the option's function
            // code must be back to user data.
            Assert.Equal(0x81, link.APDU[0]);
            Assert.Equal(RSDLT698_Function.LinkConnect, link.CW_Function);
            Assert.Equal(RSDLT698_Function.UserData, m_dlt.Option.FunctionCode);
            // Connecting a second time throws, and after Disconnect a request throws instead of
            // reconnecting.
            Assert.Throws<Exception>(() => m_dlt.Connect());
            m_dlt.Disconnect();
            Assert.False(m_dlt.Connected);
            Assert.Throws<Exception>(() => m_dlt.GetNormal(Property("40010200")));
        }

        [Fact]
        public void AppConnectFillsTheServerInformation()
        {
            ConnectNet();
            Assert.True(m_dlt.AppConnect());
            RSDLT698Option o = m_dlt.Option;
            // These values come from the meter's reply to the application connect, parsed into the
            // option.
            Assert.Equal(new[] { "TEST", "0100", "260101", "0200", "250601", "STANDIN1", "00 10" },
                new[] { o.FactoryCode, o.SoftWareVer, o.SoftWareVerDate, o.HardWareVer, o.HardWareVerDate, o.FactoryInfo, o.ProtocolVer });
            Assert.Equal("FF FF FF FF C0 00 00 00", o.ProtocolBlock);
            Assert.Equal(new[] { 1024, 1024, 1, 2048 }, new[] { o.ServerSendFrameMax, o.ServerRecvFrameMax, o.ServerRecvFrameMaxWindow, o.ServerAPDUMax });
            Assert.Equal("00 00 1C 20", o.ServerConnectTimeOut);
        }

        [Fact]
        public void GetNormalReadsValuesBlocksAndErrors()
        {
            m_dlt.Connect();
            Assert.Equal("12 34 56 78 90 12", Read("40010200"));
            // The meter's five-element energy array holds 0x0001E240, 0x7530, 0x9C40, 0xC350 and
            // 0x0D80, which are 123456, 30000, 40000, 50000 and 3456.
            Assert.Equal("123456,30000,40000,50000,3456", Read("00100200"));
            Assert.Equal("2201,2202,2203", Read("20000200"));

            RSDLT698Property unknown = Property("99990200");
            Assert.False(m_dlt.GetNormal(unknown));
            // An OAD absent from the meter's table gives error code 6.
            Assert.Equal(6, unknown.ErrorCode);

            // The frozen OAD is always answered in three GET-Response-Next blocks of one Data
            // each. The client joins them, so Value holds 12 + 12 + 7 = 31 bytes, and the first
            // element of the third entry is 0x0001E240, 123456.
            RSDLT698Property frozen = Property("50040200");
            Assert.True(m_dlt.GetNormal(frozen));
            Assert.Equal(3, frozen.DataList.Count);
            Assert.Equal("123456", frozen.DataList[2].DataList[0].EditValue);
            Assert.Equal(12 + 12 + 7, frozen.Value.Count);
            Assert.Equal("123456789012", m_dlt.ReadServerAddr());
        }

        [Fact]
        public void GetNormalListMapsEachEntry()
        {
            ConnectNet();
            List<RSDLT698Property> list = new List<RSDLT698Property> { Property("40010200"), Property("99990200"), Property("20000200") };
            // The list call succeeds although one entry fails: that entry gets error 6 and null
            // Data, while the others are filled.
            Assert.True(m_dlt.GetNormalList(list));
            Assert.Equal("12 34 56 78 90 12", list[0].Data.EditValue);
            Assert.Equal(6, list[1].ErrorCode);
            Assert.Null(list[1].Data);
            Assert.Equal(3, list[2].Data.DataList.Count);
        }

        [Fact]
        public void SetAndActionChangeWhatTheMeterHolds()
        {
            ConnectNet();
            RSDLT698Property clock = Property("40000200");
            clock.Value.AddRange(DateTimeS("2027-01-02 03:04:05"));
            Assert.True(m_dlt.SetNormal(clock));
            // Only 40000200 is in Dlt698Settable, so the clock write reads back, and the address
            // write below is refused with error 3.
            Assert.Equal("2027-01-02 03:04:05", Read("40000200"));

            RSDLT698Property address = Property("40010200");
            address.Value.AddRange(new byte[] { 0x09, 0x01, 0x01 });
            Assert.False(m_dlt.SetNormal(address));
            Assert.Equal(3, m_dlt.AppLastError);

            // Method 0x7F of object 4000 also sets the clock, which the read-back checks.
            RSDLT698Method broadcast = new RSDLT698Method { ObjectID = "4000", MethodIndex = 0x7F };
            broadcast.Value.AddRange(DateTimeS("2028-02-03 04:05:06"));
            Assert.True(m_dlt.ActionNormal(broadcast));
            Assert.Equal("2028-02-03 04:05:06", Read("40000200"));

            RSDLT698Method reset = new RSDLT698Method { ObjectID = "0010", MethodIndex = 1 };
            Assert.True(m_dlt.ActionNormal(reset));
            // The reset returns the array held before it. That is 27 bytes: the array tag and the
            // count, then five elements of one type byte and four value bytes each, the first
            // being 123456. Afterwards every element reads 0.
            Assert.Equal("123456", reset.DataObject.DataList[0].EditValue);
            Assert.Equal(27, reset.Value.Count);
            Assert.Equal("0,0,0,0,0", Read("00100200"));

            RSDLT698Method unknown = new RSDLT698Method { ObjectID = "9999", MethodIndex = 1 };
            Assert.False(m_dlt.ActionNormal(unknown));
            Assert.Equal(6, m_dlt.AppLastError);
        }

        [Fact]
        public void TimeTagsAndScrambledFramesAreAnswered()
        {
            // With a time tag, the GET-Request-Normal APDU is 7 bytes (type, subtype, PIID and
            // four OAD bytes) plus 11 for the tag: a presence byte, a seven-byte date-time and a
            // three-byte interval.
            m_dlt.Option.UserTimeStamp = true;
            m_dlt.Option.SC = true;
            ConnectNet();
            Assert.Equal("12 34 56 78 90 12", Read("40010200"));
            RSDLT698Frame sent = Sent(m_sent.Count - 1);
            Assert.Equal(1, sent.CW_SC);
            Assert.Equal(7 + 11, sent.APDU.Length);
            Assert.Equal(0x05, sent.APDU[0]);
            // With SC set, the APDU bytes on the wire are raised by 0x33. Index 14 is the first
            // APDU byte, after 68, two length bytes, control, the address-type byte, six address
            // bytes, the client address and two HCS bytes. Sent parses it back to 0x05.
            Assert.Equal(0x05 + 0x33, m_sent.Last()[14]);
        }

        [Fact]
        public void ConnectOverASerialLine()
        {
            // The serial device path from SerialLine reaches the same server port, and Disconnect
            // must close the serial port.
            using (SerialLine line = new SerialLine(m_meter.Port))
            {
                m_dlt.Option.CommInterface = RSDLT698_CommInterface.Local_Port;
                m_dlt.Option.Serial.PortName = line.Path;
                m_dlt.Connect();
                Assert.Equal("2201,2202,2203", Read("20000200"));
                m_dlt.Disconnect();
                Assert.False(m_dlt.Option.Serial.IsOpen);
            }
        }

        [Fact]
        public void UnaskedSerialFramesReachOnComm()
        {
            using (SerialLine line = new SerialLine())
            using (Serial.RSSerial peer = new Serial.RSSerial())
            {
                m_dlt.Option.CommInterface = RSDLT698_CommInterface.Local_Port;
                m_dlt.Option.Serial.PortName = line.Path;
                m_dlt.Connect();
                peer.PortName = line.Peer;
                peer.Open();
                RSDLT698Frame report = new RSDLT698Frame { ServerAddr = "123456789012", CW_DIRPRM = RSDLT698_DIRPRM.Server_Report, APDU = new byte[] { 0x88, 0x01 } };
                byte[] buf = report.BuildFrme();
                // The report is written in two pieces, the first 10 bytes and then the rest, each
                // followed by a manual DataReceived. The frame must reach OnComm as unasked only
                // once it is whole.
                peer.Write(buf, 0, 10);
                Thread.Sleep(100);
                SerialLine.RaiseDataReceived(m_dlt.Option.Serial);
                peer.Write(buf, 10, buf.Length - 10);
                Thread.Sleep(100);
                SerialLine.RaiseDataReceived(m_dlt.Option.Serial);
                RSDLT698Frame got;
                Assert.True(m_unasked.TryTake(out got, 1000));
                Assert.Equal(new byte[] { 0x88, 0x01 }, got.APDU);
                Assert.Equal(RSDLT698_DIRPRM.Server_Report, got.CW_DIRPRM);
            }
        }

        [Fact]
        public void NoReplyTimesOut()
        {
            using (SerialLine line = new SerialLine())
            {
                m_dlt.Option.CommInterface = RSDLT698_CommInterface.Local_Port;
                m_dlt.Option.Serial.PortName = line.Path;
                // No peer answers on this line, so after 200 ms GetNormal throws the link-layer
                // timeout text. The test expects two sent frames to be logged in all.
                m_dlt.Option.WaitTimeout = 200;
                m_dlt.Connect();
                Exception e = Assert.Throws<Exception>(() => m_dlt.GetNormal(Property("40010200")));
                Assert.Equal("link layer wait timeout!", e.Message);
                Assert.Equal(2, m_sent.Count);
            }
        }

        [Fact]
        public void DoMacCarriesTheLink()
        {
            m_dlt.Option.CommInterface = RSDLT698_CommInterface.Local_Port;
            TcpClient client = null;
            List<int> flags = new List<int>();
            // DoMac hands the link to this handler. Flag 0 opens a TCP client to the server, 1
            // closes it, 4 drains pending input, 2 writes TxBuf, and 3 returns what is available
            // in RxBuf, or null when nothing is.
            m_dlt.DoMac += (s, mac) =>
            {
                flags.Add(mac.Flag);
                switch (mac.Flag)
                {
                    case 0:
                        client = new TcpClient("127.0.0.1", m_meter.Port);
                        break;
                    case 1:
                        client.Close();
                        break;
                    case 4:
                        while (client.Available > 0)
                            client.GetStream().ReadByte();
                        break;
                    case 2:
                        client.GetStream().Write(mac.TxBuf, 0, mac.TxBuf.Length);
                        break;
                    case 3:
                        mac.RxBuf = null;
                        if (client.Available > 0)
                        {
                            mac.RxBuf = new byte[client.Available];
                            client.GetStream().Read(mac.RxBuf, 0, mac.RxBuf.Length);
                        }
                        break;
                }
            };
            m_dlt.Connect();
            Assert.Equal("2201,2202,2203", Read("20000200"));
            m_dlt.Disconnect();
            // Distinct keeps first appearances, so the expected order is open, clear, send,
            // receive, close.
            Assert.Equal(new[] { 0, 4, 2, 3, 1 }, flags.Distinct().ToArray());
        }

        [Fact]
        public void LinkLayerFragmentsAreConfirmedAndJoined()
        {
            byte[] apdu = { 0x85, 0x01, 0x01, 0x40, 0x01, 0x02, 0x00, 0x01, 0x09, 0x06, 0x12, 0x34, 0x56, 0x78, 0x90, 0x12, 0x00, 0x00 };
            Queue<byte[]> replies = new Queue<byte[]>();
            // The reply APDU is 18 bytes, cut into three 6-byte pieces, each behind a two-byte
            // fragment header. The low bits of the header give the index 0, 1 or 2, and its top
            // two bits mark start (00), middle (11) and last (01).
            ushort[] headers = { 0x0000, 0xC001, 0x4002 };
            for (int i = 0; i < 3; i++)
            {
                RSDLT698Frame f = new RSDLT698Frame { ServerAddr = "123456789012", CW_DIRPRM = RSDLT698_DIRPRM.Server_Response, CW_Split = 1 };
                f.APDU = new byte[] { (byte)(headers[i] >> 8), (byte)headers[i] }.Concat(apdu.Skip(i * 6).Take(6)).ToArray();
                replies.Enqueue(f.BuildFrme());
            }
            byte[] pending = null;
            m_dlt.Option.CommInterface = RSDLT698_CommInterface.Local_Port;
            m_dlt.DoMac += (s, mac) =>
            {
                // Each send takes the next canned reply. The receive that follows returns it once,
                // then null until the next send.
                if (mac.Flag == 2)
                    pending = replies.Count > 0 ? replies.Dequeue() : null;
                mac.RxBuf = mac.Flag == 3 ? pending : null;
                if (mac.Flag == 3)
                    pending = null;
            };
            m_dlt.Connect();
            Assert.Equal("12 34 56 78 90 12", Read("40010200"));
            // One GET and two confirmations with type bits 10, for fragments 0 and 1, are
            // expected; no confirmation follows the last fragment, and the joined APDU reads as
            // the address.
            Assert.Equal(3, m_sent.Count);
            Assert.Equal(new byte[] { 0x80, 0x00 }, Sent(1).APDU);
            Assert.Equal(new byte[] { 0x80, 0x01 }, Sent(2).APDU);
            Assert.Equal(1, Sent(2).CW_Split);

            // An unsplit reply is queued for the next request and read directly.
            replies.Enqueue(new RSDLT698Frame { ServerAddr = "123456789012", CW_DIRPRM = RSDLT698_DIRPRM.Server_Response, APDU = apdu }.BuildFrme());
            Assert.Equal("123456789012", m_dlt.ReadServerAddr());

            // A start fragment alone, with no later reply queued, leaves the client waiting, so
            // after 200 ms GetNormal throws the timeout text.
            replies.Enqueue(new RSDLT698Frame { ServerAddr = "123456789012", CW_DIRPRM = RSDLT698_DIRPRM.Server_Response, CW_Split = 1, APDU = new byte[] { 0x00, 0x00 }.Concat(apdu.Take(12)).ToArray() }.BuildFrme());
            m_dlt.Option.WaitTimeout = 200;
            Assert.Equal("link layer wait timeout!", Assert.Throws<Exception>(() => m_dlt.GetNormal(Property("40010200"))).Message);
        }
    }
}
