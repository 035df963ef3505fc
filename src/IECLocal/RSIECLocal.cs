/*
 * Runs meter sessions over a serial line in the style of IEC 62056-21, the standard named in its
 * config root: a sign-on request, an identification reply and an optional baud switch, followed by
 * either one data readout or a programming session of read, write or execute commands ended by a
 * break frame. The public entry points open Serial, call shakeHands, run the per-command helpers
 * and close the port, and m_working stops sessions from overlapping. sendMsg clears the shared
 * buffer m_rxbuf. waitMsg fills it until pickMsg cuts one whole frame off its front. Failures
 * leave a code in m_error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using System.Xml.Linq;
using System.Reflection;
using System.IO;
using BelnoRel.Serial;

namespace BelnoRel.IECLocal {
    /// <summary>
    /// Derives from Component. The Category, Description and DefaultValue attributes on its
    /// properties are design-time metadata, and Browsable(false) also keeps a property out of
    /// SaveConfig.
    /// </summary>
    public class RSIECLocal : Component {
        /// <summary>
        /// These are the control characters that frame messages; pickMsg, getFormatMessage and the
        /// data parsers compare received chars against them.
        /// </summary>
        private const Int32 RS_ASCII_SOH = 0x01;
        private const Int32 RS_ASCII_STX = 0x02;
        private const Int32 RS_ASCII_ETX = 0x03;
        private const Int32 RS_ASCII_EOT = 0x04;
        private const Int32 RS_ASCII_ACK = 0x06;
        private const Int32 RS_ASCII_NAK = 0x15;
        private const Int32 RS_ASCII_CR = 0x0D;
        private const Int32 RS_ASCII_LF = 0x0A;

        private const Char RS_MODE_A = 'A';
        private const Char RS_MODE_B = 'B';
        private const Char RS_MODE_C = 'C';

        /// <summary>
        /// These are the frame kinds that pickMsg stores in TCommMsg.type. waitMsg checks a BCC
        /// only for DATA, PROGCMD, BREAK, ERROR and DATABLOCK.
        /// </summary>
        private const Int32 RS_MSGTYPE_IDENT = 1;
        private const Int32 RS_MSGTYPE_DATA = 2;
        private const Int32 RS_MSGTYPE_ACK = 3;
        private const Int32 RS_MSGTYPE_NAK = 4;
        private const Int32 RS_MSGTYPE_PROGCMD = 5;
        private const Int32 RS_MSGTYPE_BREAK = 6;
        private const Int32 RS_MSGTYPE_ERROR = 7;
        private const Int32 RS_MSGTYPE_DATABLOCK = 8;

        /// <summary>
        /// These codes are stored in m_error and turned into text by LastErrorMsg.
        /// </summary>
        private const Int32 RS_ERROR_TIMEOUT = 1;
        private const Int32 RS_ERROR_PROTOCOL = 2;
        private const Int32 RS_ERROR_MSGTOOLONG = 3;
        private const Int32 RS_ERROR_BREAK = 4;
        private const Int32 RS_ERROR_BCC = 5;
        private const Int32 RS_ERROR_NAK = 6;
        private const Int32 RS_ERROR_EXCEPTION = 7;

        /// <summary>
        /// shakeHands loops with i &lt;= RS_NAK_REPEAT, so it sends the password frame up to 4
        /// times while NAKs come back. progRead, progWrite and progExec use their own fixed limit
        /// of 3 sends.
        /// </summary>
        private const Int32 RS_NAK_REPEAT = 3;

        /// <summary>
        /// These back Format_P/W/R/E/B, and each setter keeps its value in 0..9. The number is
        /// written right after the command letter of the matching outgoing frame, so Format_P = 1
        /// gives SOH "P1" STX ... for the password.
        /// </summary>
        private Int32 m_fmtp;
        private Int32 m_fmtw;
        private Int32 m_fmtr;
        private Int32 m_fmte;
        private Int32 m_fmtb;
        /// <summary>
        /// This caps m_rxbuf and the blocks progRead concatenates. It is 0x100 (256 chars) except
        /// during DataReadout, which raises it to MessageMaxLen for the readout frame and restores
        /// it afterwards.
        /// </summary>
        private Int32 m_framemax = 0x100;
        /// <summary>
        /// This flag is set for the length of one public session, and public calls throw while it
        /// is set. waitMsg keeps reading only while it stays true, which is how Stop ends a wait.
        /// </summary>
        private Boolean m_working;
        /// <summary>
        /// This holds the last failure code. It is set only on failure paths and nothing here
        /// resets it, so after a later success it still holds the earlier code. Before any failure
        /// it is 0, which maps to "Unknow error".
        /// </summary>
        private Int32 m_error;
        private String m_exception;

        /// <summary>
        /// This holds received text not yet consumed as a frame. sendMsg empties it before every
        /// write, which discards leftover text from earlier reads.
        /// </summary>
        private String m_rxbuf;

        /// <summary>
        /// A TCommMsg holds one frame: its kind (an RS_MSGTYPE_ value) and its raw text. waitMsg
        /// strips the trailing BCC char from the text once the check passes.
        /// </summary>
        private class TCommMsg {
            public Int32 type;
            public String value = "";
        }

        /// <summary>
        /// SetDefault gives this port 7 data bits, even parity, one stop bit and DTR/RTS. initComm
        /// reopens it at StartBaudrate for each session.
        /// </summary>
        public RSSerial Serial = new RSSerial();
        /// <summary>
        /// shakeHands prints ProtocolCtrl and ModeCtrl as decimal numbers in the programming-mode
        /// acknowledgement: ACK + ProtocolCtrl + baud char + ModeCtrl + CR LF. With the defaults 0
        /// and 1 and baud char '5', that is ACK "051" CR LF.
        /// </summary>
        public Int32 ProtocolCtrl;
        public Int32 ModeCtrl;

        /// <summary>
        /// Maps m_error to text. For RS_ERROR_EXCEPTION it returns the message of the exception a
        /// public entry point caught. Browsable(false) also keeps this property out of SaveConfig.
        /// </summary>
        [Browsable(false)]
        public String LastErrorMsg {
            get {
                switch(m_error) {
                    case RS_ERROR_TIMEOUT:
                        return "wait message timeout!";
                    case RS_ERROR_PROTOCOL:
                        return "protocol format error!";
                    case RS_ERROR_MSGTOOLONG:
                        return "message tool long!";
                    case RS_ERROR_BREAK:
                        return "received break message!";
                    case RS_ERROR_BCC:
                        return "BCC check error!";
                    case RS_ERROR_NAK:
                        return "received NAK message!";
                    case RS_ERROR_EXCEPTION:
                        return m_exception;
                }

                return "Unknow error";
            }
        }

        [Category("General"),
            Description("设备的出厂编号"),
            Browsable(true)]
        public String DeviceAddress { get; set; }

        [Category("General"),
            Description("编程密码"),
            Browsable(true),
             PasswordPropertyText(true),
             DefaultValue("00000000")]
        public String Password { get; set; }

        [Category("General"),
            Description("起始通讯波特率,默认是300"),
             Browsable(true),
             DefaultValue(300)]
        public Int32 StartBaudrate { get; set; }

        [Category("General"),
            Description("切换波特率时等待串口的延迟时间,一般系统自动计算"),
             Browsable(true),
             DefaultValue(210)]
        public Int32 SwitchBaudDelay { get; set; }

        [Category("General"),
            Description("唤醒字符的数量"),
             Browsable(true),
             DefaultValue(0)]
        public Int32 WakeupCharCount { get; set; }

        [Category("Format"),
            Description("口令使用的消息格式"),
             Browsable(true),
             DefaultValue(1)]
        public Int32 Format_P {
            get { return m_fmtp; }
            // Out-of-range values are replaced by this property's default rather than stored, so
            // if LoadConfig reads 12 the value becomes 1. The other Format setters work the same
            // way with their own defaults.
            set {
                if(value < 0 || value > 9) value = 1;
                m_fmtp = value;
            }
        }

        [Category("Format"),
            Description("写模式下使用的消息格式"),
             Browsable(true),
             DefaultValue(2)]
        public Int32 Format_W {
            get { return m_fmtw; }
            set {
                if(value < 0 || value > 9) value = 2;
                m_fmtw = value;
            }
        }

        [Category("Format"),
            Description("读模式下使用的消息格式"),
             Browsable(true),
             DefaultValue(2)]
        public Int32 Format_R {
            get { return m_fmtr; }
            set {
                if(value < 0 || value > 9) value = 2;
                m_fmtr = value;
            }
        }

        [Category("Format"),
            Description("错误模式下使用的消息格式"),
             Browsable(true),
             DefaultValue(2)]
        public Int32 Format_E {
            get { return m_fmte; }
            set {
                if(value < 0 || value > 9) value = 2;
                m_fmte = value;
            }
        }

        [Category("Format"),
            Description("中断模式下使用的消息格式"),
             Browsable(true),
             DefaultValue(0)]
        public Int32 Format_B {
            get { return m_fmtb; }
            set {
                if(value < 0 || value > 9) value = 0;
                m_fmtb = value;
            }
        }

        /// <summary>
        /// Only DataReadout reads this, as the receive cap for the readout frame. Programming reads
        /// keep the 256-char cap.
        /// </summary>
        [Category("Message"),
        Description("最大消息的长度，用以退出非法的长数据消息,用于读出模式"),
         Browsable(true),
         DefaultValue(0xFFFF)]
        public Int32 MessageMaxLen { get; set; }

        [Category("Message"),
        Description("通讯消息间的延迟"),
         Browsable(true),
         DefaultValue(50)]
        public Int32 MessageDelay { get; set; }

        [Category("Message"),
        Description("消息显示时使用的格式.  Ascii_Format: 可视化的ASCII码格数据式;  Ascii: 原始ASCII码数据格式;  Hex_Format: 16进制字符串格式"),
         Browsable(true),
         DefaultValue(RSIECLocalMessageFormat.Ascii_Format)]
        public RSIECLocalMessageFormat MessageFormat { get; set; }

        /// <summary>
        /// This applies to each wait for the next chunk in waitMsg, not to a whole frame.
        /// </summary>
        [Category("Message"),
        Description("通讯等待超时时间 毫秒级别"),
         Browsable(true),
         DefaultValue(2000)]
        public Int32 MessageTimeout { get; set; }

        /// <summary>
        /// This field is static, so every instance shares one unit separator. Setting MessageUnitID
        /// on any instance changes how the static GetDataSetFromString splits values for all of
        /// them.
        /// </summary>
        private static Char m_unitDI = '*';

        [Category("Message"),
        Description("数据单位的标识符号"),
         Browsable(true),
         DefaultValue('*')]
        public Char MessageUnitID {
            get { return m_unitDI; }
            set { m_unitDI = value; }
        }

        /// <summary>
        /// Raised with the formatted text of every outgoing message (flag true) and of every raw
        /// received chunk (flag false), before any frame check.
        /// </summary>
        [Browsable(true), Description("每次发送接收信息时立即触发，不验证格式")]
        public event RSIECLocalCommHandler OnComm;

        /// <summary>
        /// Raised for every outgoing message and for each whole received frame that pickMsg
        /// accepted, before that frame's BCC is checked.
        /// </summary>
        [Browsable(true), Description("每次发送接收合法格式的数据消息时触发")]
        public event RSIECLocalCommHandler OnDataMessage;

        /// <summary>
        /// DataReadout sets this callback for one call. While it is set, waitMsg parses data lines
        /// as they arrive and reports each data set at once.
        /// </summary>
        private event EventHandler<RSIECLocalDataSet> m_onDataSet;

        
        public RSIECLocal() {
            SetDefault();
        }



        /// <summary>
        /// Computes the XOR block check: it starts from source[startIndex], XORs in the next
        /// count-1 chars and returns the result as a char. Outgoing frames pass startIndex 1, which
        /// leaves out the leading SOH/STX and includes the ETX/EOT. For example, SOH "B0" ETX gives
        /// 0x42 ^ 0x30 ^ 0x03 = 0x71, which is 'q'.
        /// </summary>
        private Char bcc(String source, Int32 startIndex, Int32 count) {
            Byte ch = (Byte)source[startIndex];
            Int32 len = source.Length;

            for(Int32 i = 1 + startIndex; i < count + startIndex; i++)
                ch ^= (Byte)source[i];

            return (Char)ch;
        }

        /// <summary>
        /// Returns the milliseconds to wait before a baud switch. It counts the bits per char (data
        /// bits, (Int32)StopBits + 1, and one more if there is parity), multiplies by 6000, divides
        /// by StartBaudrate and adds 10. For 7 data bits, StopBits.One and even parity at 300 baud:
        /// (7 + 2 + 1) * 6000 / 300 + 10 = 210.
        /// </summary>
        private Int32 delayBaud() {
            Int32 bit = 0;
            Int32 dly = 0;

            bit += Serial.DataBits;
            bit += (Int32)Serial.StopBits + 1;
            if(Serial.Parity > 0) ++bit;

            bit *= 6 * 1000;
            dly = bit / StartBaudrate;

            return dly + 0x0A;
        }

        /// <summary>
        /// Every session starts at StartBaudrate, because shakeHands may have left the port at the
        /// rate the meter proposed.
        /// </summary>
        private void initComm() {
            Serial.Close();
            Serial.BaudRate = StartBaudrate;
            Serial.Open();
        }

        private void closeComm() {
            Serial.Close();
        }

        /// <summary>
        /// Changes the rate on the already open port. In shakeHands the acknowledgement is written
        /// and SwitchBaudDelay has elapsed before this is called.
        /// </summary>
        private void switchBaud(Int32 baud) {
            Serial.BaudRate = baud;
        }

        /// <summary>
        /// Formats a message for the events according to MessageFormat. Ascii returns it unchanged,
        /// Hex_Format gives "XX " per char, and Ascii_Format writes control chars as bracketed
        /// names. In Ascii_Format, a message longer than 2 chars whose second-to-last char is ETX
        /// or EOT is treated as ending in a BCC, so "\x02A\x03q" shows as "[STX]A[ETX][BCC=71]".
        /// </summary>
        private String getFormatMessage(String msg) {
            String ret = "";
            Byte ch;
            Int32 len = msg.Length;
            Boolean bbcc = false;

            if(MessageFormat == RSIECLocalMessageFormat.Ascii) return msg;

            if(len > 2)
                if(msg[len - 2] == RS_ASCII_ETX || msg[len - 2] == RS_ASCII_EOT) bbcc = true;

            for(Int32 i = 0; i < len; i++) {
                ch = (Byte)msg[i];

                if(MessageFormat == RSIECLocalMessageFormat.Hex_Format) {
                    ret += String.Format("{0:X2} ", ch);
                    continue;
                }

                if(i == len - 1 & bbcc) {
                    ret += String.Format("[BCC={0:X2}]", ch);
                    continue;
                }


                switch(ch) {
                    case RS_ASCII_SOH:
                        ret += "[SOH]";
                        break;
                    case RS_ASCII_STX:
                        ret += "[STX]";
                        break;
                    case RS_ASCII_ETX:
                        ret += "[ETX]";
                        break;
                    case RS_ASCII_EOT:
                        ret += "[EOT]";
                        break;
                    case RS_ASCII_ACK:
                        ret += "[ACK]";
                        break;
                    case RS_ASCII_NAK:
                        ret += "[NAK]";
                        break;
                    case RS_ASCII_CR:
                        ret += "[CR]";
                        break;
                    case RS_ASCII_LF:
                        ret += "[LF]";
                        break;
                    default:
                        ret += ((Char)ch).ToString();
                        break;
                }
            }

            return ret.ToString();
        }

        /// <summary>
        /// Reports each send to both events, then sleeps MessageDelay if it is positive. m_rxbuf is
        /// cleared just before the write, so the next waitMsg starts from an empty buffer.
        /// </summary>
        private void sendMsg(TCommMsg msg) {
            if(OnComm != null) OnComm(this, getFormatMessage(msg.value), true);
            if(OnDataMessage != null) OnDataMessage(this, getFormatMessage(msg.value), true);

            if(MessageDelay > 0) Thread.Sleep(MessageDelay);

            m_rxbuf = "";
            Serial.Write(msg.value);
        }

        /// <summary>
        /// Returns true only when the text has a '(' and a ')' and the first '(' comes before the
        /// first ')'. "1.8.0(5)" passes; ")(" and "ERR" do not.
        /// </summary>
        private Boolean hasData(String str) {

            Int32 a = str.IndexOf('(');

            if(a < 0) return false;

            Int32 b = str.IndexOf(')');

            if(b < 0) return false;

            if(a > b) return false;

            return true;

        }

        /// <summary>
        /// Tries to cut one complete frame off the front of m_rxbuf. It classifies the frame by its
        /// first char and, for framed messages, by the ETX/EOT that ends it. It returns false and
        /// leaves the buffer untouched when the frame is incomplete or not recognised. On success,
        /// msg.value gets the frame including any BCC char and m_rxbuf keeps the rest.
        /// </summary>
        private Boolean pickMsg(TCommMsg msg) {
            Int32 idx = 0;
            Int32 idxe = 0;
            Int32 i;
            Int32 len = m_rxbuf.Length;
            Char ch = '\0';
            Char eb = '\0';


            if(len <= 0) return false;

            ch = m_rxbuf[0];

            //check identification message
            if(ch == '/') {
                // An identification line needs an LF directly after a CR and more than 7 chars in
                // the buffer. Otherwise the text falls through, and because it starts with '/' it
                // matches no other case.
                idxe = m_rxbuf.IndexOf('\n');
                if(idxe >= 0 && m_rxbuf[idxe - 1] == '\r' && len > 7) {
                    idx = idxe + 1;
                    msg.type = RS_MSGTYPE_IDENT;
                    goto exit_pick_msg;
                }

            }

            //check data or program command message
            if(ch == RS_ASCII_STX || ch == RS_ASCII_SOH) {
                // Finds the first ETX or EOT. The frame counts as complete only once one more
                // char, the BCC, is present, so idx = i + 2 takes it in. STX..ETX is DATA,
                // STX..EOT is a DATABLOCK and SOH..ETX is a programming command; SOH..EOT is not
                // picked.
                for(i = 0; i < len; i++) {
                    eb = m_rxbuf[i];
                    if(eb == RS_ASCII_ETX || eb == RS_ASCII_EOT) {
                        if(len >= i + 2) {
                            if(ch == RS_ASCII_STX && eb == RS_ASCII_ETX) msg.type = RS_MSGTYPE_DATA;
                            else if(ch == RS_ASCII_STX && eb == RS_ASCII_EOT) msg.type = RS_MSGTYPE_DATABLOCK;
                            else if(ch == RS_ASCII_SOH && eb == RS_ASCII_ETX) msg.type = RS_MSGTYPE_PROGCMD;
                            else goto exit_pick_msg;

                            idx = i + 2;
                            break;
                        }
                    }
                }

                // idx is still 0 here when no complete frame was found. A data frame that contains
                // "Err" or "ERR", or has no "(...)" pair, is reclassified as ERROR.
                if(idx != 0) {
                    //check break command
                    if(msg.type == RS_MSGTYPE_PROGCMD) {
                        // A break is SOH, "B", the Format_B digit, ETX and the BCC: exactly 5
                        // chars, and it must be the whole buffer. A B frame with anything else
                        // buffered is rejected.
                        String bb = String.Format("B{0:d}", Format_B);
                        if(m_rxbuf.IndexOf(bb) == 1) {
                            if(len == 5) {
                                msg.type = RS_MSGTYPE_BREAK;
                                goto message_form_ok;
                            } else {
                                idx = 0;
                                goto exit_pick_msg;
                            }
                        }

                        // Any other SOH frame must have 'P' at index 1 and STX at index 3, as in
                        // SOH "P0" STX "(...)" ETX BCC. Frames with other command letters are
                        // rejected.
                        if(m_rxbuf[3] != RS_ASCII_STX || m_rxbuf[1] != 'P') {
                            idx = 0;
                            goto exit_pick_msg;
                        }

                    }

                    //check error message
                    if(msg.type == RS_MSGTYPE_DATA)
                        if(m_rxbuf.IndexOf("Err") >= 0 || m_rxbuf.IndexOf("ERR") >= 0 || (!hasData(m_rxbuf)))
                            msg.type = RS_MSGTYPE_ERROR;
                }

                goto exit_pick_msg;
            }

            //check ack and nak message
            if(ch == RS_ASCII_ACK || ch == RS_ASCII_NAK) {
                // ACK and NAK are accepted only when they are the only char in the buffer.
                if(len == 1) {
                    idx = 1;
                    if(ch == RS_ASCII_ACK) msg.type = RS_MSGTYPE_ACK;
                    else msg.type = RS_MSGTYPE_NAK;
                }
            }

        // Both labels run the same extraction; message_form_ok is reached only for a recognised
        // break.
        message_form_ok:
            if(idx == 0) return false;
            msg.value = m_rxbuf.Substring(0, idx);
            m_rxbuf = m_rxbuf.Substring(idx);
            return true;

        exit_pick_msg:
            if(idx == 0) return false;
            msg.value = m_rxbuf.Substring(0, idx);
            m_rxbuf = m_rxbuf.Substring(idx);
            return true;
        }

        /// <summary>
        /// Puts one frame into msg. It first tries text already buffered, then reads chunks until
        /// pickMsg succeeds, the buffer reaches m_framemax, a wait times out or m_working is
        /// cleared. Framed messages must then pass the BCC check and lose their BCC char. It
        /// returns false on failure; m_error is set on every failure except a loop ended by
        /// clearing m_working.
        /// </summary>
        private Boolean waitMsg(TCommMsg msg) {
            Byte[] rxbuf = new Byte[0x80];
            Char ch;
            Int32 len = 0;
            Int32 i = 0;
            Int32 idx = 0;
            String tmpstr;
            String dl = "";

            if(pickMsg(msg)) {
                idx = 1;
                goto exit_and_check;
            }


            while(m_working) {
                // A result of zero or less is treated as no data within MessageTimeout.
                len = Serial.WaitForData(MessageTimeout);
                if(len <= 0) {
                    m_error = RS_ERROR_TIMEOUT;
                    goto exit_and_check;
                }

                tmpstr = Serial.ReadExisting();

                m_rxbuf += tmpstr;

                if(OnComm != null) OnComm(this, getFormatMessage(tmpstr), false);

                //if assigned the onDataset envet handler, pick the dataset and callback
                if(m_onDataSet != null)
                    if(m_rxbuf[0] == RS_ASCII_STX) {
                        // i and dl keep their values across loop passes, so each pass resumes
                        // scanning the growing buffer where the last one stopped. A line split
                        // across chunks is therefore complete before it is parsed. Lines end at
                        // LF, ETX or EOT; STX, '!' and CR are dropped, and the char after ETX/EOT,
                        // the BCC, is skipped.
                        len = m_rxbuf.Length;
                        while(i < len) {
                            ch = m_rxbuf[i++];
                            if(ch == RS_ASCII_STX) { }
                            else if(ch == '!') { }
                            else if(ch == RS_ASCII_CR) { }
                            else if(ch == RS_ASCII_LF || ch == RS_ASCII_ETX || ch == RS_ASCII_EOT) {
                                if(dl.Length > 0) {
                                    List<RSIECLocalDataSet> dsl = GetDataSetFromDataLine(dl);
                                    foreach(var ds in dsl) {
                                        if(m_onDataSet != null) m_onDataSet(this, ds);
                                    }
                                }
                                dl = "";

                                if(ch == RS_ASCII_ETX || ch == RS_ASCII_EOT) i++;
                            } else dl += ch.ToString();
                        }
                    }

                if(pickMsg(msg)) {
                    idx = 1;
                    goto exit_and_check;
                }

                // Gives up when the buffer holds m_framemax chars or more without a complete
                // frame.
                if(m_rxbuf.Length >= m_framemax) {
                    m_error = RS_ERROR_MSGTOOLONG;
                    goto exit_and_check;
                }
            }

        exit_and_check:
            if(idx == 0) return false;

            if(OnDataMessage != null) OnDataMessage(this, getFormatMessage(msg.value), false);


            // The BCC covers everything after the first char up to and including the ETX/EOT,
            // which is Length - 2 chars from index 1. On a match the BCC char is removed, so
            // callers get a frame ending in ETX or EOT. IDENT, ACK and NAK carry no BCC and are
            // returned as received.
            if(msg.type == RS_MSGTYPE_DATA ||
                msg.type == RS_MSGTYPE_PROGCMD ||
                msg.type == RS_MSGTYPE_BREAK ||
                msg.type == RS_MSGTYPE_ERROR ||
                msg.type == RS_MSGTYPE_DATABLOCK) {
                if(bcc(msg.value, 1, msg.value.Length - 2) == msg.value[msg.value.Length - 1]) {
                    msg.value = msg.value.Substring(0, msg.value.Length - 1);
                    return true;
                }
                m_error = RS_ERROR_BCC;
                return false;
            }

            return true;

        }

        /// <summary>
        /// Opens the session: optional wake-up NULs, the sign-on request, the identification reply,
        /// then a baud switch chosen from the reply's fifth char. With bprog false it acknowledges
        /// for a data readout. With bprog true it asks for programming mode and waits for the
        /// device's P frame. If Password is not empty it then sends the password and waits for ACK.
        /// Any failed step returns false.
        /// </summary>
        private Boolean shakeHands(Boolean bprog) {
            TCommMsg msg = new TCommMsg();
            TCommMsg rmsg = new TCommMsg();
            Char baudc;
            Int32 baudi;
            Int32 i;

            // The wake-up NULs are sent as one message, followed by a fixed 1500 ms pause before
            // the sign-on request.
            if(WakeupCharCount > 0) {
                for(i = 0; i < WakeupCharCount; i++) msg.value += "\0";
                sendMsg(msg);
                Thread.Sleep(1500);
            }

            // For example, DeviceAddress "123" gives "/?123!" CR LF, and an empty address gives
            // "/?!" CR LF.
            msg.value = String.Format("/?{0}!\r\n", DeviceAddress);
            sendMsg(msg);
            if(!waitMsg(rmsg)) return false;

            if(rmsg.type != RS_MSGTYPE_IDENT) {
                m_error = RS_ERROR_PROTOCOL;
                return false;
            }

            //不需要修改波特率，提早返回TRUE
            baudc = (Char)rmsg.value[4];
            // Index 4 is the char after '/' and three more chars, e.g. '5' in "/ABC5xyz" CR LF.
            // Any char outside '0'..'9' and 'A'..'I' keeps the current rate and ends the handshake
            // successfully without sending an acknowledgement.
            if(baudc < '0' || (baudc > '9' && baudc < 'A') || baudc > 'I') return true;

            // For a letter, the rate changes at once with no acknowledgement and the method
            // returns, even when bprog asks for programming mode. 'G', 'H' and 'I' map to 300.
            if(baudc >= 'A' && baudc <= 'I') {
                switch(baudc) {
                    case 'A':
                        baudi = 600;
                        break;
                    case 'B':
                        baudi = 1200;
                        break;
                    case 'C':
                        baudi = 2400;
                        break;
                    case 'D':
                        baudi = 4800;
                        break;
                    case 'E':
                        baudi = 9600;
                        break;
                    case 'F':
                        baudi = 19200;
                        break;
                    default:
                        baudi = 300;
                        break;
                }

                switchBaud(baudi);

                return true;
            }

            // Digits '0'..'6' map to 300..19200 baud, and '7'..'9' map to 300. The digit itself is
            // echoed in the acknowledgement.
            if(baudc >= '0' && baudc <= '9') {
                switch(baudc) {
                    case '0':
                        baudi = 300;
                        break;
                    case '1':
                        baudi = 600;
                        break;
                    case '2':
                        baudi = 1200;
                        break;
                    case '3':
                        baudi = 2400;
                        break;
                    case '4':
                        baudi = 4800;
                        break;
                    case '5':
                        baudi = 9600;
                        break;
                    case '6':
                        baudi = 19200;
                        break;
                    default:
                        baudi = 300;
                        break;
                }

                if(!bprog) {
                    // The readout acknowledgement is ACK, '0', the baud char, '0', CR LF; for '5'
                    // that is ACK "050" CR LF. After SwitchBaudDelay the port moves to the new
                    // rate, 9600 for '5'.
                    msg.value = String.Format("{0}0{1}0\r\n", (Char)RS_ASCII_ACK, baudc);

                    sendMsg(msg);

                    Thread.Sleep(SwitchBaudDelay);

                    switchBaud(baudi);

                    return true;
                }

                msg.value = String.Format("{0}{1}{2}{3}\r\n", (Char)RS_ASCII_ACK, ProtocolCtrl, baudc, ModeCtrl);
                sendMsg(msg);
                Thread.Sleep(SwitchBaudDelay);
                switchBaud(baudi);

                // The reply must be a programming-command frame, which pickMsg accepts only with
                // 'P' at index 1 and STX at index 3.
                if(!waitMsg(rmsg)) return false;

                if(rmsg.type != RS_MSGTYPE_PROGCMD) {
                    m_error = RS_ERROR_PROTOCOL;
                    return false;
                }

                //没有密码，握手成功
                if(Password == "") return true;

                // The frame is SOH, 'P', the Format_P digit, STX, "(" Password ")", ETX, then the
                // BCC over everything after SOH. With the defaults this is SOH "P1" STX
                // "(00000000)" ETX BCC.
                msg.value = String.Format("{0}P{1}{2}({3}){4}", (Char)RS_ASCII_SOH, m_fmtp, (Char)RS_ASCII_STX, Password, (Char)RS_ASCII_ETX);
                baudc = bcc(msg.value, 1, msg.value.Length - 1);
                msg.value += baudc.ToString();

                // A NAK resends the same frame. An ACK ends the handshake, and a break or any
                // other reply fails it at once.
                for(i = 0; i <= RS_NAK_REPEAT; i++) {
                    sendMsg(msg);

                    if(!waitMsg(rmsg)) return false;

                    if(rmsg.type == RS_MSGTYPE_ACK) return true;

                    if(rmsg.type == RS_MSGTYPE_BREAK) {
                        m_error = RS_ERROR_BREAK;
                        return false;
                    }

                    if(rmsg.type != RS_MSGTYPE_NAK) {
                        m_error = RS_ERROR_PROTOCOL;
                        return false;
                    }

                }

                m_error = RS_ERROR_NAK;
                return false;

            }



            m_error = RS_ERROR_PROTOCOL;
            return false;
        }

        /// <summary>
        /// Sends the break command SOH, 'B', the Format_B digit, ETX and the BCC, which is SOH "B0"
        /// ETX 'q' with the default. It then waits a fixed 100 ms and does not expect a reply.
        /// </summary>
        private void progExit() {
            TCommMsg msg = new TCommMsg();

            msg.value = String.Format("{0}B{1}{2}", (Char)RS_ASCII_SOH, m_fmtb, (Char)RS_ASCII_ETX);
            Char bcch = bcc(msg.value, 1, msg.value.Length - 1);
            msg.value += bcch.ToString();

            sendMsg(msg);

            Thread.Sleep(100);
        }

        /// <summary>
        /// Sends one read command and fills pstr with the answer frame. If the answer comes in
        /// blocks, pstr gets the frames concatenated, each still framed by STX and ETX/EOT. On
        /// failure it sends a break unless the cause was a timeout or a received break, and returns
        /// false.
        /// </summary>
        private Boolean progRead(ref String pstr) {
            TCommMsg rmsg = new TCommMsg();
            TCommMsg msg = new TCommMsg();
            Int32 i;
            Char bcch;

            // Keeps only the address before the first '(' and adds an empty "()", so
            // "1.8.0(123*kWh)" becomes "1.8.0()". A string with no '(' makes Substring throw, and
            // the public caller records that as RS_ERROR_EXCEPTION.
            pstr = pstr.Substring(0, pstr.IndexOf('('));
            pstr = pstr + "()";
            pstr = pstr.Trim();

            msg.value = String.Format("{0}R{1}{2}{3}{4}", (Char)RS_ASCII_SOH, m_fmtr, (Char)RS_ASCII_STX, pstr, (Char)RS_ASCII_ETX);
            bcch = bcc(msg.value, 1, msg.value.Length - 1);
            msg.value += bcch.ToString();
            pstr = "";

            // Sends up to 3 times, repeating only after a NAK.
            for(i = 0; i < 3; i++) {
                sendMsg(msg);

                if(!waitMsg(rmsg)) goto exit_read;

                if(rmsg.type == RS_MSGTYPE_BREAK) {
                    m_error = RS_ERROR_BREAK;
                    goto exit_read;
                }

                //received nak
                if(rmsg.type != RS_MSGTYPE_NAK) {
                    if(rmsg.type == RS_MSGTYPE_DATA) {
                        pstr = rmsg.value;
                        return true;
                    }

                    // Each DATABLOCK is appended and answered with a single ACK to ask for the
                    // next one. The final DATA frame is appended and ends the read, and the total
                    // is capped at m_framemax chars.
                    if(rmsg.type == RS_MSGTYPE_DATABLOCK) {
                        do {
                            pstr = pstr + rmsg.value;

                            if(rmsg.type == RS_MSGTYPE_DATA) return true;

                            if(pstr.Length >= m_framemax) {
                                m_error = RS_ERROR_MSGTOOLONG;
                                goto exit_read;
                            }

                            msg.value = ((Char)RS_ASCII_ACK).ToString();

                            sendMsg(msg);

                            if(!waitMsg(rmsg)) goto exit_read;

                        } while(rmsg.type == RS_MSGTYPE_DATABLOCK || rmsg.type == RS_MSGTYPE_DATA);

                        if(rmsg.type == RS_MSGTYPE_BREAK) {
                            m_error = RS_ERROR_BREAK;
                            goto exit_read;

                        }

                        m_error = RS_ERROR_PROTOCOL;
                        goto exit_read;

                    }

                    m_error = RS_ERROR_PROTOCOL;
                    goto exit_read;
                }
            }

            m_error = RS_ERROR_NAK;

        // Timeouts and received breaks skip the closing break; every other failure sends one
        // through progExit.
        exit_read:
            if(m_error != RS_ERROR_TIMEOUT && m_error != RS_ERROR_BREAK) progExit();
            return false;
        }

        /// <summary>
        /// Sends one write command: SOH, 'W', the Format_W digit, STX, the data, ETX and the BCC,
        /// with EOT instead of ETX when block is true. It succeeds on ACK and sends up to 3 times,
        /// repeating only after a NAK. Other failures send a break unless the cause was a timeout
        /// or a received break.
        /// </summary>
        private Boolean progWrite(String pstr, Boolean block) {
            TCommMsg rmsg = new TCommMsg();
            TCommMsg msg = new TCommMsg();
            Int32 i;
            Char bcch;

            // Drops everything after the first ')', so "0.9.1(123456)xyz" becomes "0.9.1(123456)".
            // With no ')', IndexOf gives -1 and the payload becomes empty.
            pstr = pstr.Substring(0, pstr.IndexOf(')') + 1);
            pstr = pstr.Trim();

            if(!block)
                msg.value = String.Format("{0}W{1}{2}{3}{4}", (Char)RS_ASCII_SOH, m_fmtw, (Char)RS_ASCII_STX, pstr, (Char)RS_ASCII_ETX);
            else
                msg.value = String.Format("{0}W{1}{2}{3}{4}", (Char)RS_ASCII_SOH, m_fmtw, (Char)RS_ASCII_STX, pstr, (Char)RS_ASCII_EOT);


            bcch = bcc(msg.value, 1, msg.value.Length - 1);
            msg.value += bcch.ToString();

            pstr = "";

            for(i = 0; i < 3; i++) {
                sendMsg(msg);

                if(!waitMsg(rmsg)) goto exit_write;

                if(rmsg.type == RS_MSGTYPE_ACK) return true;

                if(rmsg.type == RS_MSGTYPE_BREAK) {
                    m_error = RS_ERROR_BREAK;
                    goto exit_write;
                }

                if(rmsg.type != RS_MSGTYPE_NAK) {
                    m_error = RS_ERROR_PROTOCOL;
                    goto exit_write;
                }
            }

            m_error = RS_ERROR_NAK;

        exit_write:
            if(m_error != RS_ERROR_TIMEOUT && m_error != RS_ERROR_BREAK) progExit();

            return false;
        }

        /// <summary>
        /// Runs the same exchange as progWrite, but with the 'E' command letter and Format_E. It
        /// always ends the frame with ETX and cuts the payload after the first ')' in the same way.
        /// </summary>
        private Boolean progExec(String pstr) {
            TCommMsg rmsg = new TCommMsg();
            TCommMsg msg = new TCommMsg();
            Int32 i;
            Char bcch;

            pstr = pstr.Substring(0, pstr.IndexOf(')') + 1);
            pstr = pstr.Trim();

            msg.value = String.Format("{0}E{1}{2}{3}{4}", (Char)RS_ASCII_SOH, m_fmte, (Char)RS_ASCII_STX, pstr, (Char)RS_ASCII_ETX);
            bcch = bcc(msg.value, 1, msg.value.Length - 1);
            msg.value += bcch.ToString();

            pstr = "";

            for(i = 0; i < 3; i++) {
                sendMsg(msg);

                if(!waitMsg(rmsg)) goto exit_write;

                if(rmsg.type == RS_MSGTYPE_ACK) return true;

                if(rmsg.type == RS_MSGTYPE_BREAK) {
                    m_error = RS_ERROR_BREAK;
                    goto exit_write;
                }

                if(rmsg.type != RS_MSGTYPE_NAK) {
                    m_error = RS_ERROR_PROTOCOL;
                    goto exit_write;
                }
            }

            m_error = RS_ERROR_NAK;

        exit_write:
            if(m_error != RS_ERROR_TIMEOUT && m_error != RS_ERROR_BREAK) progExit();

            return false;

        }

        /// <summary>
        /// Writes the public properties whose attributes do not print as Browsable(false) as
        /// children of a General element under an IEC62056-21Config root. Public fields such as
        /// Serial, ProtocolCtrl and ModeCtrl are not properties, so they are not written.
        /// </summary>
        public void SaveConfig(String fileName) {
            String fn = fileName;

            XDocument xdoc = new XDocument();
            XElement xrs = new XElement("IEC62056-21Config");
            XElement xgeneral = new XElement("General");

            foreach(PropertyInfo pinfo in this.GetType().GetProperties()) {
                Boolean bpass = true;

                foreach(var custattr in pinfo.CustomAttributes) {
                    // The match compares the attribute's printed text, not its value.
                    if(custattr.ToString() == "[System.ComponentModel.BrowsableAttribute((Boolean)False)]") {
                        bpass = false;
                        break;
                    }
                }

                if(bpass) {
                    String pname = pinfo.Name;
                    Object value = pinfo.GetValue(this, null);

                    // SetElementValue writes the value's string form, or removes the element when
                    // the value is null. LoadConfig treats a missing DeviceAddress as empty.
                    xgeneral.SetElementValue(pinfo.Name, value);
                }
            }
            xrs.Add(xgeneral);
            xrs.Save(fn);
        }

        /// <summary>
        /// Restores settings written by SaveConfig; a missing file leaves everything unchanged.
        /// Every element except DeviceAddress must be present, or reading .Value throws. Bad
        /// numbers, an unknown MessageFormat name or a MessageUnitID that is not exactly one char
        /// also throw. Nothing here catches these exceptions, so settings read before the failure
        /// stay applied.
        /// </summary>
        public void LoadConfig(String fileName) {
            String fn = fileName;

            if(!File.Exists(fn)) return;

            XDocument xdoc = XDocument.Load(fn);
            XElement xrs = xdoc.Root;
            XElement xgeneral = xrs.Element("General");

            if(xgeneral.Element("DeviceAddress") == null) this.DeviceAddress = "";
            else this.DeviceAddress = xgeneral.Element("DeviceAddress").Value;
            this.Password = xgeneral.Element("Password").Value;
            this.StartBaudrate = Convert.ToInt32(xgeneral.Element("StartBaudrate").Value);
            this.SwitchBaudDelay = Convert.ToInt32(xgeneral.Element("SwitchBaudDelay").Value);
            this.WakeupCharCount = Convert.ToInt32(xgeneral.Element("WakeupCharCount").Value);

            this.MessageFormat = (RSIECLocalMessageFormat)Enum.Parse(typeof(RSIECLocalMessageFormat), xgeneral.Element("MessageFormat").Value);
            this.MessageMaxLen = Convert.ToInt32(xgeneral.Element("MessageMaxLen").Value);
            this.MessageDelay = Convert.ToInt32(xgeneral.Element("MessageDelay").Value);
            this.MessageTimeout = Convert.ToInt32(xgeneral.Element("MessageTimeout").Value);
            this.MessageUnitID = Convert.ToChar(xgeneral.Element("MessageUnitID").Value);

            // These go through the Format setters, so stored values outside 0..9 revert to each
            // property's default.
            this.Format_P = Convert.ToInt32(xgeneral.Element("Format_P").Value);
            this.Format_W = Convert.ToInt32(xgeneral.Element("Format_W").Value);
            this.Format_R = Convert.ToInt32(xgeneral.Element("Format_R").Value);
            this.Format_E = Convert.ToInt32(xgeneral.Element("Format_E").Value);
            this.Format_B = Convert.ToInt32(xgeneral.Element("Format_B").Value);

        }

        /// <summary>
        /// Restores all settings and the serial framing. It also resets ProtocolCtrl and ModeCtrl,
        /// although they are fields rather than properties.
        /// </summary>
        public void SetDefault() {


            this.Format_P = 1;
            this.Format_W = 2;
            this.Format_R = 2;
            this.Format_E = 2;
            this.Format_B = 0;

            this.DeviceAddress = "";
            this.StartBaudrate = 300;
            this.WakeupCharCount = 0;
            this.Password = "00000000";
            this.MessageTimeout = 2000;
            this.MessageMaxLen = 65535;
            this.MessageDelay = 50;
            this.MessageFormat = RSIECLocalMessageFormat.Ascii_Format;
            this.MessageUnitID = '*';
            // delayBaud reads Serial's framing as it is at this point, before the lines below set
            // it, and divides by the StartBaudrate set above.
            this.SwitchBaudDelay = delayBaud();
            this.ProtocolCtrl = 0;
            this.ModeCtrl = 1;

            this.Serial.BaudRate = this.StartBaudrate;
            this.Serial.DataBits = 7;
            this.Serial.StopBits = StopBits.One;
            this.Serial.Parity = Parity.Even;
            this.Serial.DtrEnable = true;
            this.Serial.RtsEnable = true;
        }

        /// <summary>
        /// Blocks until the FormConfig dialog is closed.
        /// </summary>
        public void ShowConfig() {

            FormConfig frm = new FormConfig();

            frm.Text = "RSIEC62056-21 Config";
            frm.pg.SelectedObject = this;
            frm.ShowDialog();
        }

        /// <summary>
        /// Clearing m_working ends waitMsg's read loop at its next check. The running public call
        /// then goes through its own cleanup and closes the port.
        /// </summary>
        public void Stop() {
            Serial.Stop();
            m_working = false;
        }

        /// <summary>
        /// Parses one data set from the front of msg: the address before the first '(', then each
        /// "(value)" or "(value*unit)" group that follows directly. Content collects exactly the
        /// consumed prefix, and Unit comes from the first group only. For
        /// "1.8.0(12.5*kWh)(7)2.8.0(3)" it gives DI "1.8.0", Values "12.5" and "7", Unit "kWh" and
        /// Content "1.8.0(12.5*kWh)(7)".
        /// </summary>
        public static RSIECLocalDataSet GetDataSetFromString(String msg) {
            RSIECLocalDataSet ds = new RSIECLocalDataSet();

            Int32 sidx = 0;
            Int32 eidx = 0;
            Int32 idx = 0;


            do {
                String total = "";
                String DI = "";
                String value = "";
                String unit = "";

                sidx = msg.IndexOf('(');

                if(sidx < 0) break;

                eidx = msg.IndexOf(')');

                if(eidx < 0) break;


                total = msg.Substring(0, eidx + 1);
                DI = msg.Substring(0, sidx);
                value = msg.Substring(sidx + 1, eidx - sidx - 1);

                // The separator is the shared static m_unitDI, '*' by default. A value without it
                // gets an empty unit.
                idx = value.IndexOf(m_unitDI);
                if(idx >= 0) {
                    unit = value.Substring(idx + 1);
                    value = value.Substring(0, idx);
                }

                ds.Content += total;

                if(DI.Length > 0) {
                    ds.DI = DI;
                    ds.Unit = unit;
                }

                ds.Values.Add(value);

                msg = msg.Substring(eidx + 1);

            } while(msg.Length > 0 && msg[0] == '(');

            return ds;
        }

        /// <summary>
        /// Splits one line into consecutive data sets by parsing the front and cutting off exactly
        /// Content.Length chars each time. Each set also keeps the whole original line.
        /// "1.8.0(1)2.8.0(2)" gives two sets. Parsing stops when the remaining text has no
        /// parseable group, and that remainder is dropped.
        /// </summary>
        public static List<RSIECLocalDataSet> GetDataSetFromDataLine(String dataLine) {
            List<RSIECLocalDataSet> dsl = new List<RSIECLocalDataSet>();
            String tmpDataLine = dataLine;

            while(true) {
                RSIECLocalDataSet rds = GetDataSetFromString(tmpDataLine);

                if(rds.Content.Length == 0) break;
                rds.DataLine = dataLine;

                tmpDataLine = tmpDataLine.Substring(rds.Content.Length);
                dsl.Add(rds);
            }

            return dsl;
        }

        /// <summary>
        /// Parses a whole readout frame, or the blocks progRead concatenated, into data sets. The
        /// input must be at least 5 chars, start with STX and have ETX or EOT as its last or
        /// second-to-last char, so it is accepted with or without its BCC; otherwise the list is
        /// empty. Lines end at LF, ETX or EOT; STX, '!' and CR are dropped, and the char after
        /// ETX/EOT is skipped.
        /// </summary>
        public static List<RSIECLocalDataSet> GetDataSetFromDataMsg(String dataMsg) {
            List<RSIECLocalDataSet> dsl = new List<RSIECLocalDataSet>();
            Int32 len = 0;
            Int32 i = 0;
            Char ch;
            String dl = "";


            len = dataMsg.Length;

            if(len < 5) return dsl;

            if(dataMsg[0] != RS_ASCII_STX) return dsl;

            if(dataMsg[len - 1] != RS_ASCII_ETX &&
                dataMsg[len - 1] != RS_ASCII_EOT &&
                dataMsg[len - 2] != RS_ASCII_ETX &&
                dataMsg[len - 2] != RS_ASCII_EOT) return dsl;

            while(i < len) {
                ch = dataMsg[i++];
                if(ch == RS_ASCII_STX) { }
                else if(ch == '!') { }
                else if(ch == RS_ASCII_CR) { }
                else if(ch == RS_ASCII_LF || ch == RS_ASCII_ETX || ch == RS_ASCII_EOT) {
                    if(dl.Length > 0) {
                        List<RSIECLocalDataSet> dsl2 = GetDataSetFromDataLine(dl);
                        dsl.AddRange(dsl2);
                    }
                    dl = "";

                    if(ch == RS_ASCII_ETX || ch == RS_ASCII_EOT) i++;
                } else dl += ch.ToString();
            }

            return dsl;
        }

        /// <summary>
        /// Runs one data readout session: sign-on without programming mode, then a wait for a
        /// single data frame of up to MessageMaxLen chars, which is then parsed. Failures and
        /// caught exceptions return an empty list. If onDataSet is given, it receives each data set
        /// as its line arrives, in addition to the returned list.
        /// </summary>
        public List<RSIECLocalDataSet> DataReadout(EventHandler<RSIECLocalDataSet> onDataSet = null) {
            if(m_working) throw new Exception("Device is communicating......");

            String dat = "";
            TCommMsg msg = new TCommMsg();

            m_working = true;
            m_onDataSet = onDataSet;

            try {
                initComm();

                if(!shakeHands(false)) goto exit_read;

                // The cap is raised only after the handshake, so identification and
                // acknowledgement frames keep the 256-char limit.
                m_framemax = this.MessageMaxLen;
                if(!waitMsg(msg)) goto exit_read;

                dat = msg.value;

            } catch(Exception ex) {
                dat = "";
                m_error = RS_ERROR_EXCEPTION;
                m_exception = ex.Message;

            }

        // Reached after success, failure or exception. It clears the callback and the busy flag,
        // restores the 256-char cap and closes the port before dat is parsed.
        exit_read:
            m_onDataSet = null;
            m_working = false;
            m_framemax = 0x100;
            closeComm();


            return GetDataSetFromDataMsg(dat);

        }

        /// <summary>
        /// Reads one address through the list overload and returns its data sets. DataSetList is
        /// set only by a successful read, so when the session fails it keeps whatever the new
        /// RSIECLocalProgObject held.
        /// </summary>
        public List<RSIECLocalDataSet> ProgRead(String di) {
            var poList = new List<RSIECLocalProgObject>();

            var po = new RSIECLocalProgObject();

            po.Contnet = di;
            poList.Add(po);

            ProgRead(poList);

            return poList[0].DataSetList;

        }

        /// <summary>
        /// Reads each object's address in list order within one programming session. On success an
        /// object gets Result = true and its parsed data sets, and onProgResult is called. The
        /// first failure stops the session and leaves later objects untouched. progRead sends the
        /// break itself on failure, so here the closing break is sent only when every read
        /// succeeds.
        /// </summary>
        public Boolean ProgRead(List<RSIECLocalProgObject> poList, EventHandler<RSIECLocalProgObject> onProgResult = null) {
            Boolean ret = false;

            if(m_working) throw new Exception("Device is communicating......");

            m_working = true;
            try {
                initComm();

                ret = shakeHands(true);
                if(!ret) goto exit_read;


                foreach(var po in poList) {
                    String dat = po.Contnet;
                    ret = progRead(ref dat);

                    if(!ret) goto exit_read;

                    po.Result = true;
                    po.DataSetList = GetDataSetFromDataMsg(dat);

                    if(onProgResult != null) onProgResult(this, po);

                }

                // Ends programming mode once every object has been read.
                progExit();

            } catch(Exception ex) {
                m_exception = ex.Message;
                m_error = RS_ERROR_EXCEPTION;
            }

        exit_read:
            m_working = false;
            closeComm();

            return ret;

        }

        /// <summary>
        /// Single-item wrapper; the result says whether the device acknowledged the write.
        /// </summary>
        public Boolean ProgWrite(String data) {
            var poList = new List<RSIECLocalProgObject>();
            var po = new RSIECLocalProgObject();

            po.Contnet = data;
            poList.Add(po);

            return ProgWrite(poList);
        }

        /// <summary>
        /// Has the same session shape as ProgRead, but calls progWrite for each object. Each
        /// Contnet is written as a single frame, or as an EOT-terminated block when Block is set,
        /// and Result is set only after the device acknowledges it.
        /// </summary>
        public Boolean ProgWrite(List<RSIECLocalProgObject> poList, EventHandler<RSIECLocalProgObject> onProgResult = null) {
            Boolean ret = false;

            if(m_working) throw new Exception("Device is communicating......");

            m_working = true;
            try {
                initComm();

                ret = shakeHands(true);

                if(!ret) goto exit_write;

                foreach(var po in poList) {
                    ret = progWrite(po.Contnet, po.Block);

                    if(!ret) goto exit_write;

                    po.Result = true;
                    if(onProgResult != null) onProgResult(this, po);
                }


                progExit();


            } catch(Exception ex) {
                m_exception = ex.Message;
                m_error = RS_ERROR_EXCEPTION;
            }

        exit_write:
            m_working = false;
            closeComm();

            return ret;

        }

        /// <summary>
        /// Single-item wrapper around the list overload of ProgExecute.
        /// </summary>
        public Boolean ProgExecute(String data) {
            var poList = new List<RSIECLocalProgObject>();
            var po = new RSIECLocalProgObject();

            po.Contnet = data;
            poList.Add(po);

            return ProgExecute(poList);
        }

        /// <summary>
        /// Has the same session shape as ProgWrite, sending each Contnet as an execute command. The
        /// first command that is not acknowledged ends the session and the method returns false.
        /// </summary>
        public Boolean ProgExecute(List<RSIECLocalProgObject> poList, EventHandler<RSIECLocalProgObject> onProgResult = null) {
            Boolean ret = false;

            if(m_working) throw new Exception("Device is communicating......");

            m_working = true;
            try {
                initComm();

                ret = shakeHands(true);
                if(!ret) goto exit_write;

                foreach(var po in poList) {
                    ret = progExec(po.Contnet);
                    if(!ret) goto exit_write;
                    po.Result = true;
                    if(onProgResult != null) onProgResult(this, po);
                }

                progExit();

            } catch(Exception ex) {
                m_exception = ex.Message;
                m_error = RS_ERROR_EXCEPTION;
            }

        exit_write:
            m_working = false;
            closeComm();

            return ret;
        }


    }
}
