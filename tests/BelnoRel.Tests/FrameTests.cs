/*
 * Checks the protocol codecs with no I/O. It covers the checksum and hex helpers, building and
 * parsing DL/T 645 frames, building and picking DL/T 698 frames from noisy buffers, round trips of
 * DL/T 698 data objects, and decoding and re-encoding COSEM data. The assembly attribute above
 * turns off parallel runs for every test class, because other classes use ptys, a fixed TCP port
 * and modal dialogs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BelnoRel.DLMS;
using BelnoRel.DLT645;
using BelnoRel.DLT698;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelnoRel.Tests
{
    public class FrameTests
    {
        [Fact]
        public void CheckSumsMatchTheirStandards()
        {
            // CalcCS is the low byte of the plain byte sum: 0x31 through 0x39 add up to 0x1DD,
            // which leaves 0xDD. HexStrToByteArray accepts uneven spacing and lower-case digits.
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0x906E, RSTools.CalcFcs(check, 0, check.Length));
            Assert.Equal(0xDD, RSTools.CalcCS(check, 0, check.Length));
            Assert.Equal("00 0A FF", RSTools.ByteArrayToHexStr(RSTools.HexStrToByteArray("00 0aFF"), true));
        }

        [Fact]
        public void Frame645BuildsAndParses()
        {
            RSFrame645 tx = new RSFrame645();
            tx.Address = "AAAAAAAAAAAA";
            tx.CtrlWord = 0x13;
            // The checksum is the low byte of the sum from the first 0x68 through the data. Here
            // 0x68 twice, six 0xAA and 0x13 add up to 0x4DF, so the checksum is 0xDF.
            Assert.Equal("68 AA AA AA AA AA AA 68 13 00 DF 16", tx.GetFrameString());

            tx.Address = "123456789012";
            tx.CtrlWord = 0x11;
            tx.DLen = 4;
            tx.Data = new byte[] { 0x00, 0x00, 0x01, 0x00 };
            tx.PrefixCharCount = 4;
            byte[] buf = tx.ToBuffer();
            // Address digits go into the frame as bytes in reverse order (12 90 78 56 34 12), and
            // 0x33 is added to each data byte. PrefixCharCount puts four 0xFE bytes before the
            // start marker.
            Assert.Equal("FE FE FE FE 68 12 90 78 56 34 12 68 11 04 33 33 34 33 68 16", RSTools.ByteArrayToHexStr(buf, true));
            // Shows the data with the 0x33 taken off again, while the checksum stays as sent.
            Assert.Equal("FE FE FE FE 68 12 90 78 56 34 12 68 11 04 00 00 01 00 68 16", tx.GetFrameStringSub33());

            RSFrame645 rx = new RSFrame645();
            // ToFrame returns the index of the frame's first 0x68, which is 4 after the four 0xFE
            // bytes, and it strips the 0x33 from the data unless Handle33 is off.
            Assert.Equal(4, rx.ToFrame(buf, 0, buf.Length));
            Assert.Equal("123456789012", rx.Address);
            Assert.Equal(0x11, rx.CtrlWord);
            Assert.Equal("00 00 01 00", rx.GetDataString());

            rx.Handle33 = false;
            rx.ToFrame(buf, 0, buf.Length);
            Assert.Equal("33 33 34 33", rx.GetDataString());

            byte[] shifted = new byte[3 + buf.Length];
            Buffer.BlockCopy(buf, 0, shifted, 3, buf.Length);
            // The returned index counts from the start of the array, so a frame starting 3 bytes
            // in with 4 prefix bytes gives 3 + 4 = 7. A length one byte short gives -1.
            Assert.Equal(7, new RSFrame645().ToFrame(shifted, 3, buf.Length));
            Assert.Equal(-1, new RSFrame645().ToFrame(shifted, 3, buf.Length - 1));

            // Index 18 is the checksum byte (after 4 prefix bytes, 8 header bytes, control, length
            // and 4 data bytes), so bumping it makes the frame fail its check.
            buf[18]++;
            Assert.Equal(-1, new RSFrame645().ToFrame(buf, 0, buf.Length));
        }

        [Fact]
        public void Frame698BuildsTheStandardsReadAddressFrame()
        {
            RSDLT698Frame tx = new RSDLT698Frame();
            tx.ServerAddrType = RSDLT698_ServerAddrType.Wildcard_Addr;
            tx.ServerAddr = "AAAAAAAAAAAA";
            tx.ClientAddr = 0x10;
            tx.APDU = new byte[] { 0x05, 0x01, 0x00, 0x40, 0x01, 0x02, 0x00, 0x00 };
            // The two-byte length field, low byte first, counts every byte except the leading 0x68
            // and the trailing 0x16. The frame has 25 bytes in all, so the field is 0x17 = 23.
            Assert.Equal("68 17 00 43 45 AA AA AA AA AA AA 10 DA 5F 05 01 00 40 01 02 00 00 ED 03 16", RSTools.ByteArrayToHexStr(tx.BuildFrme(), true));

            byte[] noisy = new byte[] { 0x00, 0x16 };
            List<byte> all = new List<byte>(noisy);
            all.AddRange(tx.FrameBuffer);
            RSDLT698Frame rx = new RSDLT698Frame();
            // PickFrame skips leading noise, a stray 0x16 included, and returns the offset where
            // the frame starts.
            Assert.Equal(2, RSDLT698Frame.PickFrame(all.ToArray(), rx));
            Assert.Equal(RSDLT698_ServerAddrType.Wildcard_Addr, rx.ServerAddrType);
            Assert.Equal("AAAAAAAAAAAA", rx.ServerAddr);
            Assert.Equal(RSDLT698_DIRPRM.Client_Request, rx.CW_DIRPRM);
            Assert.Equal(tx.APDU, rx.APDU);
            // A buffer that stops right after the client address is not a whole frame and gives
            // -1.
            Assert.Equal(-1, RSDLT698Frame.PickFrame(new byte[] { 0x68, 0x17, 0x00, 0x43, 0x45, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0x10 }, rx));
        }

        [Fact]
        public void Frame698PadsOddAddressesAndCarriesControlBits()
        {
            RSDLT698Frame tx = new RSDLT698Frame();
            tx.ServerAddr = "12345";
            tx.ServerLogicalAddr = 2;
            tx.CW_DIRPRM = RSDLT698_DIRPRM.Server_Report;
            tx.CW_Split = 1;
            tx.CW_Function = RSDLT698_Function.LinkConnect;
            tx.APDU = new byte[] { 0x01, 0x02 };
            byte[] buf = tx.BuildFrme();
            // Direction, split flag and function share the one control byte, and all three come
            // back after parsing.
            Assert.Equal(0xA1, buf[3]);
            // The five-digit address gets an F nibble to make "12345F", stored lowest byte first
            // as 5F 34 12 after the address flag byte.
            Assert.Equal(new byte[] { 0x22, 0x5F, 0x34, 0x12 }, new[] { buf[4], buf[5], buf[6], buf[7] });

            RSDLT698Frame rx = new RSDLT698Frame();
            RSDLT698Frame.PickFrame(buf, rx);
            Assert.Equal("12345", rx.ServerAddr);
            Assert.Equal(2, rx.ServerLogicalAddr);
            Assert.Equal(1, rx.CW_Split);
            Assert.Equal(RSDLT698_DIRPRM.Server_Report, rx.CW_DIRPRM);
            Assert.Equal(RSDLT698_Function.LinkConnect, rx.CW_Function);

            tx.ServerAddrType = RSDLT698_ServerAddrType.Broadcast_Addr;
            // With a broadcast address type the region is a fixed three bytes, and none of the
            // ServerAddr digits appear in it.
            Assert.Equal(new byte[] { 0xE0, 0xAA, 0x0B }, tx.GetAddrRegion());
        }

        /// <summary>
        /// Each case gives an EditValue to encode and the text expected after parsing. The parsed
        /// text may be normalized: boolean "0" reads back as False, DATETIME and DATE gain a week
        /// field, and OI and OAD come back as spaced hex.
        /// </summary>
        [Theory]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_BIT_STRING, "101", "101")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_OCTET_STRING, "12 34", "12 34")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_STRING, "TEST", "TEST")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_UTF8_STRING, "表", "表")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_BOOLEAN, "0", "False")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_INT8, "-5", "-5")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_INT16, "-300", "-300")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_UINT16, "2201", "2201")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_INT32, "-70000", "-70000")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_UINT32, "4000000000", "4000000000")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_INT64, "-5000000000", "-5000000000")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_UINT64, "18000000000000000000", "18000000000000000000")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_DATETIME, "2026-12-13 08:09:10,500", "2026-12-13 08:09:10,500,week:0")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_DATE, "2026-12-13", "2026-12-13,week:0")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_TIME, "08:09:10", "08:09:10")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_DATETIME_S, "2026-12-13 08:09:10", "2026-12-13 08:09:10")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_OI, "4001", "40 01")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_OAD, "40010200", "40 01 02 00")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_TI, "1,300", "1,300")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_TSA, "05 12 34", "05 12 34")]
        [InlineData(RSDLT698_DataType.DLT698_DATA_TYPE_SCALER_UINT, "-2,30", "-2,30")]
        public void Data698RoundTrips(RSDLT698_DataType type, string value, string picked)
        {
            RSDLT698Data d = new RSDLT698Data(type);
            d.EditValue = value;
            byte[] buf = d.BuildDataBuffer();
            Assert.Equal((byte)type, buf[0]);
            RSDLT698Data p = RSDLT698Data.PickDataObject(buf);
            Assert.Equal(type, p.DataType);
            Assert.Equal(picked, p.EditValue);
            // Both the kept buffer and a fresh encode of the parsed object must match byte for
            // byte, so parsing keeps everything needed to rebuild the object.
            Assert.Equal(buf, p.DataBuffer);
            Assert.Equal(buf, p.BuildDataBuffer());
        }

        [Fact]
        public void Data698NestsAndUsesLongLengths()
        {
            RSDLT698Data arr = new RSDLT698Data(RSDLT698_DataType.DLT698_DATA_TYPE_ARRAY);
            RSDLT698Data st = new RSDLT698Data(RSDLT698_DataType.DLT698_DATA_TYPE_STRUCTURE);
            RSDLT698Data u = new RSDLT698Data(RSDLT698_DataType.DLT698_DATA_TYPE_UINT16);
            u.EditValue = "7";
            RSDLT698Data big = new RSDLT698Data(RSDLT698_DataType.DLT698_DATA_TYPE_OCTET_STRING);
            // 400 hex digits make 200 bytes, which needs the long length form: 0x81 says one
            // length byte follows, and 0xC8 is 200.
            big.EditValue = new string('A', 400);
            st.DataList.Add(u);
            st.DataList.Add(big);
            arr.DataList.Add(st);
            arr.DataList.Add(new RSDLT698Data(RSDLT698_DataType.DLT698_DATA_TYPE_NULL));
            byte[] buf = arr.BuildDataBuffer();
            // Containers are written as a tag and an element count, followed by each element depth
            // first, so the structure's members come before the array's NULL element.
            Assert.Equal(new byte[] { 0x01, 0x02, 0x02, 0x02, 0x12, 0x00, 0x07, 0x09, 0x81, 0xC8, 0xAA }, new List<byte>(buf).GetRange(0, 11).ToArray());

            RSDLT698Data p = RSDLT698Data.PickDataObject(buf);
            Assert.Equal(2, p.DataList.Count);
            Assert.Equal(buf, p.DataBuffer);
            // Parsing rebuilds the same tree: the array's first element is the structure, and its
            // members are the UINT16 and the long octet string.
            Assert.Equal("7", p.DataList[0].DataList[0].EditValue);
            Assert.Equal(200, p.DataList[0].DataList[1].ValueLen);
            Assert.Equal(2, p.DataList[0].DataList[1].DataIndex);
        }

        [Fact]
        public void CosemDataDecodesAndEncodes()
        {
            // A structure of five elements. Bytes 00 01 E2 40, read high byte first, give 123456,
            // and FF FE read as a signed value gives -2.
            byte[] buf = { 0x02, 0x05, 0x06, 0x00, 0x01, 0xE2, 0x40, 0x09, 0x02, 0xAB, 0xCD, 0x02, 0x02, 0x0F, 0xFE, 0x16, 0x1E, 0x10, 0xFF, 0xFE, 0x05, 0xFF, 0xFF, 0xFF, 0xFB };
            RSCosemData d = new RSCosemData();
            // BufferToData returns the number of bytes it consumed, and GetDataBufferLen and
            // DataToBuffer must agree with that count.
            Assert.Equal(buf.Length, d.BufferToData(buf));
            Assert.Equal(RSDLMSDataType.DLMS_DATA_TYPE_STRUCTURE, d.DataType);
            Assert.Equal(123456, d.StructValue[0].Value);
            Assert.Equal(new byte[] { 0xAB, 0xCD }, d.StructValue[1].Value);
            Assert.Equal((byte)0x1E, d.StructValue[2].StructValue[1].Value);
            Assert.Equal(-2, d.StructValue[3].Value);
            Assert.Equal(buf.Length, d.GetDataBufferLen());
            byte[] back = new byte[64];
            Assert.Equal(buf.Length, d.DataToBuffer(back));
            Assert.Equal(buf, new List<byte>(back).GetRange(0, buf.Length).ToArray());

            // An octet string that claims five bytes but carries one is refused, with 0 bytes
            // consumed.
            Assert.Equal(0, new RSCosemData().BufferToData(new byte[] { 0x09, 0x05, 0x01 }));
            Assert.Equal(new byte[] { 1, 0, 99, 1, 0, 255 }, RSCosemObject.GetOBISBytes("1.0.99.1.0.255"));
        }
    }
}
