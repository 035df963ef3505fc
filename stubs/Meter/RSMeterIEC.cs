// Device stand-in: an IEC 62056-21 meter on a serial line (mode C, identification "/TST5...",
// 9600 baud after the switch). Readout with ACK 0 5 0; programming mode with ACK 0 5 1: P1
// password, R2 read, W2 write, E2 execute, B0 break. A bad BCC is answered with NAK.
using System.Linq;
using System.Text;

namespace BelnoRel.Stubs.Meter
{
    public class RSMeterIEC : RSMeterSession
    {
        const char SOH = '\x01', STX = '\x02', ETX = '\x03', ACK = '\x06', NAK = '\x15';

        enum State { Idle, Identified, Password, Programming }
        State m_state = State.Idle;

        public RSMeterIEC(RSMeterRegisters registers) : base(registers)
        {
        }

        void send(string s)
        {
            Send(Encoding.ASCII.GetBytes(s));
        }

        void sendBlock(char head, string body)
        {
            string b = head + body + ETX;
            send(b + RSMeterCheck.Bcc(b));
        }

        protected override void Process()
        {
            while (true)
            {
                string rx = Encoding.ASCII.GetString(m_rx.ToArray());
                int used = step(rx);
                if (used == 0)
                    return;
                m_rx.RemoveRange(0, used);
            }
        }

        /// <summary>
        /// Answers the first whole message in rx and returns how many characters it took; 0 while
        /// the message is not whole yet.
        /// </summary>
        int step(string rx)
        {
            if (rx.Length == 0)
                return 0;
            if (rx[0] == '/')
            {
                int end = rx.IndexOf("!\r\n");
                if (end < 0)
                    return 0;
                string address = rx.Substring(2, end - 2);
                if (address == "" || address == RSMeterRegisters.Address)
                {
                    m_state = State.Identified;
                    send("/TST5STANDIN\r\n");
                }
                return end + 3;
            }
            if (rx[0] == ACK && m_state == State.Identified)
            {
                if (rx.Length < 6)
                    return 0;
                // Only the mode character at index 3 is read; the baud-rate character at index 2
                // is ignored and the line speed never changes, whereas a meter following IEC
                // 62056-21 switches to the rate that character names once it has acknowledged.
                if (rx[3] == '1')
                {
                    m_state = State.Password;
                    sendBlock(SOH, "P0" + STX + "(" + m_reg.IecSeed + ")");
                }
                else
                {
                    m_state = State.Idle;
                    string data = string.Concat(m_reg.Iec.Select(kv => kv.Key + "(" + kv.Value + ")\r\n"));
                    sendBlock(STX, data + "!\r\n");
                }
                return 6;
            }
            if (rx[0] == SOH && m_state >= State.Password)
            {
                int end = rx.IndexOf(ETX);
                if (end < 0 || rx.Length < end + 2)
                    return 0;
                string msg = rx.Substring(0, end + 1);
                if (RSMeterCheck.Bcc(msg) != rx[end + 1])
                    send(NAK.ToString());
                else
                    command(msg.Substring(1, 2), msg.Length > 4 ? msg.Substring(4, msg.Length - 5) : "");
                return end + 2;
            }
            return 1;
        }

        void command(string cmd, string body)
        {
            int open = body.IndexOf('(');
            string id = open < 0 ? body : body.Substring(0, open);
            string value = open < 0 ? "" : body.Substring(open + 1).TrimEnd(')');
            bool known = m_reg.Iec.ContainsKey(id) || m_reg.IecProgOnly.ContainsKey(id);
            if (cmd == "B0")
                m_state = State.Idle;
            else if (cmd == "P1" && m_state == State.Password && value == RSMeterRegisters.IecPassword)
            {
                m_state = State.Programming;
                send(ACK.ToString());
            }
            else if (cmd == "P1" || m_state != State.Programming)
            {
                m_state = State.Idle;
                sendBlock(SOH, "B0");
            }
            else if (cmd == "R2" && known)
                sendBlock(STX, id + "(" + (m_reg.Iec.ContainsKey(id) ? m_reg.Iec[id] : m_reg.IecProgOnly[id]) + ")");
            else if (cmd == "W2" && m_reg.Iec.ContainsKey(id))
            {
                m_reg.Iec[id] = value;
                send(ACK.ToString());
            }
            else if (cmd == "E2" && id == "0.1.0")
            {
                m_reg.IecProgOnly[id] = (int.Parse(m_reg.IecProgOnly[id]) + 1).ToString("D2");
                send(ACK.ToString());
            }
            else
                sendBlock(STX, "(ERROR)");
        }
    }
}
