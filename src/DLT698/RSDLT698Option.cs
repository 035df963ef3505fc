/*
 * Holds the connection and protocol settings of a DL/T 698 client and exposes them to a property
 * grid through category, display-name, default and editor attributes. Some setters reset
 * out-of-range numbers to 0. The CommInterface and UserTimeStamp accessors show or hide dependent
 * properties through RSTools.SetPropertyVisibility each time they are read or written. The
 * constructor fills in the working defaults and creates the RSSerial instance that it hands to
 * RSSerialEditor. GetPIID and GetTimeStamp build request fields from the current settings, and
 * GetPIID also advances the sequence number. SaveConfig writes the editable properties to XML by
 * reflection, and LoadConfig reads a fixed list of them back through the same setters.
 */
using System;
using System.Xml.Linq;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Drawing.Design;
using BelnoRel.Serial;

namespace BelnoRel.DLT698
{
    //通讯所使用的设备参数
    public class RSDLT698Option
    {
        /// <summary>
        /// DefaultValue here and on the other properties only tells the grid which value counts as
        /// default; the constructor assigns the real starting values.
        /// </summary>
        [Category("1.地址信息"),
        Description("与服务器通讯使用的地址,一般为设备编号的有效数字"),
        Browsable(true),
        DisplayName("服务器地址"),
        DefaultValue("123456789012")]
        public string ServerAddr { get; set; }

        [Category("1.地址信息"),
        Description("与服务器通讯使用的地址类型"),
        Browsable(true),
        DisplayName("服务器地址类型"),
        TypeConverter(typeof(CustomEnumConverter)),
        DefaultValue(RSDLT698_ServerAddrType.Single_Addr)]
        public RSDLT698_ServerAddrType ServerAddrType { get; set; }
        
        /// <summary>
        /// Backing field for ServerLogicalAddr, so the setter can keep it within 0-3.
        /// </summary>
        private int m_logicAddr;
        [Category("1.地址信息"),
        Description("服务器内部的逻辑地址,默认位0"),
        Browsable(true),
        DisplayName("逻辑地址(0-3)"),
        DefaultValue(0)]
        public int ServerLogicalAddr 
        {
            get { return m_logicAddr; }
            set{
                // Values above 3 reset to 0 instead of being capped, so 5 becomes 0. Negative
                // values are not checked and pass through unchanged.
                if (value > 3) m_logicAddr = 0;
                else m_logicAddr = value;
            }
        }

        private int m_clientAddr;
        [Category("1.地址信息"),
        Description("连接服务器的客户机地址,10进制表示"),
        Browsable(true),
        DisplayName("客户机地址(0-255)"),
        DefaultValue(11)]
        public int ClientAddr 
        {
            get { return m_clientAddr; }
            set
            {
                // Same rule as the logical address with a limit of 255: 300 becomes 0 and 255 is
                // kept.
                if (value > 255) m_clientAddr = 0;
                else m_clientAddr = value;
            } 
        }
        /// <summary>
        /// Backing field for CommInterface; both accessors derive property visibility from it.
        /// </summary>
        private RSDLT698_CommInterface m_media;
        [Category("2.连接"),
        Description("连接服务器使用的传输媒介"),
        Browsable(true),
        DisplayName("连接方式"),
        TypeConverter(typeof(CustomEnumConverter)),
        DefaultValue(RSDLT698_CommInterface.Local_Port)]
        public RSDLT698_CommInterface CommInterface 
        {
            get{
                // The getter also reapplies visibility, so any read, such as a grid refresh, keeps
                // the Host and Port pair and SerialConfig mutually exclusive. Local_Port shows
                // only SerialConfig, and every other medium shows only Host and Port.
                if (m_media == RSDLT698_CommInterface.Local_Port)
                {
                    RSTools.SetPropertyVisibility(this, "Host", false);
                    RSTools.SetPropertyVisibility(this, "Port", false);
                    RSTools.SetPropertyVisibility(this, "SerialConfig", true);
                }
                else
                {
                    RSTools.SetPropertyVisibility(this, "Host", true);
                    RSTools.SetPropertyVisibility(this, "Port", true);
                    RSTools.SetPropertyVisibility(this, "SerialConfig", false);
                }
                return m_media;
            }
            set
            {
                // The field is stored before the visibility update, so a getter call made during
                // the update sees the new medium.
                m_media = value;
                if (value == RSDLT698_CommInterface.Local_Port)
                {
                    RSTools.SetPropertyVisibility(this, "Host", false);
                    RSTools.SetPropertyVisibility(this, "Port", false);
                    RSTools.SetPropertyVisibility(this, "SerialConfig", true);
                }
                else
                {
                    RSTools.SetPropertyVisibility(this, "Host", true);
                    RSTools.SetPropertyVisibility(this, "Port", true);
                    RSTools.SetPropertyVisibility(this, "SerialConfig", false);
                }
            }
        }

