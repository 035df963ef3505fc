// Device stand-in: a DL/T 645-2007 meter. Frames 68 A0..A5 68 C L DATA CS 16, data +0x33 on the
// wire; replies go out behind FE FE FE FE. A bad check sum gets no reply.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelnoRel.Stubs.Meter
{
    public class RSMeter645 : RSMeterSession
    {
        public RSMeter645(RSMeterRegisters registers) : base(registers)
        {
        }

        protected override void Process()
        {
            byte[] frame;
            while ((frame = TakeFrame(12, rx => rx[7] == 0x68 ? rx[9] + 12 : -1)) != null)
            {
                if (RSMeterCheck.Sum(frame, 0, frame.Length - 2) == frame[frame.Length - 2])
                    answer(frame);
            }
        }

        void answer(byte[] frame)
        {
            byte[] addr = frame.Skip(1).Take(6).ToArray();
            if (!addr.SequenceEqual(RSMeterRegisters.AddressBytes) && !addr.All(b => b == 0xAA))
                return;
            byte c = frame[8];
            byte[] data = frame.Skip(10).Take(frame[9]).Select(b => (byte)(b - 0x33)).ToArray();
            uint di = data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0;
            if (c == 0x13)
                reply(0x93, RSMeterRegisters.AddressBytes);
            else if (c == 0x11 && m_reg.Dlt645.ContainsKey(di))
                reply(0x91, data.Take(4).Concat(m_reg.Dlt645[di]).ToArray());
            else if (c == 0x14 && m_reg.Dlt645.ContainsKey(di) && data.Length == 12 + m_reg.Dlt645[di].Length)
            {
                m_reg.Dlt645[di] = data.Skip(12).ToArray();
                reply(0x94, new byte[0]);
            }
            else if (c == 0x11 || c == 0x14)
                reply((byte)(c | 0xC0), new byte[] { 0x02 });
        }

        void reply(byte c, byte[] data)
        {
            List<byte> f = new List<byte> { 0xFE, 0xFE, 0xFE, 0xFE, 0x68 };
            f.AddRange(RSMeterRegisters.AddressBytes);
            f.Add(0x68);
            f.Add(c);
            f.Add((byte)data.Length);
            f.AddRange(data.Select(b => (byte)(b + 0x33)));
            f.Add(RSMeterCheck.Sum(f.ToArray(), 4, f.Count - 4));
            f.Add(0x16);
            Send(f.ToArray());
        }
    }
}
