/*
 * Exchanges DL/T 645 frames over a serial port. Send encodes a frame into a transmit buffer. Recv
 * and the DataReceived handler both append incoming bytes to one shared 1024-byte receive buffer.
 * Each then scans it with has645 for a complete, checksum-valid frame, decodes it with parse645
 * and shifts the used bytes out. Comm clears the buffer and repeats send-then-receive up to
 * AttemptTimes. With AutoReceive off, replies are pulled by Recv within WaitTimeout; with it on,
 * the event handler decodes frames itself and raises OnReceive.
 */
using System;

using System.ComponentModel;

namespace BelnoRel.DLT645
{
    public class RSCommDLT645 : Component
    {
        /// <summary>
        /// 通讯等待超时时间 毫秒级别
        /// </summary>
        [Description("通讯等待超时时间 毫秒级别")]
        public int WaitTimeout { get; set; }
        /// <summary>
        /// 是否自动接收通讯帧
        /// </summary>
        [Description("是否自动接收通讯帧")]
        public Boolean AutoReceive { get; set; }
        /// <summary>
        /// 通讯尝试的次数
        /// </summary>
        [Description("通讯尝试的次数")]
        public int AttemptTimes { get; set; }
        [Description("在自动接收模式下收到DLT645完整帧的时触发"),Browsable(true)]
        public event RSDLT645_ReceiveHandler OnReceive;
        
        /// <summary>
        /// Every append to m_rxBuf is checked against this capacity first; a read that would pass
        /// it empties the buffer and drops the data.
        /// </summary>
        private const int BUFFER_SIZE = 1024;
        private Byte[] m_txBuf = new Byte[1024];
        private Byte[] m_rxBuf = new Byte[1024];
        /// <summary>
        /// Valid bytes sit at the front, from index 0 up to this count, and the tail is zeroed
        /// after each removal.
        /// </summary>
        private int m_rxLen = 0;//接受缓冲区中的字节长度

        public Serial.RSSerial Serial;
        public RSCommDLT645()
        {
            WaitTimeout = 5000;//等待应答帧的时间 ms
            AutoReceive = false;//禁止自动接收
            AttemptTimes = 1;//尝试次数
            Serial = new Serial.RSSerial();//初始化串口
            Serial.BaudRate = 9600;//波特率
            // The handler is attached for every instance but returns at once unless AutoReceive is
            // true.
            Serial.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(OnSerialComm);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Serial.Dispose();
            base.Dispose(disposing);
        }
        /// <summary>
        /// 清空接收缓冲区
        /// </summary>
        public void ClearBuffer()
        {
            Array.Clear(m_rxBuf, 0, BUFFER_SIZE);
            m_rxLen = 0;
        }
        public void Send(RSFrame645 txFrame)
        {
            // ToBuffer writes from index 0 and returns the prefix count plus DLen + 12, so the
            // encoded frame must fit in 1024 bytes.
            int len = txFrame.ToBuffer(m_txBuf, 0);
            Serial.Write(m_txBuf, 0, len);
        }

