/*
 * Lists the serial port names plus an "Auto" entry and saves the chosen one to wifi.xml.
 * Double-clicking an item and pressing the save button run the same handler. Choosing "Auto"
 * deletes the file; any other port is written as a <port> element in place of the root's first
 * child.
 */
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;

namespace RadioProgrammer
{
    /// <summary>
    /// Interaction logic for WindowCom.xaml
    /// </summary>
    public partial class WindowCom : Window
    {
        public WindowCom()
        {
            InitializeComponent();
            Height = 300;
            Width = 250;
            Title = "Com ports";
            string[] comPortsArray = SerialPort.GetPortNames();
            foreach (string comport in comPortsArray)
            {
                ListViewCom.Items.Add(comport);
            }
            // "Auto" is added after the real ports; choosing it deletes wifi.xml instead of saving
            // a port.
            ListViewCom.Items.Add("Auto");
        }

        private void ListViewCom_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Spara_knapp_Click(sender, e);
        }

        private void Spara_knapp_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless exactly one item is selected.
            if (ListViewCom.SelectedItems.Count == 1)
            {
                string comSelected = "";
                comSelected = ListViewCom.SelectedItem.ToString();
                if (comSelected == "Auto")
                {
                    File.Delete("wifi.xml");
                    return;
                }
                XmlDocument xdoc = new XmlDocument();
                xdoc.PreserveWhitespace = true; // this preserves the line breaks in your saved xml file

                try
                {
                    xdoc.Load("wifi.xml");
                }
                catch (FileNotFoundException)
                {
                    // With no file yet, a seed document holds the port as plain text inside
                    // <ports>; the replace below turns that text into a <port> element.
                    xdoc.LoadXml("<?xml version=\"1.0\"?> \n<ports>" + comSelected + "</ports> \n");
                    xdoc.Save("wifi.xml");
                }

                XmlNode root = xdoc.DocumentElement;
                XmlElement ele = xdoc.CreateElement("port");
                ele.InnerText = comSelected;
                root.ReplaceChild(ele, root.FirstChild);
                xdoc.Save("wifi.xml");
            }
        }
    }
}
