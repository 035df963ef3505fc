/*
 * Runs a DLT698 client over a serial port, over a TCP socket, or over a caller-supplied transport
 * reached through the DoMac event. Connect opens the link. GetNormal, GetNormalList, SetNormal,
 * ActionNormal and AppConnect each build an APDU and hand it to APDU_Comm, which frames it,
 * retries it and confirms split replies. APDU_Comm relies on Frame_Comm, which sends the frame and
 * polls for the answering one. m_working admits one request at a time and keeps Frame_Comm's wait
 * loop alive, while m_enableRecv mutes the asynchronous serial and socket handlers during a polled
 * exchange. Frames that answer no request are reported through OnComm with flag 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.IO.Ports;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

using BelnoRel.Sockets;
using BelnoRel.Serial;

namespace BelnoRel.DLT698
{
    /// <summary>
    /// Flag values raised in this class: 0 just before a frame is sent, with that frame; 1 for the
    /// reply that answers it; 2 for a frame that answers no request; 3 when no reply is awaited or
    /// the wait ends empty, with a null frame. Every call here passes null for recv.
    /// </summary>
    public delegate void RSDLT698_CommEventHandler(object sender, int flag, RSDLT698Frame frame, byte[] recv);

    public class RSDLT698
    {
        #region Member------------------------------------------
        /// <summary>
        /// Reused for every DoMac call. Its Flag selects the operation: 0 connect, 1 disconnect, 2
        /// send with TxBuf, 3 receive into RxBuf, 4 clear input.
        /// </summary>
        RSDLT698MacLayer m_mac = new RSDLT698MacLayer();
        /// <summary>
        /// Busy flag. Connect and each public request method set it before the exchange and clear
        /// it on every return and in catch. While it is false, Frame_Comm stops waiting for a
        /// reply.
        /// </summary>
        bool m_working;
        RSSerial m_serial; //for mac layer
        /// <summary>
        /// Created anew by each internal connect, then disposed and set to null by disconnect. On
        /// Remote_Net, mac_clear, mac_send and mac_recv dereference it directly, so they need a
        /// prior connect.
        /// </summary>
        RSSocket m_socket;
        /// <summary>
        /// Read afresh by APDU_Comm on every call. Changing ServerAddr or FunctionCode before a
        /// call, as ReadServerAddr and preConnect do, therefore changes the frame that call sends.
        /// </summary>
        public RSDLT698Option Option;
        //0-Comm,1-Receive,2-Receive from Custom Uart Interface,3-Wait Overtime
        public event RSDLT698_CommEventHandler OnComm;
        //0-Connect,1-Disconnect,2-Tx,3-Rx
        public event RSDLT698_MacHandler DoMac;
        /// <summary>
        /// Error byte from the last reply that carried one; successful replies leave it unchanged.
        /// </summary>
        public int AppLastError;
        /// <summary>
        /// Set true only by Connect once the link is up, and cleared first by Disconnect. Request
        /// methods throw while it is false.
        /// </summary>
        public bool Connected;
        /// <summary>
        /// Cleared by APDU_Comm while it polls the link itself, so onSerialEvent and onSocketEvent
        /// drop incoming bytes instead of taking the reply.
        /// </summary>
        bool m_enableRecv = true;
        /// <summary>
        /// Serial bytes carried between DataReceived events until they form a frame, so a frame
        /// split across events is joined here.
        /// </summary>
        List<byte> m_recvList = new List<byte>();
        #endregion

        #region Func---------------------------------------------
        /// <summary>
        /// With DoMac set, raises it with Flag 0 and does nothing else. Otherwise it reopens the
        /// serial port or replaces the socket, depending on Option.CommInterface.
        /// </summary>
        void mac_connect()
        {
            //DoMac need be set first
            if (DoMac != null)
            {
                m_mac.Flag = 0;
                DoMac(this, m_mac);
                return;
            }
            //Process internal
            if (Option.CommInterface == RSDLT698_CommInterface.Local_Port)
            {
                m_serial.Close();
                m_serial.Open();
            }
            else
            {
                if (m_socket != null)
                    m_socket.Close();
                // A fresh socket per connect, and onSocketEvent is attached to each new one.
                m_socket = new RSSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                m_socket.ConnectEx(Option.Host, Option.Port);
                m_socket.OnReceive += new EventHandler<SocketAsyncEventArgs>(onSocketEvent);
            }
        }

        /// <summary>
        /// DoMac gets Flag 1. Internally, the serial port is closed, or the socket is closed,
        /// disposed and dropped so the next connect builds a new one.
        /// </summary>
        void mac_disconnect()
        {
            //DoMac need be set first
            if (DoMac != null)
            {
                m_mac.Flag = 1;
                DoMac(this, m_mac);
                return;
            }
            //Process internal
            if (Option.CommInterface == RSDLT698_CommInterface.Local_Port)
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

        /// <summary>
        /// Discards input pending before a request so stale bytes are not parsed as its reply;
        /// DoMac gets Flag 4.
        /// </summary>
        void mac_clear()
        {
            //DoMac need be set first
            if (DoMac != null)
            {
                m_mac.Flag = 4;
                DoMac(this, m_mac);
                return;
            }
            //Process internal
            if (Option.CommInterface == RSDLT698_CommInterface.Local_Port)
                m_serial.DiscardInBuffer();
            else
                m_socket.ClearAvailableEx();
        }

        /// <summary>
        /// Writes the whole buffer; with DoMac, the buffer is handed over in TxBuf under Flag 2.
        /// </summary>
        void mac_send(byte[] buf)
        {
            //DoMac need be set first
            if (DoMac != null)
            {
                m_mac.Flag = 2;
                m_mac.TxBuf = buf;
                DoMac(this, m_mac);
                return;
            }
            //Process internal
            if (Option.CommInterface == RSDLT698_CommInterface.Local_Port)
                m_serial.Write(buf, 0, buf.Length);
            else
                m_socket.Send(buf, buf.Length, SocketFlags.None);
        }

        /// <summary>
        /// Returns only the bytes available now, or null when none are; Frame_Comm treats null as
        /// nothing new and keeps polling. With DoMac, the handler must leave its bytes, or null, in
        /// RxBuf under Flag 3.
        /// </summary>
        byte[] mac_recv()
        {
            if(DoMac!=null)
            {
                m_mac.Flag=3;
                DoMac(this,m_mac);
                return m_mac.RxBuf;
            }
            else
            {
                if(Option.CommInterface==RSDLT698_CommInterface.Local_Port)
                {
                    int nLen = m_serial.BytesToRead;
                    if (nLen <= 0)
                        return null;
                    byte[] buf = new byte[nLen];
                    m_serial.Read(buf, 0, nLen);
                    return buf;
                }
                else
                {
                    int nLen=m_socket.AvailableEx;
                    if(nLen <= 0)
                        return null;
                    byte[] buf = new byte[nLen];
                    m_socket.ReceiveEx(buf, 0, nLen);
                    return buf;
                }
            }
        }

        /// <summary>
        /// Pumps Windows messages between polls unless Option.Blocking is set. A handler that
        /// starts another request during this pump hits the m_working check and throws.
        /// </summary>
        void handleMessage()
        {
            if(!Option.Blocking)
                Application.DoEvents();
        }

        /// <summary>
        /// Sends a link-layer request under FunctionCode LinkConnect without waiting, then restores
        /// UserData, also when sending fails, so later requests go out under the user-data
        /// function. Any reply arrives outside a request and is reported through OnComm.
        /// </summary>
        void preConnect()
        {
            List<byte> txAPDU = new List<byte>();
            List<byte> rxAPDU = new List<byte>();
            try
            {
                rxAPDU.Clear();
                txAPDU.Clear();
                txAPDU.Add(0x01);
                txAPDU.Add(Option.GetPIID());
                txAPDU.Add(0x00);
                txAPDU.AddRange(new byte[] { 0x00, 0xB4 });
                txAPDU.AddRange(RSDLT698Data.GetDate_Time_Value());
                Option.FunctionCode = RSDLT698_Function.LinkConnect;
                APDU_Comm(txAPDU, rxAPDU, false);
                Option.FunctionCode = RSDLT698_Function.UserData;
            }
            catch
            {
                Option.FunctionCode = RSDLT698_Function.UserData;
                throw;
            }
        }

        /// <summary>
        /// Parses at most one frame from each socket event and keeps no bytes between events. Only
        /// a frame delivered whole within one event reaches OnComm.
        /// </summary>
        public void onSocketEvent(object sender, SocketAsyncEventArgs e)
        {
            if (!m_enableRecv)
                return;
            byte[] buf = new byte[e.BytesTransferred];
            Buffer.BlockCopy(e.Buffer, 0, buf, 0, buf.Length);
            RSDLT698Frame frame = new RSDLT698Frame();
            if (RSDLT698Frame.PickFrame(buf, frame) < 0)
                return;
            if (OnComm != null)
                OnComm(this, 2, frame, null);
        }

        /// <summary>
        /// Appends new serial bytes to m_recvList and reports each complete frame in it through
        /// OnComm flag 2, leaving any partial frame for the next event.
        /// </summary>
        void onSerialEvent(object sender, SerialDataReceivedEventArgs e)
        {
            if (!m_enableRecv)
                return;
            if (m_serial.BytesToRead <= 0)
                return;
            byte[] bufRecv = new byte[m_serial.BytesToRead];
            m_serial.Read(bufRecv, 0, bufRecv.Length);
            m_recvList.AddRange(bufRecv);
            while (true)
            {
                RSDLT698Frame frame = new RSDLT698Frame();
                // PickFrame returns the index where a complete frame starts and fills frame, or a
                // negative value when no frame is complete yet.
                int nStart = RSDLT698Frame.PickFrame(m_recvList.ToArray(), frame);
                if (nStart < 0)
                {
                    // Bytes that grow past ClientRecvFrameMax without yielding a frame are
                    // discarded, so the buffer cannot grow without limit.
                    if(m_recvList.Count>Option.ClientRecvFrameMax)
                        m_recvList.Clear();
                    return;
                }
                else
                {
                    // Drops the frame and any bytes before it. With 3 stray bytes, a 20-byte frame
                    // and 5 more bytes (28 in all), nStart is 3 and GetRange(23, 28 - 20 - 3)
                    // keeps the last 5.
                    m_recvList = m_recvList.GetRange(nStart + frame.FrameBuffer.Length, m_recvList.Count - frame.FrameBuffer.Length - nStart);
                    if (OnComm != null)
                        OnComm(this, 2, frame, null);
                    if (m_recvList.Count <= 0)
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// The serial object comes from Option.Serial and gets its DataReceived handler once here,
        /// so the port settings live in Option.
        /// </summary>
        public RSDLT698()
        {
            m_working = false;
            Connected = false;
            Option = new RSDLT698Option();
            m_serial = Option.Serial;
            m_serial.DataReceived += new SerialDataReceivedEventHandler(onSerialEvent);
        }

        /// <summary>
        /// Throws if busy or already connected. Connected becomes true only after mac_connect and,
        /// for Remote_Net, the link-connect request succeed. With DoMac set, mac_connect only
        /// raises the event, yet the Remote_Net link request is still sent.
        /// </summary>
        public void Connect()
        {
            if (m_working == true)
                throw new Exception("Device is communicating......");
            if (Connected == true)
                throw new Exception("Device already connected!");
            Connected = false;
            m_working = true;
            try
            {
                mac_connect();
                if (Option.CommInterface == RSDLT698_CommInterface.Remote_Net)
                    preConnect();
                Connected = true;
                m_working = false;
            }
            catch
            {
                m_working = false;
                throw;
            }
        }

        /// <summary>
        /// Clears Connected before closing, so the flag is false even when mac_disconnect throws;
        /// it does not check m_working.
        /// </summary>
        public void Disconnect()
        {
            Connected = false;
            mac_disconnect();
        }

        /// <summary>
        /// 读取终端地址，发送广播地址
        /// </summary>
        /// <returns></returns>
        public string ReadServerAddr()
        {
            // Swaps in the wildcard server address, reads object 4001 with property index 2, and
            // restores the caller's address in finally even if GetNormal throws. Returns an empty
            // string when the device answers with an error or with no data object.
            RSDLT698Property property = new RSDLT698Property();
            string addr = Option.ServerAddr;

            Option.ServerAddr = "AAAAAAAAAAAA";
            property.ObjectID = "4001";
            property.PropertyIndex = 2;

            bool ok;
            try
            {
                ok = GetNormal(property);
            }
            finally
            {
                Option.ServerAddr = addr;
            }
            if (!ok || property.Data == null)
                return "";

            string id = RSTools.ByteArrayToHexStr(property.Data.ValueBuffer, false);
            return id;
        }

        /// <summary>
        /// Reads one property; Connected must be true and no other request may be running. The
        /// reply is either a single result (0x85 0x01) or a series of blocks (0x85 0x05), which the
        /// loop keeps requesting until the end flag arrives. Any other first two bytes throw.
        /// </summary>
        public bool GetNormal(RSDLT698Property property)
        {
            if (!Connected)
                throw new Exception("Device is not connected!");
            if (m_working == true)
                throw new Exception("Device is communicating......");
            m_working = true;

            List<byte> txAPDU = new List<byte>();
            List<byte> rxAPDU = new List<byte>();
            byte[] objid = RSTools.HexStrToByteArray(property.ObjectID);
            try
            {
                rxAPDU.Clear();
                txAPDU.Clear();
                // Request layout: 0x05 0x01, PIID, the object id bytes, property index, element
                // index, then the time stamp from Option.
                txAPDU.Add(0x05);
                txAPDU.Add(0x01);
                txAPDU.Add(Option.GetPIID());
                txAPDU.AddRange(objid);
                txAPDU.Add((byte)property.PropertyIndex);
                txAPDU.Add((byte)property.ElementIndex);
                txAPDU.AddRange(Option.GetTimeStamp());

                // Loops only for block replies; a single-result reply returns or throws on its
                // first pass.
                while (true)
                {
                    APDU_Comm(txAPDU, rxAPDU, true);
                    if (rxAPDU.Count <= 0)
                        throw new Exception("link layer wait timeout!");
                    if (rxAPDU.Count < 2)
                        throw new Exception("apdu length error!");
                    // Offsets in a single reply: [2] and [6] not checked, [3..4] object id, [5]
                    // property index, [7] result choice, then an error code or the data from [8].
                    if (rxAPDU[0] == 0x85 && rxAPDU[1] == 0x01)
                    {
                        if (rxAPDU.Count < 8)
                            throw new Exception("apdu length error!");
                        if (rxAPDU[3] != objid[0] || rxAPDU[4] != objid[1])
                            throw new Exception("apdu object id error!");
                        if (rxAPDU[5] != property.PropertyIndex)
                            throw new Exception("apdu property index error!");
                        // Result 0 means the device sent an error code at [8]. The code goes to
                        // AppLastError and property.ErrorCode, and the method returns false.
                        if (rxAPDU[7] == 0)
                        {
                            if (rxAPDU.Count < 9)
                                throw new Exception("apdu length error!");
                            AppLastError = rxAPDU[8];
                            property.ErrorCode = AppLastError;
                            m_working = false;
                            return false;
                        }
                        else
                        {
                            // Everything from offset 8 to the end is passed to PickDataObject
                            // together with the property.
                            byte[] rbuf = new byte[rxAPDU.Count - 8];
                            Buffer.BlockCopy(rxAPDU.ToArray(), 8, rbuf, 0, rbuf.Length);
                            RSDLT698Data dataObj = RSDLT698Data.PickDataObject(rbuf, property);
                            property.Data = dataObj;
                            if (dataObj != null)
                                property.Value.AddRange(dataObj.DataBuffer);
                            m_working = false;
                            return true;
                        }
                    }
                    else if (rxAPDU[0] == 0x85 && rxAPDU[1] == 0x05)
                    {
                        // Block reply offsets: [2] PIID, [3] end flag (1 ends the exchange),
                        // [4..5] two bytes echoed back in the next request, [6] and [7] must both
                        // be 1, [8..9] object id, [10] property index, [11] not checked, [12]
                        // result, and data from [13].
                        if (rxAPDU.Count < 13)
                            throw new Exception("apdu length error!");
                        byte nPIID = rxAPDU[2];
                        byte nBoll = rxAPDU[3];
                        byte[] piidacd=new byte[]{rxAPDU[4],rxAPDU[5]};
                        if (rxAPDU[6] != 0x01)
                            throw new Exception("not SEQUENCE OF A-ResultNormal!");
                        if (rxAPDU[7] != 0x01)
                            throw new Exception("SEQUENCE count > 1!");
                        if (rxAPDU[8] != objid[0] || rxAPDU[9] != objid[1])
                            throw new Exception("apdu object id error!");
                        if (rxAPDU[10] != property.PropertyIndex)
                            throw new Exception("apdu property index error!");
                        if (rxAPDU[12] == 0)
                        {
                            if (rxAPDU.Count < 14)
                                throw new Exception("apdu length error!");
                            AppLastError = rxAPDU[13];
                            property.ErrorCode = AppLastError;
                            m_working = false;
                            return false;
                        }
                        else
                        {
                            byte[] rbuf = new byte[rxAPDU.Count - 13];
                            Buffer.BlockCopy(rxAPDU.ToArray(), 13, rbuf, 0, rbuf.Length);
                            RSDLT698Data dataObj=RSDLT698Data.PickDataObject(rbuf, property);
                            // Each block's data goes to DataList rather than Data, and its bytes
                            // extend Value, so Value holds the blocks' bytes in arrival order.
                            if(dataObj!=null)
                            {
                                property.DataList.Add(dataObj);
                                property.Value.AddRange(dataObj.DataBuffer);
                            }
                                
                        }
                        if (nBoll == 0x01)
                        {
                            m_working = false;
                            return true;
                        }
                        else
                        {
                            // Next request: 0x05 0x05, the reply's PIID plus 1 (0xFF wraps to 0x00
                            // through the byte cast), the two echoed bytes and a fresh time stamp.
                            rxAPDU.Clear();
                            txAPDU.Clear();
                            txAPDU.Add(0x05);
                            txAPDU.Add(0x05);
                            txAPDU.Add((byte)(nPIID + 1));
                            txAPDU.AddRange(piidacd);
                            txAPDU.AddRange(Option.GetTimeStamp());
                        }
                    }
                    else
                    {
                        throw new Exception("apdu responsed code error!");
                    }
                }
            }
            catch
            {
                m_working = false;
                throw;
            }
        }

        /// <summary>
        /// Reads several properties in one request. Results are matched to list entries by
        /// position, not by object id. The method returns true even when some entries carry error
        /// codes, so check each ErrorCode. Entries beyond the reply's count, or after an early
        /// break, are left untouched.
        /// </summary>
        public bool GetNormalList(List<RSDLT698Property> list)
        {
            if (!Connected)
                throw new Exception("Device is not connected!");
            if (m_working == true)
                throw new Exception("Device is communicating......");
            m_working = true;

            List<byte> txAPDU = new List<byte>();
            List<byte> rxAPDU = new List<byte>();
            try
            {
                rxAPDU.Clear();
                txAPDU.Clear();
                txAPDU.Add(0x05);
                txAPDU.Add(0x02);
                txAPDU.Add(Option.GetPIID());
                txAPDU.Add((byte)list.Count);
                foreach (RSDLT698Property property in list)
                {
                    txAPDU.AddRange(RSTools.HexStrToByteArray(property.ObjectID));
                    txAPDU.Add((byte)property.PropertyIndex);
                    txAPDU.Add((byte)property.ElementIndex);
                }
                txAPDU.AddRange(Option.GetTimeStamp());

                APDU_Comm(txAPDU, rxAPDU, true);

                if (rxAPDU.Count <= 0)
                    throw new Exception("link layer wait timeout!");
                if (rxAPDU.Count < 4)
                    throw new Exception("apdu length error!");
                if (rxAPDU[0] != 0x85 || rxAPDU[1] != 0x02)
                    throw new Exception("apdu responsed code error!");
                // [3] is the reply's entry count; a count larger than the number requested is
                // rejected.
                int count = rxAPDU[3];
                if (count > list.Count)
                    throw new Exception("apdu count error!");
                // After the 4 header bytes are dropped, each entry's result byte is at [4], after
                // four bytes that are not checked.
                rxAPDU = rxAPDU.Skip(4).ToList<byte>();
                for(int i=0;i<count;i++)
                {
                    RSDLT698Property property = list[i];
                    if (rxAPDU.Count < 5)
                        throw new Exception("apdu length error!");
                    // An error entry has its code at [5] and consumes 6 bytes. A data entry
                    // consumes 5 header bytes plus its data object's DataBuffer length, so a
                    // 5-byte object consumes 10 bytes in all.
                    if (rxAPDU[4] == 0)
                    {
                        if (rxAPDU.Count < 6)
                            throw new Exception("apdu length error!");
                        AppLastError = rxAPDU[5];
                        property.ErrorCode = AppLastError;
                        rxAPDU = rxAPDU.Skip(6).ToList<byte>();
                    }
                    else
                    {
                        rxAPDU = rxAPDU.Skip(5).ToList<byte>();
                        byte[] rbuf = new byte[rxAPDU.Count];
                        Buffer.BlockCopy(rxAPDU.ToArray(), 0, rbuf, 0, rbuf.Length);
                        RSDLT698Data dataObj = RSDLT698Data.PickDataObject(rbuf,property);
                        property.Data = dataObj;
                        if (dataObj == null)
                            throw new Exception("apdu data error!");
                        rxAPDU = rxAPDU.Skip(dataObj.DataBuffer.Length).ToList<byte>();
                        if (rxAPDU.Count <= 6)
                            break;  //process defect of some concentrator
                    }
                }
                m_working = false;
                return true;
            }
            catch
            {
                m_working = false;
                throw;
            }
        }

        /// <summary>
        /// Writes one property. property.Value must already hold the encoded data, which goes into
        /// the request unchanged between the element index and the time stamp. A nonzero result
        /// byte at [7] is stored in AppLastError and yields false; property.ErrorCode is not set
        /// here.
        /// </summary>
        public bool SetNormal(RSDLT698Property property)
        {
            if (!Connected)
                throw new Exception("Device is not connected!");
            if (m_working == true)
                throw new Exception("Device is communicating......");
            m_working = true;

            List<byte> txAPDU = new List<byte>();
            List<byte> rxAPDU = new List<byte>();
            byte[] objid = RSTools.HexStrToByteArray(property.ObjectID);
            try
            {
                rxAPDU.Clear();
                txAPDU.Clear();
                txAPDU.Add(0x06);
                txAPDU.Add(0x01);
                txAPDU.Add(Option.GetPIID());
                txAPDU.AddRange(objid);
                txAPDU.Add((byte)property.PropertyIndex);
                txAPDU.Add((byte)property.ElementIndex);
                txAPDU.AddRange(property.Value);
                txAPDU.AddRange(Option.GetTimeStamp());

                APDU_Comm(txAPDU, rxAPDU, true);

                if (rxAPDU.Count <= 0)
                    throw new Exception("link layer wait timeout!");
                if (rxAPDU.Count < 8)
                    throw new Exception("apdu length error!");
                if (rxAPDU[0] != 0x86 || rxAPDU[1] != 0x01)
                    throw new Exception("apdu format error!");
                if (rxAPDU[3] != objid[0] || rxAPDU[4] != objid[1])
                    throw new Exception("apdu object id error!");
                if (rxAPDU[5] != property.PropertyIndex)
                    throw new Exception("apdu property index error!");             
                if (rxAPDU[7] != 0)
                {
                    AppLastError = rxAPDU[7];
                    m_working = false;
                    return false;
                }
                else
                {
                    m_working = false;
                    return true;
                }
            }
            catch
            {
                m_working = false;
                throw;
            }
        }

        /// <summary>
        /// Invokes one method. method.Value holds the encoded parameter, and a single 0x00 is sent
        /// when it is empty. On success, any returned data is appended to method.Value after the
        /// parameter bytes, and the parsed object, or null, goes to DataObject.
        /// </summary>
        public bool ActionNormal(RSDLT698Method method)
        {
            if (!Connected)
                throw new Exception("Device is not connected!");
            if (m_working == true)
                throw new Exception("Device is communicating......");
            m_working = true;

            List<byte> txAPDU = new List<byte>();
            List<byte> rxAPDU = new List<byte>();
            byte[] objid = RSTools.HexStrToByteArray(method.ObjectID);
            try
            {
                rxAPDU.Clear();
                txAPDU.Clear();
                txAPDU.Add(0x07);
                txAPDU.Add(0x01);
                txAPDU.Add(Option.GetPIID());
                txAPDU.AddRange(objid);
                txAPDU.Add((byte)method.MethodIndex);
                txAPDU.Add(0x00);
                if (method.Value.Count <= 0)
                    txAPDU.Add(0x00);
                else
                    txAPDU.AddRange(method.Value);
                txAPDU.AddRange(Option.GetTimeStamp());

                APDU_Comm(txAPDU, rxAPDU, true);

                if (rxAPDU.Count <= 0)
                    throw new Exception("link layer wait timeout!");
                if (rxAPDU.Count < 8)
                    throw new Exception("apdu length error!");
                if (rxAPDU[0] != 0x87 || rxAPDU[1] != 0x01)
                    throw new Exception("apdu format error!");
                if (rxAPDU[3] != objid[0] || rxAPDU[4] != objid[1])
                    throw new Exception("apdu object id error!");
                if (rxAPDU[5] != method.MethodIndex)
                    throw new Exception("apdu method index error!");
                if (rxAPDU[7] != 0)
                {
                    AppLastError = rxAPDU[7];
                    m_working = false;
                    return false;
                }
                else
                {
                    if (rxAPDU.Count < 9)
                        throw new Exception("apdu length error!");
                    // A nonzero [8] means a data object follows at [9]. PickDataObject runs
                    // without a property, and only the bytes it consumed are appended, none if it
                    // returns null.
                    if (rxAPDU[8] != 0x00)
                    {
                        byte[] rbuf = new byte[rxAPDU.Count - 9];
                        Buffer.BlockCopy(rxAPDU.ToArray(), 9, rbuf, 0, rbuf.Length);
                        RSDLT698Data dataObj = RSDLT698Data.PickDataObject(rbuf, null);
                        int nlen = 0;
                        if (dataObj != null)
                            nlen = dataObj.DataBuffer.Length;
                        method.DataObject = dataObj;
                        method.Value.AddRange(rxAPDU.Skip(9).Take(nlen));
                        m_working = false;
                        return true;
                    }
                    else
                    {
                        m_working = false;
                        return true;
                    }
                }
            }
            catch
            {
                m_working = false;
                throw;
            }
        }

        /// <summary>
        /// Sends the client's frame and APDU size limits, then reads the server's identity strings
        /// and limits back into Option. Connected must already be true.
        /// </summary>
        public bool AppConnect()
        {
            if (!Connected)
                throw new Exception("Device is not connected!");
            if (m_working == true)
                throw new Exception("Device is communicating......");
            m_working = true;

            List<byte> txAPDU = new List<byte>();
            List<byte> rxAPDU = new List<byte>();
            try
            {
                rxAPDU.Clear();
                txAPDU.Clear();
                //tx
                txAPDU.Add(0x02);
                txAPDU.Add(Option.GetPIID());
                txAPDU.AddRange(new byte[] { 0x00, 0x10 });
                txAPDU.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
                txAPDU.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
                // Sizes go out in two bytes, high byte first: 1024 becomes 0x04, 0x00.
                txAPDU.AddRange(new byte[] {(byte)(Option.ClientSendFrameMax/256),(byte)(Option.ClientSendFrameMax%256)});
                txAPDU.AddRange(new byte[] {(byte)(Option.ClientRecvFrameMax/256),(byte)(Option.ClientRecvFrameMax%256)});
                txAPDU.Add((byte)Option.ClientRecvFrameMaxWindow);
                txAPDU.AddRange(new byte[] {(byte)(Option.ClientAPDUMax/256),(byte)(Option.ClientAPDUMax%256)});
                txAPDU.AddRange(new byte[] { 0x00, 0x00, 0x00, 0x64 });
                txAPDU.Add(0x00);
                txAPDU.AddRange(Option.GetTimeStamp());

                APDU_Comm(txAPDU, rxAPDU, true);

                if (rxAPDU.Count <= 0)
                    throw new Exception("link layer wait timeout!");
                if (rxAPDU.Count < 8)
                    throw new Exception("apdu length error!");
                if (rxAPDU[0] != 0x82)
                    throw new Exception("apdu format error!");
                // fbytes starts after the first two reply bytes and must hold at least 69 bytes,
                // because offsets 0 to 68 are read below.
                byte[] fbytes = rxAPDU.ToArray().Skip(2).ToArray();
                if (fbytes.Length < 69)
                    throw new Exception("apdu length error!");
                UTF8Encoding utf8 = new UTF8Encoding();
                // Text fields are decoded as UTF-8 at fixed widths of 4, 4, 6, 4, 6 and 8 bytes,
                // starting at offsets 0, 4, 8, 14, 18 and 24.
                Option.FactoryCode = utf8.GetString(fbytes, 0, 4);
                Option.SoftWareVer = utf8.GetString(fbytes, 4, 4);
                Option.SoftWareVerDate = utf8.GetString(fbytes, 8, 6);
                Option.HardWareVer = utf8.GetString(fbytes, 14, 4);
                Option.HardWareVerDate = utf8.GetString(fbytes, 18, 6);
                Option.FactoryInfo = utf8.GetString(fbytes, 24, 8);
                Option.ProtocolVer = RSTools.ByteArrayToHexStr(fbytes, 32, 2, true);
                Option.ProtocolBlock = RSTools.ByteArrayToHexStr(fbytes, 34, 8, true);
                Option.FunctionBlock = RSTools.ByteArrayToHexStr(fbytes, 42, 16, true);
                // Server limits use the same byte order as the client's: bytes 0x08, 0x00 give
                // 2048.
                Option.ServerSendFrameMax = fbytes[58] * 256 + fbytes[59];
                Option.ServerRecvFrameMax = fbytes[60] * 256 + fbytes[61];
                Option.ServerRecvFrameMaxWindow = fbytes[62];
                Option.ServerAPDUMax = fbytes[63] * 256 + fbytes[64];
                Option.ServerConnectTimeOut = RSTools.ByteArrayToHexStr(fbytes, 65, 4, true);

                m_working = false;
                return true;
            }
            catch
            {
                m_working = false;
                throw;
            }
        }

        /// <summary>
        /// Sends one APDU and collects the reply APDU into rxAPDU. rxAPDU is left empty on timeout,
        /// on a reply from a different server address (any address answers the wildcard
        /// AAAAAAAAAAAA), or on a malformed split frame, so callers treat an empty list as a timeout.
        /// </summary>
        public void APDU_Comm(List<byte> txAPDU, List<byte> rxAPDU, bool wait = true)
        {
            // Cleared for the whole exchange and set back on each return path.
            m_enableRecv = false;
            RSDLT698Option option = this.Option;
            RSDLT698Frame tx = new RSDLT698Frame();
            RSDLT698Frame rx = new RSDLT698Frame();
            rxAPDU.Clear();
            tx.ServerAddr = option.ServerAddr;
            tx.ServerLogicalAddr = (byte)option.ServerLogicalAddr;
            tx.ClientAddr = (byte)option.ClientAddr;
            tx.CW_DIRPRM = option.DIRPRM;
            tx.CW_Function = option.FunctionCode;
            tx.CW_SC = (byte)(option.SC ? 1 : 0);
            tx.APDU = txAPDU.ToArray();
            while (true)
            {
                // Rebuilt on each pass because a split confirmation replaces APDU and CW_Split.
                tx.BuildFrme();
                if (!wait)
                {
                    // Receive handlers are re-enabled before sending, so they can still pick up a
                    // reply.
                    m_enableRecv = true;
                    Frame_Comm(tx, false);
                    return;
                }
                // Sends the same frame up to Option.Attempt times, stopping at the first reply.
                for (int i = 0; i < option.Attempt; i++)
                {
                    rx = Frame_Comm(tx, true);
                    if (rx != null)
                        break;
                }
                if (rx == null)
                {
                    rxAPDU.Clear();
                    m_enableRecv = true;
                    return;
                }
                if (rx.ServerAddr != option.ServerAddr && option.ServerAddr != "AAAAAAAAAAAA")
                {
                    rxAPDU.Clear();
                    m_enableRecv = true;
                    return;
                }
                if (rx.CW_Split == 0x00)
                {
                    rxAPDU.AddRange(rx.APDU);
                    m_enableRecv = true;
                    return;
                }
                if (rx.APDU == null || rx.APDU.Length < 2)
                {
                    rxAPDU.Clear();
                    m_enableRecv = true;
                    return;
                }
                // The first two APDU bytes hold the split index, and its top two bits form nFin.
                // For example, 0x40, 0x05 gives 0x4005 and nFin 1, which ends the exchange; 0x00,
                // 0x03 gives nFin 0, so more is to come.
                ushort splitIndex = (ushort)(rx.APDU[0] * 256 + rx.APDU[1]);
                byte nFin = (byte)(splitIndex >> 14);
                rxAPDU.AddRange(rx.APDU.Skip(2).ToArray());
                if (nFin == 0x01)   //server tx finished!
                {
                    m_enableRecv = true;
                    return;
                }
                // The confirmation keeps the low 14 bits and sets the top bits to binary 10.
                // 0x0003 becomes 0x8003, sent as 0x80, 0x03 with CW_Split 1, and the loop then
                // waits for the next split frame.
                splitIndex = (ushort)(splitIndex & 0x3FFF | 0x8000);    //server tx have to be confirmed
                tx.CW_Split = 1;
                tx.APDU = new byte[] { (byte)(splitIndex / 256), (byte)(splitIndex % 256) };
            }
        }

        /// <summary>
        /// Sends one built frame. When wait is true, it polls for up to Option.WaitTimeout
        /// milliseconds, gathering bytes until a frame with the request's function code appears.
        /// Only the function code is compared here; APDU_Comm checks the server address. Returns
        /// null on no wait, timeout, oversize input or a cleared m_working.
        /// </summary>
        public RSDLT698Frame Frame_Comm(RSDLT698Frame tx, bool wait = true)
        {
            byte[] txbuf = tx.FrameBuffer;
            RSDLT698Frame rx = new RSDLT698Frame();
            if (OnComm != null)
                OnComm(this, 0, tx, null);
            mac_clear();
            mac_send(txbuf);
            if (!wait)
            {
                if (OnComm != null)
                    OnComm(this, 3, null, null);
                return null;
            }
            // Elapsed time is the difference of two TickCount values, which stays correct across
            // the counter's wrap in default unchecked int arithmetic.
            int startTick = Environment.TickCount;
            byte[] recv = new byte[0];
            while (Environment.TickCount - startTick <= Option.WaitTimeout)
            {
                // Ends the wait early when m_working is false, so a direct call made without the
                // busy flag set returns null after one check.
                if (m_working == false)
                    break;
                byte[] rbuf = mac_recv();
                if (rbuf != null)
                {
                    byte[] near = new byte[recv.Length + rbuf.Length];
                    Buffer.BlockCopy(recv, 0, near, 0, recv.Length);
                    Buffer.BlockCopy(rbuf, 0, near, recv.Length, rbuf.Length);
                    recv = near;
                }
                int pos = RSDLT698Frame.PickFrame(recv, rx);
                // The size limit is tested before the parse result. Once more than
                // ClientRecvFrameMax bytes have gathered, the wait ends even if they hold a frame.
                if (recv.Length > Option.ClientRecvFrameMax)
                    break;
                else if (pos < 0)
                {
                    // No complete frame yet, so the UI gets a turn and polling resumes after 20
                    // ms.
                    handleMessage();
                    Thread.Sleep(20);
                }
                else if (rx.CW_Function != tx.CW_Function)
                {
                    // A late link-connect reply is no answer to this request: reported as unasked.
                    recv = recv.Skip(pos + rx.FrameBuffer.Length).ToArray();
                    if (OnComm != null)
                        OnComm(this, 2, rx, null);
                    rx = new RSDLT698Frame();
                }
                else
                {
                    if (OnComm != null)
                        OnComm(this, 1, rx, null);
                    return rx;
                }
            }
            if (OnComm != null)
                OnComm(this, 3, null, null);
            return null;
        }
    }
}