        [Category("2.连接"),
        Description("网络介质使用的远程主机地址"),
        Browsable(true),
        DisplayName("远程主机"),
        DefaultValue("203.0.113.10")]
        public string Host { get; set; }

        [Category("2.连接"),
        Description("网络介质使用的远程主机端口"),
        Browsable(true),
        DisplayName("远程端口"),
        DefaultValue(5020)]
        public int Port { get; set; }

        [Category("2.连接"),
        Description("本地连接串口参数设置"),
        Browsable(true),
        DisplayName("本地串口"),
        Editor(typeof(RSSerialEditor), typeof(UITypeEditor))]
        public string  SerialConfig { get; set; }
        
        [Category("2.连接"),
        Description("客户机发送帧最大字节数量"),
        Browsable(true),
        DisplayName("客户机发送帧最大尺寸"),
        DefaultValue(2048)]
        public int ClientSendFrameMax { get; set; }

        [Category("2.连接"),
        Description("客户机可以处理的接收帧最大字节数量"),
        Browsable(true),
        DisplayName("客户机接收帧最大尺寸"),
        DefaultValue(2048)]
        public int ClientRecvFrameMax { get; set; }

        [Category("2.连接"),
        Description("客户机可以处理的接收帧窗口数量"),
        Browsable(true),
        DisplayName("客户机接收帧最大窗口尺寸"),
        DefaultValue(1)]
        public int ClientRecvFrameMaxWindow { get; set; }

        [Category("2.连接"),
        Description("客户机可以处理的APDU最大字节数量"),
        Browsable(true),
        DisplayName("客户机最大APDU尺寸"),
        DefaultValue(2048)]
        public int ClientAPDUMax { get; set; }

        [Category("3.通讯参数"),
        Description("传输方向位及启动标志位定义"),
        Browsable(true),
        DisplayName("传输方向及启动标志"),
        TypeConverter(typeof(CustomEnumConverter)),
        DefaultValue(RSDLT698_DIRPRM.Client_Request)]
        public RSDLT698_DIRPRM DIRPRM { get; set; }

        [Category("3.通讯参数"),
        Description("传输数据的分类"),
        Browsable(true),
        DisplayName("功能码"),
        TypeConverter(typeof(CustomEnumConverter)),
        DefaultValue(RSDLT698_Function.UserData)]
        public RSDLT698_Function FunctionCode { get; set; }   

        [Category("3.通讯参数"),
        Description("是否发送时链路用户数据按字节加33H"),
        Browsable(true),
        DisplayName("扰乱码标志"),
        DefaultValue(false)]
        public bool SC { get; set; }

        [Category("3.通讯参数"),
        Description("服务器处理客户机请求的优先级"),
        Browsable(true),
        DisplayName("服务优先级"),
        TypeConverter(typeof(CustomEnumConverter)),
        DefaultValue(RSDLT698_ServerPriority.Normal_Priority)]
        public RSDLT698_ServerPriority ServerPriority { get; set; }

