/*
 * Converts DLMS/COSEM data values between a tagged byte encoding and an in-memory tree, and holds
 * the addressing and raw data region of one COSEM object. RSCosemData.BufferToData reads a leading
 * type byte. Depending on the type, it then reads a length or count byte or a fixed-size body, and
 * it recurses into nested elements for arrays and structures. GetDataBufferLen computes the
 * encoded size from DataType, TypeLen and the child lists, and DataToBuffer writes into a buffer
 * of that size, so callers size the buffer with the first before calling the second. All three
 * methods use the same per-type size rules, so a change to one type's layout has to be made in
 * each of them.
 */
using System;
using System.Collections.Generic;

namespace BelnoRel.DLMS
{
    /// <summary>
    /// One decoded value. DataType selects which of Value, StructValue or ArrayValue holds the
    /// content. TypeLen holds the element count for arrays and structures, the bit count for bit
    /// strings, the byte count for strings and the fixed body size for scalar types.
    /// </summary>
    public class RSCosemData
    {
        public RSDLMSDataType DataType;
        public int TypeLen;
        /// <summary>
        /// Holds a byte for one-byte types, a short for INT16 and an int for UINT16 and the 32-bit
        /// types. Strings, bit strings and the date and time types are held as a byte array, and
        /// NONE or an unknown tag leaves 0.
        /// </summary>
        public object Value;
        public List<RSCosemData> StructValue;
        public List<RSCosemData> ArrayValue;
        
        /// <summary>
        /// Both child lists are created here so BufferToData and the serializers can clear or
        /// enumerate them without null checks.
        /// </summary>
        public RSCosemData()
        {
            StructValue = new List<RSCosemData>();
            ArrayValue = new List<RSCosemData>();
        }

