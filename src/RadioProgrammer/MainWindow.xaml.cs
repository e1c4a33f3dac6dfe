/*
 * A WPF window that links a clock's wifi module, over a COM port, to a form of text boxes through
 * one shared DataWriter. Connect reads the port name from wifi.xml or falls back to "Auto", then
 * reports the OpenPort result. Read fills the boxes from the module. Program turns the boxes back
 * into module commands, after an optional time zone line. Program and Default refuse to run until
 * the writer reports Connected, and closing the window closes the port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using Seldatix;

namespace RadioProgrammer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by every handler: Connect opens its port, Program and Default check Connected,
        /// and Window_Closed closes it.
        /// </summary>
        DataWriter _dataWriter;
        /// <summary>
        /// Bound to the combo box; the selection is pushed into it, and its TZString is read back
        /// when programming.
        /// </summary>
        TimeZonesConfig _timeZones;

        public MainWindow()
        {
            InitializeComponent();
            _dataWriter = new DataWriter(this);
            _timeZones = new TimeZonesConfig();
            // Set after InitializeComponent, because the combo box field is only assigned there.
            TimeZones_comboBox.ItemsSource = _timeZones;
        }

        public void ShowMessage(string message)
        {
            MessageBox.Show(this, message);
        }

        private void Com_knapp_Click(object sender, RoutedEventArgs e)
        {
            WindowCom windowCom = new WindowCom();
            windowCom.Owner = this;
            windowCom.ShowDialog();
        }

        private void Connect_knapp_Click(object sender, RoutedEventArgs e)
        {
            // WindowCom saves the chosen port in wifi.xml; "Auto" deletes the file.
            string comport = "Auto";
            XmlDocument xdoc = new XmlDocument();
            // Only a missing file is swallowed. A file without a port element also leaves "Auto",
            // while malformed XML throws an XmlException out of the handler.
            try
            {
                xdoc.Load("wifi.xml");
                XmlElement port = xdoc.DocumentElement["port"];
                if (port != null)
                    comport = port.InnerText;
            }
            catch (FileNotFoundException)
            {
            }

            // Any Result value not listed here shows no message.
            switch (_dataWriter.OpenPort(comport))
            {
                case DataWriter.Result.Ok:
                    ShowMessage("Clock connected");
                    break;
                case DataWriter.Result.NoPorts:
                    ShowMessage("No COM ports found");
                    break;
                case DataWriter.Result.NoClockConnected:
                    ShowMessage("No clock connected");
                    break;
            }
        }

        private void Read_knapp_Click(object sender, RoutedEventArgs e)
        {
            DataWriter.WifiData data = new DataWriter.WifiData();
            // Passed by ref so the call can fill data. Its fields then land in the boxes that
            // Program reads back.
            _dataWriter.read_data_from_wifi(ref data);
            mac_textBox.Text = data.mac;
            wifiver_textBox.Text = data.wifiver;
            firmw_textBox.Text = data.firmw;
            unit_sys_time_textBox.Text = data.unit_sys_time;
            // connected and chan are joined with no separator into one box.
            connected_textBox.Text = data.connected + data.chan;
            Mode_textBox.Text = data.Mode;
            sig_strength_textBox.Text = data.sig_strength;
            IPADDR_textBox.Text = data.IPADDR;
            itidzon_textBox.Text = data.itidzon;
            battlevel_textBox.Text = data.battlevel;
            SSID_textBox.Text = data.SSID;
            PASSPHRASE_textBox.Text = data.PASSPHRASE;
            DHCP_textBox.Text = data.DHCP;
            NETMASK_textBox.Text = data.NETMASK;
            GATEWAY_textBox.Text = data.GATEWAY;
            DNSSERVER_textBox.Text = data.DNSSERVER;
            remotehost_textBox.Text = data.remotehost;
            remoteport_textBox.Text = data.remoteport;
            NTPSERVER_textBox.Text = data.NTPSERVER;
            PORTNUMBER_textBox.Text = data.PORTNUMBER;
            Prod_id_textBox.Text = data.Prod_id;
        }

        private void TimeZones_comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null while nothing is chosen, so only a real choice reaches the
            // config.
            if (TimeZones_comboBox.SelectedItem != null)
                _timeZones.TimeZones_Selected(TimeZones_comboBox.SelectedItem.ToString());
        }

        private void Program_knapp_Click(object sender, RoutedEventArgs e)
        {
            // WritePort uses the port without a null check.
            if (!_dataWriter.Connected)
            {
                ShowMessage("No clock connected");
                return;
            }
            // Without a selection, no time zone line is sent at all.
            if (TimeZones_comboBox.SelectedItem != null)
            {
                // "exit" leaves the module's command mode so the time zone line reaches the clock.
                _dataWriter.WritePort(new List<string> { "exit", "TZ=" + _timeZones.TZString });
            }
            Cursor = Cursors.Wait;
            // Each entry is one module command built from a box, and an empty box gives a command
            // ending in a space. The DHCP box maps "ON" to 1 and anything else, such as "on" or
            // "", to 0. "save" comes last, after every set command.
            _dataWriter.WriteDataToWifi(new List<string>
            {
                "set wlan ssid " + SSID_textBox.Text,
                "set wlan phrase " + PASSPHRASE_textBox.Text,
                "set ip dhcp " + (DHCP_textBox.Text == "ON" ? "1" : "0"),
                "set ip netmask " + NETMASK_textBox.Text,
                "set ip gateway " + GATEWAY_textBox.Text,
                "set dns address " + DNSSERVER_textBox.Text,
                "set ip host " + remotehost_textBox.Text,
                "set ip remote " + remoteport_textBox.Text,
                "set time address " + NTPSERVER_textBox.Text,
                "set time port " + PORTNUMBER_textBox.Text,
                "set opt deviceid " + Prod_id_textBox.Text,
                "save"
            });
        }

        private void Default_knapp_Click(object sender, RoutedEventArgs e)
        {
            // WifiDefault uses the port without a null check.
            if (!_dataWriter.Connected)
            {
                ShowMessage("No clock connected");
                return;
            }
            // WifiDefault waits for its writer thread, which logs through Dispatcher.Invoke, so it
            // must not run on the UI thread.
            new Thread(_dataWriter.WifiDefault).Start();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Releases the port when the window goes away, whether or not Connect ever succeeded.
            _dataWriter.ClosePort();
        }
    }
}
