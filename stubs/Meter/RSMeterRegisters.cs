// Device stand-in: every value the meter holds, for all four protocols, in one place. Reads answer
// from here as it is now, writes change it, actions do what they name.
using System.Collections.Generic;
using System.Text;

namespace BelnoRel.Stubs.Meter
{
    public class RSMeterRegisters
    {
        public const string Address = "123456789012";
        /// <summary>
        /// The address as DL/T 645 and DL/T 698.45 carry it: low byte first.
        /// </summary>
        public static readonly byte[] AddressBytes = { 0x12, 0x90, 0x78, 0x56, 0x34, 0x12 };

        /// <summary>
        /// DL/T 645-2007: data identifier to data bytes as on the wire (low byte first, before +0x33).
        /// </summary>
        public readonly Dictionary<uint, byte[]> Dlt645 = new Dictionary<uint, byte[]>
        {
            { 0x00010000, new byte[] { 0x56, 0x34, 0x12, 0x00 } },  // total active energy 001234.56
            { 0x02010100, new byte[] { 0x01, 0x22 } },              // phase A voltage 220.1
            { 0x04000101, new byte[] { 0x00, 0x13, 0x12, 0x26 } },  // date 26-12-13, week 0
        };

        /// <summary>
        /// DL/T 698.45: OAD to encoded Data. Only the clock is settable.
        /// </summary>
        public readonly Dictionary<uint, byte[]> Dlt698 = new Dictionary<uint, byte[]>
        {
            { 0x40010200, new byte[] { 0x09, 0x06, 0x12, 0x34, 0x56, 0x78, 0x90, 0x12 } },
            { 0x40000200, new byte[] { 0x1C, 0x07, 0xEA, 0x0C, 0x0D, 0x08, 0x00, 0x00 } },
            { 0x00100200, new byte[] { 0x01, 0x05, 0x06, 0x00, 0x01, 0xE2, 0x40, 0x06, 0x00, 0x00, 0x75, 0x30,
                0x06, 0x00, 0x00, 0x9C, 0x40, 0x06, 0x00, 0x00, 0xC3, 0x50, 0x06, 0x00, 0x00, 0x0D, 0x80 } },
            { 0x20000200, new byte[] { 0x01, 0x03, 0x12, 0x08, 0x99, 0x12, 0x08, 0x9A, 0x12, 0x08, 0x9B } },
        };
        public readonly HashSet<uint> Dlt698Settable = new HashSet<uint> { 0x40000200 };

        /// <summary>
        /// Daily frozen energy: always sent as GET-Response-Next blocks, one Data a block.
        /// </summary>
        public const uint Dlt698Frozen = 0x50040200;
        public readonly List<byte[]> Dlt698FrozenBlocks = new List<byte[]>
        {
            new byte[] { 0x01, 0x02, 0x06, 0x00, 0x01, 0xD4, 0xC0, 0x06, 0x00, 0x01, 0xD5, 0x10 },
            new byte[] { 0x01, 0x02, 0x06, 0x00, 0x01, 0xD8, 0xA8, 0x06, 0x00, 0x01, 0xDC, 0x90 },
            new byte[] { 0x01, 0x01, 0x06, 0x00, 0x01, 0xE2, 0x40 },
        };

        /// <summary>
        /// DLMS/COSEM: "class|obis|attribute" to encoded Data. Only the clock is settable.
        /// </summary>
        public readonly Dictionary<string, byte[]> Cosem = new Dictionary<string, byte[]>
        {
            { "8|0.0.1.0.0.255|2", new byte[] { 0x09, 0x0C, 0x07, 0xEA, 0x0C, 0x0D, 0x07, 0x08, 0x00, 0x00, 0x00, 0x80, 0x00, 0x00 } },
            { "3|1.0.1.8.0.255|2", new byte[] { 0x06, 0x00, 0x01, 0xE2, 0x40 } },
            { "3|1.0.1.8.0.255|3", new byte[] { 0x02, 0x02, 0x0F, 0x00, 0x16, 0x1E } },
            { "1|0.0.96.1.0.255|2", Octets(Encoding.ASCII.GetBytes(Address)) },
            { "7|1.0.99.1.0.255|2", LoadProfile() },
            { "70|0.0.96.3.10.255|2", new byte[] { 0x03, 0x01 } },
        };
        public readonly HashSet<string> CosemSettable = new HashSet<string> { "8|0.0.1.0.0.255|2" };
        public const string CosemPassword = "12345678";
        /// <summary>
        /// Raw data bytes a GET-Response-With-Datablock block carries at most; above 127 the block
        /// length takes the two-byte form 0x81 n.
        /// </summary>
        public int CosemBlockSize = 127;

        /// <summary>
        /// IEC 62056-21: data set address to value, in readout order; 0.1.0 counts billing resets.
        /// </summary>
        public readonly Dictionary<string, string> Iec = new Dictionary<string, string>
        {
            { "0.0.0", Address },
            { "0.9.1", "080000" },
            { "0.9.2", "261213" },
            { "1.8.0", "001234.567*kWh" },
            { "32.7.0", "230.1*V" },
        };
        public readonly Dictionary<string, string> IecProgOnly = new Dictionary<string, string> { { "0.1.0", "00" } };
        public const string IecPassword = "00000000";
        /// <summary>
        /// What P0 sends in programming mode before the password.
        /// </summary>
        public string IecSeed = "5A3C";

        static byte[] Octets(byte[] value)
        {
            List<byte> b = new List<byte> { 0x09, (byte)value.Length };
            b.AddRange(value);
            return b.ToArray();
        }

        /// <summary>
        /// Twenty hourly entries of (clock, energy), long enough to need block transfer.
        /// </summary>
        static byte[] LoadProfile()
        {
            List<byte> b = new List<byte> { 0x01, 20 };
            for (int i = 0; i < 20; i++)
            {
                b.AddRange(new byte[] { 0x02, 0x02, 0x09, 0x0C, 0x07, 0xEA, 0x0C, 0x0C, 0x06, (byte)i, 0x00, 0x00, 0x00, 0x80, 0x00, 0x00 });
                int energy = 120000 + i * 100;
                b.AddRange(new byte[] { 0x06, (byte)(energy >> 24), (byte)(energy >> 16), (byte)(energy >> 8), (byte)energy });
            }
            return b.ToArray();
        }
    }
}