        /// <summary>
        /// Backing field for UserTimeStamp; it also controls the contents of GetTimeStamp.
        /// </summary>
        private bool m_timeStamp;
        [Category("3.通讯参数"),
        Description("通讯过程中是否包含时间标签"),
        Browsable(true),
        DisplayName("使用时间标签"),
        DefaultValue(false)]
        public bool UserTimeStamp {
            get{
                // TimeDelayUnit and TimeDelayInterval are visible only while time tags are on, and
                // the getter reapplies this on every read in the same way as CommInterface.
                if (m_timeStamp){
                    RSTools.SetPropertyVisibility(this, "TimeDelayUnit", true);
                    RSTools.SetPropertyVisibility(this, "TimeDelayInterval", true);
                }else{
                    RSTools.SetPropertyVisibility(this, "TimeDelayUnit", false);
                    RSTools.SetPropertyVisibility(this, "TimeDelayInterval", false);
                }
                return m_timeStamp;
            }
            set{
                m_timeStamp = value;
                if (value)
                {
                    RSTools.SetPropertyVisibility(this, "TimeDelayUnit", true);
                    RSTools.SetPropertyVisibility(this, "TimeDelayInterval", true);
                }
                else
                {
                    RSTools.SetPropertyVisibility(this, "TimeDelayUnit", false);
                    RSTools.SetPropertyVisibility(this, "TimeDelayInterval", false);
                }
            }
        }

        /// <summary>
        /// Not range-checked here; GetTimeStamp writes it as a single byte.
        /// </summary>
        [Category("3.通讯参数"),
        Description("允许传输延时单位0-5(秒,分,时,日,月,年)"),
        Browsable(true),
        DisplayName("延时单位(0-5)"),
        DefaultValue(0)]
        public int TimeDelayUnit { get; set; }

        /// <summary>
        /// GetTimeStamp sends this in two bytes, so only its low 16 bits take effect. For 70000
        /// (0x11170) the bytes are 0x11 and 0x70.
        /// </summary>
        [Category("3.通讯参数"),
        Description("允许传输延时时间间隔(为0表示无间隔)"),
        Browsable(true),
        DisplayName("延时间隔"),
        DefaultValue(0)]
        public int TimeDelayInterval { get; set; }

        /// <summary>
        /// Backing field for ServerFirstSeq, the counter that GetPIID reads and advances.
        /// </summary>
        private int m_serverFirstSeq;
        [Category("3.通讯参数"),
        Description("请求服务的起始序号"),
        Browsable(true),
        DisplayName("起始序号(0-63)"),
        DefaultValue(1)]
        public int ServerFirstSeq
        {
            get { return m_serverFirstSeq; }
            set { 
                // Values above 63 reset to 0, so the GetPIID increment wraps 63 to 64 and then to
                // 0, and the sequence cycles through 0-63.
                if (value > 63)  m_serverFirstSeq = 0;
                else m_serverFirstSeq = value;
            }
        }

        private int m_splitFrameFirstSeq;
        [Category("3.通讯参数"),
        Description("应用层分帧请求服务的起始序号"),
        Browsable(true),
        DisplayName("分帧起始序号(0-1)"),
        DefaultValue(0)]
        public int SplitFrameFirstSeq
        {
            get { return m_splitFrameFirstSeq; }
            set { 
                // Anything above 1 becomes 0, so an increment alternates the value between 0 and
                // 1.
                if (value > 1)  m_splitFrameFirstSeq = 0;
                else m_splitFrameFirstSeq = value;
            }
        }

        [Category("3.通讯参数"),
        Description("通讯中等待的超时时间,以毫秒为单位"),
        Browsable(true),
        DisplayName("等待超时(毫秒)"),
        DefaultValue(8000)]
        public int WaitTimeout { get; set; }

        [Category("3.通讯参数"),
        Description("通讯过程中尝试的次数"),
        Browsable(true),
        DisplayName("尝试次数"),
        DefaultValue(2)]
        public int Attempt { get; set; }

        [Category("3.通讯参数"),
        Description("通讯过程中是否阻塞窗口消息"),
        Browsable(true),
        DisplayName("阻塞窗口消息"),
        DefaultValue(false)]
        public bool Blocking { get; set; }

