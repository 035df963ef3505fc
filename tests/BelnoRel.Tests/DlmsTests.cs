/*
 * Runs the DLMS/COSEM client against a meter server on a free loopback port; xUnit builds a new
 * server and client for each test, so register writes never outlive a test. Every buffer the
 * client reports through OnComm is logged as a "tx" or "rx" hex line, and several tests pin the
 * exact bytes of an exchange through those lines. The Get helper assumes an open association, so
 * each test calls CosemOpen first. Dispose releases the association before it stops the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BelnoRel.DLMS;
using BelnoRel.Stubs.Meter;
using Xunit;

namespace BelnoRel.Tests
{
    public class DlmsTests : IDisposable
    {
        readonly RSMeterServer m_meter = new RSMeterServer("dlms");
        readonly RSDLMS m_dlms = new RSDLMS();
        readonly List<string> m_comm = new List<string>();

        public DlmsTests()
        {
            m_dlms.DLMSOption.Port = m_meter.Port;
            // Each reported buffer becomes one string, such as "tx 00 01 ...", so the count of
            // m_comm equals the number of buffers sent plus the number received.
            m_dlms.OnComm += (s, tx, buf, len) => m_comm.Add((tx ? "tx " : "rx ") + RSTools.ByteArrayToHexStr(buf, 0, len, true));
        }

        public void Dispose()
        {
            m_dlms.CosemRelese();
            m_meter.Dispose();
        }

        static RSCosemObject Cosem(ushort classId, string obis, int index)
        {
            return new RSCosemObject { ClassID = classId, OBIS = obis, Index = index };
        }

        /// <summary>
        /// BufferToData returns how many bytes it used. Asserting that this equals DataRegionLen
        /// catches a decode that stops early or reads past the reply.
        /// </summary>
        static RSCosemData Decode(RSCosemObject cosem)
        {
            RSCosemData d = new RSCosemData();
            Assert.Equal(cosem.DataRegionLen, d.BufferToData(cosem.DataRegion));
            return d;
        }

        RSCosemData Get(ushort classId, string obis, int index)
        {
            RSCosemObject cosem = Cosem(classId, obis, index);
            Assert.True(m_dlms.CosemGet(cosem), m_dlms.LastErrorMsg);
            return Decode(cosem);
        }

        /// <summary>
        /// Shared by the connection tests. The GET of the energy register proves a full round trip;
        /// 123456 is the register's bytes 00 01 E2 40 in RSMeterRegisters.
        /// </summary>
        void OpenGetRelease()
        {
            Assert.True(m_dlms.CosemOpen(), m_dlms.LastErrorMsg);
            Assert.Equal(123456, Get(3, "1.0.1.8.0.255", 2).Value);
            m_dlms.CosemRelese();
        }

        [Fact]
        public void OpenOverTheWrapperReportsEachBuffer()
        {
            OpenGetRelease();
            // Four buffers are expected: the association request and its reply, then the GET and
            // its reply. Over the wrapper the release adds no logged buffer.
            Assert.Equal(4, m_comm.Count);
            Assert.StartsWith("tx 00 01 00 10 00 01 00 1F 60 1D", m_comm[0]);
            Assert.StartsWith("rx 00 01 00 01 00 10 00 ", m_comm[1]);
            // After the wrapper header (version 00 01, ports 00 01 and 00 10), the length 00 09
            // counts the nine bytes that follow: C4 01 81 00, then 06 00 01 E2 40 for 123456.
            Assert.Equal("rx 00 01 00 01 00 10 00 09 C4 01 81 00 06 00 01 E2 40", m_comm[3]);
        }

        [Theory]
        [InlineData(false, "00 01 00 10 00 01 00 28 E6 00 06 12 34 56 78 90 12 60")]
        [InlineData(true, "00 01 00 10 00 01 00 2E E6 00 0C 31 32 33 34 35 36 37 38 39 30 31 32 60")]
        public void OpenThroughAGateway(bool ascii, string head)
        {
            // The gateway header carries the meter address either as six bytes or as the twelve
            // ASCII digits of "123456789012". That is why the wrapper length is 0x28 in one case
            // and 0x2E, six more, in the other.
            m_dlms.DLMSOption.UseGateway = true;
            m_dlms.DLMSOption.NetAddressASCII = ascii;
            OpenGetRelease();
            Assert.StartsWith("tx " + head, m_comm[0]);
            Assert.StartsWith("rx 00 01 00 01 00 10 00 ", m_comm[1]);
            Assert.Contains("E7 00", m_comm[1]);
        }

        [Fact]
        public void OpenOverHdlcOnTcpAndOnASerialLine()
        {
            m_dlms.DLMSOption.Interface = RSInterfaceType.HDLC;
            OpenGetRelease();
            // Over HDLC the exchange grows to eight buffers. A link setup pair comes before the
            // association, and after the GET the disconnect request sits at index 6, followed by
            // its reply.
            Assert.Equal("tx 7E A0 07 03 21 93 0F 01 7E", m_comm[0]);
            Assert.Equal("rx 7E A0 07 21 03 73 01 40 7E", m_comm[1]);
            Assert.Equal("tx 7E A0 07 03 21 53 03 C7 7E", m_comm[6]);
            Assert.Equal(8, m_comm.Count);
            Assert.Null(m_dlms.LastErrorMsg);

            // A physical server address of 200 makes the setup frame one byte longer (length 08
            // instead of 07), because the server address no longer fits the one-byte form seen
            // above. The option is set back to 1 before the serial run.
            m_dlms.DLMSOption.PhysicalServer = 200;
            m_comm.Clear();
            OpenGetRelease();
            Assert.StartsWith("tx 7E A0 08 02 91 21 93", m_comm[0]);
            m_dlms.DLMSOption.PhysicalServer = 1;

            // The serial device path from SerialLine is tied to this server's port, and the same
            // exchange over it must again take eight buffers.
            using (SerialLine line = new SerialLine(m_meter.Port))
            {
                m_dlms.DLMSOption.Media = RSMediaType.Serial;
                m_dlms.DLMSOption.Serial.PortName = line.Path;
                m_comm.Clear();
                OpenGetRelease();
                Assert.Equal(8, m_comm.Count);
            }
        }

        [Theory]
        [InlineData(RSAuthenLevel.Low, "12345678", true)]
        [InlineData(RSAuthenLevel.Low, "87654321", false)]
        [InlineData(RSAuthenLevel.High, "0123456789ABCDEF", true)]
        public void OpenWithAuthentication(RSAuthenLevel level, string password, bool opens)
        {
            m_dlms.DLMSOption.Authentication = level;
            m_dlms.DLMSOption.Password = password;
            Assert.Equal(opens, m_dlms.CosemOpen());
            // The register set's low-level password is 12345678. With any other password the test
            // expects the open to fail with this text.
            if (!opens)
                Assert.Equal("COSEM_ERROR_AARQ! Access Result = 13", m_dlms.LastErrorMsg);
            // The association request must name the mechanism that matches the level, so the
            // enum's numeric value is expected as the last byte of the mechanism name.
            Assert.Contains("8B 07 60 85 74 05 08 02 0" + (int)level + " AC", m_comm[0]);
        }

        [Fact]
        public void GetDecodesValuesBlocksAndErrors()
        {
            Assert.True(m_dlms.CosemOpen());
            // Attribute 3 of the register is a two-element structure. Its second element, 0x1E, is
            // the last byte held for it in RSMeterRegisters.
            RSCosemData scaler = Get(3, "1.0.1.8.0.255", 3);
            Assert.Equal(RSDLMSDataType.DLMS_DATA_TYPE_STRUCTURE, scaler.DataType);
            Assert.Equal((byte)0x1E, scaler.StructValue[1].Value);
            Assert.Equal(new byte[] { 0x07, 0xEA, 0x0C, 0x0D }, ((byte[])Get(8, "0.0.1.0.0.255", 2).Value).Take(4));
            Assert.Equal("123456789012", System.Text.Encoding.ASCII.GetString((byte[])Get(1, "0.0.96.1.0.255", 2).Value));

            // The profile is 2 + 20 × (16 + 5) = 422 bytes, more than the 127-byte block size, so
            // it arrives in blocks. The logged next-block request carrying block number 3 shows
            // that a fourth block was fetched. Entry 19's energy is 120000 + 19 × 100 = 121900.
            RSCosemData profile = Get(7, "1.0.99.1.0.255", 2);
            Assert.Equal(20, profile.ArrayValue.Count);
            Assert.Equal(121900, profile.ArrayValue[19].StructValue[1].Value);
            Assert.Contains(m_comm, c => c.Contains("C0 02 81 00 00 00 03"));
            // At 200 per block the block length is above 127 and takes the two-byte 0x81 form, so
            // the same read now checks that form.
            m_meter.Registers.CosemBlockSize = 200;
            Assert.Equal(121900, Get(7, "1.0.99.1.0.255", 2).ArrayValue[19].StructValue[1].Value);

            // An OBIS the server does not hold gives access result 4, object-undefined in DLMS.
            RSCosemObject unknown = Cosem(3, "1.0.2.8.0.255", 2);
            Assert.False(m_dlms.CosemGet(unknown));
            Assert.Equal(4, unknown.AccessResult);
        }

        [Fact]
        public void GetWithListFillsEachObject()
        {
            Assert.True(m_dlms.CosemOpen());
            // GetWithList succeeds as a whole even though the middle object is undefined; each
            // object carries its own result or data.
            List<RSCosemObject> list = new List<RSCosemObject> { Cosem(3, "1.0.1.8.0.255", 2), Cosem(3, "1.0.2.8.0.255", 2), Cosem(70, "0.0.96.3.10.255", 2) };
            Assert.True(m_dlms.CosemGetWithList(list));
            Assert.Equal(123456, Decode(list[0]).Value);
            Assert.Equal(4, list[1].AccessResult);
            // The disconnect-control output state is held as boolean 03 01, which decodes to byte
            // 1.
            Assert.Equal((byte)1, Decode(list[2]).Value);
        }

        [Fact]
        public void SetAndActionChangeWhatTheMeterHolds()
        {
            Assert.True(m_dlms.CosemOpen());
            byte[] clock = { 0x09, 0x0C, 0x07, 0xEB, 0x01, 0x02, 0x06, 0x03, 0x04, 0x05, 0x00, 0x80, 0x00, 0x00 };
            RSCosemObject set = Cosem(8, "0.0.1.0.0.255", 2);
            clock.CopyTo(set.DataRegion, 0);
            set.DataRegionLen = clock.Length;
            Assert.True(m_dlms.CosemSet(set));
            // The read-back value lacks the leading 09 0C type and length bytes, hence Skip(2).
            Assert.Equal(clock.Skip(2), (byte[])Get(8, "0.0.1.0.0.255", 2).Value);

            RSCosemObject readOnly = Cosem(3, "1.0.1.8.0.255", 2);
            new byte[] { 0x06, 0, 0, 0, 1 }.CopyTo(readOnly.DataRegion, 0);
            readOnly.DataRegionLen = 5;
            // Only the clock is in CosemSettable, so a set of the energy register is refused with
            // access result 3, read-write-denied.
            Assert.False(m_dlms.CosemSet(readOnly));
            Assert.Equal(3, readOnly.AccessResult);

            // Method 1 of the disconnect control sets the output state to 0, and method 2 sets it
            // back to 1.
            Assert.True(m_dlms.CosemAction(Cosem(70, "0.0.96.3.10.255", 1)));
            Assert.Equal((byte)0, Get(70, "0.0.96.3.10.255", 2).Value);
            Assert.True(m_dlms.CosemAction(Cosem(70, "0.0.96.3.10.255", 2)));
            Assert.Equal((byte)1, Get(70, "0.0.96.3.10.255", 2).Value);

            RSCosemObject reset = Cosem(3, "1.0.1.8.0.255", 1);
            Assert.True(m_dlms.CosemAction(reset));
            // The test expects the reset's return data to hold the value from before the reset,
            // 123456, and the register to read 0 afterwards. A reset of an undefined object fails.
            Assert.Equal(123456, Decode(reset).Value);
            Assert.Equal(0, Get(3, "1.0.1.8.0.255", 2).Value);
            Assert.False(m_dlms.CosemAction(Cosem(3, "1.0.2.8.0.255", 1)));
        }

        [Fact]
        public void NoMeterTimesOutAndACallMeanwhileThrows()
        {
            // This listener accepts the connection but never answers, so the open waits for the
            // whole 600 ms.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            m_dlms.DLMSOption.Port = ((IPEndPoint)silent.LocalEndpoint).Port;
            m_dlms.DLMSOption.WaitTime = 600;
            Task<bool> open = Task.Run(() => m_dlms.CosemOpen());
            Thread.Sleep(200);
            // 200 ms in, the open is still waiting, and the test expects a second call on the same
            // client to throw rather than queue.
            Assert.Throws<Exception>(() => m_dlms.CosemGet(Cosem(3, "1.0.1.8.0.255", 2)));
            Assert.False(open.Result);
            // Once the wait has run out, the open returns false and reports this timeout text.
            Assert.Equal("MAC_ERROR_WAITTIMEOUT", m_dlms.LastErrorMsg);
            silent.Stop();
        }
    }
}
