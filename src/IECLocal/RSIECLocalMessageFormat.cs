using System.Text;
#region namespace BelnoRel.IECLocal

namespace BelnoRel.IECLocal
{
    /// <summary>
    /// Members start at 1, so a default value of 0 is not a defined format.
    /// </summary>
    public enum RSIECLocalMessageFormat
    {
       /// <summary>
        /// ascii纯字符
        /// </summary>
        Ascii = 1,
        /// <summary>
        /// ascii格式化，带地址位
        /// </summary>
        Ascii_Format = 2,
        /// <summary>
        /// hex格式化，带地址位
        /// </summary>
        Hex_Format = 3
    }
}
#endregion
