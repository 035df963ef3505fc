/*
 * Models one DL/T 645 frame and converts it both ways. ToFrame finds the first valid frame in a
 * byte range and decodes it into this object. The ToBuffer overloads encode the object as optional
 * prefix bytes followed by 0x68, six address bytes, 0x68, control, length, data, checksum and
 * 0x16. Handle33 decides whether data bytes are shifted by 0x33 on both paths, and the string
 * helpers render the data or the whole encoded frame as hex.
 */
using System;

namespace BelnoRel.DLT645
{
    public class RSFrame645
    {
        private String m_address;
        public String Address
        {
            get
            {
                return m_address;
            }
            set
            {
                // Pads on the left to 12 characters, so "1234" becomes "000000001234". A null
                // value throws, and a longer string keeps all its characters, though ToBuffer
                // reads only the first 12.
                m_address = value.PadLeft(12, '0');
            }
        }
        public Byte CtrlWord;
        public int DLen;
        public Byte[] Data;
        public int PrefixCharCount;
        public Byte PrefixChar;
    
        /// <summary>
        /// 是否在处理DATA的时候处理+33偏移
        /// 为true时，在整个字节封装和解析的过程中处理所有的数据+33
        /// 为false时，既不在数据解析成包的时候处理，也不在包解析成字节处理
        /// 特别需要注意的是DLen不包含+33的部分。
        /// </summary>
        public Boolean Handle33;

        public RSFrame645()
        {
            m_address = "000000000000";
            CtrlWord = 0x00;
            DLen = 0;
            // Fixed at 1024 bytes; the length in a frame is a single byte, so decoded data fits.
            Data = new Byte[1024];
            PrefixCharCount = 0;
            // Written PrefixCharCount times before the frame; the default count of 0 writes none.
            PrefixChar = 0xFE;
            Handle33 = true;
        }
        /// <summary>
        ///  从缓冲区中解析出645帧报文，并设置当前帧对象的值
        /// </summary>
        /// <param name="srcBuf">用于解析的缓存区</param>
        /// <param name="offset">开始解析的位置偏移</param>
        /// <param name="len">可以用于解析的字节数据长度</param>
        /// <returns>成功解析返回进入缓存区的第一个有效字节，否则返回-1</returns>
        public int ToFrame(Byte[] srcBuf, int offset, int len)
        {
            // Twelve bytes is the size of a frame with no data.
            if (len < 12)
            {
                return -1;
            }
            int flag = -1;
            for (int i = offset; i < offset + len; i++)
            {
                if (srcBuf[i] == '\x68')//协议规定的帧起始符
                {
                    // Returns -1 at the first 0x68 with fewer than 12 bytes left, without looking
                    // further.
                    if (offset + len < (12 + i))
                    {
                        return -1;
                    }
                    if (srcBuf[i + 7] == '\x68')//协议规定的帧起始符
                    {
                        if (offset + len < (srcBuf[i + 9] + 12 + i))
                        {
                            return -1;
                        }
                        // A second 0x68 without 0x16 at i+L+11 lets the scan continue; a checksum
                        // mismatch ends it with -1.
                        if (srcBuf[srcBuf[i + 9] + 11 + i] == '\x16')//协议规定的帧结束符
                        {
                            if (RSTools.CalcCS(srcBuf, i, srcBuf[i + 9] + 10) != srcBuf[srcBuf[i + 9] + 10 + i])
                            {
                                return -1;
                            }
                            flag = i;
                            break;
                        }
                    }
                }
            }
            if (flag == -1)
            {
                return -1;
            }
            // Address bytes arrive low byte first and are printed high byte first, so 01 02 03 04
            // 05 06 becomes "060504030201".
            m_address = srcBuf[flag + 6].ToString("X2") + srcBuf[flag + 5].ToString("X2") + srcBuf[flag + 4].ToString("X2") + srcBuf[flag + 3].ToString("X2") + srcBuf[flag + 2].ToString("X2") + srcBuf[flag + 1].ToString("X2");//协议规定的地址解析为字符串32
            CtrlWord = srcBuf[flag + 8];
            DLen = srcBuf[flag + 9];
            //中心站抄读出来的数据需要-0x33
            for (int i = 0; i < DLen; i++)
            {
                if (Handle33)
                {
                    Data[i] = (byte)(srcBuf[(10 + i) + flag] - (byte)0x33);
                }
                else
                {
                    Data[i] = srcBuf[(10 + i) + flag];
                }
            }
            // The index is absolute within srcBuf, not relative to offset.
            return flag;
        }

