/*
 * Declares shared DLMS definitions: a callback signature for raw communication traffic and enums
 * for authentication level, data-type tags, HDLC frame kinds, interface, media and network
 * protocol. Every enum member carries an explicit number, so conversions to and from integers
 * depend on those numbers, not on declaration order.
 */
namespace BelnoRel.DLMS
{
    /// <summary>
    /// Callback signature carrying a sender, a transmit-direction flag and a byte buffer with a
    /// separate length value.
    /// </summary>
    public delegate void RSDLMS_CommHandler(object sender, bool tx, byte[] buf, int len);

    public enum RSAuthenLevel
    {
        None = 0,
        Low = 1,
        High = 2,
    }

    public enum RSDLMSDataType
    {
        DLMS_DATA_TYPE_NONE = 0,
        DLMS_DATA_TYPE_ARRAY = 1,
        DLMS_DATA_TYPE_STRUCTURE = 2,
        DLMS_DATA_TYPE_BOOLEAN = 3,
        DLMS_DATA_TYPE_BIT_STRING = 4,
        DLMS_DATA_TYPE_INT32 = 5,
        DLMS_DATA_TYPE_UINT32 = 6,
        DLMS_DATA_TYPE_OCTET_STRING = 9,
        DLMS_DATA_TYPE_STRING = 10,
        DLMS_DATA_TYPE_BINARY_CODED_DESIMAL = 13,
        /// <summary>
        /// Declared after 13 but valued 12; the numbers 7, 8, 11, 14 and 19 have no member, so
        /// casting them yields an unnamed value.
        /// </summary>
        DLMS_DATA_TYPE_STRING_UTF8 = 12,
        DLMS_DATA_TYPE_INT8 = 15,
        DLMS_DATA_TYPE_INT16 = 16,
        DLMS_DATA_TYPE_UINT8 = 17,
        DLMS_DATA_TYPE_UINT16 = 18,
        DLMS_DATA_TYPE_INT64 = 20,
        DLMS_DATA_TYPE_UINT64 = 21,
        DLMS_DATA_TYPE_ENUM = 22,
        DLMS_DATA_TYPE_FLOAT32 = 23,
        DLMS_DATA_TYPE_FLOAT64 = 24,
        DLMS_DATA_TYPE_DATETIME = 25,
        DLMS_DATA_TYPE_DATE = 26,
        DLMS_DATA_TYPE_TIME = 27,
    }

    public enum RSHDLC_TYPE
    {
        FDLMS_HDLC_TYPE_I = 1,
        FDLMS_HDLC_TYPE_RR = 2,
        FDLMS_HDLC_TYPE_RNR = 3,
        FDLMS_HDLC_TYPE_SNRM = 4,
        FDLMS_HDLC_TYPE_DISC = 5,
        FDLMS_HDLC_TYPE_UA = 6,
        FDLMS_HDLC_TYPE_DM = 7,
        FDLMS_HDLC_TYPE_FRMR = 8,
        FDLMS_HDLC_TYPE_UI = 9,
        /// <summary>
        /// Declared last but valued 0, so it is the default of an uninitialised RSHDLC_TYPE field.
        /// </summary>
        FDLMS_HDLC_TYPE_UNKNOWN = 0,
    }

    public enum RSInterfaceType
    {
        HDLC = 0,
        WRAPPER = 1,
    }

    public enum RSMediaType
    {
        Serial = 0,
        Net = 1,
    }

    public enum RSNetProtocol
    {
        TCP = 0,
        UDP = 1,
    }
}
