// Device stand-in: the meter's own check sums, written from the protocol standards.
namespace BelnoRel.Stubs.Meter
{
    public static class RSMeterCheck
    {
        /// <summary>
        /// DL/T 645: the byte sum modulo 256.
        /// </summary>
        public static byte Sum(byte[] b, int offset, int count)
        {
            int s = 0;
            for (int i = offset; i < offset + count; i++)
                s += b[i];
            return (byte)s;
        }

        /// <summary>
        /// HDLC / PPP FCS-16 (RFC 1662), table-less, sent low byte first.
        /// </summary>
        public static ushort Fcs16(byte[] b, int offset, int count)
        {
            int fcs = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                int x = (fcs ^ b[i]) & 0xFF;
                for (int k = 0; k < 8; k++)
                    x = (x & 1) != 0 ? (x >> 1) ^ 0x8408 : x >> 1;
                fcs = (fcs >> 8) ^ x;
            }
            return (ushort)(~fcs & 0xFFFF);
        }

        /// <summary>
        /// IEC 62056-21 block check: XOR of the characters from index 1 up to the end.
        /// </summary>
        public static char Bcc(string s)
        {
            int b = 0;
            for (int i = 1; i < s.Length; i++)
                b ^= s[i];
            return (char)b;
        }
    }
}
