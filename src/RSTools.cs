using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace BelnoRel
{
    /// <summary>
    /// Check sums, hex and text conversions, and the PropertyGrid helper shared by the components.
    /// </summary>
    public static class RSTools
    {
        /// <summary>
        /// Byte sum of count bytes from offset, as DL/T 645 uses for its check sum.
        /// </summary>
        public static byte CalcCS(byte[] buf, int offset, int count)
        {
            byte cs = 0;
            for (int i = offset; i < offset + count; i++)
            {
                cs += buf[i];
            }
            return cs;
        }

        /// <summary>
        /// 16-bit FCS of PPP/HDLC (reflected polynomial 0x1021, initial 0xFFFF, final xor 0xFFFF);
        /// it goes on the wire low byte first.
        /// </summary>
        public static ushort CalcFcs(byte[] buf, int offset, int count)
        {
            ushort fcs = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                fcs ^= buf[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((fcs & 1) != 0)
                        fcs = (ushort)((fcs >> 1) ^ 0x8408);
                    else
                        fcs = (ushort)(fcs >> 1);
                }
            }
            return (ushort)(fcs ^ 0xFFFF);
        }

        public static string ByteArrayToHexStr(byte[] buf, int offset, int count, bool space)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = offset; i < offset + count; i++)
            {
                if (space && sb.Length > 0)
                    sb.Append(' ');
                sb.Append(buf[i].ToString("X2"));
            }
            return sb.ToString();
        }

        public static string ByteArrayToHexStr(byte[] buf, bool space)
        {
            return ByteArrayToHexStr(buf, 0, buf.Length, space);
        }

        public static string ByteArrayToASCIIStr(byte[] buf, int offset, int count)
        {
            return Encoding.ASCII.GetString(buf, offset, count);
        }

        /// <summary>
        /// Two hex digits a byte; spaces are ignored.
        /// </summary>
        public static byte[] HexStrToByteArray(string hex)
        {
            hex = hex.Replace(" ", "");
            byte[] buf = new byte[hex.Length / 2];
            for (int i = 0; i < buf.Length; i++)
            {
                buf[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return buf;
        }

        public static string[] GetLocalIp()
        {
            List<string> list = new List<string>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
                        list.Add(ua.Address.ToString());
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Shows or hides a property in a PropertyGrid by switching the Browsable flag that
        /// TypeDescriptor reports for it; the flag is shared by every object of that type.
        /// </summary>
        public static void SetPropertyVisibility(object obj, string propertyName, bool visible)
        {
            AttributeCollection attrs = TypeDescriptor.GetProperties(obj)[propertyName].Attributes;
            // .NET keeps the flag in a field named browsable, Mono in an auto-property's field.
            FieldInfo fi = typeof(BrowsableAttribute).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).First(f => f.FieldType == typeof(bool));
            fi.SetValue(attrs[typeof(BrowsableAttribute)], visible);
        }
    }
}