        /// <summary>
        /// Decodes one value from the start of buf and returns how many bytes it consumed, or 0
        /// when the buffer is too short or the tag is not handled. Bytes after the value are
        /// ignored, which lets a parent decode its children one after another.
        /// </summary>
        public int BufferToData(byte[] buf)
        {
            if (buf.Length < 1)
            {
                return 0;
            }
            // The first byte is cast straight to RSDLMSDataType, so the enum values have to match
            // the tag bytes in the encoding.
            RSDLMSDataType type = (RSDLMSDataType)buf[0];
            int offset = 0;
            int vallen = 0;
            int res;

            // Children from an earlier decode are dropped so that reusing an instance does not
            // append to old content.
            StructValue.Clear();
            ArrayValue.Clear();
            switch (type)
            {
                case RSDLMSDataType.DLMS_DATA_TYPE_ARRAY:
                    if (buf.Length < 2)
                    {
                        return 0;
                    }
                    DataType = type;
                    TypeLen = buf[1];
                    // The count is a single byte, so at most 255 elements are read, and each
                    // element's encoded size is only known after decoding it.
                    vallen = buf[1];
                    offset = 2;
                    for (int i = 0; i < vallen; i++)
                    {
                        // The child is added before decoding. If that child fails, the list keeps
                        // the elements decoded so far plus the failed one, while the method
                        // returns 0.
                        RSCosemData d = new RSCosemData();
                        ArrayValue.Add(d);
                        // The child receives a copy of everything after the current offset and
                        // reports how much it used. For a structure header with count 2 followed
                        // by two UINT8 items, offset goes 2, 4, 6 and 6 is returned.
                        byte[] tb = new byte[buf.Length - offset];
                        Buffer.BlockCopy(buf, offset, tb, 0, buf.Length - offset);
                        res = d.BufferToData(tb);
                        if (res == 0)
                        {
                            return 0;
                        }
                        offset += res;
                    }
                    return offset;

                // Same layout as an array, but the elements go to StructValue instead of
                // ArrayValue.
                case RSDLMSDataType.DLMS_DATA_TYPE_STRUCTURE:
                    if (buf.Length < 2)
                    {
                        return 0;
                    }
                    DataType = type;
                    TypeLen = buf[1];
                    vallen = buf[1];
                    offset = 2;
                    for (int i = 0; i < vallen; i++)
                    {
                        RSCosemData d = new RSCosemData();
                        StructValue.Add(d);
                        byte[] tb = new byte[buf.Length - offset];
                        Buffer.BlockCopy(buf, offset, tb, 0, buf.Length - offset);
                        res = d.BufferToData(tb);
                        if (res == 0)
                        {
                            return 0;
                        }
                        offset += res;
                    }
                    return offset;

                case RSDLMSDataType.DLMS_DATA_TYPE_BIT_STRING:
                    {
                        if (buf.Length < 2)
                        {
                            return 0;
                        }
                        DataType = type;

                        TypeLen = buf[1];//比特数
                        // Bits are rounded up to whole bytes: 16 bits gives 2 bytes, and 10 bits
                        // gives 10/8 + 1 = 2 bytes, so the method then returns 2 + 2 = 4.
                        if (buf[1] % 8 == 0)
                        {
                            offset = buf[1] / 8;
                        }
                        else
                        {
                            offset = buf[1] / 8 + 1;
                        }
	
                        if (buf.Length < offset + 2)
                        {
                            return 0;
                        }
                        byte[] data = new byte[offset];
                        Buffer.BlockCopy(buf, 2, data, 0, offset);
                        Value = data;
                        return offset + 2;
                    }

                case RSDLMSDataType.DLMS_DATA_TYPE_OCTET_STRING:
                case RSDLMSDataType.DLMS_DATA_TYPE_STRING:
                case RSDLMSDataType.DLMS_DATA_TYPE_STRING_UTF8:
                    {
                        // The length byte counts the data bytes after the two-byte header. The
                        // bytes are kept raw, with no text decoding for either string type.
                        if (buf.Length < 2 || buf.Length < buf[1] + 2)
                        {
                            return 0;
                        }
                        DataType = type;
                        TypeLen = buf[1];
                        byte[] data = new byte[TypeLen];
                        Buffer.BlockCopy(buf, 2, data, 0, TypeLen);
                        Value = data;
                        return TypeLen + 2;
                    }

                case RSDLMSDataType.DLMS_DATA_TYPE_BOOLEAN:
                case RSDLMSDataType.DLMS_DATA_TYPE_INT8:
                case RSDLMSDataType.DLMS_DATA_TYPE_UINT8:
                case RSDLMSDataType.DLMS_DATA_TYPE_ENUM:
                    {
                        if (buf.Length < 2)
                        {
                            return 0;
                        }
                        DataType = type;
                        TypeLen = 1;
                        // Value is the single byte itself, boxed as a byte, for the signed INT8
                        // type too.
                        Value = buf[1];
                        return TypeLen + 1;
                    }

                case RSDLMSDataType.DLMS_DATA_TYPE_INT16:
                case RSDLMSDataType.DLMS_DATA_TYPE_UINT16:
                    {
                        if (buf.Length < 3)
                        {
                            return 0;
                        }
                        DataType = type;
                        TypeLen = 2;
                        // Big-endian: bytes FF FE give 65534, which INT16 casts to short as -2,
                        // while UINT16 keeps 65534 as an int.
                        Value = type == RSDLMSDataType.DLMS_DATA_TYPE_INT16 ? (short)(buf[1] * 256 + buf[2]) : buf[1] * 256 + buf[2];
                        return TypeLen + 1;
                    }

                case RSDLMSDataType.DLMS_DATA_TYPE_INT32:
                case RSDLMSDataType.DLMS_DATA_TYPE_UINT32:
                    {
                        if (buf.Length < 5)
                        {
                            return 0;
                        }
                        DataType = type;
                        TypeLen = 4;
                        // Big-endian composition in int arithmetic, so bytes 00 00 01 00 give 256.
                        Value = buf[1] * 256 * 256 * 256 + buf[2] * 256 * 256 + buf[3] * 256 + buf[4];
                        return TypeLen + 1;
                    }

                case RSDLMSDataType.DLMS_DATA_TYPE_DATETIME:
                    {
                        // Date-time, date and time bodies are fixed at 12, 5 and 4 bytes. They are
                        // stored raw after the tag, with no length byte.
                        if (buf.Length < 13)
                        {
                            return 0;
                        }
                        DataType = type;
                        TypeLen = 12;
                        byte[] data = new byte[TypeLen];
                        Buffer.BlockCopy(buf, 1, data, 0, TypeLen);
                        Value = data;
                        return TypeLen + 1;
                    }

                case RSDLMSDataType.DLMS_DATA_TYPE_DATE:
                    {
                        if (buf.Length < 6)
                        {
                            return 0;
                        }
                        DataType = type;
                        TypeLen = 5;
                        byte[] data = new byte[TypeLen];
                        Buffer.BlockCopy(buf, 1, data, 0, TypeLen);
                        Value = data;
                        return TypeLen + 1;
                    }

                case RSDLMSDataType.DLMS_DATA_TYPE_TIME:
                    {
                        if (buf.Length < 5)
                        {
                            return 0;
                        }
                        DataType = type;
                        TypeLen = 4;
                        byte[] data = new byte[TypeLen];
                        Buffer.BlockCopy(buf, 1, data, 0, TypeLen);
                        Value = data;
                        return TypeLen + 1;
                    }

                // NONE has no body, so only the tag byte is consumed.
                case RSDLMSDataType.DLMS_DATA_TYPE_NONE:
                    DataType = type;
                    TypeLen = 0;
                    Value = 0;
                    return 1;

                default:
                    // An unhandled tag resets the value to NONE and reports 0 consumed, which
                    // makes an enclosing array or structure return 0 as well.
                    DataType = RSDLMSDataType.DLMS_DATA_TYPE_NONE;
                    TypeLen = 0;
                    Value = 0;
                    return 0;
            }
        }

