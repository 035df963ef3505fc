/*
 * Lists the data-type codes of DLT698 data objects as int enum values, each tagged with a
 * DescriptionAttribute that holds a short readable name and, for fixed-size kinds, a byte length.
 * The regions group basic types (codes 0 to 24), date and time types (25 to 28) and common
 * protocol types (80 to 96). A byte tag can be cast straight to this enum, and the description
 * text can be read back by reflection.
 */
using System.ComponentModel;
#region namespace BelnoRel.DLT698

namespace BelnoRel.DLT698
{
    //18.3 DLT698 协议中数据对象表示的数据类型
    public enum RSDLT698_DataType
    {
        [Description("none")]
        DLT698_DATA_TYPE_NONE = -1,
        #region basic type
        [Description("null")]
        DLT698_DATA_TYPE_NULL = 0,
        [Description("array")]
        DLT698_DATA_TYPE_ARRAY = 1,
        [Description("structure")]
        DLT698_DATA_TYPE_STRUCTURE = 2,
        [Description("bool 1byte")]
        DLT698_DATA_TYPE_BOOLEAN = 3,
        [Description("bit-string")]
        DLT698_DATA_TYPE_BIT_STRING = 4,

        [Description("signed 32bit")]
        DLT698_DATA_TYPE_INT32 = 5,
        [Description("unsigned 32bit")]
        DLT698_DATA_TYPE_UINT32 = 6,


        /// <summary>
        /// Numbering jumps from 6 to 9, and later skips 11, 13, 14, 19 and 82. Casting any of those
        /// numbers to this enum gives a value with no name, and a Description lookup on it finds
        /// nothing.
        /// </summary>
        [Description("octet-string HEX")]
        DLT698_DATA_TYPE_OCTET_STRING = 9,
        [Description("visible-string ASCII")]
        DLT698_DATA_TYPE_STRING = 10,
        [Description("utf8-string")]
        DLT698_DATA_TYPE_UTF8_STRING = 12,

        [Description("signed 8bit")]
        DLT698_DATA_TYPE_INT8 = 15,
        [Description("signed 16bit")]
        DLT698_DATA_TYPE_INT16 = 16,

        [Description("unsigned 8bit")]
        DLT698_DATA_TYPE_UINT8 = 17,
        [Description("unsigned 16bit")]
        DLT698_DATA_TYPE_UINT16 = 18,

        [Description("signed 64bit")]
        DLT698_DATA_TYPE_INT64 = 20,
        [Description("unsigned 64bit")]
        DLT698_DATA_TYPE_UINT64 = 21,

        [Description("enum 1byte")]
        DLT698_DATA_TYPE_ENUM = 22,
        [Description("float 32bit")]
        DLT698_DATA_TYPE_FLOAT32 = 23,
        [Description("float 64bit")]
        DLT698_DATA_TYPE_FLOAT64 = 24,
        #endregion
        #region data type
        /// <summary>
        /// The byte counts here are description text only, and no code in this enum checks them:
        /// date_time 10, date 5, time 3 and date_time_s 7.
        /// </summary>
        [Description("date_time 10byte")]
        DLT698_DATA_TYPE_DATETIME = 25,
        [Description("date 5byte")]
        DLT698_DATA_TYPE_DATE = 26,
        [Description("time 3byte")]
        DLT698_DATA_TYPE_TIME = 27,
        [Description("date_time_s 7byte")]
        DLT698_DATA_TYPE_DATETIME_S = 28,
        #endregion
        #region common type
        /// <summary>
        /// The descriptions give OI 2 bytes, OAD and OMD 4 bytes, TI 3 bytes and SCALER_UINT 2
        /// bytes. TSA alone is variable, from 2 to 17 bytes.
        /// </summary>
        [Description("object identify 2byte")]
        DLT698_DATA_TYPE_OI = 80,
        [Description("object attribute descriptor 4byte")]
        DLT698_DATA_TYPE_OAD = 81,
        [Description("object method descriptor 4byte")]
        DLT698_DATA_TYPE_OMD = 83,
        [Description("time interval 3byte")]
        DLT698_DATA_TYPE_TI = 84,
        [Description("target server address 2..17byte")]
        DLT698_DATA_TYPE_TSA = 85,
        [Description("message authentication code")]
        DLT698_DATA_TYPE_MAC = 86,
        [Description("random number")]
        DLT698_DATA_TYPE_RN = 87,
        [Description("message authentication code")]
        DLT698_DATA_TYPE_REGION = 88,
        [Description("scaler&unit 2byte")]
        DLT698_DATA_TYPE_SCALER_UINT = 89,
        [Description("message authentication code")]
        DLT698_DATA_TYPE_RSD = 90,
        [Description("message authentication code")]
        DLT698_DATA_TYPE_CSD = 91,
        [Description("message authentication code")]
        DLT698_DATA_TYPE_MS = 92,
        [Description("message authentication code")]
        DLT698_DATA_TYPE_SID = 93,
        [Description("message authentication code")]
        DLT698_DATA_TYPE_SID_MAC = 94,
        [Description("message authentication code")]
        DLT698_DATA_TYPE_COMDCB = 95,
        [Description("message authentication code")]
        DLT698_DATA_TYPE_RCSD = 96,
        #endregion
    }
}
#endregion
