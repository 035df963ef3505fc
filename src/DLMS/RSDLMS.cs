/*
 * Acts as a client that exchanges request and response APDUs with a remote server over a serial
 * port or a TCP socket, and parses the replies into RSCosemObject fields. Each public Cosem*
 * method builds its request in m_apduTX and passes it to link_comm. link_comm sends it either in
 * HDLC frames, which the nested HDLC class builds and parses, or behind an 8-byte length header,
 * and then collects the reply into m_apduRX through mac_send and mac_recv polling. CosemOpen must
 * succeed first, because it opens the transport and the link; CosemRelese closes them. All
 * exchanges share the same buffers and HDLC state, so m_working allows only one exchange at a time
 * and lets Stop end a wait. Communication errors are caught, kept in LastErrorMsg and reported as
 * a false return.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net.Sockets;
using System.Linq;
using System.ComponentModel;
using BelnoRel.Serial;
using BelnoRel.Sockets;

namespace BelnoRel.DLMS
{
    /// <summary>
    /// The Cosem* methods share the APDU buffers, the link buffers and the HDLC state, so only one
    /// of them may run at a time; each checks and sets m_working to enforce that.
    /// </summary>
    public class RSDLMS : Component
    {
        /// <summary>
        /// State of one HDLC link: the server and client addresses, the last control byte and its
        /// classified type, two modulo-8 sequence counters, and a 512-byte information buffer that
        /// build() reads and pick() fills.
        /// </summary>
        class HDLC
        {
            /// <summary>
            /// link_hdlc_connect sets these from the options; getAddr encodes them for sending, and
            /// pick compares received server addresses against them.
            /// </summary>
            public UInt16 PhysicalAddr{ get; set; }
            public UInt16 LogicalAddr { get; set; }
            public byte ClientAddr { get; set; }

            /// <summary>
            /// build() sends CW; pick() overwrites it with the received control byte and stores
            /// hdlc_gettype's classification of it in FType as a byte.
            /// </summary>
            public byte CW { get; set; }
            public byte FType { get; set; }
            /// <summary>
            /// link_comm packs these counters into the I-frame control byte; a successful connect
            /// or disconnect resets both to 0.
            /// </summary>
            public byte SeqR { get; set; }
            public byte SeqS { get; set; }
            
            /// <summary>
            /// DataLen counts the valid bytes in Data. Zero makes build() emit a frame with no
            /// information field; pick sets it to the received payload length.
            /// </summary>
            public int DataLen { get; set; }
            public byte[] Data {get;}

            /// <summary>
            /// Writes the server address and then the client address into addr and returns the byte
            /// count used (2, 3 or 5), so addr needs at least 5 bytes. Each address byte carries 7
            /// address bits in its upper bits, and a set low bit marks the last byte of an address,
            /// which is how pick finds where a received address ends.
            /// </summary>
            private int getAddr(byte[] addr)
            {
                UInt16 logicaAddr = 0;
                UInt16 phypsicaldAddr = 0;

                byte secondByteOfAddress;
                int iAddrLen = 0;
                // Shifting left by one and then shifting the high byte once more splits the value
                // into two 7-bit parts, one per byte. Results fit the UInt16 only for addresses
                // below 0x4000.
                logicaAddr = (UInt16)(LogicalAddr << 1);

                secondByteOfAddress = (byte)logicaAddr;
                logicaAddr = (UInt16)( (logicaAddr / 256 << 1) * 256 + secondByteOfAddress);
                // Example: PhysicalAddr 0x100 shifts to 0x200, whose low byte 0x00 plus 1 gives
                // 0x01 and whose high byte 2 shifts to 4, so phypsicaldAddr becomes 0x0401.
                phypsicaldAddr = (UInt16)(PhysicalAddr << 1);
                // The +1 sets the end bit on the physical part, which is always the last server
                // byte; the logical part keeps that bit clear.
                secondByteOfAddress = (byte)(phypsicaldAddr+1);
                phypsicaldAddr = (UInt16)( (phypsicaldAddr / 256 << 1) * 256 + secondByteOfAddress);
                
                // With a logical address of 0 the logical part is left out, so only the physical
                // part (one or two bytes) and the client byte are written.
                if (LogicalAddr == 0)
                {

                    if (phypsicaldAddr > 0xff)
                    {
                        addr[0] = (byte)(phypsicaldAddr / 256);
                        addr[1] = (byte)(phypsicaldAddr % 256);
                        iAddrLen = 3;
                    }
                    else
                    {
                        addr[0] = (byte)(phypsicaldAddr % 256);
                        iAddrLen = 2;
                    }
                }
                else
                {
                    // If either part needs two bytes, both parts are written as two bytes, giving
                    // a four-byte server address. Example: logical 1, physical 17 and client 16
                    // give 0x02, 0x23, 0x21 with a length of 3.
                    if(logicaAddr>0xff || phypsicaldAddr>0xff)
                    {
                        addr[0] = (byte)(logicaAddr / 256);
                        addr[1] = (byte)(logicaAddr % 256);
                        addr[2] = (byte)(phypsicaldAddr / 256);
                        addr[3] = (byte)(phypsicaldAddr % 256);
                        iAddrLen = 5;
                    }
                    else
                    {
                        addr[0] = (byte)(logicaAddr % 256);
                        addr[1] = (byte)(phypsicaldAddr % 256);
                        iAddrLen = 3;
                    }
                }

                // The client address always takes the final slot, which each branch above counted
                // in iAddrLen; it is shifted and given its end bit.
                addr[iAddrLen - 1] = (byte)((ClientAddr << 1) + 1);

                return iAddrLen;
            }
            /// <summary>
            /// Lays out a complete frame in tx and returns its byte count. The order is the opening
            /// flag, the two-byte format/length field, the addresses, the control byte and a header
            /// checksum. Only when DataLen &gt; 0 do the information bytes and a second checksum
            /// follow, and then the closing flag. Callers pass the 2048-byte link buffer.
            /// </summary>
            public int build(byte[] tx)
            {
                byte[] addr = new byte[5];
                UInt16 length, fcs;
                int addrlen = 0;

                addrlen = this.getAddr(addr);
                // iPosOfCtrlWord is the control byte's index in tx; the flag and the two format
                // bytes come before the addresses.
                int iPosOfCtrlWord = addrlen + 3;

                // The length counts everything between the two flags. Example: a 3-byte address
                // and no data give iPosOfCtrlWord 6, a length of 8 and a 10-byte frame; data adds
                // its bytes and a second 2-byte checksum.
                if (DataLen > 0)
                    length = (UInt16)(DataLen + iPosOfCtrlWord + 4);
                else
                    length = (UInt16)(iPosOfCtrlWord + 2);

                // 0xA000 fills the top bits of the format field; pick() masks with 0x7ff, so only
                // the low 11 bits carry the length.
                length = (UInt16)(0xA000 + length);
                tx[0] = 0x7E;
                tx[1] = (byte)(length / 256);
                tx[2] = (byte)(length % 256);
                Buffer.BlockCopy(addr, 0, tx, 3, addrlen);
                tx[addrlen + 3] = this.CW;
                

                // The header checksum is computed starting at offset 1, so the opening flag is
                // excluded, through the control byte. It is stored low byte first, the order
                // pick() expects for the trailing checksum.
                fcs = RSTools.CalcFcs(tx, 1, (UInt16)iPosOfCtrlWord);
                tx[iPosOfCtrlWord + 1] = (byte)(fcs % 256);
                tx[iPosOfCtrlWord + 2] = (byte)(fcs / 256);

                // Without data the header checksum is also the frame checksum, so the closing flag
                // follows it directly, giving addrlen + 7 bytes.
                if (DataLen == 0)
                {
                    tx[iPosOfCtrlWord + 3] = 0x7E;
                    return addrlen + 7;
                }
                else
                {
                    Buffer.BlockCopy(Data, 0, tx, iPosOfCtrlWord + 3, DataLen);
                    // The second checksum covers everything from offset 1 through the data,
                    // including the header checksum; the frame then totals addrlen + 9 + DataLen
                    // bytes.
                    fcs = RSTools.CalcFcs(tx, 1, (UInt16)(iPosOfCtrlWord + 2 + DataLen));
                    tx[iPosOfCtrlWord + 2 + DataLen + 1] = (byte)(fcs % 256);
                    tx[iPosOfCtrlWord + 2 + DataLen + 2] = (byte)(fcs / 256);
                    tx[iPosOfCtrlWord + 2 + DataLen + 3] = 0x7E;
                    return addrlen + 9 + DataLen;
                }
                
            }
            /// <summary>
            /// Tries to parse the first len bytes of rx as one frame. It returns false while the
            /// flags and the length field do not yet agree, so the caller keeps polling. Once a
            /// frame is complete, it throws on a bad checksum, a server address that differs from
            /// this link's, or an impossible length. On success it sets CW, FType and DataLen and
            /// copies the payload into Data.
            /// </summary>
            public bool pick(byte[] rx,int len)
            {
                // Checks run in order: a clear low bit means an I-frame, then come the two masked
                // patterns, then exact values whose pairs differ only by bit 0x10; anything else
                // is UNKNOWN.
                RSHDLC_TYPE hdlc_gettype(byte cw)
                {
                    if ((cw & 0x01) == 0x00) return RSHDLC_TYPE.FDLMS_HDLC_TYPE_I;
                    if ((cw & 0x0f) == 0x01) return RSHDLC_TYPE.FDLMS_HDLC_TYPE_RR;
                    if ((cw & 0x07) == 0x05) return RSHDLC_TYPE.FDLMS_HDLC_TYPE_RNR;
                    if (cw == 0x93 || cw == 0x83)  return RSHDLC_TYPE.FDLMS_HDLC_TYPE_SNRM;
                    if (cw == 0x53 || cw == 0x43)  return RSHDLC_TYPE.FDLMS_HDLC_TYPE_DISC;
                    if (cw == 0x73 || cw == 0x63)  return RSHDLC_TYPE.FDLMS_HDLC_TYPE_UA;
                    if (cw == 0x1F || cw == 0x0F)  return RSHDLC_TYPE.FDLMS_HDLC_TYPE_DM;
                    if (cw == 0x97 || cw == 0x87)  return RSHDLC_TYPE.FDLMS_HDLC_TYPE_FRMR;
                    if (cw == 0x13 || cw == 0x03)  return RSHDLC_TYPE.FDLMS_HDLC_TYPE_UI;
                    return RSHDLC_TYPE.FDLMS_HDLC_TYPE_UNKNOWN;
                }

                if (rx[0] != 0x7E) return false;
                // The low 11 bits of the length field count every byte except the two flags, so a
                // partially received frame fails here and pick returns false.
                if ((rx[1] * 256 + rx[2] & 0x7ff) + 2 != len) return false;
                if (rx[len - 1] != 0x7E) return false;

                //检查FCS
                UInt16 fcs = RSTools.CalcFcs(rx, 1, (UInt16)(len - 4));
                // The checksum covers bytes 1 through len - 4 and is stored low byte first at len
                // - 3, then high byte at len - 2.
                if (rx[len - 2] != fcs / 256 || rx[len - 3] != fcs % 256)
                {
                    throw new Exception("HDLC_ERROR_FCS!");
                }

                DataLen = 0;
                int iPosOfCtrlWord = 0;

                // rx[3] holds the client address and is not checked; the server address starts at
                // rx[4]. Its end bit selects one, two or four server bytes. Here iPosOfCtrlWord
                // counts client plus server bytes, so the control byte sits at iPosOfCtrlWord + 3,
                // unlike build(), where the name is the control byte's own index.
                if ((rx[4] & 0x01) == 1)
                {
                    if (PhysicalAddr != (byte)(rx[4] >> 1)) throw new Exception("HDLC_ERROR_ADDRESS!");
                    iPosOfCtrlWord = 2;
                }
                else if ((rx[5] & 0x01) == 1)
                {
                    // With LogicalAddr 0 the two server bytes form one two-byte physical address,
                    // the same case getAddr encodes without a logical part.
                    if(LogicalAddr ==0)
                    {
                        if(PhysicalAddr == ((byte)(rx[4]>>1) * 256 + (byte)(rx[5])>>1))
                            iPosOfCtrlWord = 3;
                        else
                            throw new Exception("HDLC_ERROR_ADDRESS!");
                    }
                    else
                    {
                        if (LogicalAddr == (byte)(rx[4] >> 1) && PhysicalAddr == (byte)(rx[5] >> 1))
                            iPosOfCtrlWord = 3;
                        else
                            throw new Exception("HDLC_ERROR_ADDRESS!");
                    }

                }
                else
                {
                    if (LogicalAddr == (byte)(rx[4] >> 1) * 256 + (byte)(rx[5]) >> 1 && PhysicalAddr == (byte)(rx[6] >> 1) * 256 + (byte)(rx[7])>>1)
                        iPosOfCtrlWord = 5;
                    else
                        throw new Exception("HDLC_ERROR_ADDRESS!");
                }

                // The shortest frame has two flags, the format field, the addresses, the control
                // byte and a checksum: iPosOfCtrlWord + 7 bytes.
                if (len < iPosOfCtrlWord + 7)
                {
                    throw new Exception("HDLC_ERROR_LENGTH!");
                }

                CW = rx[iPosOfCtrlWord + 3];
                if (len == iPosOfCtrlWord + 7)
                {
                    DataLen = 0;
                }
                else
                {
                    // A frame with data also has a header checksum, so the payload is what remains
                    // after those 9 framing bytes and the addresses. A payload larger than the
                    // 512-byte Data buffer is rejected.
                    DataLen = len - iPosOfCtrlWord - 7 - 2;
                    if (DataLen < 0 || DataLen > Data.Length)
                    {
                        DataLen = 0;
                        throw new Exception("HDLC_ERROR_LENGTH!");
                    }
                }

                // The payload begins after the control byte and the header checksum; with DataLen
                // 0 nothing is copied.
                Buffer.BlockCopy(rx, iPosOfCtrlWord + 6, Data, 0, DataLen);
                this.FType = (byte)hdlc_gettype(this.CW);
                return true;
                
                
            }

            /// <summary>
            /// Data is fixed at 512 bytes; both an incoming payload and an outgoing request plus
            /// its three-byte prefix must fit.
            /// </summary>
            public HDLC()
            {
                Data = new byte[512];
            }
        }

        /// <summary>
        /// Size of all four buffers; hdlc() also uses it as the limit for a reassembled reply.
        /// </summary>
        static int MAXSIZE_BUFFER = 2048;
        /// <summary>
        /// m_working is true for the whole of each public exchange, and the polling loops check it,
        /// so clearing it ends a wait. m_connected records whether CosemOpen succeeded.
        /// </summary>
        private bool m_working, m_connected;
        /// <summary>
        /// Message of the most recent caught exception, read through LastErrorMsg after a method
        /// returns false.
        /// </summary>
        private string m_lastError;
        //apdu缓存
        byte[] m_apduTX, m_apduRX;
        //link缓存
        byte[] m_linkTX, m_linkRX;

        [Browsable(false)]
        public string LastErrorMsg
        {
            get{ return m_lastError; }
        }
  
        HDLC m_hdlc;
        /// <summary>
        /// m_serial is used only when Media is Serial; m_socket is created by mac_connect and is
        /// null again after mac_disconnect.
        /// </summary>
        RSSerial m_serial;
        RSSocket m_socket;

        /// <summary>
        /// Read on every exchange, so changed options take effect from the next call.
        /// </summary>
        public RSDLMSOption DLMSOption;

        /// <summary>
        /// Raised with true and the sent bytes after each transmission, and with false and the
        /// received bytes after each complete reply.
        /// </summary>
        [Browsable(true), Description("每次通讯时触发")]
        public event RSDLMS_CommHandler OnComm;

        #region Link操作函数
        /// <summary>
        /// The serial port is closed and then reopened. A socket is always created anew, connected
        /// while blocking, then made non-blocking so mac_recv can poll it.
        /// </summary>
        private void mac_connect()
        {
            if (DLMSOption.Media == RSMediaType.Serial)
            {
                m_serial.Close();
                m_serial.Open();
            }
            else
            {
                if (m_socket != null) m_socket.Close();

                m_socket = new RSSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                m_socket.Connect( DLMSOption.Host, DLMSOption.Port);

                m_socket.Blocking = false;
            }
        }
        /// <summary>
        /// The socket is also disposed and set to null, so the next mac_connect starts from a new
        /// one.
        /// </summary>
        private void mac_disconnect()
        {
            if (DLMSOption.Media == RSMediaType.Serial)
            {
                m_serial.Close();
            }
            else
            {
                if (m_socket != null)
                {
                    m_socket.Close();
                    m_socket.Dispose();
                    m_socket = null;
                }
            }
        }

        private void mac_send(byte[] buf, int len)
        {
            if (DLMSOption.Media == RSMediaType.Serial)
            {
                m_serial.Write(buf, 0, len);
            }
            else
            {
                m_socket.Send(buf, len, SocketFlags.None);
            }
        }
        /// <summary>
        /// Non-blocking read: appends whatever bytes are already waiting to buf at offset, capped
        /// by the room left. It returns their count, or 0 when nothing is pending or the buffer is
        /// full.
        /// </summary>
        private int mac_recv(byte[] buf, int offset)
        {
            int room = buf.Length - offset;
            if (DLMSOption.Media == RSMediaType.Serial)
            {
                int count = Math.Min(m_serial.BytesToRead, room);
                if (count <= 0) return 0;
                return m_serial.Read(buf, offset, count);
            }
            else
            {
                if (m_socket.Available > 0)
                {
                    int count = Math.Min(m_socket.Available, room);
                    if (count <= 0) return 0;
                    return m_socket.Receive(buf, offset, count, SocketFlags.None);
                }
                else
                {
                    return 0;
                }
            }
        }
        private int link_pick_wrapper(byte[] src, int len)
        {
            return 0;
        }
        /// <summary>
        /// Sends a frame and polls for the reply, for up to DLMSOption.ResendCount attempts of
        /// about timeout milliseconds each in 20 ms steps. It returns once m_hdlc.pick accepts the
        /// collected bytes, leaving the parsed frame in m_hdlc and the raw frame in rx; otherwise
        /// it throws the timeout exception. An exception from pick ends the exchange at once, and a
        /// ResendCount of 0 sends nothing.
        /// </summary>
        private void link_hdlc_comm(byte[] tx, int txlen, byte[] rx, int timeout)
        {
            int rx_size = 0, waitTime = 0, txsize;

            for (int i = 0; i < DLMSOption.ResendCount; i++)
            {
                // Each attempt drops any partial reply, so the next pick starts from the first
                // byte of rx.
                Array.Clear(rx, 0, rx.Length);
                rx_size = 0; waitTime = 0; txsize = 0;
                mac_send(tx, txlen);

                OnComm?.Invoke(this, true, tx, txlen);

                // Example: a timeout of 1000 gives 51 polls per attempt (waitTime 0 through 1000),
                // plus the time spent reading.
                while (waitTime <= timeout)
                {
                    // Once m_working is cleared the wait ends, but each remaining attempt still
                    // sends once before the loop finishes with the timeout exception.
                    if (!m_working) break;

                    txsize = this.mac_recv(rx, rx_size);
                    rx_size += txsize;

                    if (m_hdlc.pick(rx, rx_size))
                    {
                        OnComm?.Invoke(this, false, rx, rx_size);
                        return;
                    }
                    else
                    {
                        // DoEvents pumps the message queue, so a caller on the UI thread stays
                        // responsive and a Stop call can clear m_working during the wait.
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(20);
                        waitTime += 20;
                    }
                }
            }

            throw new Exception("MAC_ERROR_WAITTIMEOUT");
        }

        /// <summary>
        /// Loads the addresses from the options and sends control byte 0x93 with no data;
        /// hdlc_gettype classifies 0x93 as SNRM. A UA reply is required, and only after it do both
        /// sequence counters restart at 0.
        /// </summary>
        private void link_hdlc_connect()
        { 
            byte[] frame; 
            int framelen = 0;

            this.m_hdlc.PhysicalAddr = DLMSOption.PhysicalServer;
            this.m_hdlc.LogicalAddr = DLMSOption.LogicalServer;
            this.m_hdlc.ClientAddr = (byte)DLMSOption.ClientAddress;
            this.m_hdlc.CW = 0x93;
            this.m_hdlc.DataLen = 0;

            frame = m_linkTX;
            Array.Clear(frame, 0, frame.Length);
            framelen = m_hdlc.build(frame);

            link_hdlc_comm(frame, framelen, m_linkRX, DLMSOption.WaitTime);

            if (m_hdlc.FType != (byte)RSHDLC_TYPE.FDLMS_HDLC_TYPE_UA)//UA
            {
                throw new Exception("HDLC_ERROR_RESPONSED");
            }

            this.m_hdlc.SeqR = 0;
            this.m_hdlc.SeqS = 0;
        } 

        /// <summary>
        /// Uses the addresses set at connect and sends control byte 0x53, which hdlc_gettype
        /// classifies as DISC. Either a UA or a DISC reply is accepted, and the counters are reset.
        /// </summary>
        private void link_hdlc_disconnect()
        {
            byte[] frame;
            int framelen = 0;

            this.m_hdlc.CW = 0x53;
            this.m_hdlc.DataLen = 0;

            frame = m_linkTX;
            Array.Clear(frame, 0, frame.Length);
            framelen = m_hdlc.build(frame);

            link_hdlc_comm(frame, framelen, m_linkRX, DLMSOption.WaitTime);

            if (m_hdlc.FType != (byte)RSHDLC_TYPE.FDLMS_HDLC_TYPE_UA && m_hdlc.FType != (byte)RSHDLC_TYPE.FDLMS_HDLC_TYPE_DISC)//UA
            {
                throw new Exception("HDLC_ERROR_RESPONSED");
            }

            this.m_hdlc.SeqR = 0;
            this.m_hdlc.SeqS = 0;

        }
        
        /// <summary>
        /// Serial media always goes through HDLC link setup; over TCP only the HDLC interface does,
        /// otherwise the connected socket alone serves as the link.
        /// </summary>
        private void link_connect()
        {
            this.mac_connect();
            if(DLMSOption.Media == RSMediaType.Serial)
            {
                this.link_hdlc_connect();
            }
            else
            {
                if (DLMSOption.Interface == RSInterfaceType.HDLC)
                    this.link_hdlc_connect();
            }
        }

        /// <summary>
        /// Sends len bytes of request APDU from tx and puts the complete reply APDU into rx,
        /// returning its length. Both link buffers are cleared first, then the configured interface
        /// picks the HDLC path or the length-header path.
        /// </summary>
        private int link_comm(byte[] tx, int len,byte[] rx)
        {
            // Puts an 8-byte header in front of the APDU: two fixed bytes, then the client
            // address, the physical server address and the payload length, each two bytes
            // big-endian. With a gateway, a prefix of 0xE6, the network id, the address length and
            // the address bytes comes before the APDU and counts toward the length. Unlike the
            // HDLC path, this path never resends.
            int wrapper()
            {
                int rxsize = 0, tmpsize = 0, waitTime=0,seconds=0,offset = 0;

                // Replaced below once the byte count of the encoded address is known.
                if(DLMSOption.UseGateway)
                    offset = 3 + DLMSOption.NetAddress.Length;

                m_linkTX[0] = 0x00;
                m_linkTX[1] = 0x01;
                m_linkTX[2] = (byte)(DLMSOption.ClientAddress / 256);
                m_linkTX[3] = (byte)(DLMSOption.ClientAddress % 256);
                m_linkTX[4] = (byte)(DLMSOption.PhysicalServer / 256);
                m_linkTX[5] = (byte)(DLMSOption.PhysicalServer % 256);
                byte[] addr;
                if (DLMSOption.UseGateway)
                {
                    if (DLMSOption.NetAddressASCII)
                        addr = System.Text.Encoding.UTF8.GetBytes(DLMSOption.NetAddress);
                    else
                        addr = RSTools.HexStrToByteArray(DLMSOption.NetAddress);

                    // Example: a six-byte gateway address gives offset 9, so a 13-byte APDU has a
                    // length field of 22, starts at index 17, and makes 30 bytes to send.
                    offset = 3 + addr.Length;
                    m_linkTX[6] = (byte)((len +offset)/ 256);
                    m_linkTX[7] = (byte)((len + offset) % 256);
                    m_linkTX[8] = 0xE6;
                    m_linkTX[9] = (byte)DLMSOption.NetID;
                    m_linkTX[10] = (byte)addr.Length;

                    Buffer.BlockCopy(addr, 0, m_linkTX, 11, addr.Length);
                    Buffer.BlockCopy(tx, 0, m_linkTX, 8 + offset, len);
                    // seconds holds the total number of bytes to send.
                    seconds = len + 8 + offset;
                }
                else
                {
                    m_linkTX[6] = (byte)((len + offset) / 256);
                    m_linkTX[7] = (byte)((len + offset) % 256);
                    Buffer.BlockCopy(tx, 0, m_linkTX, 8, len);
                    // Example without a gateway: a 13-byte APDU gives a length field of 13 and 21
                    // bytes sent.
                    seconds = len + 8;
                }
                
                
                this.mac_send(m_linkTX, seconds);

                OnComm?.Invoke(this, true, this.m_linkTX, seconds);

                while(waitTime <= DLMSOption.WaitTime)
                {
                    if (!m_working) break;

                    tmpsize = this.mac_recv(m_linkRX, rxsize);

                    rxsize += tmpsize;
                    // The reply is complete when the bytes after the 8-byte header equal its
                    // length field; until then polling continues.
                    int lengthInMac = m_linkRX[6] * 0x100 + m_linkRX[7];
                    if (rxsize - 8 != lengthInMac)
                    {
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(20);
                        waitTime += 20;
                        continue;
                    }
                    else
                    {
                        // The reply is taken to carry a prefix as long as the sent gateway prefix,
                        // which is skipped; what remains must fit in rx.
                        if (lengthInMac < offset || lengthInMac - offset > rx.Length)
                        {
                            throw new Exception("MAC_ERROR_LENGTH");
                        }
                        Buffer.BlockCopy(m_linkRX, 8 + offset, rx, 0, lengthInMac - offset);
                        OnComm?.Invoke(this, false, m_linkRX, rxsize);
                        return lengthInMac - offset;
                    }
                }

                throw new Exception("MAC_ERROR_WAITTIMEOUT");
            }

            // Sends the APDU as one I-frame behind a fixed three-byte prefix and gathers a reply
            // that may span several frames. While bit 0x08 of the last frame's first format byte
            // is set (a bit pick's 11-bit mask ignores), it acknowledges with an empty frame and
            // appends the next payload. The APDU plus prefix must fit the 512-byte Data buffer.
            int hdlc()
            {
                byte[] claddr = new byte[3] { 0xe6, 0xe6, 0x00 };
                byte[] frame;

                int framelen = 0, cntOfInfo = 0, bufofset = 0;

                Buffer.BlockCopy(claddr, 0, m_hdlc.Data, 0, 3);
                Buffer.BlockCopy(tx, 0, m_hdlc.Data, 3, len);

                m_hdlc.DataLen = 3 + len;
                // SeqR goes in bits 5 to 7 and SeqS in bits 1 to 3, with bit 0x10 set and bit 0
                // clear. Example: SeqR 2 and SeqS 1 give 0x52.
                m_hdlc.CW = (byte)((m_hdlc.SeqR << 5) + 0x10 + (m_hdlc.SeqS << 1));

                frame = m_linkTX;
                framelen = m_hdlc.build(frame);

                // Both counters advance modulo 8 after the frame is built, so a resend inside
                // link_hdlc_comm repeats the same control byte.
                m_hdlc.SeqR += 1;
                m_hdlc.SeqR = (byte)(m_hdlc.SeqR % 8);
                m_hdlc.SeqS += 1;
                m_hdlc.SeqS = (byte)(m_hdlc.SeqS % 8);

                while (true)
                {
                    this.link_hdlc_comm(frame, framelen, m_linkRX, DLMSOption.WaitTime);
                    cntOfInfo += 1;

                    if (m_hdlc.FType != (byte)RSHDLC_TYPE.FDLMS_HDLC_TYPE_I)
                    {
                        if (m_hdlc.FType == (byte)RSHDLC_TYPE.FDLMS_HDLC_TYPE_FRMR)
                        {
                            throw new Exception("HDLC_ERROR_FRMR");
                        }
                        else
                        {
                            throw new Exception("HDLC_ERROR_RESPONSED");
                        }
                    }
                    // Stops before the reassembled reply would reach MAXSIZE_BUFFER, the size of
                    // the rx buffers passed in.
                    if (bufofset + m_hdlc.DataLen >= MAXSIZE_BUFFER)
                    {
                        throw new Exception("COSEM_ERROR_APDUOVER");
                    }

                    // Only the first frame carries the three-byte prefix, which is stripped; later
                    // payloads are appended whole.
                    if (cntOfInfo == 1)
                    {
                        if (m_hdlc.DataLen < 3)
                        {
                            throw new Exception("HDLC_ERROR_LENGTH!");
                        }
                        Buffer.BlockCopy(m_hdlc.Data, 3, rx, 0, m_hdlc.DataLen - 3);
                        bufofset = m_hdlc.DataLen - 3;
                    }
                    else
                    {
                        Buffer.BlockCopy(m_hdlc.Data, 0, rx, bufofset, m_hdlc.DataLen);
                        bufofset += m_hdlc.DataLen;
                    }

                    // m_linkRX still holds the frame pick just accepted, so this reads that
                    // frame's format byte.
                    if (((m_linkRX[1] >> 3) & 0x01) != 1)
                    {
                        break;
                    }
                    else
                    {
                        m_hdlc.DataLen = 0;
                        // The acknowledgment carries no data; its control byte has SeqR in bits 5
                        // to 7, bit 0x10 and low nibble 0x1, which hdlc_gettype classifies as RR.
                        // Example: SeqR 3 gives 0x71. Only SeqR advances because nothing new is
                        // sent.
                        m_hdlc.CW = (byte)((m_hdlc.SeqR << 5) + 0x10 + 0x01);

                        frame = m_linkTX;
                        framelen = m_hdlc.build(frame);
                        m_hdlc.SeqR += 1;
                        m_hdlc.SeqR = (byte)(m_hdlc.SeqR % 8);
                    }
                }

                return bufofset;
            }

            // Clearing also zeroes the length header that wrapper() reads, so bytes from an
            // earlier reply cannot pass its completeness test.
            Array.Clear(m_linkTX, 0, m_linkTX.Length);
            Array.Clear(m_linkRX, 0, m_linkRX.Length);

            if (DLMSOption.Interface == RSInterfaceType.HDLC)
            {
                return hdlc();
            }
            else
            {
                return wrapper();
            }
        }
        /// <summary>
        /// Skips the link-level disconnect unless CosemOpen succeeded. The finally block closes the
        /// transport even when the disconnect exchange throws, and that exception still reaches the
        /// caller.
        /// </summary>
        private void link_disconnect()
        {
            try
            {
                if (!m_connected) return;

                if (DLMSOption.Media == RSMediaType.Serial)
                {
                    this.link_hdlc_disconnect();
                }
                else
                {
                    if (DLMSOption.Interface == RSInterfaceType.HDLC)
                        this.link_hdlc_disconnect();
                }
            }
            finally
            {
                this.mac_disconnect();
            }
        }
        #endregion

        /// <summary>
        /// Allocates the four 2048-byte buffers and the HDLC state and creates the options;
        /// m_serial is taken from DLMSOption.Serial once, here.
        /// </summary>
        public RSDLMS() : base()
        {
            m_working = false;
            m_apduRX = new byte[MAXSIZE_BUFFER];
            m_apduTX = new byte[MAXSIZE_BUFFER];
            m_linkRX = new byte[MAXSIZE_BUFFER];
            m_linkTX = new byte[MAXSIZE_BUFFER];
            m_hdlc = new HDLC();

            //客户端设置
            DLMSOption = new RSDLMSOption();
            DLMSOption.NetAddress = "123456789012";
            m_serial = DLMSOption.Serial;
        }

        /// <summary>
        /// Only clears m_working; a running exchange sees it at its next poll or block step and
        /// ends with a stored error.
        /// </summary>
        public void Stop()
        {
            m_working = false;
        }

        //建立连接
        public bool CosemOpen()
        {
            // Builds the association request for the configured authentication level, opens the
            // transport and link, and exchanges the request. The reply must start with 0x61, and
            // for Low and the default level byte 17 must be 0; any failure throws to CosemOpen.
            bool cosem_open()
            {
                int len = 0, pwdlen = 0;

                Array.Clear(m_apduTX, 0, m_apduTX.Length);
                Array.Clear(m_apduRX, 0, m_apduRX.Length);
                switch (DLMSOption.Authentication)
                {
                    case RSAuthenLevel.Low:
                        {
                            //模拟器测试
                            Buffer.BlockCopy(new byte[] { 0x60, 0x00, 0xA1, 0x09, 0x06, 0x07, 0x60, 0x85, 0x74, 0x05, 0x08, 0x01, 0x01, 0x8A, 0x02, 0x07, 0x80, 0x8B, 0x07, 0x60, 0x85, 0x74, 0x05, 0x08, 0x02, 0x01 }, 0, m_apduTX, 0, 26);
                            // The request is a fixed 26-byte head, then 0xAC, pwdlen + 2, 0x80,
                            // pwdlen and the password bytes, then a fixed 18-byte tail. Byte 1
                            // holds the length of everything after the first two bytes. Example:
                            // an 8-character password gives len 56 and byte 1 = 54.
                            len = 26;
                            pwdlen = DLMSOption.Password.Length;
                            len = len + 18 + 4 + pwdlen;
                            m_apduTX[1] = (byte)(len - 2);
                            m_apduTX[26] = 0xac;
                            m_apduTX[26 + 1] = (byte)(pwdlen + 2);
                            m_apduTX[26 + 2] = 0x80;
                            m_apduTX[26 + 3] = (byte)pwdlen;
                            Buffer.BlockCopy(Encoding.UTF8.GetBytes(DLMSOption.Password), 0, m_apduTX, 26 + 4, pwdlen);
                            Buffer.BlockCopy(new byte[] { 0xBE, 0x10, 0x04, 0x0E, 0x01, 0x00, 0x00, 0x00, 0x06, 0x5F, 0x1F, 0x04, 0x00, 0x00, 0x7E, 0x1F, 0xFF, 0xFF }, 0, m_apduTX, 26 + 4 + pwdlen, 18);
                        }
                        break;
                    case RSAuthenLevel.High:
                        {
                            //模拟器测试
                            Buffer.BlockCopy(new byte[] { 0x60, 0x00, 0xA1, 0x09, 0x06, 0x07, 0x60, 0x85, 0x74, 0x05, 0x08, 0x01, 0x01, 0x8A, 0x02, 0x07, 0x80, 0x8B, 0x07, 0x60, 0x85, 0x74, 0x05, 0x08, 0x02, 0x02 }, 0, m_apduTX, 0, 26);
                            // Same layout as Low; the fixed head differs from Low only in its last
                            // byte.
                            len = 26;
                            pwdlen = DLMSOption.Password.Length;
                            len = len + 18 + 4 + pwdlen;
                            m_apduTX[1] = (byte)(len - 2);
                            m_apduTX[26] = 0xac;
                            m_apduTX[26 + 1] = (byte)(pwdlen + 2);
                            m_apduTX[26 + 2] = 0x80;
                            m_apduTX[26 + 3] = (byte)pwdlen;
                            Buffer.BlockCopy(Encoding.UTF8.GetBytes(DLMSOption.Password), 0, m_apduTX, 26 + 4, pwdlen);
                            Buffer.BlockCopy(new byte[] { 0xBE, 0x10, 0x04, 0x0E, 0x01, 0x00, 0x00, 0x00, 0x06, 0x5F, 0x1F, 0x04, 0x00, 0x00, 0x7E, 0x1F, 0xFF, 0xFF }, 0, m_apduTX, 26 + 4 + pwdlen, 18);

                        }
                        break;

                    default:
                        // Without a password the fixed 31-byte request already holds its own
                        // length byte.
                        Buffer.BlockCopy(new byte[] { 0x60, 0x1D, 0xA1, 0x09, 0x06, 0x07, 0x60, 0x85, 0x74, 0x05, 0x08, 0x01, 0x01, 0xBE, 0x10, 0x04, 0x0E, 0x01, 0x00, 0x00, 0x00, 0x06, 0x5F, 0x1F, 0x04, 0x00, 0x00, 0x7E, 0x1F, 0xFF, 0xFF }, 0, m_apduTX, 0, 31);
                        len = 31;
                        break;

                }
                // The request is built first; link_connect then opens the serial port or socket
                // and, where used, the HDLC link.
                this.link_connect();
                len = this.link_comm(m_apduTX, len, m_apduRX);
                if (len == 0)
                {
                    throw new Exception("lin communication failed!");
                }
                if (m_apduRX[0] != 0x61)
                {
                    if (m_apduRX[0] == 0x0E)
                    {
                        throw new Exception("COSEM_ERROR_ConfirmedService!");
                    }
                    else
                    {
                        throw new Exception("COSEM_ERROR_RESPONSED!");
                    }

                }
                // The High level skips this result check.
                switch (DLMSOption.Authentication)
                {
                    case RSAuthenLevel.Low:
                        if (m_apduRX[17] != 0x00) throw new Exception("COSEM_ERROR_AARQ! Access Result = " + m_apduRX[24]);
                        break;
                    case RSAuthenLevel.High:
                        break;

                    default:
                        if (m_apduRX[17] != 0x00) throw new Exception("COSEM_ERROR_AARQ! Access Result = " + m_apduRX[24]);
                        break;

                }
                return true;
            }

            // These guards throw to the caller; only errors inside the exchange are turned into a
            // false return.
            if (m_working) throw new Exception("Device is communicating......");
            if (m_connected) throw new Exception("Device already connected!");

            m_connected = false;
            m_working = true;
            try
            {
                cosem_open();
                m_connected = true;

            }
            catch (Exception ex)
            {
                // On failure the message is kept for LastErrorMsg and m_connected stays false.
                m_lastError = ex.Message;
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
            m_working = false;
            return m_connected;
        }
        //断开连接
        public void CosemRelese()
        {
            // Sets m_working without checking it, runs the link disconnect and transport close,
            // keeps any error message, and always leaves both flags cleared.
            m_working = true;
            try
            {
                this.link_disconnect();
            }
            catch (Exception ex)
            {
                m_lastError = ex.Message;
                Debug.WriteLine(ex.Message);
            }

            m_connected = false;
            m_working = false;
        }
        //读取数据
        public bool CosemGet(RSCosemObject cosem)
        {
            // Reads one attribute. The 13-byte request is a three-byte header, ClassID big-endian,
            // six OBIS bytes, the attribute index and 0x00. The reply must start with 0xC4: byte 1
            // = 1 is a single reply, where byte 3 = 0 means success with data from byte 4, and
            // byte 1 = 2 starts a block transfer. Results go to cosem.AccessResult, DataRegion and
            // DataRegionLen.
            if (m_working) throw new Exception("Device is communicating......");
            m_working = true;
            var bResult = false;
            Array.Clear(m_apduTX, 0, m_apduTX.Length);
            Array.Clear(m_apduRX, 0, m_apduRX.Length);
            try
            {
                int len = 0;
                RSCosemObject.GetOBISBytes(cosem.OBIS);
                Buffer.BlockCopy(new byte[] { 0xC0, 0x01, 0x81 }, 0, m_apduTX, 0, 3);
                m_apduTX[3] = (byte)(cosem.ClassID / 256);
                m_apduTX[4] = (byte)(cosem.ClassID % 256);
                Buffer.BlockCopy(RSCosemObject.GetOBISBytes(cosem.OBIS), 0, m_apduTX, 5, 6);
                m_apduTX[11] = (byte)cosem.Index;
                m_apduTX[12] = 0x00;
                len = 13;
                // Every branch below breaks or throws, so this body runs once; the block path
                // loops on its own.
                while (true)
                {
                    //发送
                    len = this.link_comm(m_apduTX, len, m_apduRX);
                    if (len == 0)
                    {
                        throw new Exception("lin communication failed!");
                    }
                    if (m_apduRX[0] != 0xC4)
                    {
                        if (m_apduRX[0] == 0x0E)
                        {
                            throw new Exception("COSEM_ERROR_ConfirmedService!");
                        }
                        else
                        {
                            throw new Exception("COSEM_ERROR_RESPONSED!");
                        }

                    }
                    //READ NORMAL
                    if (m_apduRX[1] == 1)
                    {
                        //READ NORMAL OK
                        if (m_apduRX[3] == 0)
                        {
                            if (len < 4)
                            {
                                throw new Exception("COSEM_ERROR_RESPONSED!");
                            }
                            cosem.AccessResult = 0x00;
                            // The value is everything after the four-byte reply header. A
                            // DataRegion that is too small is replaced by a larger array with 4
                            // spare bytes, without keeping its old content.
                            cosem.DataRegionLen = len - 4;
                            if (cosem.DataRegionLen > cosem.DataRegion.Length)
                            {
                                cosem.DataRegion = new byte[cosem.DataRegionLen + 4];
                            }
                            Buffer.BlockCopy(m_apduRX, 4, cosem.DataRegion, 0, len - 4);
                            bResult = true;
                            break;
                        }
                        else
                        {
                            // The failure code at byte 4 is also stored as the single DataRegion
                            // byte before throwing.
                            cosem.AccessResult = m_apduRX[4];
                            cosem.DataRegionLen = 1;
                            cosem.DataRegion[0] = m_apduRX[4];
                            throw new Exception("COSEM GET responsed failed! Access Result = " + m_apduRX[4]);
                        }
                    }
                    //READ WITH BLOCK
                    else if (m_apduRX[1] == 2)
                    {
                        // DataRegionLen restarts at 0, and each block is appended until a reply
                        // has 1 in byte 3.
                        cosem.DataRegionLen = 0;
                        do
                        {
                            if (!this.m_working) break;

                            //READ WITH BLOCK OK
                            byte lastblock = m_apduRX[3];
                            byte[] request = new byte[4];
                            // The four bytes at index 4 are echoed in the follow-up request so the
                            // server returns the next block.
                            Buffer.BlockCopy(m_apduRX, 4, request, 0, 4);
                            //CSOEM offset                                
                            int head = m_apduRX[9] > 0x80 ? 10 + (m_apduRX[9] & 0x7F) : 10;
                            int offset = len - head;
                            if (offset < 0)
                            {
                                throw new Exception("COSEM_ERROR_RESPONSED!");
                            }
                            cosem.DataRegionLen += offset;
                            // When the region must grow, the earlier blocks are copied into the
                            // larger array so they are kept.
                            if (cosem.DataRegionLen > cosem.DataRegion.Length)
                            {
                                byte[] tmpbuff = new byte[cosem.DataRegion.Length];
                                Buffer.BlockCopy(cosem.DataRegion, 0, tmpbuff, 0, cosem.DataRegion.Length);
                                cosem.DataRegion = new byte[cosem.DataRegionLen + 4];
                                Buffer.BlockCopy(tmpbuff, 0, cosem.DataRegion, 0, tmpbuff.Length);
                            }
                            Buffer.BlockCopy(m_apduRX, head, cosem.DataRegion, cosem.DataRegionLen - offset, offset);
                            if (lastblock == 1)
                            {
                                bResult = true;
                                break;
                            }
                            else
                            {
                                Array.Clear(m_apduTX, 0, m_apduTX.Length);
                                Array.Clear(m_apduRX, 0, m_apduRX.Length);
                                // The follow-up request is the three-byte header plus the four
                                // echoed bytes, 7 bytes in all; the loop condition sends it.
                                Buffer.BlockCopy(new byte[] { 0xC0, 0x02, 0x81 }, 0, m_apduTX, 0, 3);
                                Buffer.BlockCopy(request, 0, m_apduTX, 3, 4);
                                len = 7;
                            }
                        } while ((len = this.link_comm(m_apduTX, len, m_apduRX)) != 0);

                        // Reached after the last block and also when the loop ended early; a zero
                        // length or a cleared m_working means the transfer did not finish.
                        if (len == 0 || !m_working)
                            throw new Exception("lin communication failed!");
                        bResult = true;
                        break;

                    }
                    else
                    {
                        // Any other reply kind counts as a failure; the message reports byte 3.
                        throw new Exception("COSEM GET responsed failed! Access Result = " + m_apduRX[3]);
                    }                   

                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.Message;
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
            m_working = false;
            return bResult;
        }
        //读取设备上数据
        public bool CosemGetWithList(List<RSCosemObject> cosemList)
        {
            // Reads several attributes in one exchange. The request holds a count byte followed by
            // CosemGet's 10-byte descriptor for each object; example: three objects make a 34-byte
            // request. The reply must start with 0xC4, have 3 in byte 1 and the same count in byte
            // 3, then one result per object in request order.
            if (m_working) throw new Exception("Device is communicating......");
            m_working = true;
            var bResult = false;
            Array.Clear(m_apduTX, 0, m_apduTX.Length);
            Array.Clear(m_apduRX, 0, m_apduRX.Length);
            try
            {
                int len = 0,datalen=0;
                RSCosemData dataCosem = new RSCosemData();
                //头
                Buffer.BlockCopy(new byte[] { 0xC0, 0x03, 0x81 }, 0, m_apduTX, 0, 3);
                // The count is written as one byte, so it wraps above 255; the 2048-byte buffer
                // holds at most 204 descriptors.
                m_apduTX[3] = (byte)cosemList.Count;
                len = 4;
                foreach (var cosem in cosemList)
                {
                    RSCosemObject.GetOBISBytes(cosem.OBIS);
                    m_apduTX[len] = (byte)(cosem.ClassID / 256);
                    m_apduTX[len + 1] = (byte)(cosem.ClassID % 256);
                    Buffer.BlockCopy(RSCosemObject.GetOBISBytes(cosem.OBIS), 0, m_apduTX, len + 2, 6);
                    m_apduTX[len + 8] = (byte)cosem.Index;
                    m_apduTX[len + 9] = 0x00;
                    len += 10;

                }
                while (true)
                {
                    //发送
                    len = this.link_comm(this.m_apduTX, len, this.m_apduRX);
                    if (len == 0)
                    {
                        throw new Exception("lin communication failed!");
                    }
                    if (m_apduRX[0] != 0xC4)
                    {
                        if (m_apduRX[0] == 0x0E)
                        {
                            throw new Exception("COSEM_ERROR_ConfirmedService!");
                        }
                        else
                        {
                            throw new Exception("COSEM_ERROR_RESPONSED!");
                        }

                    }
                    //READ NORMAL
                    if (m_apduRX[1] == 3)
                    {
                        //READ listOK
                        if (m_apduRX[3] == cosemList.Count)
                        {
                            // len now walks the reply; each item starts with a tag byte, 1 for a
                            // one-byte result code and 0 for a data value.
                            len =4;
                            foreach (var cosem in cosemList)
                            {
                                if(m_apduRX[len] == 1)
                                {
                                    cosem.AccessResult = m_apduRX[len + 1];
                                    cosem.DataRegionLen = 1;
                                    cosem.DataRegion[0] = m_apduRX[len + 1];
                                    len += 2;                                    
                                }
                                else if(m_apduRX[len] == 0)
                                {
                                    // BufferToData gets every reply byte after the tag, and its
                                    // return value is taken as the size of the encoded value; a
                                    // size of 0 or 1 is a format error. The raw encoded bytes are
                                    // what is copied into DataRegion.
                                    datalen = dataCosem.BufferToData((from b in m_apduRX.Skip(len + 1).Take(m_apduRX.Length) select b).ToArray());
                                    if(datalen>1)
                                    {
                                        cosem.AccessResult = 0x00;
                                        cosem.DataRegionLen = datalen;
                                        if (cosem.DataRegionLen > cosem.DataRegion.Length)
                                        {
                                            cosem.DataRegion = new byte[cosem.DataRegionLen + 4];
                                        }
                                        Buffer.BlockCopy(m_apduRX, len+1, cosem.DataRegion, 0, datalen);
                                        // Steps past the tag and the value to the next item.
                                        len = len + datalen+1;
                                    }
                                    else
                                    {
                                        throw new Exception("COSEM GET with list responsed failed! data format error!");
                                    }

                                }
                                else
                                {
                                    throw new Exception("COSEM GET with list responsed failed! respons format error!");
                                }

                            }                                 
                      
                            bResult = true;
                            break;
                        }
                        else
                        {

                            throw new Exception("COSEM GET with list responsed failed! count error!");
      
                        }
                    }

                    else
                    {
                        throw new Exception("COSEM GET responsed failed! Access Result = " + m_apduRX[3]);
                    }

                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.Message;
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
            m_working = false;
            return bResult;

        }
        //写数据
        public bool CosemSet(RSCosemObject cosem)
        {
            // Writes one attribute: the 13-byte descriptor is followed by DataRegionLen bytes of
            // DataRegion exactly as given, so the caller supplies an encoded value and the total
            // must fit in 2048 bytes. Success needs a reply starting with 0xC5, 1 in byte 1 and 0
            // in byte 3. Otherwise byte 3 becomes AccessResult and the single DataRegion byte.
            if (m_working) throw new Exception("Device is communicating......");
            m_working = true;
            var bResult = false;
            Array.Clear(m_apduTX, 0, m_apduTX.Length);
            Array.Clear(m_apduRX, 0, m_apduRX.Length);
            try
            {
                int len = 0;
                RSCosemObject.GetOBISBytes(cosem.OBIS);
                Buffer.BlockCopy(new byte[] { 0xC1, 0x01, 0x81 }, 0, m_apduTX, 0, 3);
                m_apduTX[3] = (byte)(cosem.ClassID / 256);
                m_apduTX[4] = (byte)(cosem.ClassID % 256);
                Buffer.BlockCopy(RSCosemObject.GetOBISBytes(cosem.OBIS), 0, m_apduTX, 5, 6);
                m_apduTX[11] = (byte)cosem.Index;
                m_apduTX[12] = 0x00;
                Buffer.BlockCopy(cosem.DataRegion, 0, m_apduTX, 13, cosem.DataRegionLen);
                len = 13 + cosem.DataRegionLen;
                while (true)
                {
                    //发送
                    len = this.link_comm(m_apduTX, len, m_apduRX);
                    if (len == 0)
                    {
                        throw new Exception("lin communication failed!");
                    }
                    if (m_apduRX[0] != 0xC5)
                    {
                        if (m_apduRX[0] == 0x0E)
                        {
                            throw new Exception("COSEM_ERROR_ConfirmedService!");
                        }
                        else
                        {
                            throw new Exception("COSEM_ERROR_RESPONSED!");
                        }

                    }
                    //READ NORMAL
                    if (m_apduRX[1] == 1)
                    {
                        //READ NORMAL OK
                        if (m_apduRX[3] == 0)
                        {
                            cosem.AccessResult = 0x00;

                            bResult = true;
                            break;
                        }
                        else
                        {
                            cosem.AccessResult = m_apduRX[3];
                            cosem.DataRegionLen = 1;
                            cosem.DataRegion[0] = m_apduRX[3];
                            throw new Exception("COSEM SET responsed failed! Access Result = " + m_apduRX[3]);
                        }
                    }
                    else
                    {
                        throw new Exception("COSEM SET responsed failed! Access Result = " + m_apduRX[3]);
                    }

                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.Message;
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
            m_working = false;
            return bResult;
        }
        //ACTION命令
        public bool CosemAction(RSCosemObject cosem)
        {
            // Invokes a method; byte 12 is 1 when DataRegionLen parameter bytes follow, else 0.
            // The reply must start with 0xC7 with 1 in byte 1, and 0 in byte 3 means the call was
            // accepted.
            if (m_working) throw new Exception("Device is communicating......");
            m_working = true;
            var bResult = false;
            Array.Clear(m_apduTX, 0, m_apduTX.Length);
            Array.Clear(m_apduRX, 0, m_apduRX.Length);
            try
            {
                int len = 0;
                RSCosemObject.GetOBISBytes(cosem.OBIS);
                Buffer.BlockCopy(new byte[] { 0xC3, 0x01, 0x81 }, 0, m_apduTX, 0, 3);
                m_apduTX[3] = (byte)(cosem.ClassID / 256);
                m_apduTX[4] = (byte)(cosem.ClassID % 256);
                Buffer.BlockCopy(RSCosemObject.GetOBISBytes(cosem.OBIS), 0, m_apduTX, 5, 6);
                m_apduTX[11] = (byte)cosem.Index;
                if (cosem.DataRegionLen > 0)
                {
                    m_apduTX[12] = 0x01;
                    Buffer.BlockCopy(cosem.DataRegion, 0, m_apduTX, 13, cosem.DataRegionLen);
                    len = 13 + cosem.DataRegionLen;
                }
                else
                {
                    m_apduTX[12] = 0x00;
                    len = 13;
                }
                while (true)
                {
                    //发送
                    len = this.link_comm(m_apduTX, len, m_apduRX);
                    if (len == 0)
                    {
                        throw new Exception("lin communication failed!");
                    }
                    if (m_apduRX[0] != 0xC7)
                    {
                        if (m_apduRX[0] == 0x0E)
                        {
                            throw new Exception("COSEM_ERROR_ConfirmedService!");
                        }
                        else
                        {
                            throw new Exception("COSEM_ERROR_RESPONSED!");
                        }

                    }
                    //READ NORMAL
                    if (m_apduRX[1] == 1)
                    {
                        //READ NORMAL OK
                        if (m_apduRX[3] == 0)
                        {
                            // Byte 4 = 0 means no return data, so DataRegionLen becomes 0.
                            if (m_apduRX[4] == 0x00)
                            {
                                cosem.AccessResult = 0x00;
                                cosem.DataRegionLen = 0;
                                bResult = true;
                                break;
                            }
                            else
                            {
                                // A nonzero byte 5 makes byte 6 a result code, stored in
                                // AccessResult and DataRegion while the method still returns true,
                                // so callers must check AccessResult.
                                if (m_apduRX[5] != 0x00)
                                {
                                    //Access Result
                                    cosem.AccessResult = m_apduRX[6];
                                    cosem.DataRegionLen = 1;
                                    cosem.DataRegion[0] = m_apduRX[6];
                                    bResult = true;
                                    break;
                                }
                                else
                                {
                                    if (len < 6)
                                    {
                                        throw new Exception("COSEM_ERROR_RESPONSED!");
                                    }
                                    // Otherwise the returned value is everything from index 6.
                                    cosem.AccessResult = 0x00;
                                    cosem.DataRegionLen = len - 6;
                                    if (cosem.DataRegionLen > cosem.DataRegion.Length)
                                    {
                                        cosem.DataRegion = new byte[cosem.DataRegionLen + 4];
                                    }
                                    Buffer.BlockCopy(m_apduRX, 6, cosem.DataRegion, 0, len - 6);
                                    bResult = true;
                                    break;
                                }
                            }


                        }
                        else
                        {
                            cosem.AccessResult = m_apduRX[3];
                            cosem.DataRegionLen = 1;
                            cosem.DataRegion[0] = m_apduRX[3];
                            throw new Exception("COSEM ACTION responsed failed! Access Result = " + m_apduRX[3]);
                        }
                    }
                    else
                    {
                        throw new Exception("COSEM ACTION responsed failed! Access Result = " + m_apduRX[3]);
                    }

                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.Message;
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
            // Exceptions are caught above, so the busy flag is cleared on every path before
            // returning.
            m_working = false;
            return bResult;
        }



    }
}