        public Byte[] ToBuffer()
        {
            // Sized exactly: DLen 4 with 2 prefix bytes gives 18 bytes.
            Byte[] tmpBuf = new Byte[DLen + 12 + PrefixCharCount];

            ToBuffer(tmpBuf, 0);
            return tmpBuf;
        }

        
        /// <summary>
        /// 从一个对象中，获得一线字节，用于发送的准备。
        /// </summary>
        /// <param name="destBuf">结果缓存区，结果从buffer[0]开始写入</param>
        /// <param name="offset">结果写入的起始偏移（未使用）</param>
        /// <returns>写入目标缓存区的字节长度</returns>
        public int ToBuffer(Byte[] destBuf, int offset)
        {
            int actLen = DLen + 12;

            //写前导符
            for (int i = 0; i < PrefixCharCount; i++)
            {
                destBuf[i] = PrefixChar;
            }
            //写帧起始字符
            destBuf[0 + PrefixCharCount] = 0x68;
            //写地址
            destBuf[1 + PrefixCharCount] = Convert.ToByte(Address.Substring(10, 2), 16);
            destBuf[2 + PrefixCharCount] = Convert.ToByte(Address.Substring(8, 2), 16);
            destBuf[3 + PrefixCharCount] = Convert.ToByte(Address.Substring(6, 2), 16);
            destBuf[4 + PrefixCharCount] = Convert.ToByte(Address.Substring(4, 2), 16);
            destBuf[5 + PrefixCharCount] = Convert.ToByte(Address.Substring(2, 2), 16);
            destBuf[6 + PrefixCharCount] = Convert.ToByte(Address.Substring(0, 2), 16);
            destBuf[7 + PrefixCharCount] = 0x68;
            destBuf[8 + PrefixCharCount] = CtrlWord;
            destBuf[9 + PrefixCharCount] = (Byte)DLen;

            if (Handle33)
            {
                //主站发过来的抄读数据需要+0x33
                for (int i = 0; i < destBuf[9 + PrefixCharCount]; i++)
                {
                    destBuf[i + 10 + PrefixCharCount] = (Byte)(Data[i] + (Byte)0x33);
                }
            }
            else
            {
                //主站发过来的命令数据不需要+0x33
                for (int i = 0; i < destBuf[9 + PrefixCharCount]; i++)
                {
                    destBuf[i + 10 + PrefixCharCount] = Data[i];
                }
            }
            // The checksum covers the DLen + 10 bytes from the first 0x68 through the encoded
            // data, skipping the prefix.
            destBuf[10 + destBuf[9 + PrefixCharCount] + PrefixCharCount] = RSTools.CalcCS(destBuf, PrefixCharCount, destBuf[PrefixCharCount + 9] + 10);
            destBuf[11 + destBuf[9 + PrefixCharCount] + PrefixCharCount] = 0x16;

            return (actLen + PrefixCharCount);
        }
        public String GetDataString()
        {
            return RSTools.ByteArrayToHexStr(Data, 0, DLen, true);
        }
        /// <summary>
        /// 返回完整的帧
        /// </summary>
        public String GetFrameString()
        {
            // A 512-byte scratch buffer holds a 267-byte frame (DLen 255) with up to 245 prefix
            // bytes.
            Byte[] tmpBuf = new Byte[512];
            int i =  ToBuffer(tmpBuf, 0);
            return RSTools.ByteArrayToHexStr(tmpBuf, 0, i, true);
        }
        /// <summary>
        /// 返回数据域未加0x33的完整帧
        /// </summary>
        public String GetFrameStringSub33()
        {
            Byte[] tmpBuf = new Byte[512];
            int i = ToBuffer(tmpBuf, 0);
            // Replaces the encoded data with the raw Data bytes; the checksum byte left in place
            // was computed over the encoded data.
            for (int j = 0; j < tmpBuf[9 + PrefixCharCount]; j++)
            {
                tmpBuf[j + 10 + PrefixCharCount] = Data[j];
            }
            return RSTools.ByteArrayToHexStr(tmpBuf, 0, i, true);            
        }
    }
}