        /// <summary>
        /// Encodes this value into buf starting at index 0 and returns the number of bytes written,
        /// or 0 if a nested element returned 0. buf must be at least GetDataBufferLen() bytes long.
        /// </summary>
        public int DataToBuffer(byte[] buf)
        {
            RSDLMSDataType type = DataType;
            int offset = 0;
            int res;

            switch (type)
            {
                case RSDLMSDataType.DLMS_DATA_TYPE_ARRAY:
                    buf[0] = (byte)type;
                    // The count byte comes from TypeLen, not from ArrayValue.Count, so the two
                    // have to agree for the output to decode back to the same shape.
                    buf[1] = (byte)TypeLen;
                    offset = 2;
                    foreach (RSCosemData d in ArrayValue)
                    {
                        // Each child is encoded into its own exactly sized buffer and then copied
                        // in at the running offset.
                        byte[] tb = new byte[d.GetDataBufferLen()];
                        res = d.DataToBuffer(tb);
                        if (res == 0)
                        {
                            return 0;
                        }
                        Buffer.BlockCopy(tb, 0, buf, offset, res);
                        offset += res;
                    }
                    return offset;
                   

                case RSDLMSDataType.DLMS_DATA_TYPE_STRUCTURE:
                    buf[0] = (byte)type;
                    buf[1] = (byte)TypeLen;
                    offset = 2;
                    foreach (RSCosemData d in StructValue)
                    {
                        byte[] tb = new byte[d.GetDataBufferLen()];
                        res = d.DataToBuffer(tb);
                        if (res == 0)
                        {
                            return 0;
                        }
                        Buffer.BlockCopy(tb, 0, buf, offset, res);
                        offset += res;
                    }
                    return offset;
                    

                case RSDLMSDataType.DLMS_DATA_TYPE_BIT_STRING:
                    buf[0] = (byte)type;
                    buf[1] = (byte)TypeLen;
                    if (TypeLen % 8 == 0)
                    {
                        offset = TypeLen / 8;
                    }
                    else
                    {
                        offset = TypeLen / 8 + 1;
                    }
                    // Value must be a byte array holding at least the rounded-up byte count
                    // derived from the bit count in TypeLen.
                    Buffer.BlockCopy((byte[])Value, 0, buf, 2, offset);
                    return offset + 2;

                case RSDLMSDataType.DLMS_DATA_TYPE_OCTET_STRING:
                case RSDLMSDataType.DLMS_DATA_TYPE_STRING:
                case RSDLMSDataType.DLMS_DATA_TYPE_STRING_UTF8:
                    buf[0] = (byte)type;
                    buf[1] = (byte)TypeLen;
                    // Copies TypeLen bytes from the byte array in Value after the tag and length
                    // bytes.
                    Buffer.BlockCopy((byte[])Value, 0, buf, 2, TypeLen);
                    return TypeLen + 2;

                case RSDLMSDataType.DLMS_DATA_TYPE_BOOLEAN:
                case RSDLMSDataType.DLMS_DATA_TYPE_INT8:
                case RSDLMSDataType.DLMS_DATA_TYPE_UINT8:
                case RSDLMSDataType.DLMS_DATA_TYPE_ENUM:
                    buf[0] = (byte)type;
                    // Value has to unbox as a byte here, which is how BufferToData stores it for
                    // these types.
                    buf[1] = (byte)Value;
                    return TypeLen + 1;

                case RSDLMSDataType.DLMS_DATA_TYPE_INT16:
                case RSDLMSDataType.DLMS_DATA_TYPE_UINT16:
                    buf[0] = (byte)type;
                    // Value is unboxed as an int and written big-endian, with the low byte taken
                    // as Value % 256.
                    buf[1] = (byte)((int)Value >> 8);
                    buf[2] = (byte)((int)Value % 256);
                    return TypeLen + 1;

                case RSDLMSDataType.DLMS_DATA_TYPE_INT32:
                case RSDLMSDataType.DLMS_DATA_TYPE_UINT32:
                    buf[0] = (byte)type;
                    buf[1] = (byte)((int)Value >> 24);
                    buf[2] = (byte)((int)Value >> 16);
                    buf[3] = (byte)((int)Value >> 8);
                    buf[4] = (byte)((int)Value % 256);
                    return TypeLen + 1;

                case RSDLMSDataType.DLMS_DATA_TYPE_DATETIME:
                    buf[0] = (byte)type;
                    // No length byte is written; TypeLen (12, 5 or 4 after decoding) gives the
                    // body size.
                    Buffer.BlockCopy((byte[])Value, 0, buf, 1, TypeLen);
                    return TypeLen + 1;

                case RSDLMSDataType.DLMS_DATA_TYPE_DATE:
                    buf[0] = (byte)type;
                    Buffer.BlockCopy((byte[])Value, 0, buf, 1, TypeLen);
                    return TypeLen + 1;

                case RSDLMSDataType.DLMS_DATA_TYPE_TIME:
                    buf[0] = (byte)type;
                    Buffer.BlockCopy((byte[])Value, 0, buf, 1, TypeLen);
                    return TypeLen + 1;

                case RSDLMSDataType.DLMS_DATA_TYPE_NONE:
                    buf[0] = (byte)type;
                    return 1;

                default:
                    // An unknown type writes only the tag byte.
                    buf[0] = (byte)type;
                    return 1;
            }
        }

