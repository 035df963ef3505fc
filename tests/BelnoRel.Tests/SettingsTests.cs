/*
 * Checks configuration objects for serial, IEC 62056-21, DL/T 698 and DLMS: saving to XML temp
 * files and loading back, defaults, the FormConfig dialog that edits each object, grid visibility
 * that follows other settings, and the grid's converters. The dialog tests run the modal
 * ShowConfig on the test thread and close the dialog from a Windows Forms timer, whose ticks run
 * inside the dialog's message loop. The DL/T 698 option is also checked for its PIID bytes and
 * time-stamp tags.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using BelnoRel.DLMS;
using BelnoRel.DLT698;
using BelnoRel.IECLocal;
using BelnoRel.Serial;
using Xunit;

namespace BelnoRel.Tests
{
    public class SettingsTests
    {
        static string TempFile()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
        }

        /// <summary>
        /// Runs show, which opens a modal FormConfig, and closes the dialog from a timer once it
        /// is up; returns the dialog's title and the object in its grid.
        /// </summary>
        static Tuple<string, object> ShowAndClose(Action show)
        {
            Tuple<string, object> seen = null;
            using (Timer timer = new Timer())
            {
                timer.Interval = 300;
                // show blocks the test thread until the dialog closes, so this handler runs from
                // the dialog's own message loop. Until a FormConfig is open, a tick does nothing
                // and the next tick tries again.
                timer.Tick += (s, e) =>
                {
                    FormConfig f = Application.OpenForms.OfType<FormConfig>().FirstOrDefault();
                    if (f == null)
                        return;
                    // Stopping the timer before Close keeps the handler from running again on a
                    // closing form.
                    timer.Stop();
                    seen = Tuple.Create(f.Text, f.pg.SelectedObject);
                    f.Close();
                };
                timer.Start();
                show();
            }
            // Stays null if no FormConfig opened before show returned.
            return seen;
        }

        static bool Browsable(object obj, string name)
        {
            // Reads IsBrowsable through TypeDescriptor, the same view a property grid uses.
            return TypeDescriptor.GetProperties(obj)[name].IsBrowsable;
        }

        [Fact]
        public void SerialSettingsSaveLoadAndDefault()
        {
            RSSerial s = new RSSerial();
            // Info lists port, baud rate, parity, data bits, stop bits and the RTS and DTR states.
            Assert.Equal("COM1: 9600,None,8,One;  Rts=False,Dtr=False;", s.Info());
            s.PortName = "/dev/ttyS9";
            s.BaudRate = 2400;
            s.Parity = Parity.Even;
            s.DataBits = 7;
            s.StopBits = StopBits.Two;
            s.RtsEnable = true;
            s.Handshake = Handshake.XOnXOff;
            s.Blocking = true;
            string file = TempFile();
            s.SaveConfig(file);

            RSSerial t = new RSSerial();
            // A missing file leaves the settings that Info shows at their defaults.
            t.LoadConfig(file + ".missing");
            Assert.Equal("COM1: 9600,None,8,One;  Rts=False,Dtr=False;", t.Info());
            t.LoadConfig(file);
            Assert.Equal("/dev/ttyS9: 2400,Even,7,Two;  Rts=True,Dtr=False;", t.Info());
            Assert.Equal(Handshake.XOnXOff, t.Handshake);
            Assert.True(t.Blocking);
            // SetDefault also clears Blocking, which Info does not show.
            t.SetDefault();
            Assert.Equal("COM1: 9600,None,8,One;  Rts=False,Dtr=False;", t.Info());
            Assert.False(t.Blocking);
        }

        [Fact]
        public void ConfigDialogsShowTheirObject()
        {
            RSSerial s = new RSSerial();
            // Passing the method group runs ShowConfig, which blocks until the timer closes the
            // dialog.
            Tuple<string, object> seen = ShowAndClose(s.ShowConfig);
            Assert.Equal("RSSerial Config", seen.Item1);
            Assert.Same(s, seen.Item2);

            RSIECLocal iec = new RSIECLocal();
            seen = ShowAndClose(iec.ShowConfig);
            Assert.Equal("RSIEC62056-21 Config", seen.Item1);
            Assert.Same(iec, seen.Item2);

            RSDLT698Option option = new RSDLT698Option();
            option.Serial.BaudRate = 1200;
            object text = null;
            // The editor opens the dialog on the option's Serial object and returns its Info text,
            // which reflects the 1200 baud set above.
            seen = ShowAndClose(() => text = new RSSerialEditor().EditValue(null, null, option.SerialConfig));
            Assert.Same(option.Serial, seen.Item2);
            Assert.Equal("COM1: 1200,None,8,One;  Rts=False,Dtr=False;", text);
        }

        [Fact]
        public void OptionsSwitchWhatTheGridShows()
        {
            RSDLT698Option option = new RSDLT698Option();
            // The default local serial interface hides Host and shows SerialConfig. Switching to
            // Remote_Net swaps them and shows Port.
            Assert.False(Browsable(option, "Host"));
            Assert.True(Browsable(option, "SerialConfig"));
            option.CommInterface = RSDLT698_CommInterface.Remote_Net;
            Assert.True(Browsable(option, "Host"));
            Assert.True(Browsable(option, "Port"));
            Assert.False(Browsable(option, "SerialConfig"));
            // TimeDelayUnit and TimeDelayInterval show only once UserTimeStamp is on.
            Assert.False(Browsable(option, "TimeDelayUnit"));
            option.UserTimeStamp = true;
            Assert.True(Browsable(option, "TimeDelayUnit"));
            Assert.True(Browsable(option, "TimeDelayInterval"));

            RSDLMSOption dlms = new RSDLMSOption();
            // For DLMS, Serial media hides Host and Protocol and shows SerialConfig, and Net media
            // shows Host again.
            Assert.True(Browsable(dlms, "Protocol"));
            dlms.Media = RSMediaType.Serial;
            Assert.False(Browsable(dlms, "Host"));
            Assert.False(Browsable(dlms, "Protocol"));
            Assert.True(Browsable(dlms, "SerialConfig"));
            dlms.Media = RSMediaType.Net;
            Assert.True(Browsable(dlms, "Host"));
        }

        [Fact]
        public void ConvertersShowDescriptionsAndHex()
        {
            RSDLT698Option option = new RSDLT698Option();
            // The enum converter writes each value's description and reads back either the
            // description or the member name.
            TypeConverter enums = TypeDescriptor.GetProperties(option)["CommInterface"].Converter;
            Assert.Equal("远程互联网", enums.ConvertToString(RSDLT698_CommInterface.Remote_Net));
            Assert.Equal(RSDLT698_CommInterface.Local_Port, enums.ConvertFromString("本地串口"));
            Assert.Equal(RSDLT698_CommInterface.Remote_Net, enums.ConvertFromString("Remote_Net"));

            TypeConverter hex = TypeDescriptor.GetProperties(new RSDLMSOption())["PhysicalServer"].Converter;
            // The hex converter writes 0x plus four upper-case digits. It reads hex with or
            // without the prefix, so "10" becomes 0x0010, not ten.
            Assert.Equal("0x12AB", hex.ConvertToString((UInt16)0x12AB));
            Assert.Equal((UInt16)0x00FF, hex.ConvertFromString("0xff"));
            Assert.Equal((UInt16)0x0010, hex.ConvertFromString("10"));
        }

        [Fact]
        public void Dlt698OptionSavesLoadsAndNumbers()
        {
            RSDLT698Option option = new RSDLT698Option();
            option.ServerAddr = "000000000001";
            option.CommInterface = RSDLT698_CommInterface.Remote_Net;
            option.Host = "127.0.0.1";
            option.Port = 6000;
            option.ServerPriority = RSDLT698_ServerPriority.High_Priority;
            option.UserTimeStamp = true;
            option.WaitTimeout = 1234;
            option.FactoryCode = "SKIP";
            option.DIRPRM = RSDLT698_DIRPRM.Server_Response;
            option.FunctionCode = RSDLT698_Function.LinkConnect;
            option.SC = true;
            option.TimeDelayUnit = 1;
            option.TimeDelayInterval = 300;
            option.SplitFrameFirstSeq = 1;
            option.DTUBirdge = true;
            option.DTUID = "DTU-7";
            string file = TempFile();
            option.SaveConfig(file);
            // FactoryCode is set but left out of the saved file.
            Assert.DoesNotContain("FactoryCode", File.ReadAllText(file));

            RSDLT698Option back = new RSDLT698Option();
            back.LoadConfig(file);
            Assert.Equal("000000000001", back.ServerAddr);
            Assert.Equal(RSDLT698_CommInterface.Remote_Net, back.CommInterface);
            Assert.Equal("127.0.0.1", back.Host);
            Assert.Equal(6000, back.Port);
            Assert.Equal(RSDLT698_ServerPriority.High_Priority, back.ServerPriority);
            Assert.True(back.UserTimeStamp);
            Assert.Equal(1234, back.WaitTimeout);
            Assert.Equal(RSDLT698_DIRPRM.Server_Response, back.DIRPRM);
            Assert.Equal(RSDLT698_Function.LinkConnect, back.FunctionCode);
            Assert.True(back.SC);
            Assert.Equal(new[] { 1, 300, 1 }, new[] { back.TimeDelayUnit, back.TimeDelayInterval, back.SplitFrameFirstSeq });
            Assert.True(back.DTUBirdge);
            Assert.Equal("DTU-7", back.DTUID);

            back.ServerFirstSeq = 63;
            // The priority sits in the top bit and the sequence in the low six bits: 0x80 | 63 =
            // 0xBF. The next call wraps 63 to 0, giving 0x80, and with normal priority the
            // following number 1 gives 0x01.
            Assert.Equal(0xBF, back.GetPIID());
            Assert.Equal(0x80, back.GetPIID());
            back.ServerPriority = RSDLT698_ServerPriority.Normal_Priority;
            Assert.Equal(0x01, back.GetPIID());

            back.TimeDelayUnit = 1;
            back.TimeDelayInterval = 300;
            // The tag is eleven bytes: a leading 1, the year high byte first at indexes 1 and 2,
            // the unit at 8, and the interval high byte first at 9 and 10, where 0x012C = 300.
            byte[] tag = back.GetTimeStamp();
            Assert.Equal(11, tag.Length);
            Assert.Equal(new byte[] { 0x01, 0x01, 0x01, 0x2C }, new[] { tag[0], tag[8], tag[9], tag[10] });
            Assert.Equal(DateTime.Now.Year, tag[1] * 256 + tag[2]);
            back.UserTimeStamp = false;
            // With time stamps off, the tag is a single 0x00.
            Assert.Equal(new byte[] { 0x00 }, back.GetTimeStamp());
        }

        [Fact]
        public void IecSettingsSaveLoadAndDefault()
        {
            RSIECLocal iec = new RSIECLocal();
            // The IEC client's port starts at 300 baud, 7 data bits and even parity, unlike the
            // plain RSSerial defaults.
            Assert.Equal(7, iec.Serial.DataBits);
            Assert.Equal(Parity.Even, iec.Serial.Parity);
            Assert.Equal(300, iec.Serial.BaudRate);
            iec.DeviceAddress = "123456789012";
            iec.Password = "11111111";
            iec.MessageFormat = RSIECLocalMessageFormat.Hex_Format;
            iec.MessageUnitID = '#';
            iec.Format_R = 12;
            string file = TempFile();
            iec.SaveConfig(file);

            RSIECLocal back = new RSIECLocal();
            back.LoadConfig(file);
            Assert.Equal("123456789012", back.DeviceAddress);
            Assert.Equal("11111111", back.Password);
            Assert.Equal(RSIECLocalMessageFormat.Hex_Format, back.MessageFormat);
            Assert.Equal('#', back.MessageUnitID);
            Assert.Equal(2, back.Format_R);
            // SetDefault restores the password, the message format and the unit separator.
            back.SetDefault();
            Assert.Equal("00000000", back.Password);
            Assert.Equal(RSIECLocalMessageFormat.Ascii_Format, back.MessageFormat);
            Assert.Equal('*', back.MessageUnitID);
        }

        [Fact]
        public void IecParsersSplitItemsValuesAndUnits()
        {
            string msg = "\x02" + "1.8.0(001234.567*kWh)\r\n32.7.0(230.1*V)(231.0*V)\r\n0.0.0(123)C.1(5)\r\n!\r\n\x03" + "X";
            var list = RSIECLocal.GetDataSetFromDataMsg(msg);
            Assert.Equal(4, list.Count);
            Assert.Equal("1.8.0", list[0].DI);
            Assert.Equal("001234.567", list[0].GetValues());
            Assert.Equal("kWh", list[0].Unit);
            // Values from several brackets are joined with a space, and the unit after * is split
            // off from each value.
            Assert.Equal("230.1 231.0", list[1].GetValues());
            Assert.Equal("V", list[1].Unit);
            // An item with no unit gets an empty Unit. Each item from a shared line keeps that
            // whole line as DataLine.
            Assert.Equal("", list[2].Unit);
            Assert.Equal("C.1", list[3].DI);
            Assert.Equal("0.0.0(123)C.1(5)", list[3].DataLine);
            // A message that lacks the STX start and the ! end line yields no data sets.
            Assert.Empty(RSIECLocal.GetDataSetFromDataMsg("1.8.0(1)\r\n\x03X"));

            RSIECLocalDataSet ds = RSIECLocal.GetDataSetFromString("1.8.0(5*kWh)(6)rest");
            // Content ends at the item's last closing bracket and drops the trailing text.
            Assert.Equal("1.8.0(5*kWh)(6)", ds.Content);
            Assert.Equal("5 6", ds.GetValues());
            Assert.Empty(RSIECLocal.GetDataSetFromDataLine("no brackets"));
        }
    }
}