        [Category("3.通讯参数"),
        Description("通讯过程中是否使用DTU来桥接抄读电表"),
        Browsable(true),
        DisplayName("DTU桥接抄读"),
        DefaultValue(false)]
        public bool DTUBirdge { get; set; }

        [Category("3.通讯参数"),
        Description("桥接使用的DTU出长编号"),
        Browsable(true),
        DisplayName("DTU ID")]
        public string DTUID { get; set; }

        /// <summary>
        /// Properties marked ReadOnly(true) in this category are skipped by SaveConfig and are not
        /// read by LoadConfig.
        /// </summary>
        [Category("服务器信息"),
        Description("厂商代码"),
        Browsable(true),
        DisplayName("厂商代码)"),
        ReadOnly(true)]
        public string FactoryCode { get; set; }

        [Category("服务器信息"),
        Description("软件版本号"),
        Browsable(true),
        DisplayName("软件版本号)"),
        ReadOnly(true)]
        public string SoftWareVer { get; set; }

        [Category("服务器信息"),
        Description("软件版本日期"),
        Browsable(true),
        DisplayName("软件版本日期)"),
        ReadOnly(true)]
        public string SoftWareVerDate { get; set; }

        [Category("服务器信息"),
        Description("硬件版本号"),
        Browsable(true),
        DisplayName("硬件版本号)"),
        ReadOnly(true)]
        public string HardWareVer { get; set; }

        [Category("服务器信息"),
        Description("硬件版本日期"),
        Browsable(true),
        DisplayName("硬件版本日期)"),
        ReadOnly(true)]
        public string HardWareVerDate { get; set; }

        [Category("服务器信息"),
        Description("厂商拓展信息"),
        Browsable(true),
        DisplayName("厂商拓展信息)"),
        ReadOnly(true)]
        public string FactoryInfo { get; set; }

        [Category("服务器信息"),
        Description("商定的协议版本信息"),
        Browsable(true),
        DisplayName("协议版本号)"),
        ReadOnly(true)]
        public string ProtocolVer { get; set; }

        [Category("服务器信息"),
        Description("商定的协议一致性块"),
        Browsable(true),
        DisplayName("协议一致性块)"),
        ReadOnly(true)]
        public string ProtocolBlock { get; set; }

        [Category("服务器信息"),
        Description("商定的功能一致性块"),
        Browsable(true),
        DisplayName("功能一致性块)"),
        ReadOnly(true)]
        public string FunctionBlock { get; set; }
        
        [Category("服务器信息"),
        Description("服务器发送帧最大字节数量"),
        Browsable(true),
        DisplayName("服务器发送帧最大尺寸"),
        ReadOnly(true)]
        public int ServerSendFrameMax { get; set; }

        [Category("服务器信息"),
        Description("服务器可以处理的接收帧最大字节数量"),
        Browsable(true),
        DisplayName("服务器接收帧最大尺寸"),
        ReadOnly(true)]
        public int ServerRecvFrameMax { get; set; }

        [Category("服务器信息"),
        Description("服务器可以处理的接收帧窗口数量"),
        Browsable(true),
        DisplayName("服务器接收帧最大窗口尺寸"),
        ReadOnly(true)]
        public int ServerRecvFrameMaxWindow { get; set; }

        [Category("服务器信息"),
        Description("服务器可以处理的APDU最大字节数量"),
        Browsable(true),
        DisplayName("服务器最大APDU尺寸"),
        ReadOnly(true)]
        public int ServerAPDUMax { get; set; }

        [Category("服务器信息"),
        Description("期望的连接超时时间"),
        Browsable(true),
        DisplayName("期望的连接超时时间"),
        ReadOnly(true)]
        public string ServerConnectTimeOut { get; set; }

