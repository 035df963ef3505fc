/*
 * Holds the connection settings for a DLMS session and presents them in a property grid. The
 * System.ComponentModel attributes give each property its category, description, display name,
 * editor or type converter. The constructor fills in defaults for a wrapper interface over TCP to
 * the local host, with HDLC addresses, a timeout and a retry count. Setting Media switches which
 * properties are visible, either network host, port and protocol or the serial configuration,
 * through RSTools.SetPropertyVisibility. The serial settings are held both as an RSSerial object
 * and as the SerialConfig text, which RSSerialEditor edits in the grid.
 */
using System;
using BelnoRel.Serial;

namespace BelnoRel.DLMS
{
    public class RSDLMSOption
    {
        public RSDLMSOption()
        {
            Interface = RSInterfaceType.WRAPPER;
            Authentication = RSAuthenLevel.None;
            // Media is assigned through its setter, so the grid starts with the network fields
            // shown and SerialConfig hidden.
            Media = RSMediaType.Net;
            Protocol = RSNetProtocol.TCP;
            Port = 4063;
            Host = "127.0.0.1";
            ClientAddress = 16;
            LogicalServer = 0;
            PhysicalServer = 1;
            // Timeout in milliseconds and number of retries, in the units given by the property
            // descriptions.
            WaitTime = 5000;
            ResendCount = 3;

            NetID = 0;

            // SerialConfig starts as the text returned by Serial.Info(), and the same RSSerial
            // instance is assigned to RSSerialEditor.Serial. That member is reached through the
            // type name, so it is shared, and a later RSDLMSOption replaces it.
            Serial = new RSSerial();
            SerialConfig = Serial.Info();
            RSSerialEditor.Serial = Serial;
        }

        [System.ComponentModel.Category("Device Settings"),
        System.ComponentModel.Description("链路层使用的协议类型"),
        System.ComponentModel.Browsable(true)]
        public RSInterfaceType Interface
        {
            set;
            get;
        }

        [System.ComponentModel.Category("Device Settings"),
           System.ComponentModel.Description("连接使用的安全验证等级"),
           System.ComponentModel.Browsable(true)]
        public RSAuthenLevel Authentication
        {
            set;
            get;
        }

        /// <summary>
        /// Password has no default and stays null until it is set.
        /// </summary>
        [System.ComponentModel.Category("Device Settings"),
           System.ComponentModel.Description("连接使用的安全验证相关的口令"),
           System.ComponentModel.Browsable(true)]
        public string Password
        {
            set;
            get;
        }

        [System.ComponentModel.Category("Device Settings"),
           System.ComponentModel.Description("通讯中等待的超时时间,以毫秒为单位"),
           System.ComponentModel.DisplayName("Wait Time(MS)"),
           System.ComponentModel.Browsable(true)]
        public int WaitTime
        {
            set;
            get;
        }

        [System.ComponentModel.Category("Device Settings"),
           System.ComponentModel.Description("通讯中重复尝试的次数"),
            System.ComponentModel.Browsable(true)]
        public int ResendCount
        {
            set;
            get;
        }

        /// <summary>
        /// The three HDLC addresses are edited through RSUInt16HexTypeConverter. The constructor
        /// defaults are client 16, logical server 0 and physical server 1.
        /// </summary>
        [System.ComponentModel.Category("Device Settings"),
           System.ComponentModel.Description("HDLC链路层逻辑地址，2个字节"),
           System.ComponentModel.DisplayName("Logical Server"),
            System.ComponentModel.Browsable(true), 
            System.ComponentModel.TypeConverter(typeof(RSUInt16HexTypeConverter))]
        public UInt16 LogicalServer
        {
            set;
            get;
        }

        [System.ComponentModel.Category("Device Settings"),
           System.ComponentModel.Description("HDLC链路层物理地址，2个字节"),
           System.ComponentModel.DisplayName("Physical Server"),
            System.ComponentModel.Browsable(true), 
            System.ComponentModel.TypeConverter(typeof(RSUInt16HexTypeConverter))]
        public UInt16 PhysicalServer
        {
            set;
            get;
        }

        [System.ComponentModel.Category("Device Settings"),
           System.ComponentModel.Description("HDLC客户地址 1个字节"),
           System.ComponentModel.DisplayName("Client Address"),
            System.ComponentModel.Browsable(true), 
            System.ComponentModel.TypeConverter(typeof(RSUInt16HexTypeConverter))]
        public UInt16 ClientAddress
        {
            set;
            get;
        }