        /// <summary>
        /// Returns the encoded size that DataToBuffer will write. Containers count the tag and
        /// count bytes plus every child's size, bit strings count the rounded-up byte count plus 2,
        /// strings count TypeLen + 2, and fixed-size types count TypeLen + 1. A 3-element array of
        /// UINT16 gives 2 + 3 × 3 = 11.
        /// </summary>
        public int GetDataBufferLen()
        {
            RSDLMSDataType type = DataType;
            int offset = 0;
            int res;

            switch (type)
            {
                case RSDLMSDataType.DLMS_DATA_TYPE_ARRAY:
                    offset = 2;
                    foreach (RSCosemData d in ArrayValue)
                    {
                        res = d.GetDataBufferLen();
                        if (res == 0)
                        {
                            return 0;
                        }
                        offset += res;
                    }
                    return offset;


                case RSDLMSDataType.DLMS_DATA_TYPE_STRUCTURE:
                    offset = 2;
                    foreach (RSCosemData d in StructValue)
                    {
                        res = d.GetDataBufferLen();
                        if (res == 0)
                        {
                            return 0;
                        }
                        offset += res;
                    }
                    return offset;


                case RSDLMSDataType.DLMS_DATA_TYPE_BIT_STRING:
                    if (TypeLen % 8 == 0)
                    {
                        offset = TypeLen / 8;
                    }
                    else
                    {
                        offset = TypeLen / 8 + 1;
                    }
                    return offset + 2;

                case RSDLMSDataType.DLMS_DATA_TYPE_OCTET_STRING:
                case RSDLMSDataType.DLMS_DATA_TYPE_STRING:
                case RSDLMSDataType.DLMS_DATA_TYPE_STRING_UTF8:
                    return TypeLen + 2;

                case RSDLMSDataType.DLMS_DATA_TYPE_BOOLEAN:
                case RSDLMSDataType.DLMS_DATA_TYPE_INT8:
                case RSDLMSDataType.DLMS_DATA_TYPE_UINT8:
                case RSDLMSDataType.DLMS_DATA_TYPE_ENUM:
                    return TypeLen + 1;

                case RSDLMSDataType.DLMS_DATA_TYPE_INT16:
                case RSDLMSDataType.DLMS_DATA_TYPE_UINT16:
                    return TypeLen + 1;

                case RSDLMSDataType.DLMS_DATA_TYPE_INT32:
                case RSDLMSDataType.DLMS_DATA_TYPE_UINT32:
                    return TypeLen + 1;

                case RSDLMSDataType.DLMS_DATA_TYPE_DATETIME:
                    return TypeLen + 1;

                case RSDLMSDataType.DLMS_DATA_TYPE_DATE:
                    return TypeLen + 1;

                case RSDLMSDataType.DLMS_DATA_TYPE_TIME:
                    return TypeLen + 1;

                case RSDLMSDataType.DLMS_DATA_TYPE_NONE:
                    return 1;

                default:
                    return 1;
            }
        }
    }

