/*
 * Drives a serial link to a WiFi module in a clock unit. OpenPort either takes the port name it is
 * given or tries each system port in turn, opening it at 9600 baud 8N1, and keeps the first port
 * whose module passes the command-mode handshake in PutInCmdMode. After that, WriteDataToWifi
 * sends command lists on a worker thread, read_data_from_wifi fills a WifiData through a fixed
 * series of commands and positional line reads, WifiDefault sends its reset commands, and
 * ClosePort releases the port. All of them share the single _serial field and switch its NewLine
 * between "\r", which ends commands, and "\n", which splits replies. Messages and window changes
 * go through the owner's Dispatcher because parts of the work run off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Security.Principal;
using System.Windows.Threading;
using System.Windows.Media.Effects;

namespace RadioProgrammer
{
    /// <summary>
    /// Holds at most one open port in _serial at a time. WriteDataToWifi uses that port from a
    /// worker thread while the other methods use it on the calling thread, so callers must run one
    /// exchange at a time. WifiDefault does this by joining the worker before it writes again.
    /// </summary>
    class DataWriter
    {
        /// <summary>
        /// Besides ShowMessage, the owner supplies the Dispatcher through which worker-thread code
        /// reaches the UI. BeginInvoke queues a message and returns at once, while Invoke, used for
        /// the log lines in PutInCmdMode, waits until the UI thread has run the delegate.
        /// </summary>
        MainWindow _owner; // to be able to show error messages

        /// <summary>
        /// Null until OpenPort creates it, and null again after ClosePort or after OpenPort finds
        /// no answering unit. WritePort and WifiDefault use it without checking for null, so they
        /// need a successful OpenPort first.
        /// </summary>
        System.IO.Ports.SerialPort _serial;

        /// <summary>
        /// Reset to false at the start of each OpenPort and set true only when a port passed the
        /// handshake; ClosePort leaves it as it is.
        /// </summary>
        public bool Connected { get; private set; }

        public DataWriter(MainWindow owner)
        {
            _owner = owner;
            Connected = false;
            
        }

        /// <summary>
        /// Closes device 
        /// </summary>
        public void ClosePort()
        {

            // Only IOException is caught. On both paths the field ends up null, so the next
            // OpenPort starts from a new port object.
            try
            {
                if (_serial != null)
                {
                    // Close comes first. Pending Windows Forms messages are then pumped and the
                    // thread pauses 400 ms before Dispose, so the port is already closed when its
                    // object is released.
                    _serial.Close(); // stänger porten och tömmer buffert
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(400);
                    _serial.Dispose();
                    // Clearing the field makes read_data_from_wifi and WriteDataToWifi stop at
                    // their null checks instead of using a disposed port.
                    _serial = null;
                }
            }
            catch (System.IO.IOException ex)
            {
                _serial = null; // om den inte finns finns den inte ska klockor hakas av
            }
        }

        



        /// <summary>
        /// Outcome of OpenPort. NoPorts means the system lists no serial ports. NoClockConnected
        /// means ports exist but none opened and passed PutInCmdMode. Ok means one did and stays
        /// open in _serial.
        /// </summary>
        public enum Result
        {
            Ok,
            NoPorts,
            NoClockConnected

        }



        /// <summary>
        /// Gets port by VEndor Id and Product id from registry 
        /// </summary>
        /// <param name="VID"></param>
        /// <param name="PID"></param>
        /// <returns></returns>
        private List<string> getPortByVPid(string VID, string PID)
        {
            //http://stackoverflow.com/questions/11458835/finding-information-about-all-serial-devices-connected-through-usb-in-c-sharp/11461725#11461725

            // 2.1.11 get port from VID and PID. Then use "portname".
            #region Get Port from VID / PID
            string deviceIdRegex1 = String.Format("^VID_{0}.PID_{1}", VID, PID);
            // The pattern is anchored at the start and matched case-insensitively, and the '.'
            // between the two ids matches any one character, such as the '&' in registry key
            // names. With VID "0403" and PID "6001" it matches "VID_0403&PID_6001" and also longer
            // names that begin that way.
            Regex idRegex1 = new Regex(deviceIdRegex1, RegexOptions.IgnoreCase);
            List<string> portnamefound = new List<string>();

            // Reads under HKLM\SYSTEM\CurrentControlSet\Enum, so the process needs read access to
            // these keys.
            RegistryKey lm = Registry.LocalMachine;
            RegistryKey usbKey = lm.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
            RegistryKey subKey2;
            RegistryKey subkey3;
            RegistryKey subkey4;
            RegistryKey subkey5;

        // HKEY_LOCAL_MACHINE
        //          SYSTEM
        //               CurrentControlSet
        //                     Enum
        //                         USB
        //                           VID_0403 / PID_6001   == finns en eller flera av dessa...
        //                             USB SERIAL  MUST USE THIS ONE
        //                           VID_04D8 / PID_000A

                foreach (string key in usbKey.GetSubKeyNames()) // 
                {
                    // Only the subkey named exactly "USB" is searched; the string comparison is
                    // case-sensitive.
                    if (key == "USB")  // check USB titles
                    {
                        // get titles
                        subKey2 = usbKey.OpenSubKey(key);
                        foreach (string key2 in subKey2.GetSubKeyNames()) // check key by key.... vid_05500&pid etc
                        {
                            // Every device key whose name fits the pattern is searched, so several
                            // matching adapters can each add names.
                            if (idRegex1.Match(key2).Success) //Compare wanted id with titles
                            {
                                // Get Port
                                subkey3 = subKey2.OpenSubKey(key2);
                                // Each instance key below a matching device key adds one entry,
                                // read from its "Device Parameters" subkey.
                                foreach (string key3 in subkey3.GetSubKeyNames())
                                {
                                    subkey4 = subkey3.OpenSubKey(key3);

                                    subkey5 = subkey4.OpenSubKey("Device Parameters");
                                    // GetValue returns null when the value is absent, and that
                                    // null is added to the list as it is.
                                    string str = (string)subkey5.GetValue("PortName");
                                    portnamefound.Add(str);

                                }
                            }
                        }
                    }
                }
            #endregion
            // Empty when no key matched; several matching instances give several names.
            return portnamefound;
        }


        /// <summary>
        /// Returns Ok with the chosen port left open in _serial, or disposes everything and returns
        /// NoPorts or NoClockConnected. The call blocks its caller: five seconds whenever an old
        /// port is released, three more for each port that needs a second open attempt, and at
        /// least 2.7 s of handshake pauses for each port that opens.
        /// </summary>
        public Result OpenPort(string selected_comport)
        {

            // Port names come from the system list. When that list is empty the method ends with
            // NoPorts, even if a name was selected.
            var ports = SerialPort.GetPortNames().ToList();
            bool wifi_ok = false;
            Connected = false;


            if (ports == null || ports.Count < 1)
            {

                // A port left from an earlier call is released before anything else, followed by a
                // five-second pause that blocks the calling thread.
                if (_serial != null) // do dotnot do this if fm board, it kills fmboards port
                {
                    if (_serial.IsOpen)
                    {
                        _serial.Dispose();// added to release port
                        _serial.Close(); // stänger porten och tömmer buffert // trouble with RN131G sometimes
                    }

                    _serial.Dispose(); // added to release port
                    Thread.Sleep(5000);

                }
                return Result.NoPorts;
            }
            else
            {
                // Same release and five-second pause as in the branch above, here before the scan
                // begins.
                if (_serial != null) // do dotnot do this if fm board, it kills fmboards port
                {
                    if (_serial.IsOpen)
                    {
                        _serial.Dispose();// added to release port
                        _serial.Close(); // stänger porten och tömmer buffert // trouble with RN131G sometimes
                    }

                    _serial.Dispose(); // added to release port
                    Thread.Sleep(5000);

                }
            }

            // One SerialPort object serves every candidate; each pass below only changes its name
            // and settings before opening it.
            _serial = new System.IO.Ports.SerialPort();

            var tempo_port_found_string = "";
            // Any value other than "Auto" replaces the scan list with that one name, which is not
            // checked against the system list. For example, "COM3" gives the list ["COM3"].
            if (selected_comport != "Auto")
            {
                ports.Clear();
                ports.Add(selected_comport);
            }


            foreach (string entryPort in ports)
            {
                _serial.PortName = entryPort;
                // Settings are 9600 baud, 8 data bits, no parity, one stop bit and no flow
                // control. The 4000 ms read timeout bounds every later ReadLine on this port,
                // including those in read_data_from_wifi and WriteDataToWifi.
                _serial.BaudRate = 9600;
                _serial.Parity = Parity.None; ;
                _serial.DataBits = 8;
                _serial.StopBits = StopBits.One;
                _serial.ReadTimeout = 4000;
                _serial.WriteTimeout = 800;
                _serial.Handshake = Handshake.None;
                // Replies are decoded as UTF-8 everywhere except in Test.
                _serial.Encoding = System.Text.Encoding.UTF8;

                // With "\r" as terminator, the "exit" that PutInCmdMode writes through WriteLine
                // goes out ending in a carriage return.
                _serial.NewLine = "\r";



                try
                {
                    _serial.Open();
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Open throws UnauthorizedAccessException when access to the port is denied,
                    // for example when another process holds it; that port is skipped.
                    continue;
                }
                catch (System.IO.IOException ex)
                {
                    // On an I/O error the port is closed, given three seconds to settle and opened
                    // once more; a second failure skips this port too and the next one is tried.
                    _serial.Close();
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(3000);
                    try
                    {
                        _serial.Open();
                    }
                    catch (System.IO.IOException)
                    {
                        continue;
                    }
                }

                // The handshake decides whether the port belongs to the unit. The first port that
                // passes ends the scan, with _serial left open on it.
                if (_serial.IsOpen)
                {
                    wifi_ok = PutInCmdMode();
                    if (wifi_ok)
                    {
                        Connected = true;
                        tempo_port_found_string = entryPort;
                        break;
                    }
                    else
                    {
                        if (_serial.IsOpen)
                        {
                            // A port that opened but failed the handshake is disposed, which also
                            // closes it.
                            _serial.Dispose();

                        }
                    }
                }
            }
            // The name stays empty when no candidate both opened and passed the handshake. The
            // shared object is then disposed and the field cleared before NoClockConnected is
            // returned.
            if (tempo_port_found_string.Equals(""))
            {
                _serial.Dispose();
                _serial = null;

                return Result.NoClockConnected;
            }
            else
                Connected = true;

            return Result.Ok;
        }

       

        /// <summary>
        /// Sends each string as one command ending in a carriage return, reopening the port first
        /// if it is closed, and reads no replies. CR and LF inside a string become spaces so one
        /// entry cannot split into two commands: "set a\r\nb" goes out as "set a  b" followed by
        /// "\r". Exceptions from Open or WriteLine reach the caller, and NewLine is left as "\n"
        /// for later reads.
        /// </summary>
        public void WritePort(List<string> sendList)
        {


            if (!_serial.IsOpen)
            {
                _serial.Open();
            }
            string strii;
            foreach (string str1 in sendList)
            {
                strii = str1.Replace('\n', ' ');
                strii = strii.Replace('\r', ' ');
                _serial.NewLine = "\r";
                _serial.WriteLine(strii);
                _serial.NewLine = "\n";
            }

        }

        /// <summary>
        /// Starts a foreground thread that puts the module in command mode and then sends the list,
        /// and returns the started thread so a caller can Join it. For each entry it writes one
        /// CR-terminated line and then reads two LF-terminated lines, which are only echoed to the
        /// console. The first failure shows a message and ends the thread, leaving the rest of the
        /// list unsent. The cursor is set back to the arrow and the finish message shown only after
        /// every entry has gone through.
        /// </summary>
        public Thread WriteDataToWifi(List<string> sendList)
        {
            Thread thread = new Thread(() =>
            {
                // With no port or a closed port, the thread ends without any message.
                if (_serial == null) return;
                if (_serial.IsOpen == true)
                {
                    // The module only accepts setup commands in command mode, so the handshake is
                    // repeated before writing even if OpenPort did it earlier; without it nothing
                    // is written.
                    if (!PutInCmdMode())
                    {
                        _owner.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            _owner.ShowMessage("No answer from unit\r");
                        }));
                        return;
                    }
                    // Each iteration captures its own entryUtput, so a message queued with
                    // BeginInvoke shows the command that failed, with its original CR and LF.
                    foreach (string entryUtput in sendList)
                    {
                        // CR and LF become spaces so the entry is sent as a single command line.
                        string utputt = entryUtput.Replace('\n', ' ');
                        utputt = utputt.Replace('\r', ' ');

                        //----------------------------------------
                        _serial.NewLine = "\r";
                        // A write that does not finish within the 800 ms write timeout raises
                        // TimeoutException; a closed port raises InvalidOperationException.
                        try
                        {
                            _serial.WriteLine(utputt);
                            Console.WriteLine("Skriver:" + utputt);
                        }
                        catch (TimeoutException)
                        {
                            _owner.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                _owner.ShowMessage("Error writing to unit\r" + entryUtput);
                            }));
                            return;
                        }
                        catch (ArgumentNullException)
                        {
                            _owner.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                _owner.ShowMessage("Error writing to unit\r" + entryUtput);
                            }));
                            return;
                        }
                        catch (InvalidOperationException)
                        {
                            _owner.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                _owner.ShowMessage("Error writing to unit\r" + entryUtput);
                            }));
                            return;
                        }
                        // Replies are split at LF. Each ReadLine waits up to the 4000 ms read
                        // timeout, so a silent unit costs up to four seconds before the message
                        // appears.
                        _serial.NewLine = "\n";
                        string inp ;
                        string inp1;
                        try
                        {
                            // Two lines are taken off the input for every command, keeping the
                            // next command's replies aligned with that command.
                            inp = _serial.ReadLine();
                            Console.WriteLine("Läser: " + inp);
                            inp1 = _serial.ReadLine();
                            Console.WriteLine("Läser: " + inp1);

                        }
                        catch (TimeoutException)
                        {
                            _owner.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                _owner.ShowMessage("No answer from unit\r" + entryUtput);
                            }));
                            return;
                        }
                        catch (System.IO.IOException)
                        {
                            _owner.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                _owner.ShowMessage("No answer from unit\r" + entryUtput);
                            }));
                            return;
                        }
                        //----------------------------------------
                    }

                    //-------------------------------
                    _owner.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // The worker cannot touch the window directly, so the cursor change and
                        // the final message are queued on the owner's dispatcher.
                        _owner.Cursor = Cursors.Arrow;
                    }));
                    //-------------------------------
                    

                    //---------------------------------
                    _owner.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        _owner.ShowMessage("Finished programming wifi\r");
                    }));
                    //-------------------------------
                }
            });
            // The thread is started before it is returned; a caller that needs the writes finished
            // must Join it.
            thread.Start();
            return thread;

        }

        /// <summary>
        /// Opens a fixed port with Latin-1 decoding, sends three "$" characters 300 ms apart, waits
        /// 600 ms, takes whatever has arrived with ReadExisting and closes the port. The local
        /// variable hides the field, so the port held in _serial is not touched.
        /// </summary>
        public void Test()
        {
                System.IO.Ports.SerialPort _serial;
                _serial = new System.IO.Ports.SerialPort();
                _serial.PortName = "COM12";
                _serial.BaudRate = 9600;
                _serial.Parity = Parity.None; ;
                _serial.DataBits = 8;
                _serial.StopBits = StopBits.One;
                _serial.ReadTimeout = 4000;
                _serial.WriteTimeout = 8000;
                _serial.Handshake = Handshake.None;

                // Encoding used by WB-SPP30H
                _serial.Encoding = System.Text.Encoding.Latin1;
                _serial.NewLine = "\r";

                _serial.Open();

                _serial.Write("$");
                Thread.Sleep(300);
                _serial.Write("$");
                Thread.Sleep(300);
                _serial.Write("$");


                Thread.Sleep(600);
                var reply = _serial.ReadExisting();
                _serial.Close();
                }

        /// <summary>
        /// Returns true when the module's replies show that it accepts commands, false otherwise.
        /// It first sends "exit" and waits 1.5 s, then sends "$$$" one character at a time with 200
        /// ms gaps and an 800 ms wait, and then classifies what has been buffered by that point.
        /// The checks run in order: a reply containing "CMD", a reply of exactly "$$$", or a reply
        /// of exactly "ERR:?-Cmd\r". Any other reply, an empty one included, gives false, and most
        /// paths leave NewLine as "\n".
        /// </summary>
        public bool PutInCmdMode()
        {
            // Invoke blocks until the UI thread has added the log line; when it is called from the
            // UI thread itself, it runs the delegate directly.
            _owner.Dispatcher.Invoke((Action)(() =>
            {
                _owner.Jan_listBox.Items.Add("1 PutInCmdMode " + _serial.PortName.Trim());
            }));
            if (_serial == null)
            {
                _owner.Dispatcher.Invoke((Action)(() =>
                {
                    _owner.Jan_listBox.Items.Add("2 _serial==NULL");
                }));
                return false;
            }
            Console.WriteLine("PutInCmdMode");
            // 14.2 - try catch because it chashed in some cases
            string inp="";
            // A failure while sending "exit" is only logged, and the "$$$" step runs regardless.
            // WriteLine appends the current NewLine, which is "\r" when called from OpenPort.
            try
            {
                _serial.WriteLine("exit");
                _owner.Dispatcher.Invoke((Action)(() =>
                {
                    _owner.Jan_listBox.Items.Add("3 Writes: exit");
                }));
                Console.WriteLine("SKriver: exit");
                // ReadExisting does not wait, so it takes only what arrived during the 1.5 s
                // pause, which clears that output before "$$$" is sent.
                Thread.Sleep(1500);
                inp = _serial.ReadExisting();
                _owner.Dispatcher.Invoke((Action)(() =>
                {
                    _owner.Jan_listBox.Items.Add("4 Reads: " + inp);
                }));
                Console.WriteLine("Läser: " + inp);
            }

            catch
            {
                _owner.Dispatcher.Invoke((Action)(() =>
                {
                    _owner.Jan_listBox.Items.Add("5 Exception");
                }));
            }
            try
            {
                // The three characters are written without a terminator. Only IOException and
                // TimeoutException are turned into false here; other exceptions reach the caller.
                _serial.Write("$");
                Console.WriteLine("Skriver: $");
                Thread.Sleep(200);
                _serial.Write("$");
                Console.WriteLine("Skriver: $");
                Thread.Sleep(200);
                _serial.Write("$");
                Console.WriteLine("Skriver: $");
                Thread.Sleep(800);
                _owner.Dispatcher.Invoke((Action)(() =>
                {
                    _owner.Jan_listBox.Items.Add("6 Writes: $$$");
                }));
            }
            catch (System.IO.IOException ex)
            {
                _owner.Dispatcher.Invoke((Action)(() =>
                {
                    _owner.Jan_listBox.Items.Add("7 IOException");
                }));
                return false;
            }
            catch (TimeoutException ex)
            {
                _owner.Dispatcher.Invoke((Action)(() =>
                {
                    _owner.Jan_listBox.Items.Add("8 TimeoutException");
                }));
                return false;
            }

            // read type

            _serial.NewLine = "\n";
            // From here on, replies are split at LF. After the 800 ms wait above, ReadExisting
            // returns the whole buffered reply to "$$$", which may span several lines.
            try
            {
               
                
                Thread.Sleep(10);
                inp = _serial.ReadExisting();
                Console.WriteLine("Q Läser: " + inp);
                _owner.Dispatcher.Invoke((Action)(() =>
                {
                    _owner.Jan_listBox.Items.Add("9 Reads:" + inp);
                }));
                Console.WriteLine("qq :" + inp);

                // One banner text triggers a second "$$$" and a single line read. That line then
                // replaces the buffered reply in the checks below, and a read that times out after
                // 4000 ms ends in false through the catch.
                if (inp.Contains("CMwifly-GSX"))
                {
                    _serial.Write("$");
                    Console.WriteLine("Skriver: $");
                    Thread.Sleep(200);
                    _serial.Write("$");
                    Console.WriteLine("Skriver: $");
                    Thread.Sleep(200);
                    _serial.Write("$");
                    Console.WriteLine("Skriver: $");
                    Thread.Sleep(800);
                    _owner.Dispatcher.Invoke((Action)(() =>
                    {
                        _owner.Jan_listBox.Items.Add("10 Writes: $$$");
                    }));
                    inp = _serial.ReadLine();
                    Console.WriteLine("Q Läser: " + inp);
                    _owner.Dispatcher.Invoke((Action)(() =>
                    {
                        _owner.Jan_listBox.Items.Add("11 Reads: " + inp);
                    }));

                }
            }

            catch (System.Exception e)
            {
                _owner.Dispatcher.Invoke((Action)(() =>
                {
                    _owner.Jan_listBox.Items.Add("12 Exception " + e);
                }));
                return false;
            }

            // The test is a substring match, so a buffer such as "exit\r\nCMD\r\n" counts.
            // Whatever has arrived since is read and dropped so that it is not taken as the reply
            // to the next command.
            if (inp.Contains("CMD"))
            {
                // Det verkar som vi svarar på fel rad om vi har fler än en nu
                // plockar bara de som kommer i sista....
                inp = _serial.ReadExisting();
                Console.WriteLine("Läser: " + inp);
                _owner.Dispatcher.Invoke((Action)(() =>
                {
                    _owner.Jan_listBox.Items.Add("13 Reads: " + inp);
                }));
                return true;
            }

            if (String.Compare(inp, "CMD\r\n") == 0)
            {
                inp = _serial.ReadExisting();// solution for IT-940
                Console.WriteLine("Läser CMDrn: " + inp);
                _owner.Dispatcher.Invoke((Action)(() =>
                {
                    _owner.Jan_listBox.Items.Add("14 Reads: CMDrn " + inp);
                }));
                return true;
            }

            // This case applies when the reply is exactly the three characters that were sent. A
            // bare CR is written and two LF-terminated lines are read, and the second must contain
            // "<4." for true: a line holding "<4.00>" passes, while one holding "<2.30>" does not.
            if (String.Compare(inp, "$$$") == 0)
            {
                _serial.NewLine = "\r";
                _serial.WriteLine("");

                Console.WriteLine("Skriver: (nyrad)");
                _owner.Dispatcher.Invoke((Action)(() =>
                {
                    _owner.Jan_listBox.Items.Add("15 Reads: $$$");
                }));
                _serial.NewLine = "\n";
                // now lets read the rest of it so it does not end up in the wrong comand

                // Modul och version
                try
                {
                    // TimeoutException and IOException both derive from SystemException, so a
                    // silent unit or a port error here gives false.
                    inp = _serial.ReadLine();
                    Console.WriteLine("A Läser: " + inp);
                    _owner.Dispatcher.Invoke((Action)(() =>
                    {
                        _owner.Jan_listBox.Items.Add("16 Reads: " + inp);
                    }));
                    inp = _serial.ReadLine();
                    Console.WriteLine("B Läser: " + inp);
                    _owner.Dispatcher.Invoke((Action)(() =>
                    {
                        _owner.Jan_listBox.Items.Add("17 Reads: " + inp);
                    }));

                }
                catch (SystemException e)
                {
                    _owner.Dispatcher.Invoke((Action)(() =>
                    {
                        _owner.Jan_listBox.Items.Add("18 SystemException");
                    }));
                    return false;
                }




                if (inp.Contains("<4."))//ok
                {
                    Console.WriteLine("Läser: " + inp);
                    _owner.Dispatcher.Invoke((Action)(() =>
                    {
                        _owner.Jan_listBox.Items.Add("19 Reads: " + inp);
                    }));
                    return true;
                }



                Console.WriteLine("Modem?");
                _owner.Dispatcher.Invoke((Action)(() =>
                {
                    _owner.Jan_listBox.Items.Add("20 Modem? ");
                }));
                return false;
            }

            // When the reply is exactly this error line, both buffers are emptied, "get mac" is
            // sent and two lines are read to consume its reply before true is returned. These
            // reads are outside any try, so a timeout after 4000 ms reaches the caller as an
            // exception.
            if (String.Compare(inp, "ERR:?-Cmd\r") == 0)
            {
                _serial.DiscardInBuffer();
                _serial.DiscardOutBuffer();
                _serial.NewLine = "\r";
                _serial.WriteLine("get mac");
                Console.WriteLine("Skriver: get mac");
                _serial.NewLine = "\n";
                inp = _serial.ReadLine();
                Console.WriteLine("Läser: " + inp);
                inp = _serial.ReadLine();
                Console.WriteLine("Läser: " + inp);
                _owner.Dispatcher.Invoke((Action)(() =>
                {
                    _owner.Jan_listBox.Items.Add("21 Allready in CMD mode");
                }));
                return true; // allready in cmdmode
            }


            Console.WriteLine("Nada");
            _owner.Dispatcher.Invoke((Action)(() =>
            {
                _owner.Jan_listBox.Items.Add("22 Nada");
            }));
            return false;
        }

        /// <summary>
        /// Writes one command ending in CR, then sets NewLine back to "\n" so the reads that
        /// follow, through ReadWifiLine or ReadLine, split replies at LF. Write errors reach the
        /// caller.
        /// </summary>
        void WriteWifiLine(string wifiutstring)
        {
            _serial.NewLine = "\r";
            _serial.WriteLine(wifiutstring);
            _serial.NewLine = "\n";
        }

        /// <summary>
        /// Reads one LF-terminated line and turns CR and LF into spaces before trimming, so
        /// "SSID=abc\r" becomes "SSID=abc". Any exception, a 4000 ms timeout included, yields an
        /// empty string instead. In read_data_from_wifi, therefore, only the direct
        /// _serial.ReadLine calls can raise TimeoutException.
        /// </summary>
        string ReadWifiLine (string optionalstr = "")
        {
            string inp = "";
            try
            {
                inp = _serial.ReadLine();
                inp = inp.Replace('\r', ' ');
                inp = inp.Replace('\n', ' ');
                inp = inp.Trim();
             }
            catch
            {
            }
            return inp;
        }

        /// <summary>
        /// String fields filled by read_data_from_wifi from the module's replies. The struct is
        /// passed by ref, so fields written before an early return stay written and the rest keep
        /// the caller's values.
        /// </summary>
        public struct WifiData
        {
            public string mac;
            public string wifiver;
            public string firmw;
            public string unit_sys_time;
            public String SSID;
            public String connected;
            public String chan;
            public string Mode;
            public string DHCP;
            public string sig_strength;
            public String IPADDR;
            public string ipval;
            public String PASSPHRASE;
            public String NETMASK;
            public String GATEWAY;
            public String remoteport;
            public String remotehost;
            public String NTPSERVER;
            public String PORTNUMBER;
            public String Prod_id;
            public String itidzon;
            public String battlevel;
            public String DNSSERVER;
        };

        /// <summary>
        /// Reads the settings by sending a fixed series of commands and taking reply lines by
        /// position: each command is followed by a set number of reads, some kept and the rest
        /// dropped. A reply with one line more or fewer than expected shifts every later field, so
        /// the read counts must match what the module sends. The module must already accept
        /// commands, as after PutInCmdMode. The series ends with "exit", followed by two queries
        /// whose replies end in CR.
        /// </summary>
        public void read_data_from_wifi(ref WifiData data)
        {


            string inp;
            String signalstring = "";
            String ssidstring = "";
            String ipstring = "";
            string dnsserverstring = "";

            // No port exists before a successful OpenPort, so a message is queued and nothing is
            // read.
            if (_serial == null)
            {
                _owner.Dispatcher.BeginInvoke((Action)(() =>
                {
                    _owner.ShowMessage("Can't connect to port. Port does not exist.\r");
                }));
                return;
            }

            // 14.8 reading mac and version data

            try
            {
                // A closed port or an I/O error on this first write is ignored and reading goes
                // on; only a write timeout stops here.
                WriteWifiLine("get mac");
            }
            catch (System.InvalidOperationException ex)
            {
            }
            catch (System.IO.IOException ex)
            {
            }
            catch (TimeoutException ex)
            {
                _owner.Dispatcher.BeginInvoke((Action)(() =>
                {
                    _owner.ShowMessage("No answer from unit\r");
                }));
                return;
            }
            // Ungefär så här kan det se ut i Tera Term....
            //000208013553
            //CMD
            //get mac
            //Mac Addr = 00:06:66:6D:50:B7
            //get mac
            //Mac Addr = 00:06:66:6D:50:B7
            try
            {
               // The first line read is dropped. The second goes through FetchStringAfter with "="
               // into data.mac.
               inp = ReadWifiLine("");
                inp = ReadWifiLine("");
                inp = MyExtensions.FetchStringAfter(inp, "=");
                data.mac = inp;


                // The first reply line to "ver" is stored whole. From the second line, the text
                // from "Ver" up to the first comma becomes firmw, so "x Ver 1.2, y" gives "Ver
                // 1.2". Without "Ver" or a comma, IndexOf returns -1 and Substring or Remove
                // throws ArgumentOutOfRangeException, which is reported below as a communication
                // error.
                WriteWifiLine("ver");
                inp = ReadWifiLine("");
                data.wifiver = inp;
                inp = ReadWifiLine("");

                int idx = inp.IndexOf("Ver");
                inp = inp.Substring(idx);
                idx = inp.IndexOf(",");
                inp = inp.Remove(idx);
                data.firmw = inp;

                // Two lines are taken after "time" and two after "show t t"; the last of these
                // goes through FetchStringAfter with "=" into unit_sys_time.
                WriteWifiLine("time");
                inp = ReadWifiLine(""); //OK

                inp = ReadWifiLine("");
                WriteWifiLine("show t t");
                inp = ReadWifiLine("");
                inp = ReadWifiLine("");
                inp = MyExtensions.FetchStringAfter(inp, "=");
                data.unit_sys_time = inp;


                /***** Ungefär så här ser rs232 protokollet ut ************** 
                 time
                 RTC=FRI,23,AUG,2013 15:15:04   time
                 RTC=FRI,23,AUG,2013 15:15:04   show t t
                 RTC=FRI,23,AUG,2013 15:15:04
                 
                 
                 Ver 4.41 11/21/2012 
                 Mac Addr=00:06:66:6D:50:B7
                 Reg Domain=0x0
                 RTC=FRI,23,AUG,2013 15:15:04
                 SPI Flash Size=65 KBytes
                 *************************/
                inp = _serial.ReadLine();
                // The rest of this reply is dropped with raw ReadLine calls, which, unlike
                // ReadWifiLine, let a timeout reach the TimeoutException handler.
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();




                // After "show net", the echo line is dropped. Then the SSID, the channel, a status
                // line, a skipped line and a second status line are read in that order.
                WriteWifiLine("show net");
                inp = _serial.ReadLine();
                ssidstring = ReadWifiLine("");
                ssidstring = MyExtensions.FetchStringAfter(ssidstring, "=");
                data.SSID = ssidstring;

                String strchan = ReadWifiLine("");
                // Only the value after "=" of the channel line is shown.
                strchan = MyExtensions.FetchStringAfter(strchan, "=");
                String straddrgood = ReadWifiLine("");
                inp = _serial.ReadLine();
                String strdhcpres = ReadWifiLine("");

                // Connected is "YES" only when both status lines contain "OK", and only then is
                // the channel text built, so "11" gives ",on channel 11". Otherwise data.chan
                // keeps its earlier value.
                if ((straddrgood.Contains("OK")) && (strdhcpres.Contains("OK")))
                {
                    data.connected = "YES";
                    data.chan = ",on channel " + strchan;
                }
                else
                {
                    data.connected = "NO";
                }

                inp = ReadWifiLine("");
                inp = MyExtensions.FetchStringAfter(inp, "=");
                data.Mode = inp;
                /***** Ungefär så här ser rs232 protokollet ut ************** 
                 show net
                 SSID=roving
                 Chan=1
                 Bssid=00:00:00:00:00:00   (inmatad html)
                 Addr=192.168.1.101
                 Gateway=192.168.1.1
                 OK
                 IpR=0x01
                 OK
                 *************************/

                inp = ReadWifiLine("");
                inp = MyExtensions.FetchStringAfter(inp, "=");
                // Only the part before the first comma is kept, so "ON,2" gives "ON"; without a
                // comma the value stays whole.
                int dhcpEnd = inp.IndexOf(",");
                if (dhcpEnd != -1) inp = inp.Remove(dhcpEnd); // 14.9 lade in index of om dhcp = on, en,2sec
                data.DHCP = inp;



                // ungefär så här ser det ut i verser 4_41
                // SSID=roving1
                // Join=1
                // NetMode=Infrastructure
                // Channel=11
                // Chan=11
                // Chan1=11
                // Chan2=11
                // Bssid=00:06:66:6d:50:b7   *******************


                inp = _serial.ReadLine();
                // These three reads drop the remaining lines of the "show net" reply.
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();

                // The echo is dropped, and the value from the next line is stored as sig_strength.
                WriteWifiLine("show rssi");
                inp = _serial.ReadLine();
                signalstring = ReadWifiLine("");
                signalstring = MyExtensions.FetchStringAfter(signalstring, "=");
                data.sig_strength = signalstring;

                /***** Ungefär så här ser rs232 protokollet ut ************** 
                 show rssi
                 Rssi=-66dbm
                 OK
                 *************************/

                WriteWifiLine("get ip a");
                // After the echo of "get ip a", the reply line is stored whole in both IPADDR and
                // ipval without FetchStringAfter, so any "name=" prefix stays in.
                inp = _serial.ReadLine();
                ipstring = ReadWifiLine("");
                data.IPADDR = ipstring;
                data.ipval = ipstring;
                /***** Ungefär så här ser rs232 protokollet ut ************** 
                 get ip a
                 IpAddr=0x00000000
                 OK
                 *************************/

                WriteWifiLine("get wlan");
                // The SSID is read again here and replaces the value taken from "show net"; seven
                // lines are then dropped before the passphrase line.
                inp = _serial.ReadLine();
                ssidstring = ReadWifiLine("");
                ssidstring = MyExtensions.FetchStringAfter(ssidstring, "=");
                data.SSID = ssidstring;

                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();

                // 14.9 This command will return Passphrase field if the WiFi Security Type is WPA1 or WPA2 (WPA1 is WPA-PSK)
                inp = ReadWifiLine("");
                inp = MyExtensions.FetchStringAfter(inp, "=");
                data.PASSPHRASE = inp;
                // Two more lines of the "get wlan" reply are dropped.
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                /***** Ungefär så här ser rs232 protokollet ut ************** 
                 get wlan
                 Learn=1
                 Prompt=the top 128 bits of a 256-bit value used to derive the PMK
                 OK
                 *************************/

                WriteWifiLine("get ip");
                // Two lines are dropped after "get ip", before the DHCP line.
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = ReadWifiLine("");
                // This overwrites the DHCP value taken from "show net" with the part after "=".
                inp = MyExtensions.FetchStringAfter(inp, "=");
                data.DHCP = inp;
                // One line is skipped; NETMASK and then GATEWAY are read from the two lines that
                // follow.
                inp = _serial.ReadLine();
                inp = ReadWifiLine("");
                inp = MyExtensions.FetchStringAfter(inp, "=");
                data.NETMASK = inp;

                /***** Ungefär så här ser rs232 protokollet ut ************** 
                 get ip
                 DHCP=1
                 IP=0.0.0.0:2000
                 ARPTBL=5
                 OPENTIMEOUT=0
                 OK
                 Flags=0x640
                 *************************/
                inp = ReadWifiLine("");
                inp = MyExtensions.FetchStringAfter(inp, "=");
                data.GATEWAY = inp;
                inp = ReadWifiLine("");
                inp = MyExtensions.FetchStringAfter(inp, "=");



                int hostEnd = inp.IndexOf(":");
                data.remoteport = MyExtensions.FetchStringAfter(inp, ":");
                data.remotehost = inp.Substring(0, hostEnd);

                /***** Ungefär så här ser rs232 protokollet ut ************** 
                 get ip
                 NETMASK=255.255.255.0
                 GATEWAY=192.168.1.1
                 HOST=1.1.1.1:514
                 REMOTE=0
                 DNS=
                 OK
                 *************************/

                inp = _serial.ReadLine();
                // Five lines left from the "get ip" reply are dropped.
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();


                WriteWifiLine("get time");
                // Two lines are dropped after "get time", before the server line.
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = ReadWifiLine("");
                inp = MyExtensions.FetchStringAfter(inp, "=");
                // The server line is split like the host line: the text before the first colon
                // becomes NTPSERVER, and FetchStringAfter with ":" gives PORTNUMBER. A missing
                // colon makes Remove(-1) throw ArgumentOutOfRangeException.
                int serverEnd = inp.IndexOf(":");
                data.NTPSERVER = inp.Remove(serverEnd);
                inp = MyExtensions.FetchStringAfter(inp, ":");
                data.PORTNUMBER = inp;
                // The value from this line goes to Convert.ToInt16, whose range is -32768 to
                // 32767, so "40000" throws OverflowException and "abc" throws FormatException.
                inp = ReadWifiLine("");
                inp = MyExtensions.FetchStringAfter(inp, "=");
                // The next value must parse as a 16-bit number; a non-number is shown as a
                // communication error below.
                Convert.ToInt16(inp);
                WriteWifiLine("get opt deviceid");

                // Three lines are dropped before the device id line, whose value becomes Prod_id.
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = ReadWifiLine("");
                inp = MyExtensions.FetchStringAfter(inp, "=");
                data.Prod_id = inp;
                /***** Ungefär så här ser rs232 protokollet ut ************** 
                 get opt deviceid
                 Product=clock
                 OK
                 *************************/

                inp = _serial.ReadLine();
                // Four leftover lines are dropped before "get dns" is sent.
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                WriteWifiLine("get dns");
                // The echo is dropped, the DNS value kept and three further lines dropped.
                inp = _serial.ReadLine();
                dnsserverstring = ReadWifiLine("");
                dnsserverstring = MyExtensions.FetchStringAfter(dnsserverstring, "=");
                data.DNSSERVER = dnsserverstring;
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();

                WriteWifiLine("get sys");
                // The whole "get sys" reply, eleven lines, is dropped. Then "exit" is sent and two
                // lines consumed, so these lines are not read as replies to the queries below.
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
                WriteWifiLine("exit");
                inp = _serial.ReadLine();
                inp = _serial.ReadLine();
            }
            catch (Exception ex) when (ex is ArgumentOutOfRangeException || ex is FormatException || ex is OverflowException)
            {
                // Index, format and overflow errors from the steps above all end as a
                // communication error. Exception types not caught here leave the method.
                _owner.Dispatcher.BeginInvoke((Action)(() =>
                {
                    _owner.ShowMessage("Communication error\r");
                }));
                return;
            }
            catch (TimeoutException ex)
            {
                _owner.Dispatcher.BeginInvoke((Action)(() =>
                {
                    _owner.ShowMessage("No answer from unit\r");
                }));
                return;
            }
            catch (System.IO.IOException ex)
            {
                _owner.Dispatcher.BeginInvoke((Action)(() =>
                {
                    _owner.ShowMessage("Can't connect to port. Port does not exist.\r" + _serial.PortName);
                }));
                return;
            }
            catch (System.InvalidOperationException ex)
            {
                _owner.Dispatcher.BeginInvoke((Action)(() =>
                {
                    _owner.ShowMessage("Can't connect to port. Port does not exist.\r" + _serial.PortName);
                }));
                return;
            }
            //------------Interchange time message
            try
            {
                // NewLine is "\r" before and after the write, so the reply below is read up to a
                // carriage return rather than up to LF.
                _serial.NewLine = "\r";
                _serial.WriteLine("?PIC?TZ");
                _serial.NewLine = "\r";
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.IO.IOException || ex is TimeoutException)
            {
                _owner.Dispatcher.BeginInvoke((Action)(() =>
                {
                    _owner.ShowMessage("Can't connect to port. Port does not exist.\r" + _serial.PortName);
                }));
                return;
            }

            try
            {
                // The reply, with CR and LF turned into spaces and then trimmed, becomes itidzon.
                inp = _serial.ReadLine();
                inp = inp.Replace('\r', ' ');
                inp = inp.Replace('\n', ' ');
                inp = inp.Trim();
                data.itidzon = inp;

            }
            catch
            {
                // Any failure of the first read leads to a 1 s pause and one resend. The resend
                // itself is outside any try, and a second failed read shows a message and returns
                // with itidzon unchanged.
                Thread.Sleep(1000);
                _serial.NewLine = "\r";
                _serial.WriteLine("?PIC?TZ");
                _serial.NewLine = "\r";
                try
                {
                    inp = _serial.ReadLine();
                    inp = inp.Replace('\r', ' ');
                    inp = inp.Replace('\n', ' ');
                    inp = inp.Trim();
                    data.itidzon = inp;
                }
                catch
                {
                    _owner.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        _owner.ShowMessage("No answer from unit\r");
                    }));
                    return;
                }
            }
            //------------Interchange bat level message
            try
            {
                _serial.NewLine = "\r";
                // This query follows the same send, read and single-retry pattern as the query
                // above.
                _serial.WriteLine("?PIC?BL");
                _serial.NewLine = "\r";
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.IO.IOException || ex is TimeoutException)
            {
                _owner.Dispatcher.BeginInvoke((Action)(() =>
                {
                    _owner.ShowMessage("Can't connect to port. Port does not exist.\r" + _serial.PortName);
                }));
                return;
            }
            try
            {
                inp = _serial.ReadLine();
                inp = inp.Replace('\r', ' ');
                inp = inp.Replace('\n', ' ');
                inp = inp.Trim();
                // The reply gets " mV" appended, so "3300" gives "3300 mV".
                data.battlevel = inp + " mV";
                // A reply of four 0xFF bytes, which the port's UTF-8 decoding turns into four
                // replacement characters, is shown as "Not set" rather than as a voltage.
                if (inp == "\uFFFD\uFFFD\uFFFD\uFFFD")
                    data.battlevel = "Not set";
            }
            catch
            {
                Thread.Sleep(1000);
                _serial.NewLine = "\r";
                _serial.WriteLine("?PIC?BL");
                _serial.NewLine = "\r";
                try
                {
                    inp = _serial.ReadLine();
                    inp = inp.Replace('\r', ' ');
                    inp = inp.Replace('\n', ' ');
                    inp = inp.Trim();
                    data.battlevel = inp + " mV";
                    if (inp == "\uFFFD\uFFFD\uFFFD\uFFFD")
                        data.battlevel = "Not set";
                }
                catch
                {
                    _owner.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        _owner.ShowMessage("No answer from unit\r");
                    }));
                    return;
                }
            }

            // Om inge inställningar.... Dvs default åtskilliga nollställs av denna roving1
            if (data.SSID == "roving1")
            {
                // When the SSID read back equals this literal, several fields are replaced by
                // fixed values. The SSID becomes empty, and the NTP server, remote host and port,
                // product id and DHCP get the literals below; all other fields keep what was read.
                data.SSID = "";
                data.NTPSERVER = "192.36.144.22";
                data.remotehost = "1.1.1.1";
                data.remoteport = "514";
                data.Prod_id = "SELDATIX_WIFI_clock";
                data.DHCP = "ON";
            }
        }  // end read_data_from_wifi void

        //---------------------------------------------------------
        //RN-131 unloaded
        //---------------------------------------------------------
        public void RN131_Unloaded()
        {
            bool isOpen;
            if (_serial != null)

                isOpen = _serial.IsOpen;

        }       
        /// <summary>
        /// This method resets clock data to the factory default.
        /// </summary>
        public void WifiDefault()
        {
            // Blocks the calling thread for more than ten seconds: the joined write, then two
            // five-second pauses. The joined worker calls PutInCmdMode, whose Dispatcher.Invoke
            // waits for the owner's UI thread, so this method has to run off that thread for Join
            // to return.
            List<string> Default_Comstring = new List<string>();
            // A closed port is reopened. If access is denied, the port is disposed and closed,
            // messages are pumped, a 3 s pause follows and one more Open is tried; a failure of
            // that attempt reaches the caller.
            if (!_serial.IsOpen)
            {
                try
                {
                    _serial.Open();
                }
                catch (UnauthorizedAccessException ex)
                {
                    _serial.Dispose();
                    _serial.Close();
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(3000);
                    _serial.Open();
                }
            }
            // Both buffers and any text already received are cleared, so old output is not read as
            // the reply to the commands below.
            _serial.DiscardInBuffer(); // 14.8 Töm in buffern
            _serial.DiscardOutBuffer();
            _serial.ReadExisting(); // Töm

            // The list holds one command. WriteDataToWifi sends it after its own command-mode
            // handshake and reads two reply lines.
            Default_Comstring.Add("#PIC#");
            // WriteDataToWifi runs on its own thread, so it is joined to let it finish before this
            // method writes on the same port; the five second pause follows.
            WriteDataToWifi(Default_Comstring).Join(); // write and reset

            Thread.Sleep(5000);

            // After the five-second pause, this command goes out directly on the port with a CR
            // terminator. NewLine is then set back to "\n", and a further five seconds pass before
            // the method returns.
            _serial.NewLine = "\r";
            _serial.WriteLine("BITF=~~~~");
            _serial.NewLine = "\n";
            Thread.Sleep(5000);
        }
    }
}
