/*
 * Builds and parses DL/T 698 link-layer frames. BuildFrme lays out 0x68, a two-byte length,
 * control word, address region, header check, APDU, frame check and 0x16. It sizes the buffer from
 * GetDataLen and takes the control and address bytes from GetCtrlWord and GetAddrRegion. PickFrame
 * reverses this: it locates a frame in an array, copies it into the target's FrameBuffer, and
 * fills the control, address and APDU fields through the static Pick helpers. When CW_SC is 1,
 * APDU bytes are shifted by 0x33 on the way out and back.
 */
using System;
using System.Linq;

namespace BelnoRel.DLT698
{
    /// <summary>
    /// Addr.Length < 32 byte
    /// </summary>
    public class RSDLT698Frame
    {
        public RSDLT698_ServerAddrType ServerAddrType;
        public String ServerAddr = "01"; // < 32byte
        public Byte ServerLogicalAddr;
        public Byte ClientAddr = 11;
        public RSDLT698_DIRPRM CW_DIRPRM = RSDLT698_DIRPRM.Client_Request;
        public Byte CW_Split;
        public Byte CW_SC;
        public RSDLT698_Function CW_Function = RSDLT698_Function.UserData;
        public Byte[] APDU = new Byte[0]; // < 1024为限

        public Byte[] FrameBuffer = new Byte[0];


        /// <summary>
        /// Counts the bytes covered by the length field. The fixed 9 are length (2), control (1),
        /// address flag (1), client address (1), HCS (2) and FCS (2); server address bytes and the
        /// APDU are added. A 12-digit address and a 10-byte APDU give 6 + 10 + 9 = 25.
        /// </summary>
        public int GetDataLen()
        {
            // length  ServerAdr ClientAddr APDU hcs fcs
            int total = 0;
            if (ServerAddrType == RSDLT698_ServerAddrType.Broadcast_Addr)
            {
                total = 1;
            }
            else
            {
                total = ServerAddr.Length;
                // An odd digit count is rounded up, matching the F padding GetAddrRegion adds.
                if (total % 2 != 0)
                {
                    total++;
                }
                total = total / 2;
            }

            return (total + APDU.Length + 9);
        }

        public int GetFrameLen()
        {
            // Adds the start byte 0x68 and end byte 0x16, so 25 becomes 27.
            return GetDataLen() + 2;
        }
        public Byte[] GetAddrRegion()
        {
            // Changes ServerAddr itself: broadcast frames get "AA", and an odd-length string gains
            // a trailing F. For example, "123" becomes "123F" and is sent as 3F 12 after the
            // low-byte-first reversal.
            Func<Byte[]> getServerAddr = () =>
            {
                if (ServerAddrType == RSDLT698_ServerAddrType.Broadcast_Addr)
                {
                    ServerAddr = "AA";
                }
                if (ServerAddr.Length % 2 != 0)
                {
                    ServerAddr = ServerAddr + "F";
                }
                return RSTools.HexStrToByteArray(ServerAddr).Reverse().ToArray();
            };
            // Address flag: bits 7-6 hold the address type, bits 5-4 the logical address, and bits
            // 3-0 the byte count minus one. A 6-byte address of type 0 and logical address 0 gives
            // 0x05.
            Func<int, Byte> getServerAddrFlag = (saLen) =>
            {
                return (Byte)(0x00 | (((Byte)ServerAddrType << 6) | (ServerLogicalAddr & 0x03) << 4) | ((saLen - 1) & 0x0F));
            };

            Byte[] serverAddrBuf = getServerAddr();

            Byte serverAddrFlag = getServerAddrFlag(serverAddrBuf.Length);

            // Region layout is flag, address bytes, client address, so it is two bytes longer than
            // the address.
            Byte[] temp = new Byte[serverAddrBuf.Length + 1 + 1];
            temp[0] = serverAddrFlag;
            Buffer.BlockCopy(serverAddrBuf, 0, temp, 1, serverAddrBuf.Length);
            temp[temp.Length - 1] = ClientAddr;

            return temp;

        }
        public Byte GetCtrlWord()
        {
            // Bits 2-0 hold the function, bit 3 CW_SC, bit 5 CW_Split and bits 7-6 CW_DIRPRM; bit
            // 4 stays 0, and only the low bit of CW_SC and CW_Split is used.
            return (Byte)((Byte)((byte)CW_Function & 0x07) | (byte)((CW_SC & 1) << 3) | (byte)((CW_Split & 1) << 5) | (byte)((byte)CW_DIRPRM << 6));
        }

