/*
 * Wraps SerialPort so its settings can be edited in a dialog, saved to an XML file and loaded
 * back, and so callers can poll for incoming data. The constructor calls SetDefault and then hooks
 * the base DataReceived event to ondata, which forwards to this class's own DataReceived event.
 * Both WaitForData overloads detach that event while they poll and restore it afterwards, so
 * handlers are not called for the data being waited on. A wait ends when enough data is buffered,
 * on timeout, or when Stop sets m_stop, which each wait clears on entry. SaveConfig writes each
 * listed property except those carrying Browsable(false), and LoadConfig reads back a fixed set of
 * nine.
 */
using System;
using System.IO.Ports;
using System.Xml.Linq;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;


namespace BelnoRel.Serial
{
    public class RSSerial : SerialPort
    {

        /// <summary>
        /// Supplies the choices for PortName: standard values are supported and exclusive, so an
        /// editor offers only the names in PortList.
        /// </summary>
        internal class RSPortNameList : StringConverter
        {
            /// <summary>
            /// Static, so one list is shared by all instances; SetDefault refills it from
            /// SerialPort.GetPortNames, so it shows the ports present at the last SetDefault call.
            /// </summary>
            public static string[] PortList;
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }
            public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                return new StandardValuesCollection(PortList);

            }
            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                return true;
            }
        }

        /// <summary>
        /// These re-declared properties only pass through to SerialPort; the attributes group them
        /// by category, and DefaultValue sets nothing itself, because the actual starting values
        /// come from SetDefault.
        /// </summary>
        [Category("General"), Browsable(true)]
        [TypeConverter(typeof(RSPortNameList))]
        [DefaultValue("COM1")]
        [MonitoringDescription("PortName")]
        public new string PortName
        {
            get { return base.PortName; }
            set { base.PortName = value; }
        }

        [Category("General"), Browsable(true)]
        [DefaultValue(9600)]
        [MonitoringDescription("BaudRate")]
        public new int BaudRate
        {
            get { return base.BaudRate; }
            set { base.BaudRate = value; }
        }

        [Category("General"), Browsable(true)]
        [DefaultValue(Parity.None)]
        [MonitoringDescription("Parity")]
        public new Parity Parity
        {
            get { return base.Parity; }
            set { base.Parity = value; }
        }

        [Category("General"), Browsable(true)]
        [DefaultValue(8)]
        [MonitoringDescription("DataBits")]
        public new int DataBits
        {
            get { return base.DataBits; }
            set { base.DataBits = value; }
        }

        [Category("General"), Browsable(true)]
        [DefaultValue(StopBits.One)]
        [MonitoringDescription("StopBits")]
        public new StopBits StopBits
        {
            get { return base.StopBits; }
            set { base.StopBits = value; }
        }

        [Category("Hardware Flow Control"), Browsable(true)]
        [DefaultValue(false)]
        [MonitoringDescription("DtrEnable")]
        public new bool DtrEnable
        {
            get { return base.DtrEnable; }
            set { base.DtrEnable = value; }
        }

        [Category("Hardware Flow Control"), Browsable(true)]
        [DefaultValue(false)]
        [MonitoringDescription("RtsEnable")]
        public new bool RtsEnable
        {
            get { return base.RtsEnable; }
            set { base.RtsEnable = value; }
        }

        [Category("Hardware Flow Control"), Browsable(true)]
        [DefaultValue(Handshake.None)]
        [MonitoringDescription("Handshake")]
        public new Handshake Handshake
        {
            get { return base.Handshake; }
            set { base.Handshake = value; }
        }

        // Mono's SerialPort does not implement these three; hidden from the grid and SaveConfig.
        [Browsable(false)]
        public new bool DiscardNull { get; set; }

        /// <summary>
        /// Like DiscardNull, this is a plain auto-property: values set here, including
        /// SetDefault's, stay on this object and do not reach the base port.
        /// </summary>
        [Browsable(false)]
        public new byte ParityReplace { get; set; }

        /// <summary>
        /// Unlike the two above, this one forwards to the base port.
        /// </summary>
        [Browsable(false)]
        public new int ReceivedBytesThreshold
        {
            get { return base.ReceivedBytesThreshold; }
            set { base.ReceivedBytesThreshold = value; }
        }

        /// <summary>
        /// When false, each WaitForData step calls Application.DoEvents so queued window messages
        /// are handled during the wait; when true, the calling thread only sleeps between checks.
        /// </summary>
        [Description("在需要等待的操作中是否阻塞消息循环。 默认 false")]
        [DefaultValue(false)]
        public bool Blocking { get; set; }

        /// <summary>
        /// Hides the base event: subscribers attach to this field, and the constructor attaches
        /// ondata to the base event to forward into it. Setting the field to null, as WaitForData
        /// does, silences all subscribers at once.
        /// </summary>
        [MonitoringDescription("SerialDataReceived")]
        public new event SerialDataReceivedEventHandler DataReceived;



        /// <summary>
        /// Forwards each base-port notification with the base sender; does nothing while the field
        /// is null.
        /// </summary>
        private void ondata(object sender, SerialDataReceivedEventArgs e)
        {
            if (DataReceived != null)
                DataReceived(sender, e);
        }
        // 强制卸载DataReceived事件
        private static Delegate[] UnloadEvent(RSSerial serial)
        {
            // Reads the base class's non-public DataReceived field by reflection; that invocation
            // list is then removed, delegate by delegate, from this class's DataReceived event and
            // returned so LoadEvent can add the same delegates back. Returns null when the field
            // holds nothing or the list is empty.
            Delegate call = (SerialDataReceivedEventHandler)(serial.GetType().BaseType.GetField("DataReceived", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(serial));
            if (call == null)
                return null;
            Delegate[] dels = call.GetInvocationList();
            if (dels.Length == 0)
                return null;

            foreach (var i in dels)
            {
                serial.DataReceived -= (i as SerialDataReceivedEventHandler);
            }
            return dels;
        }
        //装载DataReceived事件处理代理
        private static void LoadEvent(RSSerial serial, Delegate[] dl)
        {
            // A null list, as UnloadEvent returns when nothing was attached, adds nothing.
            if (dl == null)
                return;
            foreach (var i in dl)
            {
                serial.DataReceived += (i as SerialDataReceivedEventHandler);
            }
        }

        public RSSerial()
        {
            SetDefault();
            // Without this hook nothing raises this class's DataReceived event.
            base.DataReceived += new SerialDataReceivedEventHandler(ondata);
        }

        //恢复默认配置
        public void SetDefault()
        {
            // Sets the port settings back to the values the DefaultValue attributes name, plus
            // buffer sizes and timeouts. SerialPort refuses changes to PortName and the buffer
            // sizes while the port is open, so call this before Open.
            this.PortName = "COM1";
            this.BaudRate = 9600;
            this.DataBits = 8;
            this.Parity = Parity.None;
            this.StopBits = System.IO.Ports.StopBits.One;
            this.RtsEnable = false;
            this.DtrEnable = false;
            this.Handshake = Handshake.None;
            this.Blocking = false;
            DiscardNull = false;
            ParityReplace = (byte)63;
            ReadBufferSize = 1024*4;
            WriteBufferSize = 1024*2;
            // -1 is SerialPort.InfiniteTimeout: Read and Write wait without limit.
            ReadTimeout = -1;
            WriteTimeout = -1;
            // Refreshes the shared port list, so the editor's choices are current as of this call.
            RSPortNameList.PortList = SerialPort.GetPortNames();


        }
        private bool m_stop;
        /// <summary>
        /// Only a wait that is already running sees this, because each WaitForData resets m_stop on
        /// entry; it acts when called from another thread or from a handler that DoEvents runs
        /// during the wait.
        /// </summary>
        public void Stop()
        {
            m_stop = true;
        }

        public new void Open()
        {
            base.Open();
        }

        // 等待字节数据 buffer 接收到的字节数据 offset 数据在非空缓冲区中的字节偏移量 count 接受字节数量  timeout超时时限 毫秒 返回接收到的字节数量
        public int WaitForData(byte[] buffer, int offset, int count, int timeout)
        {

            // Polls in 20 ms steps and checks both before and after each sleep. The loop runs
            // while alltime <= timeout, so a timeout of 100 gives six steps at 0, 20, …, 100 and
            // returns 0 after about 120 ms; a negative timeout returns 0 at once.
            int alltime = 0;

            // Detaches the forwarded handlers for the wait; the finally block puts them back even
            // if Read throws.
            SerialDataReceivedEventHandler h = DataReceived;
            DataReceived = null;
           
            m_stop = false;
           
            try
            {
                while (alltime <= timeout)
                {
                    if (m_stop)
                        break;
                    // Reads only once count bytes are buffered, so a partial arrival never returns
                    // early; the result is what Read copied into buffer at offset.
                    if (this.BytesToRead >= count)
                    {
                        count = this.Read(buffer, offset, count);
                        return count;
                    }
                    if (!Blocking)
                        Application.DoEvents();
                    System.Threading.Thread.Sleep(20);
                    alltime += 20;
                    if (this.BytesToRead >= count)
                    {
                        count = this.Read(buffer, offset, count);
                        return count;
                    }

                }
            }
            finally
            {
                DataReceived = h;
            }
            // Reached on timeout or Stop, with nothing read.
            return 0;
        }

        //超时返回0
        public int WaitForData(int timeout)
        {
            // Same polling as the overload above, but it reads nothing: it returns how many bytes
            // are buffered as soon as any arrive, leaving them for the caller, and returns 0 on
            // timeout or Stop.
            int alltime = 0;
            SerialDataReceivedEventHandler h = DataReceived;
             DataReceived = null;
            m_stop = false;
 
            try
            {
                while (alltime <= timeout)
                {
                    if (m_stop)
                        break;
                    if (this.BytesToRead > 0)
                    {
                        return this.BytesToRead;
                    }
                    if (!Blocking)
                        Application.DoEvents();
                    System.Threading.Thread.Sleep(20);
                    alltime += 20;
                    if (this.BytesToRead > 0)
                    {
                        return this.BytesToRead;
                    }
                }
            }
            finally
            {
                DataReceived = h;
            }

            return 0;

        }
        public void ShowConfig()
        {
            // Shows the settings in a modal FormConfig with this port as the SelectedObject of its
            // pg member, and disposes the form once the dialog closes.
            FormConfig cf = new FormConfig();
            cf.Text = "RSSerial Config";
            cf.pg.SelectedObject = this;
            cf.ShowDialog();
            cf.Dispose();
        }

        public string Info()
        {
            // With the defaults this gives "COM1: 9600,None,8,One;  Rts=False,Dtr=False;".
            return string.Format("{0}: {1},{2},{3},{4};  Rts={5},Dtr={6};",
                this.PortName, this.BaudRate.ToString(), this.Parity.ToString(),
                this.DataBits.ToString(), this.StopBits.ToString(), 
                this.RtsEnable.ToString(),this.DtrEnable.ToString());
        }
        public void SaveConfig(string fileName)
        {
            // Each property that reflection lists becomes an element under SerialConfig/General,
            // named after the property and holding the value's string form; a property is left out
            // when one of its attributes prints exactly as Browsable(false).
            string path = fileName;

            XDocument doc = new XDocument();
            XElement root = new XElement("SerialConfig");
            XElement eleGeneral = new XElement("General");

            PropertyInfo[] info = this.GetType().GetProperties();
            foreach (var i in info)
            {
                bool save = true;
                foreach (var j in i.CustomAttributes)
                {
                    if (j.ToString() == "[System.ComponentModel.BrowsableAttribute((Boolean)False)]")
                    {
                        save = false;
                        break;
                    }
                }
                if (save)
                {
                    string name = i.Name;
                    object obj = i.GetValue(this, null);
                    eleGeneral.SetElementValue(i.Name, obj);
                }
            }
            root.Add(eleGeneral);
            // Saves root alone, so the file's top element is SerialConfig; an existing file is
            // overwritten.
            root.Save(path);
        }
        public void LoadConfig(string fileName)
        {
            string path = fileName;
            // A missing file leaves the current settings untouched.
            if (!File.Exists(path))
                return;

            XDocument doc = XDocument.Load(path);

            XElement root = doc.Root;
            XElement eleGenral = root.Element("General");
            // Only these nine elements are read back, in this order. Each must be present, since a
            // missing one makes Element return null and the Value access throw. Enum text must
            // match the names SaveConfig wrote, such as "None" or "One".
            this.PortName = eleGenral.Element("PortName").Value;
            this.BaudRate = Convert.ToInt32(eleGenral.Element("BaudRate").Value);
            this.Parity = (Parity)Enum.Parse(typeof(Parity), eleGenral.Element("Parity").Value);
            this.DataBits = Convert.ToInt32(eleGenral.Element("DataBits").Value);
            this.StopBits = (StopBits)Enum.Parse(typeof(StopBits), eleGenral.Element("StopBits").Value);
            this.RtsEnable = Convert.ToBoolean(eleGenral.Element("RtsEnable").Value);
            this.DtrEnable = Convert.ToBoolean(eleGenral.Element("DtrEnable").Value);
            this.Handshake = (Handshake)Enum.Parse(typeof(Handshake), eleGenral.Element("Handshake").Value);
            Blocking = Convert.ToBoolean(eleGenral.Element("Blocking").Value);
        }
    }
}
