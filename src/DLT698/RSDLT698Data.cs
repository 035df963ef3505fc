/*
 * Converts a tree of typed data values between an editable text form and a tagged byte encoding.
 * Each node holds a type tag, a text value (EditValue), an optional child list, the bare payload
 * (ValueBuffer) and the full encoding (DataBuffer). BuildDataBuffer walks down from a node,
 * turning EditValue into both buffers for every node it visits. PickDataObject runs the other way:
 * it reads a buffer whose first byte is the tag, recurses into arrays and structures, and fills
 * the same fields, numbering leaves with a static counter it resets first. Multi-byte numbers,
 * years and long lengths are big-endian in both directions, and two static helpers give the
 * current local time in the 10-byte and 7-byte date-time layouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BelnoRel.DLT698
{
    /// <summary>
    /// One node of the value tree; BuildDataBuffer overwrites its ValueLen, ValueBuffer and
    /// DataBuffer each time it runs, so those fields reflect the last build or parse.
    /// </summary>
    public class RSDLT698Data
    {
        /// <summary>
        /// Depth-first position of a leaf, starting at 1, assigned only while parsing; array and
        /// structure nodes and nodes built in code keep 0.
        /// </summary>
        public int DataIndex
        {
            get;
            private set;
        }
        /// <summary>
        /// Type tag written as the first byte of DataBuffer; the INT32 default matches the default
        /// ValueLen of 4 and EditValue "0".
        /// </summary>
        public RSDLT698_DataType DataType = RSDLT698_DataType.DLT698_DATA_TYPE_INT32;

        /// <summary>
        /// Besides the element count for lists, this holds the payload byte count for most types
        /// and the number of bits for BIT_STRING.
        /// </summary>
        public int ValueLen = 4;//for list the len of data list

        /// <summary>
        /// Text form of the value; its expected layout depends on DataType, for example
        /// "unit,interval" for TI or "scaler,unit" for SCALER_UINT.
        /// </summary>
        public string EditValue = "0";

        /// <summary>
        /// Child nodes for ARRAY and STRUCTURE, encoded and parsed in list order; other types leave
        /// it empty.
        /// </summary>
        public List<RSDLT698Data> DataList = new List<RSDLT698Data>();

        /// <summary>
        /// Payload only, without the tag and any length header; set to null for NULL and unknown
        /// types when built.
        /// </summary>
        public byte[] ValueBuffer = new byte[0];

        /// <summary>
        /// Complete encoding of this node: tag, any length header, then the payload or the
        /// children's encodings.
        /// </summary>
        public byte[] DataBuffer = new byte[0];

        /// <summary>
        /// Passed unchanged from PickDataObject to every node it creates; nothing else in this
        /// class reads it.
        /// </summary>
        public RSDLT698Property Property=null;

        /// <summary>
        /// Shared leaf counter behind DataIndex; PickDataObject zeroes it so each top-level parse
        /// numbers from 1.
        /// </summary>
        static int m_dataIndex = 0;
        /// <summary>
        /// Used by the parser, which sets DataType and EditValue itself; the field defaults stay in
        /// place for any it does not overwrite.
        /// </summary>
        public RSDLT698Data() { }


        /// <summary>
        /// Gives each type a starting EditValue in the text layout BuildDataBuffer parses for that
        /// type, so a new node can be encoded before anyone edits it.
        /// </summary>
        public RSDLT698Data(RSDLT698_DataType dataType)
        {
            DataType = dataType;
            switch (DataType)
            {
                
                // Eight bits encode to one byte, 0xAA, with a bit count of 8.
                case RSDLT698_DataType.DLT698_DATA_TYPE_BIT_STRING:
                    EditValue = "10101010";
                    break;
                
                case RSDLT698_DataType.DLT698_DATA_TYPE_OCTET_STRING:
                case RSDLT698_DataType.DLT698_DATA_TYPE_STRING:
                case RSDLT698_DataType.DLT698_DATA_TYPE_UTF8_STRING:
                    EditValue = "";
                    break;
                case RSDLT698_DataType.DLT698_DATA_TYPE_BOOLEAN:
                    EditValue = "True";
                    break;
                case RSDLT698_DataType.DLT698_DATA_TYPE_INT32:
                case RSDLT698_DataType.DLT698_DATA_TYPE_UINT32:                
                case RSDLT698_DataType.DLT698_DATA_TYPE_INT8:
                case RSDLT698_DataType.DLT698_DATA_TYPE_INT16:
                case RSDLT698_DataType.DLT698_DATA_TYPE_UINT8:
                case RSDLT698_DataType.DLT698_DATA_TYPE_UINT16:
                case RSDLT698_DataType.DLT698_DATA_TYPE_INT64:
                case RSDLT698_DataType.DLT698_DATA_TYPE_UINT64:
                case RSDLT698_DataType.DLT698_DATA_TYPE_ENUM:
                    EditValue = "0";
                    break;
                // Date-time values get "now" plus ",000" milliseconds, because the DATETIME build
                // splits on the comma and needs a millisecond part.
                case RSDLT698_DataType.DLT698_DATA_TYPE_DATETIME:
                    EditValue = string.Format("{0},000", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    break;
                case RSDLT698_DataType.DLT698_DATA_TYPE_DATE:
                    EditValue = string.Format("{0}", DateTime.Now.ToString("yyyy-MM-dd"));
                    break;
                case RSDLT698_DataType.DLT698_DATA_TYPE_TIME:
                    EditValue = string.Format("{0}", DateTime.Now.ToString("HH:mm:ss"));
                    break;
                case RSDLT698_DataType.DLT698_DATA_TYPE_DATETIME_S:
                    EditValue = string.Format("{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    break;
                case RSDLT698_DataType.DLT698_DATA_TYPE_OI:
                    EditValue = string.Format("{0}", "0000");
                    break;
                case RSDLT698_DataType.DLT698_DATA_TYPE_OAD:
                case RSDLT698_DataType.DLT698_DATA_TYPE_OMD:
                    EditValue = string.Format("{0}", "00 00 02 00");
                    break;
                // Unit 0 with interval 0, in the "unit,interval" layout.
                case RSDLT698_DataType.DLT698_DATA_TYPE_TI:
                    EditValue = string.Format("{0}", "0,000");
                    break;
                case RSDLT698_DataType.DLT698_DATA_TYPE_TSA:
                case RSDLT698_DataType.DLT698_DATA_TYPE_MAC:
                case RSDLT698_DataType.DLT698_DATA_TYPE_RN:
                    EditValue = string.Format("{0}", "00 00 00 00");
                    break;
                // Scaler 0 and unit 1, in the "scaler,unit" layout.
                case RSDLT698_DataType.DLT698_DATA_TYPE_SCALER_UINT:
                    EditValue = string.Format("{0}", "0,1");
                    break;
                // ARRAY, STRUCTURE, NULL and any other type keep the field default "0"; lists take
                // their content from DataList instead.
                default:
                    break;
            }
        }

        /// <summary>
        /// Encodes this node from EditValue (or from DataList for lists), stores ValueLen,
        /// ValueBuffer and DataBuffer, and returns DataBuffer. Text that does not fit the type's
        /// layout or range throws from the Convert or DateTime.Parse call it reaches.
        /// </summary>
        public byte[] BuildDataBuffer()
        {
            
            switch(this.DataType)
            {
                // Children are built first and their encodings appended after a two-byte header of
                // tag and element count, so one call on the root refreshes every node beneath it.
                case RSDLT698_DataType.DLT698_DATA_TYPE_ARRAY:
                case RSDLT698_DataType.DLT698_DATA_TYPE_STRUCTURE:
                    List<byte> dataList = new List<byte>();
                    List<RSDLT698Data> subDataList = this.DataList;
                    // The element count goes into a single header byte.
                    this.ValueLen = subDataList.Count;
                    dataList.Add((byte)this.DataType);
                    dataList.Add((byte)(subDataList.Count));
                    foreach (RSDLT698Data dataObj in subDataList)
                    {
                        byte[] dataBuf = dataObj.BuildDataBuffer();
                        if(dataBuf!=null)
                            dataList.AddRange(dataBuf);
                    }
                    this.DataBuffer = dataList.ToArray();
                    // The payload of a list is everything after the two header bytes, that is, the
                    // children's encodings laid end to end.
                    this.ValueBuffer = new byte[this.DataBuffer.Length - 2];
                    Buffer.BlockCopy(this.DataBuffer, 2, this.ValueBuffer, 0, this.ValueBuffer.Length);
                    return DataBuffer;
                // EditValue is a string of '0' and '1' characters whose length is the bit count;
                // bytes needed is that count divided by 8, rounded up.
                case RSDLT698_DataType.DLT698_DATA_TYPE_BIT_STRING:                    
                    this.ValueLen = this.EditValue.Length;
                    int valueByteLen = 0;
                    if (this.ValueLen % 8 == 0)
                    {
                        valueByteLen = this.ValueLen / 8;
                    }
                    else
                    {
                        valueByteLen = this.ValueLen / 8 + 1;
                    }
                    // Padding on the left right-aligns the bits in the last byte: "10101" has 5
                    // bits, needs 1 byte, pads to "00010101", and encodes as tag, 5, 0x15.
                    string tmpStr = this.EditValue.PadLeft(valueByteLen * 8, '0');
                    this.ValueBuffer = new byte[valueByteLen];
                    for (int i = 0; i < valueByteLen; i++)
                    {
                        // Each 8-character slice is read as a base-2 number; a character other
                        // than '0' or '1' makes Convert.ToInt32 throw.
                        this.ValueBuffer[i] = (byte)Convert.ToInt32(tmpStr.Substring(i * 8, 8), 2);
                    }
                    this.DataBuffer = new byte[valueByteLen + 2];
                    this.DataBuffer[0] = (byte)this.DataType;
                    this.DataBuffer[1] = (byte)this.ValueLen;
                    Buffer.BlockCopy(this.ValueBuffer, 0, this.DataBuffer, 2, valueByteLen);
                    return DataBuffer;
                // OCTET_STRING text is hex and goes through RSTools.HexStrToByteArray; STRING and
                // UTF8_STRING are both encoded as UTF-8 here.
                case RSDLT698_DataType.DLT698_DATA_TYPE_OCTET_STRING:
                case RSDLT698_DataType.DLT698_DATA_TYPE_STRING:
                case RSDLT698_DataType.DLT698_DATA_TYPE_UTF8_STRING:
                    byte[] tmpBuf1 = null;
                    if (this.DataType == RSDLT698_DataType.DLT698_DATA_TYPE_OCTET_STRING)
                    {
                        tmpBuf1 = RSTools.HexStrToByteArray(this.EditValue);
                    }
                    else
                    {
                        tmpBuf1 = Encoding.UTF8.GetBytes(this.EditValue);
                    }
                    this.ValueLen = tmpBuf1.Length;
                    this.ValueBuffer = tmpBuf1;
                    int valueLen = tmpBuf1.Length;
                    // Lengths up to 127 fit in the single byte after the tag; longer ones use the
                    // multi-byte form below.
                    if (valueLen <= 127)
                    {
                        this.DataBuffer = new byte[tmpBuf1.Length + 2];
                        this.DataBuffer[0] = (byte)this.DataType;
                        this.DataBuffer[1] = (byte)this.ValueLen;
                        Buffer.BlockCopy(tmpBuf1, 0, this.DataBuffer, 2, this.ValueLen);
                    }
                    else
                    {
                        // Splits the length into bytes least significant first, then reverses them
                        // to big-endian: 300 is 0x012C, giving 0x2C, 0x01 and then 0x01, 0x2C.
                        List<byte> tmpData = new List<byte>();
                        while(valueLen>0)
                        {
                            byte dataByte = (byte)(valueLen % 256);
                            valueLen = valueLen >> 8;
                            tmpData.Add(dataByte);
                        }
                        tmpData.Reverse();
                        this.DataBuffer = new byte[tmpBuf1.Length+2+tmpData.Count];
                        this.DataBuffer[0] = (byte)this.DataType;
                        // The first length byte is 0x80 plus the count of length bytes that
                        // follow, so 300 bytes encode as tag, 0x82, 0x01, 0x2C, then the data.
                        this.DataBuffer[1] = (byte)(128 + tmpData.Count);
                        Buffer.BlockCopy(tmpData.ToArray(), 0, this.DataBuffer, 2, tmpData.Count);
                        Buffer.BlockCopy(tmpBuf1, 0, this.DataBuffer, 2+tmpData.Count, this.ValueLen);
                    }
                    return DataBuffer;
                // One-byte types: tag plus one value byte.
                case RSDLT698_DataType.DLT698_DATA_TYPE_BOOLEAN:
                case RSDLT698_DataType.DLT698_DATA_TYPE_INT8:
                case RSDLT698_DataType.DLT698_DATA_TYPE_UINT8:
                case RSDLT698_DataType.DLT698_DATA_TYPE_ENUM:
                    this.DataBuffer = new byte[2];
                    this.ValueLen = 1;
                    this.DataBuffer[0] = (byte)this.DataType;
                    if(this.DataType == RSDLT698_DataType.DLT698_DATA_TYPE_BOOLEAN)
                    {
                        // Only "false" in any letter case or exactly "0" encodes as 0; every other
                        // text, including empty, encodes as 1.
                        if (this.EditValue.ToLower() == "false" || this.EditValue == "0")
                        {
                            this.ValueBuffer = new byte[1];
                            this.ValueBuffer[0] = 0;
                            this.DataBuffer[1] = 0x00;
                        }
                        else
                        {
                            
                            this.ValueBuffer = new byte[1];
                            this.ValueBuffer[0] = 1;
                            this.DataBuffer[1] = 0x01;
                        }
                    }
                    else if (this.DataType == RSDLT698_DataType.DLT698_DATA_TYPE_INT8)
                    {
                        // INT8 accepts -128 to 127 and stores two's complement, so "-1" becomes
                        // 0xFF.
                        byte val = (byte)Convert.ToSByte(this.EditValue);
                        this.ValueBuffer = new byte[1];
                        this.ValueBuffer[0] =val;
                        this.DataBuffer[1] = (byte)(val);
                    }
                    else
                    {
                        // UINT8 and ENUM accept 0 to 255; text outside that range or not a number
                        // makes Convert.ToByte throw.
                        byte val = Convert.ToByte(this.EditValue);
                        this.ValueBuffer = new byte[1];
                        this.ValueBuffer[0] = val;
                        this.DataBuffer[1] = val;
                    }
                    return DataBuffer;
                // Two value bytes after the tag, high byte first.
                case RSDLT698_DataType.DLT698_DATA_TYPE_INT16:
                case RSDLT698_DataType.DLT698_DATA_TYPE_UINT16:
                    this.DataBuffer = new byte[3];
                    this.ValueLen = 2;
                    this.DataBuffer[0] = (byte)this.DataType;
                    if(this.DataType==RSDLT698_DataType.DLT698_DATA_TYPE_INT16)
                    {
                        // The shifts keep two's complement, so "-2" encodes as 0xFF, 0xFE; values
                        // must fit -32768 to 32767.
                        Int16 val = Convert.ToInt16(this.EditValue);
                        this.DataBuffer[1] = (byte)(val >> 8);
                        this.DataBuffer[2] =  (byte)(val);
                    }
                    else
                    {
                        UInt16 val = Convert.ToUInt16(this.EditValue);
                        // Unsigned split by division: 500 gives 0x01, 0xF4.
                        this.DataBuffer[1] = (byte)(val / 256);
                        this.DataBuffer[2] = (byte)(val % 256);
                    }
                    this.ValueBuffer = new byte[this.ValueLen];
                    Buffer.BlockCopy(this.DataBuffer, 1, this.ValueBuffer, 0, this.ValueLen);
                    return DataBuffer;
                // Four value bytes after the tag, most significant first.
                case RSDLT698_DataType.DLT698_DATA_TYPE_INT32:
                case RSDLT698_DataType.DLT698_DATA_TYPE_UINT32:
                    this.DataBuffer = new byte[5];
                    this.ValueLen = 4;
                    this.DataBuffer[0] = (byte)this.DataType;
                    if (this.DataType == RSDLT698_DataType.DLT698_DATA_TYPE_INT32)
                    {
                        Int32 val = Convert.ToInt32(this.EditValue);
                        this.DataBuffer[1] = (byte)(val >> 24);
                        this.DataBuffer[2] = (byte)(val >> 16);
                        this.DataBuffer[3] = (byte)(val >> 8);
                        this.DataBuffer[4] = (byte)(val);
                    }
                    else
                    {
                        // Each byte cast keeps only the low 8 bits of the quotient: 70000
                        // (0x00011170) gives 0, 1, 273 cast to 0x11, and 70000 mod 256 = 0x70.
                        UInt32 val = Convert.ToUInt32(this.EditValue);
                        this.DataBuffer[1] = (byte)(val / 16777216);
                        this.DataBuffer[2] = (byte)(val / 65536);
                        this.DataBuffer[3] = (byte)(val / 256);
                        this.DataBuffer[4] = (byte)(val % 256);
                    }
                    this.ValueBuffer = new byte[this.ValueLen];
                    Buffer.BlockCopy(this.DataBuffer, 1, this.ValueBuffer, 0, this.ValueLen);
                    return DataBuffer;
                // Eight value bytes after the tag, most significant first; the signed case shifts
                // and the unsigned case divides by powers of 256, each byte cast keeping the low 8
                // bits.
                case RSDLT698_DataType.DLT698_DATA_TYPE_INT64:
                case RSDLT698_DataType.DLT698_DATA_TYPE_UINT64:
                    this.DataBuffer = new byte[9];
                    this.ValueLen = 8;
                    this.DataBuffer[0] = (byte)this.DataType;
                    if (this.DataType == RSDLT698_DataType.DLT698_DATA_TYPE_INT64)
                    {
                        Int64 val = Convert.ToInt64(this.EditValue);
                        this.DataBuffer[1] = (byte)(val >> 56);
                        this.DataBuffer[2] = (byte)(val >> 48);
                        this.DataBuffer[3] = (byte)(val >> 40);
                        this.DataBuffer[4] = (byte)(val >> 32);
                        this.DataBuffer[5] = (byte)(val >> 24);
                        this.DataBuffer[6] = (byte)(val >> 16);
                        this.DataBuffer[7] = (byte)(val >> 8);
                        this.DataBuffer[8] = (byte)(val);
                    }
                    else
                    {
                        UInt64 val = Convert.ToUInt64(this.EditValue);
                        this.DataBuffer[1] = (byte)(val / 72057594037927936);
                        this.DataBuffer[2] = (byte)(val / 281474976710656);
                        this.DataBuffer[3] = (byte)(val / 1099511627776);
                        this.DataBuffer[4] = (byte)(val / 4294967296);
                        this.DataBuffer[5] = (byte)(val / 16777216);
                        this.DataBuffer[6] = (byte)(val / 65536);
                        this.DataBuffer[7] = (byte)(val / 256);
                        this.DataBuffer[8] = (byte)(val % 256);
                    }
                    this.ValueBuffer = new byte[this.ValueLen];
                    Buffer.BlockCopy(this.DataBuffer, 1, this.ValueBuffer, 0, this.ValueLen);
                    return DataBuffer;
                // Expects "date time,milliseconds"; the payload is year high, year low, month,
                // day, day of week, hour, minute, second, milliseconds high, milliseconds low.
                case RSDLT698_DataType.DLT698_DATA_TYPE_DATETIME:
                    this.DataBuffer = new byte[11];
                    this.ValueLen = 10;
                    this.DataBuffer[0] = (byte)this.DataType;
                    // The text parsed back by PickDataObject ends with ",week:N"; only the first
                    // two comma parts are read here, so that suffix does not affect the result.
                    string dateStr = this.EditValue.Split(',')[0];
                    string millisecondStr = this.EditValue.Split(',')[1];
                    DateTime time = DateTime.Parse(dateStr);
                    // The DateTime constructor rejects milliseconds outside 0 to 999, so the
                    // millisecond part must stay in that range.
                    DateTime time1 = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second,Convert.ToInt32(millisecondStr));
                    byte[] tmpByteBuf = new byte[10];
                    tmpByteBuf[0] = (byte)(time1.Year / 256);
                    tmpByteBuf[1] = (byte)(time1.Year % 256);
                    tmpByteBuf[2] = (byte)(time1.Month);
                    tmpByteBuf[3] = (byte)(time1.Day);
                    // Day of week is computed from the parsed date rather than taken from the
                    // text, using .NET numbering with Sunday as 0.
                    tmpByteBuf[4] = (byte)(time1.DayOfWeek);
                    tmpByteBuf[5] = (byte)(time1.Hour);
                    tmpByteBuf[6] = (byte)(time1.Minute);
                    tmpByteBuf[7] = (byte)(time1.Second);
                    // Milliseconds take two bytes, high first: 500 gives 0x01, 0xF4.
                    tmpByteBuf[8] = (byte)(time1.Millisecond/256);
                    tmpByteBuf[9] = (byte)(time1.Millisecond%256);
                    this.ValueBuffer = tmpByteBuf;
                    Buffer.BlockCopy(tmpByteBuf,0,this.DataBuffer,1,this.ValueLen);
                    return DataBuffer;
                // Five payload bytes: year high, year low, month, day, day of week.
                case RSDLT698_DataType.DLT698_DATA_TYPE_DATE:
                    this.DataBuffer = new byte[6];
                    this.ValueLen = 5;
                    this.DataBuffer[0] = (byte)this.DataType;
                    // Only the text before the first comma is parsed, so a trailing ",week:N" from
                    // a parsed value is ignored and the weekday is recomputed.
                    DateTime time2 = DateTime.Parse(this.EditValue.Split(',')[0]);
                    byte[] tmpByteBuf2 = new byte[5];
                    tmpByteBuf2[0] = (byte)(time2.Year / 256);
                    tmpByteBuf2[1] = (byte)(time2.Year % 256);
                    tmpByteBuf2[2] = (byte)(time2.Month);
                    tmpByteBuf2[3] = (byte)(time2.Day);
                    tmpByteBuf2[4] = (byte)(time2.DayOfWeek);                    
                    this.ValueBuffer = tmpByteBuf2;
                    Buffer.BlockCopy(tmpByteBuf2, 0, this.DataBuffer, 1, this.ValueLen);
                    return DataBuffer;
                // Three payload bytes: hour, minute, second.
                case RSDLT698_DataType.DLT698_DATA_TYPE_TIME:
                    this.DataBuffer = new byte[4];
                    this.ValueLen = 3;
                    this.DataBuffer[0] = (byte)this.DataType;
                    // DateTime.Parse of a bare "HH:mm:ss" succeeds; only the time fields are used.
                    DateTime time3 = DateTime.Parse(this.EditValue);
                    byte[] tmpByteBuf3 = new byte[3];                    
                    tmpByteBuf3[0] = (byte)(time3.Hour);
                    tmpByteBuf3[1] = (byte)(time3.Minute);
                    tmpByteBuf3[2] = (byte)(time3.Second);
                    this.ValueBuffer = tmpByteBuf3;
                    Buffer.BlockCopy(tmpByteBuf3, 0, this.DataBuffer, 1, this.ValueLen);
                    return DataBuffer;
                // Seven payload bytes: year high, year low, month, day, hour, minute, second, with
                // no weekday or milliseconds.
                case RSDLT698_DataType.DLT698_DATA_TYPE_DATETIME_S:
                    this.DataBuffer = new byte[8];
                    this.ValueLen = 7;
                    this.DataBuffer[0] = (byte)this.DataType;
                    DateTime time4 = DateTime.Parse(this.EditValue);
                    byte[] tmpByteBuf4 = new byte[7];
                    tmpByteBuf4[0] = (byte)(time4.Year / 256);
                    tmpByteBuf4[1] = (byte)(time4.Year % 256);
                    tmpByteBuf4[2] = (byte)(time4.Month);
                    tmpByteBuf4[3] = (byte)(time4.Day);
                    tmpByteBuf4[4] = (byte)(time4.Hour);
                    tmpByteBuf4[5] = (byte)(time4.Minute);
                    tmpByteBuf4[6] = (byte)(time4.Second);
                    this.ValueBuffer = tmpByteBuf4;
                    Buffer.BlockCopy(tmpByteBuf4, 0, this.DataBuffer, 1, this.ValueLen);
                    return DataBuffer;
                // Fixed two-byte payload with no length byte, taken from hex text.
                case RSDLT698_DataType.DLT698_DATA_TYPE_OI:
                    string hexStr = this.EditValue.Trim();
                    hexStr = hexStr.Trim();
                    // Spaces are removed and the text left-padded to four hex digits, so "1 2"
                    // becomes "0012".
                    hexStr = hexStr.Replace(" ", "");
                    hexStr = hexStr.PadLeft(4, '0');
                    this.ValueLen = 2;
                    this.ValueBuffer = RSTools.HexStrToByteArray(hexStr);
                    this.DataBuffer = new byte[3];
                    this.DataBuffer[0] = (byte)this.DataType;
                    Buffer.BlockCopy(this.ValueBuffer, 0, this.DataBuffer, 1, this.ValueLen);
                    return DataBuffer;
                // Fixed four-byte payload with no length byte; the hex text is stripped of spaces
                // and left-padded to eight digits, as with OI.
                case RSDLT698_DataType.DLT698_DATA_TYPE_OAD:
                case RSDLT698_DataType.DLT698_DATA_TYPE_OMD:
                    string hexStr1 = this.EditValue.Trim();
                    hexStr1 = hexStr1.Trim();
                    hexStr1 = hexStr1.Replace(" ", "");
                    hexStr1 = hexStr1.PadLeft(8, '0');
                    this.ValueLen = 4;
                    this.ValueBuffer = RSTools.HexStrToByteArray(hexStr1);
                    this.DataBuffer = new byte[5];
                    this.DataBuffer[0] = (byte)this.DataType;
                    Buffer.BlockCopy(this.ValueBuffer, 0, this.DataBuffer, 1, this.ValueLen);
                    return DataBuffer;
                // Parses "unit,interval": the unit as one byte, then the interval as two bytes
                // high first, so "1,15" gives 0x01, 0x00, 0x0F.
                case RSDLT698_DataType.DLT698_DATA_TYPE_TI:
                    byte tmpUnit = Convert.ToByte(this.EditValue.Split(',')[0]);
                    // Convert.ToUInt16 limits the interval to 0 to 65535 before it is split.
                    int interval = Convert.ToUInt16(this.EditValue.Split(',')[1]);
                    this.ValueLen = 3;
                    this.ValueBuffer = new byte[3];
                    this.ValueBuffer[0] = tmpUnit;
                    this.ValueBuffer[1] = (byte)(interval / 256);
                    this.ValueBuffer[2] = (byte)(interval % 256);
                    this.DataBuffer = new byte[4];
                    this.DataBuffer[0] = (byte)this.DataType;
                    Buffer.BlockCopy(this.ValueBuffer, 0, this.DataBuffer, 1, this.ValueLen);
                    return DataBuffer;                    
                // Hex text of any length, encoded with a single length byte after the tag.
                case RSDLT698_DataType.DLT698_DATA_TYPE_TSA:
                case RSDLT698_DataType.DLT698_DATA_TYPE_MAC:
                case RSDLT698_DataType.DLT698_DATA_TYPE_RN:
                    byte[] tmpBuf2 = RSTools.HexStrToByteArray(this.EditValue);
                    this.ValueLen = tmpBuf2.Length;
                    this.ValueBuffer = tmpBuf2;
                    this.DataBuffer = new byte[tmpBuf2.Length+2];
                    this.DataBuffer[0] = (byte)this.DataType;
                    this.DataBuffer[1] = (byte)this.ValueLen;
                    Buffer.BlockCopy(tmpBuf2, 0, this.DataBuffer, 2, this.ValueLen);
                    return DataBuffer;                    
                // Parses "scaler,unit"; the scaler is signed and stored as two's complement, so
                // "-2,33" gives 0xFE, 0x21.
                case RSDLT698_DataType.DLT698_DATA_TYPE_SCALER_UINT:                    
                    // The scaler must fit -128 to 127 and the unit 0 to 255, or Convert throws.
                    byte scaler = (byte)Convert.ToSByte(this.EditValue.Split(',')[0]);
                    byte unit = Convert.ToByte(this.EditValue.Split(',')[1]);
                    this.ValueLen = 2;
                    this.ValueBuffer = new byte[2];
                    this.ValueBuffer[0] = scaler;
                    this.ValueBuffer[1] = unit;
                    this.DataBuffer = new byte[3];
                    this.DataBuffer[0] = (byte)this.DataType;
                    Buffer.BlockCopy(this.ValueBuffer, 0, this.DataBuffer, 1, this.ValueLen);
                    return DataBuffer;                    
                // Encodes as one zero byte with no payload; the tag byte is written as 0 rather
                // than taken from DataType.
                case RSDLT698_DataType.DLT698_DATA_TYPE_NULL:
                    this.ValueLen = 0;
                    this.ValueBuffer = null;
                    this.DataBuffer = new byte[1];
                    this.DataBuffer[0] = 0;
                    return DataBuffer;
                // Any other type is encoded the same way as NULL, as a single zero byte.
                default:
                    this.ValueLen = 0;
                    this.ValueBuffer = null;
                    this.DataBuffer = new byte[1];
                    this.DataBuffer[0] = 0;
                    return DataBuffer;                    
            }
        }

        /// <summary>
        /// Entry point for parsing: resets the shared leaf counter and decodes the value that
        /// starts at dataBuf[0], attaching property to every node. Returns null when the first byte
        /// is not a handled type.
        /// </summary>
        public static RSDLT698Data PickDataObject(byte[] dataBuf,RSDLT698Property property=null)
        {
            // Without this reset, DataIndex numbering would continue from the previous parse.
            m_dataIndex = 0;
            return RSDLT698Data.pickDataObject(dataBuf,property);
        }

        /// <summary>
        /// Decodes one value starting at buf[0]; the resulting DataBuffer length is how many bytes
        /// of buf it used, which the list case relies on to find the next sibling.
        /// </summary>
        private static RSDLT698Data pickDataObject(byte[] buf, RSDLT698Property pro)
        {
            // The first byte is always read as the type tag.
            RSDLT698_DataType dataType = (RSDLT698_DataType)buf[0];
            RSDLT698Data dataObj = new RSDLT698Data();
            dataObj.Property = pro;
            // Only leaves advance the counter, and the increment happens before the tag is
            // checked, so an unhandled tag also uses up a number.
            if (dataType != RSDLT698_DataType.DLT698_DATA_TYPE_ARRAY && dataType != RSDLT698_DataType.DLT698_DATA_TYPE_STRUCTURE)
            {
                m_dataIndex++;
                dataObj.DataIndex = m_dataIndex;
            }
            switch (dataType)
            {
                // Header is tag then element count; each child is parsed from the bytes left after
                // the previous one.
                case RSDLT698_DataType.DLT698_DATA_TYPE_ARRAY:
                case RSDLT698_DataType.DLT698_DATA_TYPE_STRUCTURE:
                    List<RSDLT698Data> subDataList = new List<RSDLT698Data>();
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = buf[1];
                    dataObj.DataList = subDataList;
                    int offset = 0;
                    int subCount = 0;
                    int subLen = 0;
                    subCount = buf[1];
                    offset = 2;
                    for (int i = 0; i < subCount; i++)
                    {
                        // Each child gets a copy of the rest of buf from offset onward, so its own
                        // indices start at 0.
                        byte[] subBuf = new byte[buf.Length - offset];
                        Buffer.BlockCopy(buf, offset, subBuf, 0, buf.Length - offset);
                        RSDLT698Data subData = pickDataObject(subBuf, pro);
                        // An unhandled tag returns null and ends the loop, so the node keeps only
                        // the children read so far.
                        if (subData == null)
                        {
                            break;
                        }
                        subDataList.Add(subData);
                        // Advancing by the child's DataBuffer length moves offset to the next
                        // child's tag; for a structure holding an INT32 and a UINT8, offsets go 2,
                        // 7, 9.
                        subLen = subData.DataBuffer.Length;
                        offset += subLen;
                    }
                    // DataBuffer covers the header and all parsed children; ValueBuffer keeps its
                    // empty default for lists.
                    dataObj.DataBuffer = new byte[offset];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, offset);
                    return dataObj;
                // buf[1] is a bit count, so bytes to read are that count divided by 8, rounded up.
                case RSDLT698_DataType.DLT698_DATA_TYPE_BIT_STRING:
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = buf[1];
                    int valueByteLen = 0;
                    // With 5 bits one byte is read; with 16 bits two bytes.
                    if (buf[1] % 8 == 0)
                    {
                        valueByteLen = buf[1] / 8;
                    }
                    else
                    {
                        valueByteLen = buf[1] / 8 + 1;
                    }
                    dataObj.ValueBuffer = new byte[valueByteLen];
                    Buffer.BlockCopy(buf, 2, dataObj.ValueBuffer, 0, valueByteLen);
                    for (int i = 0; i < valueByteLen; i++)
                    {
                        string bitStr = Convert.ToString(dataObj.ValueBuffer[i], 2);
                        bitStr = bitStr.PadLeft(8, '0');
                        // EditValue starts as the constructor default "0", and each byte is
                        // appended as eight binary digits.
                        dataObj.EditValue += bitStr;
                    }
                    // Keeping only the last ValueLen characters drops both that leading "0" and
                    // the left padding, so byte 0x15 with 5 bits gives "10101", matching how
                    // BuildDataBuffer right-aligns bits.
                    dataObj.EditValue = dataObj.EditValue.Substring(dataObj.EditValue.Length - dataObj.ValueLen, dataObj.ValueLen);
                    dataObj.DataBuffer = new byte[valueByteLen + 2];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, valueByteLen + 2);
                    return dataObj;
                // Reads a one-byte length, or the long form where 0x80 plus N means N big-endian
                // length bytes follow, then copies that many payload bytes.
                case RSDLT698_DataType.DLT698_DATA_TYPE_OCTET_STRING:
                case RSDLT698_DataType.DLT698_DATA_TYPE_STRING:
                case RSDLT698_DataType.DLT698_DATA_TYPE_UTF8_STRING:
                    int valueStart = 2;
                    dataObj.ValueLen = buf[1];
                    // For example 0x82, 0x01, 0x2C gives a length of 300 with the payload starting
                    // at index 4.
                    if (buf[1] >= 128)
                    {
                        int lenByteCount = buf[1] - 128;
                        long longLen = 0;
                        for (int i = 0; i < lenByteCount; i++)
                        {
                            longLen = longLen << 8;
                            longLen += buf[2 + i];
                            // The running length is checked against the buffer on every step, so a
                            // huge declared length stops early with an exception.
                            if (longLen > buf.Length)
                            {
                                throw new ArgumentException("Data length exceeds the received buffer.", "buf");
                            }
                        }
                        valueStart = lenByteCount + 2;
                        dataObj.ValueLen = (int)longLen;
                    }
                    // Throws if the payload would run past the end of buf, whether the length came
                    // from the short or the long form.
                    if (dataObj.ValueLen < 0 || valueStart > buf.Length || dataObj.ValueLen > buf.Length - valueStart)
                    {
                        throw new ArgumentException("Data length exceeds the received buffer.", "buf");
                    }
                    dataObj.DataType = dataType;
                    dataObj.ValueBuffer = new byte[dataObj.ValueLen];
                    Buffer.BlockCopy(buf, valueStart, dataObj.ValueBuffer, 0, dataObj.ValueLen);
                    if (dataType == RSDLT698_DataType.DLT698_DATA_TYPE_OCTET_STRING)
                    {
                        // OCTET_STRING is shown as hex, STRING through
                        // RSTools.ByteArrayToASCIIStr, and UTF8_STRING decoded as UTF-8.
                        dataObj.EditValue = RSTools.ByteArrayToHexStr(buf, valueStart, dataObj.ValueLen, true);
                    }
                    else if (dataType == RSDLT698_DataType.DLT698_DATA_TYPE_STRING)
                    {
                        dataObj.EditValue = RSTools.ByteArrayToASCIIStr(buf, valueStart, dataObj.ValueLen);
                    }
                    else
                    {
                        dataObj.EditValue = Encoding.UTF8.GetString(buf, valueStart, dataObj.ValueLen);
                    }
                    dataObj.DataBuffer = new byte[dataObj.ValueLen + valueStart];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, dataObj.ValueLen + valueStart);
                    return dataObj;
                // One-byte types: the value is buf[1] and the encoding uses two bytes.
                case RSDLT698_DataType.DLT698_DATA_TYPE_BOOLEAN:
                case RSDLT698_DataType.DLT698_DATA_TYPE_INT8:
                case RSDLT698_DataType.DLT698_DATA_TYPE_UINT8:
                case RSDLT698_DataType.DLT698_DATA_TYPE_ENUM:
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = 1;
                    dataObj.ValueBuffer = new byte[1];
                    dataObj.ValueBuffer[0] = buf[1];
                    if (dataType == RSDLT698_DataType.DLT698_DATA_TYPE_BOOLEAN)
                    {
                        // Any nonzero byte reads as "True", zero as "False".
                        if (dataObj.ValueBuffer[0] != 0)
                        {
                            dataObj.EditValue = "True";
                        }
                        else
                        {
                            dataObj.EditValue = "False";
                        }
                    }
                    else if (dataType == RSDLT698_DataType.DLT698_DATA_TYPE_INT8)
                    {
                        // The byte is read as signed, so 0xFF gives "-1".
                        sbyte int8Val = (sbyte)buf[1];
                        dataObj.EditValue = int8Val.ToString();
                    }
                    else
                    {
                        dataObj.EditValue = buf[1].ToString();
                    }
                    dataObj.DataBuffer = new byte[dataObj.ValueLen + 1];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, dataObj.ValueLen + 1);
                    return dataObj;
                // Two value bytes after the tag, high byte first.
                case RSDLT698_DataType.DLT698_DATA_TYPE_INT16:
                case RSDLT698_DataType.DLT698_DATA_TYPE_UINT16:
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = 2;
                    dataObj.ValueBuffer = new byte[2];
                    dataObj.ValueBuffer[0] = buf[1];
                    dataObj.ValueBuffer[1] = buf[2];
                    if (dataType == RSDLT698_DataType.DLT698_DATA_TYPE_INT16)
                    {
                        // Casting the combined int to Int16 wraps in the unchecked context that C#
                        // uses by default, so 0xFF, 0xFE gives -2.
                        Int16 int16Val = (Int16)(buf[1] * 256 + buf[2]);
                        dataObj.EditValue = int16Val.ToString();
                    }
                    else
                    {
                        UInt16 uint16Val = (UInt16)(buf[1] * 256 + buf[2]);
                        dataObj.EditValue = uint16Val.ToString();
                    }
                    dataObj.DataBuffer = new byte[dataObj.ValueLen + 1];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, dataObj.ValueLen + 1);
                    return dataObj;
                // Four value bytes after the tag, most significant first.
                case RSDLT698_DataType.DLT698_DATA_TYPE_INT32:
                case RSDLT698_DataType.DLT698_DATA_TYPE_UINT32:
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = 4;
                    dataObj.ValueBuffer = new byte[dataObj.ValueLen];
                    Buffer.BlockCopy(buf, 1, dataObj.ValueBuffer, 0, dataObj.ValueLen);
                    if (dataType == RSDLT698_DataType.DLT698_DATA_TYPE_INT32)
                    {
                        // The int sum overflows past 0x7FFFFFFF and wraps to negative in unchecked
                        // arithmetic, so 0xFF, 0xFF, 0xFF, 0xFE gives -2.
                        Int32 int32Val = buf[1] * 16777216 + buf[2] * 65536 + buf[3] * 256 + buf[4];
                        dataObj.EditValue = int32Val.ToString();
                    }
                    else
                    {
                        // Unsigned multipliers keep the whole sum in uint, so the same bytes give
                        // 4294967294.
                        UInt32 uint32Val = buf[1] * 16777216u + buf[2] * 65536u + buf[3] * 256u + buf[4];
                        dataObj.EditValue = uint32Val.ToString();
                    }
                    dataObj.DataBuffer = new byte[dataObj.ValueLen + 1];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, dataObj.ValueLen + 1);
                    return dataObj;
                // Eight value bytes after the tag, most significant first, combined the same way
                // as the four-byte case in long or ulong arithmetic.
                case RSDLT698_DataType.DLT698_DATA_TYPE_INT64:
                case RSDLT698_DataType.DLT698_DATA_TYPE_UINT64:
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = 8;
                    dataObj.ValueBuffer = new byte[dataObj.ValueLen];
                    Buffer.BlockCopy(buf, 1, dataObj.ValueBuffer, 0, dataObj.ValueLen);
                    if (dataType == RSDLT698_DataType.DLT698_DATA_TYPE_INT64)
                    {
                        Int64 int64Val = buf[1] * 72057594037927936L + buf[2] * 281474976710656L + buf[3] * 1099511627776L + buf[4] * 4294967296L + buf[5] * 16777216L + buf[6] * 65536L + buf[7] * 256L + buf[8];
                        dataObj.EditValue = int64Val.ToString();
                    }
                    else
                    {
                        UInt64 uint64Val = buf[1] * 72057594037927936ul + buf[2] * 281474976710656ul + buf[3] * 1099511627776ul + buf[4] * 4294967296ul + buf[5] * 16777216ul + buf[6] * 65536ul + buf[7] * 256ul + buf[8];
                        dataObj.EditValue = uint64Val.ToString();
                    }
                    dataObj.DataBuffer = new byte[dataObj.ValueLen + 1];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, dataObj.ValueLen + 1);
                    return dataObj;
                // Reads the 10-byte layout that BuildDataBuffer writes for DATETIME.
                case RSDLT698_DataType.DLT698_DATA_TYPE_DATETIME:
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = 10;
                    dataObj.ValueBuffer = new byte[dataObj.ValueLen];
                    Buffer.BlockCopy(buf, 1, dataObj.ValueBuffer, 0, dataObj.ValueLen);
                    byte[] dtBuf = dataObj.ValueBuffer;
                    // Produces "year-MM-dd HH:mm:ss,ms,week:N" with the weekday byte moved to the
                    // end; BuildDataBuffer can read this text back because it uses only the first
                    // two comma parts.
                    dataObj.EditValue = string.Format("{0:D2}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2},{6},week:{7}", dtBuf[0] * 256 + dtBuf[1], dtBuf[2], dtBuf[3], dtBuf[5], dtBuf[6], dtBuf[7], dtBuf[8] * 256 + dtBuf[9], dtBuf[4]);
                    dataObj.DataBuffer = new byte[dataObj.ValueLen + 1];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, dataObj.ValueLen + 1);
                    return dataObj;
                // Reads the 5-byte date layout; the text becomes "year-MM-dd,week:N".
                case RSDLT698_DataType.DLT698_DATA_TYPE_DATE:
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = 5;
                    dataObj.ValueBuffer = new byte[dataObj.ValueLen];
                    Buffer.BlockCopy(buf, 1, dataObj.ValueBuffer, 0, dataObj.ValueLen);
                    byte[] dateBuf = dataObj.ValueBuffer;
                    // Year is rebuilt from two bytes, high first; the weekday is only displayed
                    // and is recomputed on the next build.
                    dataObj.EditValue = string.Format("{0:D2}-{1:D2}-{2:D2},week:{3}", dateBuf[0] * 256 + dateBuf[1], dateBuf[2], dateBuf[3], dateBuf[4]);
                    dataObj.DataBuffer = new byte[dataObj.ValueLen + 1];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, dataObj.ValueLen + 1);
                    return dataObj;
                // Reads hour, minute and second bytes into "HH:mm:ss".
                case RSDLT698_DataType.DLT698_DATA_TYPE_TIME:
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = 3;
                    dataObj.ValueBuffer = new byte[dataObj.ValueLen];
                    Buffer.BlockCopy(buf, 1, dataObj.ValueBuffer, 0, dataObj.ValueLen);
                    byte[] timeBuf = dataObj.ValueBuffer;
                    dataObj.EditValue = string.Format("{0:D2}:{1:D2}:{2:D2}", timeBuf[0], timeBuf[1], timeBuf[2]);
                    dataObj.DataBuffer = new byte[dataObj.ValueLen + 1];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, dataObj.ValueLen + 1);
                    return dataObj;
                // Reads the 7-byte layout without weekday; the text matches the "yyyy-MM-dd
                // HH:mm:ss" form the build expects.
                case RSDLT698_DataType.DLT698_DATA_TYPE_DATETIME_S:
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = 7;
                    dataObj.ValueBuffer = new byte[dataObj.ValueLen];
                    Buffer.BlockCopy(buf, 1, dataObj.ValueBuffer, 0, dataObj.ValueLen);
                    byte[] dtsBuf = dataObj.ValueBuffer;
                    dataObj.EditValue = string.Format("{0}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", dtsBuf[0] * 256 + dtsBuf[1], dtsBuf[2], dtsBuf[3], dtsBuf[4], dtsBuf[5], dtsBuf[6]);
                    dataObj.DataBuffer = new byte[dataObj.ValueLen + 1];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, dataObj.ValueLen + 1);
                    return dataObj;
                // Fixed two-byte payload right after the tag, shown as hex text.
                case RSDLT698_DataType.DLT698_DATA_TYPE_OI:
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = 2;
                    dataObj.ValueBuffer = new byte[dataObj.ValueLen];
                    Buffer.BlockCopy(buf, 1, dataObj.ValueBuffer, 0, dataObj.ValueLen);
                    dataObj.EditValue = RSTools.ByteArrayToHexStr(buf, 1, dataObj.ValueLen, true);
                    dataObj.DataBuffer = new byte[dataObj.ValueLen + 1];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, dataObj.ValueLen + 1);
                    return dataObj;
                // Fixed four-byte payload right after the tag, shown as hex text.
                case RSDLT698_DataType.DLT698_DATA_TYPE_OAD:
                case RSDLT698_DataType.DLT698_DATA_TYPE_OMD:
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = 4;
                    dataObj.ValueBuffer = new byte[dataObj.ValueLen];
                    Buffer.BlockCopy(buf, 1, dataObj.ValueBuffer, 0, dataObj.ValueLen);
                    dataObj.EditValue = RSTools.ByteArrayToHexStr(buf, 1, dataObj.ValueLen, true);
                    dataObj.DataBuffer = new byte[dataObj.ValueLen + 1];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, dataObj.ValueLen + 1);
                    return dataObj;
                // Reads unit and a two-byte interval, high first.
                case RSDLT698_DataType.DLT698_DATA_TYPE_TI:
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = 3;
                    dataObj.ValueBuffer = new byte[dataObj.ValueLen];
                    Buffer.BlockCopy(buf, 1, dataObj.ValueBuffer, 0, dataObj.ValueLen);
                    // Produces "unit,interval", so 0x01, 0x00, 0x0F reads back as "1,15".
                    dataObj.EditValue = string.Format("{0},{1}", dataObj.ValueBuffer[0], dataObj.ValueBuffer[1] * 256 + dataObj.ValueBuffer[2]);
                    dataObj.DataBuffer = new byte[dataObj.ValueLen + 1];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, dataObj.ValueLen + 1);
                    return dataObj;
                // One length byte follows the tag, then that many payload bytes, shown as hex.
                case RSDLT698_DataType.DLT698_DATA_TYPE_TSA:
                case RSDLT698_DataType.DLT698_DATA_TYPE_MAC:
                case RSDLT698_DataType.DLT698_DATA_TYPE_RN:
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = buf[1];
                    // Throws if the declared length is longer than the bytes that follow the two
                    // header bytes.
                    if (dataObj.ValueLen > buf.Length - 2)
                    {
                        throw new ArgumentException("Data length exceeds the received buffer.", "buf");
                    }
                    dataObj.ValueBuffer = new byte[dataObj.ValueLen];
                    Buffer.BlockCopy(buf, 2, dataObj.ValueBuffer, 0, dataObj.ValueLen);
                    dataObj.EditValue = RSTools.ByteArrayToHexStr(buf, 2, dataObj.ValueLen, true);
                    dataObj.DataBuffer = new byte[dataObj.ValueLen + 2];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, dataObj.ValueLen + 2);
                    return dataObj;
                // Two payload bytes: a signed scaler, then an unsigned unit.
                case RSDLT698_DataType.DLT698_DATA_TYPE_SCALER_UINT:
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = 2;
                    dataObj.ValueBuffer = new byte[dataObj.ValueLen];
                    Buffer.BlockCopy(buf, 1, dataObj.ValueBuffer, 0, dataObj.ValueLen);
                    // The scaler is shown as signed, so 0xFE, 0x21 reads as "-2,33", the same text
                    // the build accepts.
                    dataObj.EditValue = string.Format("{0},{1}", (sbyte)dataObj.ValueBuffer[0], dataObj.ValueBuffer[1]);
                    dataObj.DataBuffer = new byte[dataObj.ValueLen + 1];
                    Buffer.BlockCopy(buf, 0, dataObj.DataBuffer, 0, dataObj.ValueLen + 1);
                    return dataObj;
                // Takes up one byte of input with no payload, which the list loop uses to step to
                // the next element.
                case RSDLT698_DataType.DLT698_DATA_TYPE_NULL:
                    dataObj.DataType = dataType;
                    dataObj.ValueLen = 0;
                    dataObj.DataBuffer = new byte[1];
                    return dataObj;
                // An unhandled tag returns null, which ends a list's child loop and is the result
                // of PickDataObject for a top-level value.
                default:
                    dataObj.DataType = RSDLT698_DataType.DLT698_DATA_TYPE_NONE;
                    dataObj.ValueLen = 0;
                    return null;
            }
        }

        /// <summary>
        /// Current local time as the 7-byte DATETIME_S payload: year high, year low, month, day,
        /// hour, minute, second.
        /// </summary>
        public static byte[] GetDate_Time_S_Value()
        {
            DateTime now = DateTime.Now;
            return new byte[] { (byte)(now.Year/256),
            (byte)(now.Year%256),
            (byte)(now.Month),
            (byte)(now.Day),
            (byte)(now.Hour),
            (byte)(now.Minute),
            (byte)(now.Second),
            };
        }

        /// <summary>
        /// Current local time as the 10-byte DATETIME payload, with weekday (Sunday as 0) after the
        /// day and milliseconds as two bytes, high first.
        /// </summary>
        public static byte[] GetDate_Time_Value()
        {
            DateTime now = DateTime.Now;
            return new byte[] { (byte)(now.Year/256),
            (byte)(now.Year%256),
            (byte)(now.Month),
            (byte)(now.Day),
            (byte)(now.DayOfWeek),
            (byte)(now.Hour),
            (byte)(now.Minute),
            (byte)(now.Second),
            (byte)(now.Millisecond/256),
            (byte)(now.Millisecond%256),
            };
        }
    }
}