        public Byte[] BuildFrme()
        {
            FrameBuffer = new Byte[this.GetFrameLen()];

            int offset = 0;
            Buffer.BlockCopy(new Byte[] { 0x68, 0x00, 0x00 }, 0, FrameBuffer, offset, 3);

            // The length excludes the start and end bytes and is stored low byte first;
            // PickDataLen keeps only the low 6 bits of the high byte when reading it back.
            int length = FrameBuffer.Length - 2;
            FrameBuffer[1] = ((byte)(length % 256));
            FrameBuffer[2] = ((byte)(length / 256));

            FrameBuffer[3] = GetCtrlWord();

            offset = 4;

            Byte[] serverAdrBuf = GetAddrRegion();
            Buffer.BlockCopy(serverAdrBuf, 0, FrameBuffer, offset, serverAdrBuf.Length);

            offset += serverAdrBuf.Length;

            // HCS is computed from index 1, the length field, through the end of the address
            // region and stored low byte first; with a 6-byte address, the region ends at 11 and
            // HCS fills 12-13.
            ushort hcs = RSTools.CalcFcs(FrameBuffer, 1, offset - 1);

            FrameBuffer[offset] = (byte)(hcs);
            FrameBuffer[offset + 1] = (byte)(hcs >> 8);

            offset = offset + 2;

            Buffer.BlockCopy(APDU, 0, FrameBuffer, offset, APDU.Length);
            // The 0x33 shift is applied to the copy, so APDU keeps its unshifted bytes.
            for (int i = 0; CW_SC == 1 && i < APDU.Length; i++)
                FrameBuffer[offset + i] += 0x33;

            offset += APDU.Length;

            // FCS spans from the length field through HCS and the shifted APDU; in the 27-byte
            // example it fills 24-25, with 0x16 at 26.
            ushort fcs = RSTools.CalcFcs(FrameBuffer, 1, offset - 1);
            FrameBuffer[offset] = (byte)(fcs);
            FrameBuffer[offset + 1] = (byte)(fcs >> 8);
            FrameBuffer[offset + 2] = 0x16;

            return FrameBuffer;
        }

        public static int PickDataLen(Byte[] src,int offset=0)
        {
            // Only the low 6 bits of the second length byte count, allowing lengths up to 16383.
            return (src[2 + offset] & 63) * 256 + src[1 + offset];
        }
        public static Byte PickCtrlWord(Byte[] src,int offset=0)
        {
            return src[3 + offset];
        }
        public static Byte[] PickAddrRegion(Byte[] src,int offset=0)
        {
            // The low nibble of the address flag gives the address length minus one; the copy also
            // takes the flag before it and the client address after it.
            int addrLen = (src[4 + offset] & 0x0F) + 1;
            Byte[] bf = new Byte[addrLen + 2];
            Buffer.BlockCopy(src, 4 + offset, bf, 0, addrLen + 2);
            return bf;
        }
        public static int PickFrame(Byte[] src,RSDLT698Frame frame)
        {

            Func<int> findFrame = ()=> {
                int srcLen = src.Length;
                int dataLen = 0;
                if(srcLen<12)
                {
                    return -1;
                }
                // Returns -1 once a 0x68 has fewer than 12 bytes after it, and skips a 0x68 whose
                // declared length runs past the array. A match rests on the start byte, length and
                // 0x16 at i+L+1 alone.
                for (int i = 0; i < srcLen;i++ )
                {
                    if (src[i] == 0x68)
                    {
                        if (srcLen < i + 12)
                        {
                            return -1;
                        }
                        dataLen = (src[i + 2] & 63) * 256 + src[i + 1];
                        if (srcLen < dataLen + 2 + i)
                        {
                            continue;
                        }
                        if (src[i + dataLen + 1] == 0x16)
                        {
                            return i;
                        }
                    }
                }
                return -1;
            };
            int frameStart = findFrame();
            if (frameStart < 0)
            {
                return -1;
            }

            int frameLen = PickDataLen(src, frameStart) + 2;
            frame.FrameBuffer = new Byte[frameLen];
            Buffer.BlockCopy(src, frameStart, frame.FrameBuffer, 0, frameLen);

            Byte[] realBuf = frame.FrameBuffer;

            Byte ctrlWord = PickCtrlWord(realBuf);
            frame.CW_Function =(RSDLT698_Function)( ctrlWord & 7);
            frame.CW_SC = (byte)((ctrlWord >> 3) & 1);
            frame.CW_Split = (byte)((ctrlWord >> 5) & 1);
            frame.CW_DIRPRM = (RSDLT698_DIRPRM)((ctrlWord >> 6) & 3);

            Byte[] addrBuf = PickAddrRegion(realBuf);
            Byte addrFlag = addrBuf[0];
            int serverAddrLen = addrBuf.Length - 2;
            frame.ServerAddrType = (RSDLT698_ServerAddrType)((addrFlag >> 6) & 3);
            frame.ServerLogicalAddr = (Byte)((addrFlag >> 4) & 3);

            Byte[] serverAdrBuf = new Byte[serverAddrLen];
            Buffer.BlockCopy(addrBuf, 0 + 1, serverAdrBuf, 0, serverAddrLen);
            serverAdrBuf = serverAdrBuf.Reverse().ToArray();
            frame.ServerAddr = RSTools.ByteArrayToHexStr(serverAdrBuf, 0, serverAdrBuf.Length, false);

            // A trailing F is dropped to undo the odd-length padding GetAddrRegion adds.
            if (frame.ServerAddr[frame.ServerAddr.Length - 1] == 'F')
            {
                frame.ServerAddr = frame.ServerAddr.Substring(0, frame.ServerAddr.Length - 1);
            }

            frame.ClientAddr = addrBuf[addrBuf.Length - 1];

            //地址结束符位置
            int indexEnd = 4 + addrBuf.Length + 2;
            // The APDU follows the start byte, two length bytes, control, address region and two
            // HCS bytes, and precedes two FCS bytes and 0x16; the 27-byte example gives 27 - 14 -
            // 3 = 10.
            int apduLen = realBuf.Length - indexEnd - 3;
            Byte[] apduBuf = new Byte[apduLen];
            Buffer.BlockCopy(realBuf, indexEnd, apduBuf, 0, apduLen);
            for (int i = 0; frame.CW_SC == 1 && i < apduLen; i++)
                apduBuf[i] -= 0x33;

            frame.APDU = apduBuf.ToArray();

            // Returns the frame's start index in src, while FrameBuffer holds only the copied
            // frame.
            return frameStart;
        }
    }
}