        /// <summary>
        /// Backing field for Media, needed because the setter does more than store the value.
        /// </summary>
        private RSMediaType m_media;
        [System.ComponentModel.Category("Device Settings"),
           System.ComponentModel.Description("通讯使用的传输介质"),
            System.ComponentModel.Browsable(true)]
        public RSMediaType Media
        {
            // Each assignment, including the one in the constructor, reapplies visibility for all
            // four properties, and any value other than Serial is treated as network.
            set
            {
                m_media = value;
                if (value == RSMediaType.Serial)
                {
                    RSTools.SetPropertyVisibility(this, "Host", false);
                    RSTools.SetPropertyVisibility(this, "Port", false);
                    RSTools.SetPropertyVisibility(this, "Protocol", false);
                    RSTools.SetPropertyVisibility(this, "SerialConfig", true);
                }
                else
                {
                    RSTools.SetPropertyVisibility(this, "Host", true);
                    RSTools.SetPropertyVisibility(this, "Port", true);
                    RSTools.SetPropertyVisibility(this, "Protocol", true);
                    RSTools.SetPropertyVisibility(this, "SerialConfig",false);
                }
            }
            get
            {
                return m_media;
            }
        }

        [System.ComponentModel.Category("Device Settings"),
         System.ComponentModel.Description("网络介质使用的远程主机地址"),
            System.ComponentModel.Browsable(true)]
        public string Host
        {
            set;
            get;
        }

        [System.ComponentModel.Category("Device Settings"),
         System.ComponentModel.Description("网络介质使用的远程主机端口"),
            System.ComponentModel.Browsable(true)]
        public int Port
        {
            set;
            get;
        }

        [System.ComponentModel.Category("Device Settings"),
          System.ComponentModel.Description("网络介质使用的通讯协议"),
           System.ComponentModel.Browsable(true)]
        public RSNetProtocol Protocol
        {
            set;
            get;
        }

        /// <summary>
        /// Edited with RSSerialEditor as the UI type editor. The string is separate from the Serial
        /// field, and nothing in this class keeps the two in step after construction.
        /// </summary>
        [System.ComponentModel.Category("Device Settings"),
         System.ComponentModel.Description("串口参数设置"),
            System.ComponentModel.Browsable(true),
            System.ComponentModel.Editor(typeof(RSSerialEditor),
 typeof(System.Drawing.Design.UITypeEditor))]
        public string SerialConfig
        {
            set;
            get;
        }

        /// <summary>
        /// A public field rather than a property, so the property grid does not list it.
        /// </summary>
        public RSSerial Serial;
        //以下是IEC协议相关参数
        [System.ComponentModel.Category("Gateway"),
       System.ComponentModel.Description("是否使用网关，使用网关可以在IEC62056-47通讯帧加上可以识别的设备地址"),
           System.ComponentModel.Browsable(true),
           System.ComponentModel.DisplayName("Use Gateway")]
        public bool UseGateway
        {
            get;
            set;
        }

        /// <summary>
        /// NetID defaults to 0 in the constructor, UseGateway and NetAddressASCII default to false,
        /// and NetAddress defaults to null.
        /// </summary>
        [System.ComponentModel.Category("Gateway"),
      System.ComponentModel.Description("网络标识，默认取0即可"),
          System.ComponentModel.Browsable(true),
          System.ComponentModel.DisplayName("Network ID")]
        public int NetID
        {
            set;
            get;
        }

        [System.ComponentModel.Category("Gateway"),
     System.ComponentModel.Description("设备的物理地址，一般是出厂编号，用以区分网络上的其它设备"),
         System.ComponentModel.Browsable(true),
         System.ComponentModel.DisplayName("Physical device address")]
        public string NetAddress
        {
            set;
            get;
        }

        /// <summary>
        /// Only a flag for the format of NetAddress; this class does not convert the address
        /// itself.
        /// </summary>
        [System.ComponentModel.Category("Gateway"),
     System.ComponentModel.Description("设备的物理地址数据格式，是否使用ASCII格式还是16进制格式"),
         System.ComponentModel.Browsable(true),
         System.ComponentModel.DisplayName("ASCII")]
        public bool NetAddressASCII
        {
            set;
            get;
        }
    }
}