        /// <summary>
        /// 判断接收缓冲区是否有完整帧
        /// </summary>
        private int has645()
        {
            for (int i = 0; i < m_rxLen; i++)
            {
                // Match layout: 0x68 at i, a second 0x68 at i+7, length L at i+9 and 0x16 at
                // i+L+11, giving a frame of L+12 bytes. With L = 4, a candidate needs 16 bytes
                // from i, with its checksum at i+14 and 0x16 at i+15.
                if (m_rxBuf[i] == '\x68' && i + 12 <= m_rxLen && m_rxBuf[i + 7] == '\x68' && i + m_rxBuf[i + 9] + 12 <= m_rxLen && m_rxBuf[i + m_rxBuf[i + 9] + 11] == 0x16)
                {
                    // The checksum covers the L+10 bytes from the first 0x68 through the data. On
                    // a mismatch, that frame and everything before it are removed and -1 is
                    // returned without scanning further; the next call scans the shifted buffer.
                    if (RSTools.CalcCS(m_rxBuf, i, m_rxBuf[i + 9] + 10) != m_rxBuf[i + m_rxBuf[i + 9] + 10])
                    {
                        int count = (m_rxBuf[i + 9] + 12);
                        Buffer.BlockCopy(m_rxBuf, i + count, m_rxBuf, 0, m_rxLen - (i + count));
                        m_rxLen -= (i + count);
                        Array.Clear(m_rxBuf, m_rxLen, BUFFER_SIZE - m_rxLen);
                        return -1;
                    }
                    return i;
                }
            }
            return -1;

        }
        /// <summary>
        /// Returns a frame's start index. It checks the bytes already buffered, then appends reads
        /// until a frame appears, WaitForData reports no bytes, the buffer would overflow, or
        /// WaitTimeout ms pass.
        /// </summary>
        private int wait645()
        {
            int t1 = 0;
            int flag = -1;
            if ((flag = has645()) >= 0)
            {
                return flag;
            }
            //超时处理 
            int t0 = Environment.TickCount;
            while ((Environment.TickCount - t0 < WaitTimeout))
            {
                //等超时时间
                t1 = Serial.WaitForData(WaitTimeout);
                if (t1 <= 0)
                {
                    //抄不到表
                    return -1;
                }
                //抄到表之后判断数据是否越界
                if (t1 + m_rxLen > BUFFER_SIZE)
                {
                    this.ClearBuffer();
                    return -1;//越界
                }
                Serial.Read(m_rxBuf, m_rxLen, t1);
                m_rxLen += t1;
                //判断接头符是否非法
                if ((flag = has645()) >= 0)
                {
                    return flag;
                }
            }

            return -1;
        }
        /// <summary>
        /// 解析报文
        /// </summary>
        private void parse645(RSFrame645 frame, Byte[] srcBuf, int iStart)
        {
            //解析地址数据
            frame.Address = srcBuf[iStart + 6].ToString("X2") + srcBuf[iStart + 5].ToString("X2") + srcBuf[iStart + 4].ToString("X2") + srcBuf[iStart + 3].ToString("X2") + srcBuf[iStart + 2].ToString("X2") + srcBuf[iStart + 1].ToString("X2");//协议规定的地址是6个十六进制数据，解析为字符串32
            frame.CtrlWord = srcBuf[iStart + 8];
            frame.DLen = srcBuf[iStart + 9];
            //中心站抄读出来的数据需要-0x33
            for (int i = 0; i < frame.DLen; i++)
            {
                if (frame.Handle33)
                {
                    // Handle33 defaults to true; the byte cast wraps the subtraction, so 0x32
                    // becomes 0xFF.
                    frame.Data[i] = (byte)(srcBuf[(10 + i) + iStart] - (byte)0x33);
                }
                else
                {
                    frame.Data[i] = srcBuf[(10 + i) + iStart];
                }
            }
        }
        public RSFrame645 Recv()
        {
            RSFrame645 frame = null;
            // Clearing first discards leftover bytes, so only data arriving after this point can
            // form the reply.
            this.ClearBuffer();
            int flag = wait645();
            if (flag >= 0)
            {
                frame = new RSFrame645();

                //解析（一定要执行）
                this.parse645(frame, m_rxBuf, flag);
                //读完这个报文之后，缓冲区删除已经读到了蜂尼通中的报文数据并前移
                int count = frame.DLen + 12;
                // Removes the frame and any bytes before it, moving the rest to index 0; a frame
                // at index 2 with DLen 4 removes 18 bytes.
                Buffer.BlockCopy(m_rxBuf, flag + count, m_rxBuf, 0, m_rxLen - (flag + count));
                m_rxLen -= (flag + count);
                Array.Clear(m_rxBuf, m_rxLen, BUFFER_SIZE - m_rxLen);
            }


            return frame;
        }


        public RSFrame645 Comm(RSFrame645 txFrame)
        {
            RSFrame645 rxFrame = null;
            //在通讯前必须要先清除整个缓冲区
            this.ClearBuffer();
            // Each attempt resends the same frame, and Recv clears the buffer again, so only bytes
            // arriving after that clear count. An AttemptTimes of 0 or less sends nothing and
            // returns null.
            for (int i = 0; i < AttemptTimes; i++)
            {
                Send(txFrame);
                rxFrame = Recv();
                if (rxFrame != null)
                {
                    break;
                }
            }

            return rxFrame;
        }

        /// <summary>
        /// 核心事件函数，当串口接收到数据的时候触发
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSerialComm(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            if (AutoReceive == false)
            {
                return;
            }
            int t1 = 0;
            int flag = -1;//成功获取帧至关重要   
            // Drains BytesToRead until a frame is found. With nothing pending it returns and keeps
            // partial data for the next event; on overflow it returns with the buffer emptied.
            do
            {
                t1 = Serial.BytesToRead;
                if (t1 <= 0)
                {
                    return;
                }
                if (t1 + m_rxLen > BUFFER_SIZE)
                {
                    this.ClearBuffer();
                    return;
                }
                Serial.Read(m_rxBuf, m_rxLen, t1);
                m_rxLen += t1;
                flag = has645();
            } while (flag < 0);
            RSFrame645 frame = new RSFrame645();
            //解析（一定要执行）
            this.parse645(frame, m_rxBuf, flag);
            //读完这个报文之后，缓冲区删除已经读到了蜂尼通中的报文数据并前移
            int count = frame.DLen + 12;
            Buffer.BlockCopy(m_rxBuf, flag + count, m_rxBuf, 0, m_rxLen - (flag + count));
            m_rxLen -= (flag + count);
            Array.Clear(m_rxBuf, m_rxLen, BUFFER_SIZE - m_rxLen);
            // Only one frame is decoded per event; any further complete frame stays buffered until
            // the next event.
            if (OnReceive != null )
                OnReceive(this,frame);
        }
    }
}