        /// <summary>
        /// This is a public field, not a property, so the reflection in SaveConfig never writes it.
        /// </summary>
        public RSSerial Serial;
        /// <summary>
        /// SplitFrameFirstSeq, DTUBirdge and DTUID are not assigned here and keep 0, false and
        /// null.
        /// </summary>
        public RSDLT698Option()
        {
            ServerAddr = "123456789012";
            ServerAddrType = RSDLT698_ServerAddrType.Single_Addr;
            ServerLogicalAddr = 0;
            ClientAddr = 11;
            // Assigning through the setter hides Host and Port and shows SerialConfig from the
            // start.
            CommInterface = RSDLT698_CommInterface.Local_Port;
            Host = "203.0.113.10";
            Port = 5020;
            WaitTimeout = 8000;
            Attempt = 2;
            ClientRecvFrameMax = 2048;
            ClientSendFrameMax = 2048;
            ClientRecvFrameMaxWindow = 1;
            ClientAPDUMax = 2048;
            // Going through the setter hides the two time-delay properties until time tags are
            // turned on.
            UserTimeStamp = false;
            TimeDelayUnit = 0;
            TimeDelayInterval = 0;
            ServerFirstSeq = 1;
            ServerPriority = RSDLT698_ServerPriority.Normal_Priority;
            Blocking = false;
            DIRPRM = RSDLT698_DIRPRM.Client_Request;
            FunctionCode = RSDLT698_Function.UserData;
            SC = false;
            // The serial object has to exist before the next line, which takes SerialConfig's
            // initial text from Serial.Info().
            Serial = new RSSerial();
            SerialConfig = Serial.Info();
            // RSSerialEditor.Serial is static, so each new instance replaces the serial object the
            // editor works on with its own.
            RSSerialEditor.Serial = Serial;
        }

        /// <summary>
        /// Builds the PIID byte with the sequence number in the low bits and ServerPriority shifted
        /// into bit 7. With ServerFirstSeq 5 and a priority whose numeric value is 1, the result is
        /// 5 | 0x80 = 0x85. The byte is formed before the increment, so each call returns the
        /// current number and leaves the next one for the following call.
        /// </summary>
        public byte GetPIID()
        {            
            byte PIID = (byte)(ServerFirstSeq | ((byte)ServerPriority << 7));
            ServerFirstSeq++;
            return PIID;
        }

        /// <summary>
        /// Returns a single 0x00 byte when time tags are off. Otherwise it returns 11 bytes: 0x01,
        /// seven bytes from RSDLT698Data.GetDate_Time_S_Value, the unit byte, and the interval high
        /// byte first. An interval of 300 gives 300/256 = 1 and 300%256 = 44, so the last two bytes
        /// are 0x01 0x2C.
        /// </summary>
        public byte[] GetTimeStamp()
        {
            if (UserTimeStamp == false)
            {
                byte[] re1 = new byte[1];
                return re1;  
            }
            byte[] re = new byte[11]; 
            re[0] = 0x01;
            // BlockCopy needs at least seven bytes in the source array and throws otherwise.
            Buffer.BlockCopy(RSDLT698Data.GetDate_Time_S_Value(), 0, re, 1, 7);
            re[8] = (byte)((byte)TimeDelayUnit);
            re[9] = (byte)(TimeDelayInterval/0x100); 
            re[10] = (byte)(TimeDelayInterval%0x100); 
            return re;        
        }