    /// <summary>
    /// Identifies one COSEM item by ClassID, OBIS and Index. It carries a fixed 256-byte data
    /// region with its used length, an access type and an access result.
    /// </summary>
    public class RSCosemObject
    {
        public UInt16 ClassID { get; set; }
        public int Index { get; set; }
        public string OBIS { get; set; }

        /// <summary>
        /// Splits a dotted OBIS string into its six values, so "1.0.1.8.0.255" becomes the bytes 1,
        /// 0, 1, 8, 0, 255. Fewer than six parts throws IndexOutOfRangeException, Convert.ToByte
        /// throws on a part that is not a number from 0 to 255, and parts beyond the sixth are
        /// ignored.
        /// </summary>
        public static byte[] GetOBISBytes(string obis)
        {
            string[] n = obis.Split('.');
            byte[] ret = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                ret[i] = Convert.ToByte(n[i]);
            }
            return ret;
        }


        public byte[] DataRegion { get; set; }
        public int DataRegionLen { get; set; }
        public int AccessType { get; set; }
        public int AccessResult { get; set; }

        public RSCosemObject()
        {
            // The region is allocated before Clear runs, because Clear zeroes it by its length.
            DataRegion = new byte[256];
            Clear();
        }

        /// <summary>
        /// Fills the region with zeros and resets OBIS, ClassID, Index and AccessResult to these
        /// defaults. DataRegionLen and AccessType keep their current values.
        /// </summary>
        public void Clear()
        {
            System.Array.Clear(DataRegion, 0, DataRegion.Length);
            OBIS = "0.0.0.0.0.0";
            ClassID = 3;
            Index = 1;
            AccessResult = 1;
        }
    } 
}
