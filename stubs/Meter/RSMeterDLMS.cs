// Device stand-in: a DLMS/COSEM meter (server physical address 1, logical 0; LLS password in
// RSMeterRegisters). It speaks the TCP wrapper (with or without a gateway header) or HDLC
// (SNRM/UA, I-frames with LLC E6 E7 00, DISC/UA), whichever the first byte of the line shows.
// AARQ/AARE, GET normal / with list / next block, SET and ACTION normal.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BelnoRel.Stubs.Meter
{
    public class RSMeterDLMS : RSMeterSession
    {
        byte m_recvSeq, m_sendSeq;
        byte[] m_blocks;

        public RSMeterDLMS(RSMeterRegisters registers) : base(registers)
        {
        }

        protected override void Process()
        {
            while (m_rx.Count > 0)
            {
                if (m_rx[0] == 0x00)
                {
                    if (m_rx.Count < 8)
                        return;
                    int total = 8 + (m_rx[6] << 8 | m_rx[7]);
                    if (m_rx.Count < total)
                        return;
                    byte[] w = m_rx.GetRange(0, total).ToArray();
                    m_rx.RemoveRange(0, total);
                    wrapper(w);
                }
                else if (m_rx[0] == 0x7E)
                {
                    if (m_rx.Count < 3)
                        return;
                    int total = ((m_rx[1] << 8 | m_rx[2]) & 0x7FF) + 2;
                    if (m_rx.Count < total)
                        return;
                    byte[] f = m_rx.GetRange(0, total).ToArray();
                    m_rx.RemoveRange(0, total);
                    hdlc(f);
                }
                else
                    m_rx.RemoveAt(0);
            }
        }

        void wrapper(byte[] w)
        {
            int head = 8;
            if (w.Length > 8 && w[8] == 0xE6)
                head = 11 + w[10];
            byte[] resp = apdu(w.Skip(head).ToArray());
            List<byte> r = new List<byte> { 0x00, 0x01, w[4], w[5], w[2], w[3], 0, 0 };
            if (head > 8)
            {
                r.AddRange(w.Skip(8).Take(head - 8));
                r[8] = 0xE7;
            }
            r.AddRange(resp);
            r[6] = (byte)((r.Count - 8) >> 8);
            r[7] = (byte)(r.Count - 8);
            Send(r.ToArray());
        }

        static bool fcsAt(byte[] f, int count)
        {
            ushort fcs = RSMeterCheck.Fcs16(f, 1, count);
            return f[count + 1] == (byte)fcs && f[count + 2] == (byte)(fcs >> 8);
        }

        void hdlc(byte[] f)
        {
            if (f[f.Length - 1] != 0x7E || !fcsAt(f, f.Length - 4))
                return;
            int at = 3;
            while ((f[at] & 1) == 0)
                at++;
            byte[] server = f.Skip(3).Take(at - 2).ToArray();
            byte client = f[at + 1];
            byte cw = f[at + 2];
            int info = at + 5;
            if (f.Length > info + 3 && !fcsAt(f, at + 2))
                return;
            if (cw == 0x93 || cw == 0x53)
            {
                m_recvSeq = 0;
                m_sendSeq = 0;
                frame(client, server, 0x73, null);
            }
            else if ((cw & 1) == 0 && f.Length > info + 6)
            {
                m_recvSeq = (byte)((((cw >> 1) & 7) + 1) % 8);
                byte[] resp = apdu(f.Skip(info + 3).Take(f.Length - info - 6).ToArray());
                byte[] llc = new byte[] { 0xE6, 0xE7, 0x00 }.Concat(resp).ToArray();
                frame(client, server, (byte)(m_recvSeq << 5 | 0x10 | m_sendSeq << 1), llc);
                m_sendSeq = (byte)((m_sendSeq + 1) % 8);
            }
        }

        void frame(byte client, byte[] server, byte cw, byte[] info)
        {
            int len = 2 + 1 + server.Length + 1 + (info == null ? 0 : 2 + info.Length) + 2;
            List<byte> r = new List<byte> { 0x7E, (byte)(0xA0 | len >> 8), (byte)len, client };
            r.AddRange(server);
            r.Add(cw);
            if (info != null)
            {
                ushort hcs = RSMeterCheck.Fcs16(r.ToArray(), 1, r.Count - 1);
                r.AddRange(new byte[] { (byte)hcs, (byte)(hcs >> 8) });
                r.AddRange(info);
            }
            ushort fcs = RSMeterCheck.Fcs16(r.ToArray(), 1, r.Count - 1);
            r.AddRange(new byte[] { (byte)fcs, (byte)(fcs >> 8), 0x7E });
            Send(r.ToArray());
        }

        static string key(byte[] a, int at)
        {
            return string.Format("{0}|{1}.{2}.{3}.{4}.{5}.{6}|{7}", a[at] << 8 | a[at + 1], a[at + 2], a[at + 3], a[at + 4], a[at + 5], a[at + 6], a[at + 7], a[at + 8]);
        }

        byte[] apdu(byte[] a)
        {
            List<byte> r = new List<byte>();
            byte[] data;
            if (a[0] == 0x60)
                return aare(a);
            if (a[0] == 0xC0 && a[1] == 0x01 && key(a, 3) == "7|1.0.99.1.0.255|2")
            {
                m_blocks = m_reg.Cosem[key(a, 3)];
                return block(a[2], 1);
            }
            if (a[0] == 0xC0 && a[1] == 0x02)
                return block(a[2], (a[3] << 24 | a[4] << 16 | a[5] << 8 | a[6]) + 1);
            if (a[0] == 0xC0 && a[1] == 0x01)
            {
                r.AddRange(new byte[] { 0xC4, 0x01, a[2] });
                r.AddRange(m_reg.Cosem.TryGetValue(key(a, 3), out data) ? new byte[] { 0x00 }.Concat(data) : new byte[] { 0x01, 0x04 });
            }
            else if (a[0] == 0xC0 && a[1] == 0x03)
            {
                r.AddRange(new byte[] { 0xC4, 0x03, a[2], a[3] });
                for (int i = 0; i < a[3]; i++)
                    r.AddRange(m_reg.Cosem.TryGetValue(key(a, 4 + i * 10), out data) ? new byte[] { 0x00 }.Concat(data) : new byte[] { 0x01, 0x04 });
            }
            else if (a[0] == 0xC1 && a[1] == 0x01)
                r.AddRange(new byte[] { 0xC5, 0x01, a[2], set(key(a, 3), a.Skip(13).ToArray()) });
            else if (a[0] == 0xC3 && a[1] == 0x01)
            {
                r.AddRange(new byte[] { 0xC7, 0x01, a[2] });
                r.AddRange(action(key(a, 3)));
            }
            else
                r.AddRange(new byte[] { 0x0E, 0x01, 0x06 });
            return r.ToArray();
        }

        /// <summary>
        /// None is accepted; Low only with the right password (else result 1, diagnostic 13
        /// authentication-failure); High is accepted.
        /// </summary>
        byte[] aare(byte[] a)
        {
            int level = 0;
            string password = "";
            for (int at = 2; at + 1 < a.Length && at < 2 + a[1]; at += 2 + a[at + 1])
            {
                if (a[at] == 0x8B)
                    level = a[at + a[at + 1] + 1];
                if (a[at] == 0xAC)
                    password = Encoding.ASCII.GetString(a, at + 4, a[at + 3]);
            }
            bool ok = level != 1 || password == RSMeterRegisters.CosemPassword;
            List<byte> r = new List<byte> { 0x61, 0, 0xA1, 0x09, 0x06, 0x07, 0x60, 0x85, 0x74, 0x05, 0x08, 0x01, 0x01,
                0xA2, 0x03, 0x02, 0x01, (byte)(ok ? 0 : 1), 0xA3, 0x05, 0xA1, 0x03, 0x02, 0x01, (byte)(ok ? 0 : 13) };
            if (ok)
                r.AddRange(new byte[] { 0xBE, 0x10, 0x04, 0x0E, 0x08, 0x00, 0x06, 0x5F, 0x1F, 0x04, 0x00, 0x00, 0x10, 0x1D, 0x04, 0x00, 0x00, 0x07 });
            r[1] = (byte)(r.Count - 2);
            return r.ToArray();
        }

        byte[] block(byte invoke, int number)
        {
            int size = m_reg.CosemBlockSize;
            int count = m_blocks == null ? 0 : (m_blocks.Length + size - 1) / size;
            if (number > count)
                return new byte[] { 0xC4, 0x02, invoke, 0x01, (byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number, 0x01, 0x04 };
            byte[] part = m_blocks.Skip((number - 1) * size).Take(size).ToArray();
            List<byte> r = new List<byte> { 0xC4, 0x02, invoke, (byte)(number == count ? 1 : 0), (byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number, 0x00 };
            if (part.Length > 127)
                r.Add(0x81);
            r.Add((byte)part.Length);
            r.AddRange(part);
            return r.ToArray();
        }

        byte set(string k, byte[] data)
        {
            if (!m_reg.Cosem.ContainsKey(k))
                return 4;
            if (!m_reg.CosemSettable.Contains(k) || data.Length == 0 || data[0] != m_reg.Cosem[k][0])
                return 3;
            m_reg.Cosem[k] = data;
            return 0;
        }

        /// <summary>
        /// Disconnect control: method 1 disconnects, 2 reconnects. Energy register method 1 resets
        /// it and returns the value it held.
        /// </summary>
        byte[] action(string k)
        {
            if (k == "70|0.0.96.3.10.255|1" || k == "70|0.0.96.3.10.255|2")
            {
                m_reg.Cosem["70|0.0.96.3.10.255|2"] = new byte[] { 0x03, (byte)(k.EndsWith("|2") ? 1 : 0) };
                return new byte[] { 0x00, 0x00 };
            }
            if (k == "3|1.0.1.8.0.255|1")
            {
                byte[] old = m_reg.Cosem["3|1.0.1.8.0.255|2"];
                m_reg.Cosem["3|1.0.1.8.0.255|2"] = new byte[] { 0x06, 0, 0, 0, 0 };
                return new byte[] { 0x00, 0x01, 0x00 }.Concat(old).ToArray();
            }
            return new byte[] { 0x04, 0x00 };
        }
    }
}