        /// <summary>
        /// Writes every public property except those marked Browsable(false) or ReadOnly(true) as a
        /// child of a "General" element under "DLT698Option". Element names are the property names.
        /// The file is saved from the root element.
        /// </summary>
        public void SaveConfig(string fileName)
        {
            XDocument doc = new XDocument();
            string fn = fileName;
            XElement root = new XElement("DLT698Option"); //1.创建元素
            XElement current = new XElement("General");//创建元素下子元素
            Type t = this.GetType();
            PropertyInfo[] pis = t.GetProperties();
            foreach (PropertyInfo pi in pis)
            {
                bool ok = true;
                foreach (CustomAttributeData cd in pi.CustomAttributes)
                { 
                    string ss = cd.ToString();
                    // Attributes are matched by their CustomAttributeData text, so only these
                    // exact renderings are excluded; the same attribute written with different
                    // argument syntax would not match.
                    if ((ss == "[System.ComponentModel.BrowsableAttribute((Boolean)False)]")||(ss== "[System.ComponentModel.ReadOnlyAttribute((Boolean)True)]"))
                    {
                        ok = false;
                        break;
                    }
                }
                if (ok == false) continue;                
                string str1 = pi.Name;
                object str2 = pi.GetValue(this, null);
                // SetElementValue writes enums by name, which Enum.Parse in LoadConfig reads back,
                // and writes bools as "true" or "false". A null value, such as an unset DTUID,
                // removes the element instead of writing it.
                current.SetElementValue(pi.Name, str2);                
            }
            root.Add(current);
            root.Save(fn);
        }
        /// <summary>
        /// Does nothing if the file is missing, so the current values stay in place. Each value
        /// goes through its property setter, so clamping and visibility switching apply just as in
        /// the constructor.
        /// </summary>
        public void LoadConfig(string fileName)
        {
            string fn = fileName;
            if (File.Exists(fn) == false) return;
            XDocument doc = XDocument.Load(fn);
            XElement root = doc.Root;
            XElement current = root.Element("General");
            // Every element read with .Value must be present; a missing one throws
            // NullReferenceException partway through and leaves the earlier properties already
            // changed.
            ServerAddr = current.Element("ServerAddr").Value;
            ServerAddrType = (RSDLT698_ServerAddrType)Enum.Parse(typeof(RSDLT698_ServerAddrType), (string)current.Element("ServerAddrType").Value);
            // A file value outside the allowed range is treated as in the setter, so 7 loads as 0.
            ServerLogicalAddr = Convert.ToInt32(current.Element("ServerLogicalAddr").Value);
            ClientAddr = Convert.ToInt32(current.Element("ClientAddr").Value);
            CommInterface = (RSDLT698_CommInterface)Enum.Parse(typeof(RSDLT698_CommInterface), (string)current.Element("CommInterface").Value);
            Host = Convert.ToString(current.Element("Host").Value);
            Port = Convert.ToInt32(current.Element("Port").Value);
            ServerPriority = (RSDLT698_ServerPriority)Enum.Parse(typeof(RSDLT698_ServerPriority), (string)current.Element("ServerPriority").Value);
            // Going through the setter also restores the visibility of the time-delay properties
            // for the loaded value.
            UserTimeStamp = Convert.ToBoolean(current.Element("UserTimeStamp").Value);
            // The saved value is the counter after the last GetPIID call, so PIID numbering
            // continues from there.
            ServerFirstSeq = Convert.ToInt32(current.Element("ServerFirstSeq").Value);
            ClientRecvFrameMax = Convert.ToInt32(current.Element("ClientRecvFrameMax").Value);
            ClientSendFrameMax = Convert.ToInt32(current.Element("ClientSendFrameMax").Value);
            ClientRecvFrameMaxWindow = Convert.ToInt32(current.Element("ClientRecvFrameMaxWindow").Value);
            ClientAPDUMax = Convert.ToInt32(current.Element("ClientAPDUMax").Value);
            DIRPRM = (RSDLT698_DIRPRM)Enum.Parse(typeof(RSDLT698_DIRPRM), (string)current.Element("DIRPRM").Value);
            FunctionCode = (RSDLT698_Function)Enum.Parse(typeof(RSDLT698_Function), (string)current.Element("FunctionCode").Value);
            SC = Convert.ToBoolean(current.Element("SC").Value);
            TimeDelayUnit = Convert.ToInt32(current.Element("TimeDelayUnit").Value);
            TimeDelayInterval = Convert.ToInt32(current.Element("TimeDelayInterval").Value);
            SplitFrameFirstSeq = Convert.ToInt32(current.Element("SplitFrameFirstSeq").Value);
            WaitTimeout = Convert.ToInt32(current.Element("WaitTimeout").Value);
            Attempt = Convert.ToInt32(current.Element("Attempt").Value);
            Blocking = Convert.ToBoolean(current.Element("Blocking").Value);
            DTUBirdge = Convert.ToBoolean(current.Element("DTUBirdge").Value);
            // The explicit string cast gives null when the element is absent, which is the case
            // when DTUID was null at save time.
            DTUID = (string)current.Element("DTUID");
        }
    }
}
