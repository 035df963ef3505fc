using System;
using System.ComponentModel;
using System.Globalization;

namespace BelnoRel.DLMS
{
    /// <summary>
    /// Shows a UInt16 in hex in a PropertyGrid and reads hex back.
    /// </summary>
    public class RSUInt16HexTypeConverter : UInt16Converter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is UInt16)
                return string.Format("0x{0:X4}", value);
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                string hex = ((string)value).Trim();
                if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    hex = hex.Substring(2);
                return Convert.ToUInt16(hex, 16);
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
