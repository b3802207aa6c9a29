using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Threading;
using System.Media;
using System.IO;
using System.IO.Ports;
using System.Drawing;
using System.Management;
using System.Xml.Serialization;
using Commons;

namespace ConfigControls
{
    /// <summary>
    /// The host form drives this control only through its public events and methods. Start must run
    /// after the Get* handlers are attached, because the address and array fields below keep their
    /// defaults of zero or null until then.
    /// </summary>
    public class CControls : UserControl
    {
        public delegate void TMendEDIT();                                           //делегат для окончания редактирования таблицы значений в главной форме
        public delegate void ModifyArrayofCol();                                    //делегат вызова новых заначений таблицы с именами входных сигналов
        public delegate string GetTvalues(int index);                               //делегат получения значений из свойств Tvalues
        public delegate void SetTvalues(int index, string Str);                     //делегат задания значений свойствам Tvalues и View
        public delegate void DevChange(string curdev);                              //делегат смены прибора
        public delegate void MOD_DATE(string date,string version,string counter);   //делегат вывода даты модификации в окно группы
        public delegate void ADV(bool AD);                                          //делегат изменения ширины окна главной формы при смене отображения окна "Дополнительно"
        public delegate void Block();                                               //делегат блокировки окна приложения
        public delegate void Unblock();                                             //делегат разблокировки
        public delegate void KEYERRORCH();                                          //делегат вызова окна подтверждения изменения таблицы при открытии конфигурации
        public delegate void CHANGESTATUS();                                        //делегат изменения статусной строки
        public delegate void ClrTab();                                              //делегат сброса таблицы без затирания имен входных сигналов
        public delegate void TOP_STATUS(string filename);                           //делегат изменения строки заголовка при изменении конфигурации
        public delegate void CORRE(bool core);                                      //делегат обработки изменения настройки корректности
        public delegate void SHOWHELP(bool HelpStatus);                             //делегат изменения кнопки help для вызова режима помощи
        public delegate void PRELOADACTIVATE();                                     //делегат появления кнопки помощи для вывода окна Preload
        public delegate void PatchIt();                                             //делегат вывода или изменения патча
        public delegate void UpdAllComplete();                                      //делегат завершения записи настроек во все приборы
        public delegate int ModbusSpeed();                                          //делегат получения скорости связи по модбасу
        //интерфейсы с вне для пользования, контейнерами и их сегментами
        public delegate uint[] GetDevInf();                                         //вывод информации о приборе
        public delegate byte[] GetEEP();                                            //вывод массива eeprom
        public delegate void SetEEP(byte[] EEP);                                    //закачка загрузочного массива eeprom
        public delegate uint[] GetDevelop();                                        //вывод массива скрытых параметров
        public delegate uint[] GetEmpty();                                          //вывод массива пустот
        public delegate byte[] GetVersion();                                        //вывод массива версий ПО

        /// <summary>
        /// Ответ прибора и строка ошибки
        /// </summary>
        public struct Bytes_and_Message
        {
            /// <summary>
            /// Holds the raw reply: three header bytes, then the data from index 3, then two CRC
            /// bytes. It is null when the device did not answer or when every try failed the CRC
            /// check.
            /// </summary>
            public byte[] bytes;
            /// <summary>
            /// Holds an empty string when the exchange went well. Otherwise it holds a text that
            /// starts with an [E..] code, which the progress handlers put into the status line.
            /// </summary>
            public string message;
        }

        /// <summary>
        /// Raised with the plain address as text, or with "0" for the entry marked "(*)". It is not
        /// raised while Start fills and selects the address list.
        /// </summary>
        public event DevChange DeviceChange; 
        public event Block Blocker;
        /// <summary>
        /// Its return value is the baud rate used only for the Modbus wake-up frame in
        /// ConnectButton_Click. When no handler is attached, 9600 is used.
        /// </summary>
        public event ModbusSpeed MdSpeed;
        /// <summary>
        /// Raised when the pointer enters the read, open, write or save buttons, but not when
        /// running on Mono.
        /// </summary>
        public event TMendEDIT TM_end_EDIT;
        public event MOD_DATE ModifyDate;
        public event ADV SHOW_ADV;
        /// <summary>
        /// Raised together with TM_end_EDIT only when the pointer enters the write and save
        /// buttons.
        /// </summary>
        public event KEYERRORCH KEY_CH;
        /// <summary>
        /// Raised after each change to status_string's text or colour, so the host can show the new
        /// status.
        /// </summary>
        public event CHANGESTATUS OnStatusChange;
        public event SHOWHELP SHOW_HELP;
        public event PRELOADACTIVATE SHOW_PRELOAD;
        /// <summary>
        /// Its handler must return at least nine values, in the order Start copies them into
        /// MinEEP, amountOfDevices and the A_* layout addresses.
        /// </summary>
        public event GetDevInf GetDeviceInfo;
        /// <summary>
        /// The array it returns becomes the local memory image. Its length minus one becomes
        /// MaxEEP, and it is fetched again before each save and write, so table edits in the host
        /// are included.
        /// </summary>
        public event GetEEP GetEEPROM;
        /// <summary>
        /// Returns the addresses that Configure_DoWork and Verification_DoWork leave out of their
        /// blocks unless Advanced mode is on.
        /// </summary>
        public event GetDevelop GetDevelopBytes;
        /// <summary>
        /// Returns the addresses that XmlFileBorders treats as outside the image. It is fetched
        /// again before saves and writes.
        /// </summary>
        public event GetEmpty GetEmptyBytes;
        /// <summary>
        /// Returns the supported version values. Files and devices are accepted only when they
        /// match one of them, and Save tags new files with the last one.
        /// </summary>
        public event GetVersion GetVersionBytes;
        /// <summary>
        /// Hands the memory image back to the host after a file load or a successful read, so the
        /// host can rebuild its table from it.
        /// </summary>
        public event SetEEP SetEEPROM;
        //буфер конфигурации
        string openfilename = "";
        /// <summary>
        /// The device address as text. byte.Parse turns it into the address byte of every request,
        /// so it must hold a number from 0 to 255. It holds "126" when the entry marked "(*)" is
        /// selected.
        /// </summary>
        string currentdevice = "";
        /// <summary>
        /// Counts the answering devices in one search. It is reset when a search starts and read by
        /// DetectionFinalize for the final status text.
        /// </summary>
        uint devicesfound = 0;
        /// <summary>
        /// Turns the write button into the patch chain and, in OnPatcher, hides the read and file
        /// buttons. It starts false.
        /// </summary>
        bool patcher = false;
        /// <summary>
        /// Set by UpdateAll so that Verification_RunWorkerCompleted moves on to the next found
        /// address after each verified write. A failed open, counter read, write or verification
        /// clears it.
        /// </summary>
        bool updAll = false;
        /// <summary>
        /// The shared status line. Handlers set its Text and ForeColor and then raise
        /// OnStatusChange so the host shows the change.
        /// </summary>
        public Commons.CommonS.Status status_string;
        //MINEEP,MAXEEP,KEYS,CONFIGS_COUNTER
        uint MinEEP, MaxEEP;
        /// <summary>
        /// The local copy of the device memory, indexed by device address. Reads, file loads and
        /// the version and counter steps write into it, and Configure sends it.
        /// </summary>
        byte[] EEPROM = null;
        uint[] EmptyBytes = null;
        uint[] DevelopBytes = null;
        byte[] VersionBytes = null;
        /// <summary>
        /// The highest address polled in a search. The address list holds amountOfDevices + 1
        /// entries, and every loop over the list indexes it from 0 up to this value.
        /// </summary>
        byte amountOfDevices;
        //A_DAY,A_MONTH,A_YEAR,A_VERSION,A_1stKey,A_LastKeyByte,A_configs_counter
        uint A_day, A_month, A_year, A_version, A_1stKey, A_LastKeyByte, A_configs_counter;
        //имя программы,версия приложения
        public string progname, version;
        //about
        IntPtr AboutHandle = new IntPtr();
        /// <summary>
        /// True while the About window is open. Help_Closed clears it, and while it is set
        /// About_Click brings the existing window forward instead of making a new one.
        /// </summary>
        bool AboutShow = false;
        //factory
        bool Factory = false;
        //advanced
        bool Advanced = false;
        /// <summary>
        /// The largest number of bytes in one read or write request. It is static, so all instances
        /// share it.
        /// </summary>
        static uint byteRate=192;
        /// <summary>
        /// True while a device search runs. A second click on the search button then stops the
        /// search instead of starting another.
        /// </summary>
        bool DeviceAddrCLICKED = false;
        /// <summary>
        /// Keeps SelectD_AddressComboBox_SelectedIndexChanged from raising DeviceChange while Start
        /// sets the first selection.
        /// </summary>
        bool JustStarted=true;

        //инициализация
        public CControls() 
        {            
            InitializeComponent();
            // Read, write and search stay disabled until a port is picked.
            // ComboBoxPorts_SelectedIndexChanged enables all three; ManageObject enables only the
            // search button.
            ConnectButton.Enabled = false;
            MakeButton.Enabled = false;
            DeviceAdressButton.Enabled = false;
        }

        //инициализация компонентов глобальных переменных
        public void Start() 
        {            
            // Each Get* handler is optional, and a missing one leaves its field at null or zero.
            // XmlFileBorders, DeveloperSettings and the version checks later walk EmptyBytes,
            // DevelopBytes and VersionBytes with foreach, so those handlers must be attached
            // before Start.
            if (GetEEPROM != null)
            {
                EEPROM = GetEEPROM();
                // MaxEEP is the last valid index of the array; for example, a 2048-byte array
                // gives 2047.
                MaxEEP = (uint)(EEPROM.Length - 1);
            }
            if (GetDevelopBytes != null)
            {
                DevelopBytes = GetDevelopBytes();
            }
            if (GetEmptyBytes != null)
            {
                EmptyBytes = GetEmptyBytes();
            }
            if (GetVersionBytes != null)
            {
                VersionBytes = GetVersionBytes();
            }
            if (GetDeviceInfo != null)
            {
                //minEEP,amountOfDevices,Aday,Amonth,Ayear,AVErsion,A1stKey,ALastKeyByte,Aconfigs_counter             
                uint[] buf = GetDeviceInfo();
                // The returned array must hold at least nine values. The device count at index 1
                // is cast to byte, so only its low eight bits are kept.
                MinEEP = buf[0];
                amountOfDevices = (byte)buf[1];
                A_day = buf[2];
                A_month = buf[3];
                A_year = buf[4];
                A_version = buf[5];                
                A_1stKey = buf[6];
                A_LastKeyByte = buf[7];
                A_configs_counter = buf[8];
            }
            // The address list holds one entry per address 0..amountOfDevices, so list index
            // equals address; DetectionFinalize, UpdateAll and the all-devices loop index the list
            // by address and depend on this.
            for (int adr = 0; adr <= amountOfDevices; adr++)
            {
                SelectD_AddressComboBox.Items.Add(adr.ToString());
            }
            // Selecting index 0 runs SelectD_AddressComboBox_SelectedIndexChanged, which sets
            // currentdevice to "0". JustStarted is still true here, so DeviceChange is not raised.
            SelectD_AddressComboBox.SelectedIndex = 0;
            // Reads the correctness setting from settings.xml and passes it to CorrCha before the
            // port list is built.
            XMLSettingsWork();                             

            // Fills the port list. If it selects a port, ComboBoxPorts_SelectedIndexChanged runs
            // and enables the read, write and search buttons.
            COM_Ports_Refresh();
            // Adjusts the layout. It reads this.Tag, so the host must set Tag before calling
            // Start.
            OnPatcher();

            // From here on, changing the address selection raises DeviceChange.
            JustStarted = false;
        }
        #region Открытие XML-ФАЙЛА
        /// <summary>
        /// Сохранение файла XML под новым именем
        /// </summary>
        public void SaveXMLButton_Click(object sender, EventArgs e)
        {
            // Both arrays are fetched again from the host before the dialog opens, so the file
            // gets the current table edits and empty list.
            if (GetEmptyBytes != null)
            {
                EmptyBytes = GetEmptyBytes();
            }
            if (GetEEPROM != null)
            {
                EEPROM = GetEEPROM();
            }
            // The method is public and checks the button's Enabled state itself. A direct call
            // while an exchange has the buttons disabled only refreshes the arrays and saves
            // nothing.
            if (SaveXMLButton.Enabled)
            {
                if (openfilename != "")
                {
                    // Only the last part of the path is kept, so the dialog suggests the name of
                    // the current file in its own folder.
                    char[] del = new char[] { '\\', '/' };
                    string[] openxmlname1 = openfilename.Split(del, StringSplitOptions.RemoveEmptyEntries);
                    saveXMLFileDialog.FileName = openxmlname1[openxmlname1.Length - 1];
                }

                if (saveXMLFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // Save also makes the chosen path the quick-save target and enables
                    // simpleSaveButton.
                    Save(saveXMLFileDialog.FileName);
                }
            }
        }
        #endregion

        #region Выбор Порта для связи        
        private void ComboBoxPorts_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Picking a port enables device search; read and write are enabled below only when an
            // item is actually selected.
            DeviceAdressButton.Enabled = true;
            status_string.ForeColor = Color.Black;
            status_string.Text = "Выбран " + ComboBoxPorts.SelectedItem.ToString();
            if (OnStatusChange != null)
            {
                OnStatusChange();
            }
            if (ComboBoxPorts.SelectedItem != null) 
            {
                ConnectButton.Enabled = true;
                MakeButton.Enabled = true;
            }                
        }
        /// <summary>
        /// Нажатие кнопки обновления списка портов, проверка и предложение подключиться к обнаруженному конфигуратору
        /// </summary>
        public void ComPortButton_ButtonClick(object sender, EventArgs e)
        {
            if (ComPortButton.Enabled)
            {
                this.Cursor = Cursors.WaitCursor;//курсор ждать
                ComboBoxPorts.Enabled = false;
                ComPortButton.Enabled = false;
                COM_Ports_Refresh();
                ComboBoxPorts.Enabled = true;
                ComPortButton.Enabled = true;                
                this.Cursor = Cursors.Arrow;//курсор стандартный
                ComPortButton.Focus();
            }
        }
        /// <summary>
        /// Выбор адреса прибора
        /// </summary>
        private void SelectD_AddressComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {            
            // An entry marked "(*)" is the device that answered at 126; it is addressed as 126 but
            // reported to listeners as device "0".
            if (SelectD_AddressComboBox.SelectedItem.ToString().Contains("(*)"))
            {
                currentdevice = "126";
                if (DeviceChange != null && !JustStarted)
                {
                    DeviceChange("0");
                }
            }
            else
            {
                // The found marker is stripped, so currentdevice holds only the number; for
                // example, "5 (+)" becomes "5".
                currentdevice = SelectD_AddressComboBox.SelectedItem.ToString().Replace(" (+)", "");

                if (DeviceChange != null && !JustStarted)
                {
                    DeviceChange(currentdevice);
                }
            }            

            // The status shows currentdevice, so the "(*)" entry is reported here as 126, while
            // DeviceChange above was given "0".
            status_string.Text = "Выбран прибор №" + currentdevice;
            status_string.ForeColor = Color.Black;
            if (OnStatusChange != null) 
            {
                OnStatusChange();
            }                            
            if (ComboBoxPorts.SelectedItem != null)
            {
                ConnectButton.Enabled = true;
                MakeButton.Enabled = true;
            }            
        }
        #endregion

        #region Кнопки связи с прибором
        /// <summary>
        /// Проверка работает ли прибор и чтение настроек из прибора и вывод в окно связи
        /// </summary>
        public void ConnectButton_Click(object sender, EventArgs e)
        {
            if (ConnectButton.Enabled)
            {                
                // Each read attempt waits up to 500 ms. ReadFromPort allows four timeouts, so one
                // unanswered request costs about 2 s.
                serialPort.ReadTimeout = 500;
                ComPortLabel.Enabled = false;
                AddrDevLabel.Enabled = false;
                ConnectButton.Enabled = false;
                MakeButton.Enabled = false;
                if (Blocker != null)
                {
                    Blocker();
                }
                DeviceAdressButton.Enabled = false;
                SelectD_AddressComboBox.Enabled = false;
                ComPortButton.Enabled = false;
                ComboBoxPorts.Enabled = false;
                SaveXMLButton.Enabled = false;
                simpleSaveButton.Enabled = false;
                OpenXMLButton.Enabled = false;

                // When the port cannot be opened, OpenPort shows [E5] and re-enables these
                // controls through UnFreezeInError("c|m"). In that case the IsOpen check below
                // fails and the method ends.
                OpenPort("c|m");
                if (serialPort.IsOpen)
                {
                    //запись имени порта для новых запусков
                    string buf = Path.Combine(Application.StartupPath, "settings.xml");
                    // settings.xml is made only when missing; the port name replaces the one saved
                    // before and other saved settings in it stay.
                    if (!File.Exists(buf))
                    {
                        // A new file holds only the SETTINGS root element; closing the writer ends
                        // that open element.
                        XmlTextWriter writerbuf = new XmlTextWriter(buf, System.Text.Encoding.UTF8);
                        writerbuf.Formatting = Formatting.Indented;
                        writerbuf.WriteProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
                        writerbuf.WriteStartElement("SETTINGS");
                        writerbuf.Close();
                    }
                    XmlDocument xmlBuf = new XmlDocument();
                    xmlBuf.Load(buf);
                    XmlNode nodeRootBuf = xmlBuf.DocumentElement;
                    // The COM_порт element stores the last port opened. Under Mono,
                    // COM_Ports_Refresh reads it to select that port again at the next start.
                    XmlElement nodeCOMPortBuf = xmlBuf.CreateElement("COM_порт");
                    XmlText textCOMPortBuf = xmlBuf.CreateTextNode(serialPort.PortName);
                    nodeCOMPortBuf.AppendChild(textCOMPortBuf);
                    // Any earlier COM_порт element is removed first, so the file never holds more
                    // than one.
                    if (nodeRootBuf["COM_порт"] != null)
                    {
                        nodeRootBuf.RemoveChild(nodeRootBuf["COM_порт"]);
                    }
                    nodeRootBuf.AppendChild(nodeCOMPortBuf);
                    xmlBuf.Save(buf);

                    // Clears the buffers before the optional wake-up frame, so stale bytes are not
                    // mixed with the next exchange.
                    ClearPort();
                    //изменение скорости для разбудки 
                    if (((Button)sender).Name == "ModbusButton") //если была нажата кнопка связи по модбасу
                    {
                        // The Modbus wake-up is a write-multiple-registers frame (function 0x10)
                        // to register 3 with one register; after sending at the Modbus speed the
                        // port returns to 19200 for the native protocol.
                        ArrayList datatoser = new ArrayList();
                        // byte.Parse fails unless currentdevice is a number from 0 to 255; "126"
                        // for the "(*)" entry is accepted.
                        datatoser.Add(byte.Parse(currentdevice));
                        datatoser.Add((byte)0x10);
                        datatoser.Add((byte)0);                        
                        datatoser.Add((byte)0x03);//A_Version
                        datatoser.Add((byte)0);                        
                        datatoser.Add((byte)1);//len
                        datatoser.Add((byte)2);//wbyte
                        datatoser.Add((byte)0x81);//version
                        datatoser.Add((byte)0);//ver
                        // The same crc16 routine as for native frames is used, starting at 0xFFFF
                        // and appended low byte first.
                        ushort crc16 = 0xFFFF;
                        int speed;
                        for (int i = 0; i < datatoser.Count; i++)
                        {
                            crc16 = this.crc16(crc16, (byte)datatoser[i]);
                        }
                        datatoser.Add((byte)(crc16 & 0xFF));
                        datatoser.Add((byte)(crc16 >> 8));                        
                        speed = 9600;
                        if(MdSpeed != null)
                        {
                            speed = MdSpeed();
                        }
                        serialPort.BaudRate = speed;
                        // WriteToPort still sends the first byte with odd parity and the rest with
                        // space parity, also at the Modbus speed.
                        WriteToPort((byte[])(datatoser.ToArray(typeof(byte))));
                        Thread.Sleep(100);
                        // The 100 ms pause lets the frame leave at the Modbus speed before the
                        // baud rate is switched back.
                        serialPort.BaudRate = 19200;
                        ClearPort();
                    }                    
                    // Connection reads the memory in the background. Its completion handler closes
                    // the port and enables the controls again.
                    Connection.RunWorkerAsync();
                }
            }
        }
        /// <summary>
        /// Проверка работает ли прибор и запись настроек в прибор из окна связи
        /// </summary>
        public void MakeButton_Click(object sender, EventArgs e)
        {
            // The empty list and the memory image are fetched before the Enabled check, so the
            // write below sends the host's current table.
            if (GetEmptyBytes != null)
            {
                EmptyBytes = GetEmptyBytes();
            }
            if (GetEEPROM != null)
            {
                EEPROM = GetEEPROM();
            }
            if (MakeButton.Enabled) 
            {
                // The write button is disabled first, so a second click or a direct call cannot
                // start a second chain while this one runs.
                MakeButton.Enabled = false;
                serialPort.ReadTimeout = 500;
                if (Blocker != null)
                {
                    Blocker();
                }
                ComPortLabel.Enabled = false;
                AddrDevLabel.Enabled = false;
                DeviceAdressButton.Enabled = false;
                SelectD_AddressComboBox.Enabled = false;
                ComPortButton.Enabled = false;
                ComboBoxPorts.Enabled = false;
                SaveXMLButton.Enabled = false;
                simpleSaveButton.Enabled = false;
                ConnectButton.Enabled = false;
                OpenXMLButton.Enabled = false;

                OpenPort("c|m");
                if (serialPort.IsOpen)
                {
                    // The normal write goes through the counter check. The patch path first reads
                    // the device type and then the whole memory.
                    if (!patcher)
                    {
                        // The counter is set to 1 here and replaced by the device's count plus one
                        // in Counter_of_Makes_DoWork unless Factory mode is on.
                        EEPROM[A_configs_counter] = 1;
                        // Today's date goes into the image before the chain starts.
                        // Counter_of_Makes changes only the version and counter bytes after this.
                        EEPROM[A_day] = (byte)DateTime.Now.Day;
                        EEPROM[A_month] = (byte)DateTime.Now.Month;
                        // Only the last two digits of the year are stored, e.g. 2024 becomes 24.
                        EEPROM[A_year] = (byte)(DateTime.Now.Year - (DateTime.Now.Year / 100) * 100);
                        // Shows the new date at once. The counter shown is still 1 here;
                        // Counter_of_Makes_RunWorkerCompleted calls ModInfo again with the final
                        // value.
                        ModInfo();
                        ClearPort();
                        // Counter_of_Makes checks the device's version and reads its counter. Its
                        // completion handler starts Configure, and Configure's completion handler
                        // starts Verification.
                        Counter_of_Makes.RunWorkerAsync();
                    }
                    else 
                    {
                        ClearPort();
                        // Patching sets MaxEEP from the device type and then starts Connection,
                        // whose completion handler applies the patch and starts Configure.
                        Patching.RunWorkerAsync();
                    }                    
                }
            }
        }
        /// <summary>
        /// Адрес прибора
        /// </summary>
        public void DeviceAdressButton_ButtonClick(object sender, EventArgs e)
        {
            if (DeviceAdressButton.Enabled)
            {
                // The same button starts a search or stops the running one; the image switches
                // between Stop and Find to show which.
                if (!DeviceAddrCLICKED)
                {
                    // The count starts at zero for each search, so the final status reports only
                    // this search's results.
                    devicesfound = 0;
                    DeviceAdressButton.Image = Properties.Resources.Stop;
                    SelectD_AddressComboBox.Enabled = false;
                    ConnectButton.Enabled = false;
                    MakeButton.Enabled = false;
                    ComboBoxPorts.Enabled = false;
                    ComPortButton.Enabled = false;
                    // Detection uses a 100 ms timeout and, in PortQ, a single try per silent
                    // address. An empty address therefore costs at most four timeouts, about 0.4
                    // s.
                    serialPort.ReadTimeout = 100;

                    OpenPort("dev");
                    if (serialPort.IsOpen)
                    {
                        // The list is rebuilt with plain numbers, so earlier "(+)" and "(*)" marks
                        // are dropped. DeviceDetection_ProgressChanged finds entries by exactly
                        // these plain texts.
                        SelectD_AddressComboBox.Items.Clear();
                        for (int i = 0; i <= amountOfDevices; i++)
                        {
                            SelectD_AddressComboBox.Items.Add(i.ToString());
                        }
                        ClearPort();
                        DeviceDetection.RunWorkerAsync();
                        // Set only after the worker has started; if the port failed to open, the
                        // next click starts a search again.
                        DeviceAddrCLICKED=true;
                    }
                }
                else 
                {
                    DeviceAddrCLICKED=false;
                    DeviceAdressButton.Image = Properties.Resources.Find;
                    // The button comes back when the stopped search has ended
                    // (DeviceDetection_RunWorkerCompleted).
                    DeviceAdressButton.Enabled = false;
                    DeviceDetection.CancelAsync();
                    // Selecting during the stop shows the lowest found address at once.
                    // DetectionFinalize repeats this when the worker has ended, and it also
                    // handles a "(*)" entry.
                    for (int adr = amountOfDevices; adr >= 0; adr--)
                    {
                        if (SelectD_AddressComboBox.Items[adr].ToString().Contains("(+)"))
                        {
                            currentdevice = SelectD_AddressComboBox.Items[adr].ToString().Replace(" (+)", "");
                            // Each selection change runs the selection handler, which raises
                            // DeviceChange for that address.
                            SelectD_AddressComboBox.SelectedIndex = adr;
                        }
                    }
                }
            }
        }
        #endregion   

        /// <summary>
        /// Показ окна "О программе"
        /// </summary>
        public void About_Click(object sender, EventArgs e)
        {
            if (!AboutShow)
            {
                // Three event links tie the window to this control. Closing it clears AboutShow,
                // and its title and version text come from progname and version.
                AboutBox about = new AboutBox();
                about.OnHelpClosed += new AboutBox.HelpClosed(Help_Closed);
                about.ATit += new AboutBox.ATitle(OnATitle);
                about.AVer += new AboutBox.AVersion(OnAVersion);
                // The window is told whether the control is in patch mode.
                about.Start(patcher);
                about.Show();
                // The handle is kept so the open window can be found again with
                // Control.FromHandle.
                AboutHandle = about.Handle;
                AboutShow = true;
            }
            else
            {
                // The About window is found again by its handle, so only one instance is shown at
                // a time.
                Control.FromHandle(AboutHandle).Text = "";
                Control.FromHandle(AboutHandle).BringToFront();
            }
        }

        /// <summary>
        /// Shows the preset chooser for the given files and root. Preload_Closed loads the chosen
        /// preset, but the preset's path never becomes the quick-save target.
        /// </summary>
        public void PreSaved(string[] preconfs, string Root) 
        {
            PreSavedLoader PreLoad = new PreSavedLoader();
            PreLoad.OnPreloadClosed += new PreSavedLoader.PreLoadClosed(Preload_Closed);
            PreLoad.PreConfs = preconfs;
            // Start must follow the PreConfs assignment, since it is given the root after the list
            // of presets is set.
            PreLoad.Start(Root);
            PreLoad.Show();
        }
        private string OnATitle()
        {
            return progname;
        }
        private string OnAVersion()
        {
            return version;
        }
        private void Help_Closed(string SA)
        {
            AboutShow = false;
        }
        /// <summary>
        /// selected is the path of the chosen preset, or null when nothing was chosen; name is the
        /// text shown as the file name in the status and title.
        /// </summary>
        private void Preload_Closed(string selected, string name)
        {
            status_string.Text = "Файл открывается.";
            status_string.ForeColor = Color.Black;      
            if (OnStatusChange != null)
            {
                OnStatusChange(); 
            }
            if (selected != null)
            {
                XmlDocument xmlBuffer = new XmlDocument();
                // With XmlResolver set to null, no external DTDs or entities are fetched while
                // loading.
                xmlBuffer.XmlResolver = null;
                xmlBuffer.Load(selected);
                // Passing false keeps openfilename and the quick-save button as they were.
                XMLFileLoader(xmlBuffer, name, false);
            }
            else 
            {
                status_string.Text = "";
                status_string.ForeColor = Color.Black;
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
            }
            // Raised in both cases, so the host can show the preset help button again.
            if (SHOW_PRELOAD != null) 
            {
                SHOW_PRELOAD();
            }
        }

        #region Всплывающие подсказки TextBox и P3D
        /// <summary>
        /// Подтверждение окончания редактирования
        /// </summary>
        private void ConOpen_BUTTONS_MouseEnter(object sender, EventArgs e)
        {
            // On Mono the end-edit event is not raised when the pointer enters these buttons.
            if (!CommonS.IsRunningOnMono())
            {
                if (TM_end_EDIT != null)
                {
                    TM_end_EDIT();
                }
            }
        }
        /// <summary>
        /// Подтверждение окончания редактирования
        /// </summary>
        private void SaveMake_BUTTONS_MouseEnter(object sender, EventArgs e)
        {
            if (!CommonS.IsRunningOnMono())
            {
                if (TM_end_EDIT != null)
                {
                    TM_end_EDIT();
                }
                // Raised after the end-edit event, so the confirmation runs on values the host
                // table has already committed.
                if (KEY_CH != null)
                {
                    KEY_CH();
                }
            }
        }
        #endregion
        //сброс ProgressBar при щелчке на нем
        private void MProgressBar_Click(object sender, EventArgs e)
        {
            // Clicking the bar only clears its display; it does not stop any running exchange.
            MProgressBar.Value = 0;
        }

        #region Кнопка сохранения файла XML
        /// <summary>
        /// Сохранение в ранее открытый файл XML
        /// </summary>        
        public void simpleSaveButton_Click(object sender, EventArgs e)
        {
            if (GetEmptyBytes != null)
            {
                EmptyBytes = GetEmptyBytes();
            }
            if (GetEEPROM != null)
            {
                EEPROM = GetEEPROM();
            }
            // The button is enabled only after a file was opened with the dialog or saved, so
            // openfilename is set when the click comes from the button.
            if (simpleSaveButton.Enabled)
            {
                Save(openfilename);
            }
        }
        #endregion

        #region Кнопка Factory/Advanced
        /// <summary>
        /// Изменение надписи на кнопке about при входе в "фабричный" режим по двойному нажатию
        /// </summary>
        private void factory_activator_DoubleClick(object sender, EventArgs e)
        {
            // The comparison is exact, so Ctrl, Shift and Alt must all be held and no other
            // modifier key.
            if (Control.ModifierKeys == (Keys.Control | Keys.Shift | Keys.Alt))
            {
                if (!Factory)
                {
                    // The red image is the only visible sign of Factory mode. In that mode
                    // Counter_of_Makes_DoWork does not raise the write-session counter, and the 1
                    // set in MakeButton_Click is written instead.
                    About.Image = Properties.Resources.icon24caRED;
                    Factory = true;
                }
                else
                {
                    About.Image = Properties.Resources.icon24ca;
                    Factory = false;
                }
            }
        }
        /// <summary>
        /// Показ окна Advanced при двойном нажатии
        /// </summary>
        private void advanced_activator_DoubleClick(object sender, EventArgs e)
        {
            // Uses the same exact Ctrl+Shift+Alt check as the Factory switch, here on a double
            // click of the address label.
            if (Control.ModifierKeys == (Keys.Control | Keys.Shift | Keys.Alt))
            {
                // When no handler is attached, nothing toggles and Advanced stays false, so
                // developer-only addresses stay out of writes.
                if (SHOW_ADV != null)
                {
                    if (!Advanced)
                    {
                        // The handler receives the state before the toggle.
                        SHOW_ADV(Advanced);
                        // Advanced on lets Configure_DoWork and Verification_DoWork include the
                        // addresses listed by GetDevelopBytes.
                        Advanced = true;
                    }
                    else
                    {
                        SHOW_ADV(Advanced);
                        Advanced = false;
                    }
                }
            }
        }
        #endregion

        #region Кнока Открытия файла
        /// <summary>
        /// Открытие XML
        /// </summary>        
        public void OpenXMLButton_Click(object sender, EventArgs e)
        {
            if (OpenXMLButton.Enabled)
            {
                // The status shows that a file is being opened while the dialog is up; cancelling
                // the dialog clears it again.
                status_string.Text = "Файл открывается.";
                status_string.ForeColor = Color.Black;
                if (OnStatusChange != null)
                {
                    OnStatusChange(); 
                }
                if (openXMLFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // Loaded with XmlResolver set to null, so no external DTDs or entities are
                    // fetched.
                    XmlDocument xmlBuffer = new XmlDocument();                    
                    xmlBuffer.XmlResolver = null;
                    xmlBuffer.Load(openXMLFileDialog.FileName);                   
                    // Passing true makes the opened path the quick-save target once the file is
                    // accepted.
                    XMLFileLoader(xmlBuffer, openXMLFileDialog.FileName, true);                 
                }
                else 
                {
                    status_string.Text = "";
                    status_string.ForeColor = Color.Black;
                    if (OnStatusChange != null)
                    {
                        OnStatusChange();
                    }
                }
            }
        }

        /// <summary>
        /// Loads a saved image in these steps: check the file's version, clear the host table, copy
        /// each Байт value into EEPROM at its Адрес, pass user names to Set_Tvalues, and hand the
        /// array to SetEEPROM. The file's values replace the matching bytes of EEPROM; addresses
        /// not in the file keep their current values.
        /// </summary>
        private void XMLFileLoader(XmlDocument xmlDoc, string fileName, bool realfilename)
        {
            string getversion = "";
            // Only elements directly under the root are searched; when several Версия_ПО elements
            // exist, the last one wins.
            foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
            {
                if (node.Name == "Версия_ПО")
                {
                    getversion = node.InnerText;
                }                
            }
            bool AllowOpen = false;
            // A file is opened only when its "Версия_ПО" value matches one of the supported
            // version bytes as decimal text; a file without it never matches.
            foreach (byte iterversion in VersionBytes)
            {
                if (getversion == iterversion.ToString())
                {
                    AllowOpen = true;
                }
            }
            if (AllowOpen)
            {
                // On Mono the host table is not cleared before loading.
                if (!CommonS.IsRunningOnMono())
                {
                    if (ClearTable != null)
                    {
                        ClearTable();
                    }
                }

                // Only Байт elements inside Байты are read; other root children such as Версия_ПО
                // are skipped here.
                foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
                {
                    if (node.Name == "Байты")
                    {
                        foreach (XmlNode buf in node.ChildNodes)
                        {
                            // addr stays 0 when a Байт element has no Адрес attribute, so its
                            // value is written to address 0.
                            int addr = 0;
                            foreach (XmlAttribute atr in buf.Attributes)
                            {
                                if (atr.Name == "Адрес")
                                {
                                    // The address attribute is expected as "0x" followed by hex
                                    // digits; the first two characters are dropped without
                                    // checking.
                                    addr = Int32.Parse(atr.Value.Remove(0, 2), System.Globalization.NumberStyles.HexNumber);
                                }
                                else if (atr.Name == "Имя_пользователя")
                                {
                                    if (Set_Tvalues != null)
                                    {
                                        // Each input name belongs to a group of four memory bytes,
                                        // so its index is derived as addr / 4 - 1 before being
                                        // mapped through CalcKey.
                                        Set_Tvalues(CommonS.CalcKey(addr / 4 - 1, 2), atr.Value);                                        
                                    }
                                }
                            }
                            // A byte address outside the memory array throws here, after earlier
                            // bytes were already changed.
                            EEPROM[addr] = Byte.Parse(buf.InnerText);
                        }
                    }
                }
                // The host gets the array only after all bytes were copied. If Byte.Parse or an
                // address fails earlier, the exception leaves EEPROM partly changed and the host
                // is not told.
                if (SetEEPROM != null)
                {
                    SetEEPROM(EEPROM);
                }
                // The name given by the caller is shown, which for a preset is its display name
                // rather than a path.
                status_string.Text = fileName + " открыт.";
                status_string.ForeColor = Color.Black;
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
                if (SetTopStatus != null)
                {
                    SetTopStatus(fileName);
                }
                // Only a file chosen in the open dialog becomes the quick-save target, and only
                // then is the quick-save button enabled.
                if (realfilename)
                {
                    openfilename = fileName;
                    simpleSaveButton.Enabled = true;
                }
            }
            else
            {                
                // The error lists every supported version after the file's own value, separated by
                // "; ".
                status_string.Text = "[E2] Невозможно открыть XML файл, версия файла: " + getversion + " отличается от поддерживаемых: ";
                foreach (byte iterversion in VersionBytes)
                {
                    status_string.Text += iterversion.ToString() + "; ";
                }
                status_string.ForeColor = Color.Red;
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
                SystemSounds.Beep.Play();
            }
        }
        #endregion
        #region Кнопка What'sThis
        /// <summary>
        /// Нажатие кнопки Help
        /// </summary>
        private void Help_CheckedChanged(object sender, EventArgs e)
        {
            // The host gets the new checked state, and the button's cursor shows whether help mode
            // is on.
            if (SHOW_HELP != null)
            {
                SHOW_HELP(Help.Checked);
            }
            if (Help.Checked)
            {
                Help.Cursor = Cursors.Help;
            }
            else
            {
                Help.Cursor = Cursors.Default;
            }
        }
        /// <summary>
        /// Горячая клавиша для испытательного стенда, эмулация щелчка на HelpButton
        /// </summary>
        public void HotkeyHelp()
        {
            // Flips the checked state, as a click on the Help button would.
            if (Help.Checked)
            {
                Help.Checked = false;
            }
            else
            {
                Help.Checked = true;
            }
            Help_CheckedChanged(null, null);
        }
        #endregion
        #region Изменение приложения под модификацию ПО или Конфигурации
        private void OnPatcher()
        {
            // Tag must be set before Start, since ToString on a null Tag throws.
            if (this.Tag.ToString() == "M16")
            {
                Help.Visible = false;
                // The "M16" variant hides Help and moves About left by Help's width, 75.
                About.Location = new Point(About.Location.X - 75, About.Location.Y);
            }
            // Patch mode keeps only the write and About buttons and the progress bar, and closes
            // the gaps left by the hidden buttons.
            if (patcher)
            {
                ConnectButton.Visible = false;
                OpenXMLButton.Visible = false;
                simpleSaveButton.Visible = false;
                SaveXMLButton.Visible = false;
                Help.Visible = false;
                // MakeButton moves left by ConnectButton's width, 88, into the freed space; the
                // progress bar shrinks by the same 88.
                MakeButton.Location = new Point(MakeButton.Location.X - 88, MakeButton.Location.Y);
                // The shift is the total width of the hidden buttons plus Help: 88 + 64 + 78 + 103
                // + 75 = 408.
                About.Location = new Point(About.Location.X - 88 - 64 - 78 - 103 - 75, About.Location.Y);
                MProgressBar.Size = new Size(MProgressBar.Size.Width - 88, MProgressBar.Size.Height);
            }
        }
        #endregion
        #region Modification date Handler       
        //============================================================
        //Обработка даты модификации
        //============================================================
        private void ModInfo() 
        {
            // Each part is padded to two digits; for example, day 5, month 3 and year 24 give
            // "05/03/24".
            string date = EEPROM[A_day].ToString("00") + "/" + EEPROM[A_month].ToString("00") + "/" + EEPROM[A_year].ToString("00");
            string version = EEPROM[A_version].ToString();
            string counter = EEPROM[A_configs_counter].ToString();
            if (ModifyDate != null) 
            {
                // The counter is shown as stored; in a finished write it is the device's earlier
                // count plus one, or 255 at most.
                ModifyDate(date, version, counter);
            }
        }
        #endregion
        /// <summary>
        /// Starts writing the same image to every address marked "(+)" by the last search,
        /// beginning with the lowest; Verification_RunWorkerCompleted moves on to the next one. A
        /// "(*)" entry is not included.
        /// </summary>
        public bool UpdateAll() 
        {
            bool complete = false;
            // Walks downward so the lowest address marked "(+)" is selected last and written
            // first; returns false and writes nothing when no device was found.
            for (int i = amountOfDevices; i >= 0; i--)
            {
                if (SelectD_AddressComboBox.Items[i].ToString().Contains("(+)"))
                {
                    currentdevice = SelectD_AddressComboBox.Items[i].ToString().Replace(" (+)", "");
                    // Each selection raises DeviceChange, so the host passes through every found
                    // address on the way to the lowest one.
                    SelectD_AddressComboBox.SelectedIndex = i;
                    complete = true;
                }
            }
            if (complete)
            {
                // Set before the write starts, so Verification_RunWorkerCompleted continues the
                // run instead of showing the single-device message.
                updAll = true;
                // Called with a null sender; MakeButton_Click does not read its sender.
                MakeButton_Click(null, null);
            }
            return complete;
        }

        #region Модификация ПО
        /// <summary>
        /// Reads the version byte of the selected device to learn its memory size, before the full
        /// read of the patch chain.
        /// </summary>
        private void Patching_DoWork(object sender, DoWorkEventArgs e)
        {
            byte[] bytes;            
            // A_version is split into the low and high address bytes that MakeQ expects.
            bytes=MakeQ(byte.Parse(currentdevice), "read", (byte)(A_version & 0xFF), (byte)(A_version >> 8), 1, null);
            // A normal request with up to four tries, each with the 500 ms timeout set in
            // MakeButton_Click.
            Bytes_and_Message temp = PortQ(bytes, 1, false);
            
            // Cancellation is checked only after the request has finished.
            if (Patching.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            else if (temp.bytes != null)
            {         
                    // The high nibble of the version byte selects the memory size; any other type
                    // keeps the MaxEEP taken from the length of the memory array in Start.
                    byte DeviceType = (byte)(temp.bytes[3] >> 4);
                    switch (DeviceType)
                    {
                        // Types 0x06 and 0x0A get the same 2047 limit, that is, 2048 bytes.
                        case 0x02:
                            MaxEEP = 511;
                            break;
                        case 0x06:
                            MaxEEP = 2047;
                            break;
                        case 0x0A:
                            MaxEEP = 2047;
                            break;
                    }
            }
            else
            {
                // Result is set, but after a cancelled run the completion path shows its own [E10]
                // text and does not read it.
                e.Result = "[E10]Ошибка связи";
                e.Cancel = true;
                return;
            }            
        }
        private void Patching_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A cancelled or failed run goes on to the read handler's error branch instead of
            // starting the read.
            if (!e.Cancelled && e.Error == null)// Если ошибки нет запускаем чтение.
            {
                // The port stays open, and Connection reuses it for the full read.
                Connection.RunWorkerAsync();                
            }            
            else
            {
                // A failed version query ends as a failed read does: link error, port closed,
                // buttons back.
                Connection_RunWorkerCompleted(sender, e);
            }
        }
        #endregion

        #region Очистка ресурсов
        /// <summary>
        /// Очистить используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            // Frees the container that holds the serial port and the tooltip made in
            // InitializeComponent.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Код, автоматически созданный конструктором компонентов
        /// <summary>
        /// Обязательный метод для поддержки конструктора - не изменяйте
        /// содержимое данного метода при помощи редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CControls));
            this.MProgressBar = new System.Windows.Forms.ProgressBar();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.SelectD_AddressComboBox = new Commons.ComboAutoBox();
            this.AddrDevLabel = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.ComPortLabel = new System.Windows.Forms.Label();
            this.ComboBoxPorts = new Commons.ComboAutoBox();
            this.serialPort = new System.IO.Ports.SerialPort(this.components);
            this.openXMLFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.Counter_of_Makes = new System.ComponentModel.BackgroundWorker();
            this.DeviceDetection = new System.ComponentModel.BackgroundWorker();
            this.Configure = new System.ComponentModel.BackgroundWorker();
            this.saveXMLFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.Connection = new System.ComponentModel.BackgroundWorker();
            this.Verification = new System.ComponentModel.BackgroundWorker();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.Patching = new System.ComponentModel.BackgroundWorker();
            this.Help = new System.Windows.Forms.CheckBox();
            this.About = new System.Windows.Forms.Button();
            this.DeviceAdressButton = new System.Windows.Forms.Button();
            this.SaveXMLButton = new System.Windows.Forms.Button();
            this.ComPortButton = new System.Windows.Forms.Button();
            this.OpenXMLButton = new System.Windows.Forms.Button();
            this.simpleSaveButton = new System.Windows.Forms.Button();
            this.ConnectButton = new System.Windows.Forms.Button();
            this.MakeButton = new System.Windows.Forms.Button();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // MProgressBar
            // 
            this.MProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.MProgressBar.Location = new System.Drawing.Point(198, 45);
            this.MProgressBar.Name = "MProgressBar";
            this.MProgressBar.Size = new System.Drawing.Size(175, 12);
            this.MProgressBar.TabIndex = 7;
            this.MProgressBar.Click += new System.EventHandler(this.MProgressBar_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.groupBox2.Controls.Add(this.DeviceAdressButton);
            this.groupBox2.Controls.Add(this.SelectD_AddressComboBox);
            this.groupBox2.Controls.Add(this.AddrDevLabel);
            this.groupBox2.Location = new System.Drawing.Point(99, -61);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(97, 119);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            // 
            // SelectD_AddressComboBox
            // 
            this.SelectD_AddressComboBox.A_bit = ((byte)(0));
            this.SelectD_AddressComboBox.A_Colbits = ((byte)(1));
            this.SelectD_AddressComboBox.A_EEP = "0000";
            this.SelectD_AddressComboBox.A_name = "";
            this.SelectD_AddressComboBox.A_system = false;
            this.SelectD_AddressComboBox.A_ToolTip = "";
            this.SelectD_AddressComboBox.A_values = "";
            this.SelectD_AddressComboBox.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Append;
            this.SelectD_AddressComboBox.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.SelectD_AddressComboBox.DisplayMember = "1";
            this.SelectD_AddressComboBox.DropDownHeight = 120;
            this.SelectD_AddressComboBox.FormattingEnabled = true;
            this.SelectD_AddressComboBox.IntegralHeight = false;
            this.SelectD_AddressComboBox.Location = new System.Drawing.Point(3, 94);
            this.SelectD_AddressComboBox.MaxDropDownItems = 7;
            this.SelectD_AddressComboBox.Name = "SelectD_AddressComboBox";
            this.SelectD_AddressComboBox.Size = new System.Drawing.Size(91, 21);
            this.SelectD_AddressComboBox.TabIndex = 1;
            this.toolTip.SetToolTip(this.SelectD_AddressComboBox, "Адрес прибора к которому осуществляется подключение");
            this.SelectD_AddressComboBox.ValueMember = "1";
            this.SelectD_AddressComboBox.SelectedIndexChanged += new System.EventHandler(this.SelectD_AddressComboBox_SelectedIndexChanged);
            // 
            // AddrDevLabel
            // 
            this.AddrDevLabel.Location = new System.Drawing.Point(3, 60);
            this.AddrDevLabel.Name = "AddrDevLabel";
            this.AddrDevLabel.Size = new System.Drawing.Size(61, 32);
            this.AddrDevLabel.TabIndex = 0;
            this.AddrDevLabel.Text = "Адрес прибора:";
            this.AddrDevLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.AddrDevLabel.DoubleClick += new System.EventHandler(this.advanced_activator_DoubleClick);
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.groupBox1.Controls.Add(this.ComPortLabel);
            this.groupBox1.Controls.Add(this.ComPortButton);
            this.groupBox1.Controls.Add(this.ComboBoxPorts);
            this.groupBox1.Location = new System.Drawing.Point(0, -61);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(97, 119);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            // 
            // ComPortLabel
            // 
            this.ComPortLabel.Location = new System.Drawing.Point(6, 70);
            this.ComPortLabel.Name = "ComPortLabel";
            this.ComPortLabel.Size = new System.Drawing.Size(46, 13);
            this.ComPortLabel.TabIndex = 0;
            this.ComPortLabel.Text = "Порт:";
            this.ComPortLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.ComPortLabel.DoubleClick += new System.EventHandler(this.factory_activator_DoubleClick);
            // 
            // ComboBoxPorts
            // 
            this.ComboBoxPorts.A_bit = ((byte)(0));
            this.ComboBoxPorts.A_Colbits = ((byte)(1));
            this.ComboBoxPorts.A_EEP = "0000";
            this.ComboBoxPorts.A_name = "";
            this.ComboBoxPorts.A_system = false;
            this.ComboBoxPorts.A_ToolTip = "";
            this.ComboBoxPorts.A_values = "";
            this.ComboBoxPorts.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Append;
            this.ComboBoxPorts.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.ComboBoxPorts.DropDownHeight = 120;
            this.ComboBoxPorts.FormattingEnabled = true;
            this.ComboBoxPorts.IntegralHeight = false;
            this.ComboBoxPorts.Location = new System.Drawing.Point(3, 94);
            this.ComboBoxPorts.MaxDropDownItems = 7;
            this.ComboBoxPorts.Name = "ComboBoxPorts";
            this.ComboBoxPorts.Size = new System.Drawing.Size(91, 21);
            this.ComboBoxPorts.TabIndex = 1;
            this.toolTip.SetToolTip(this.ComboBoxPorts, "Порт для связи с прибором");
            this.ComboBoxPorts.SelectedIndexChanged += new System.EventHandler(this.ComboBoxPorts_SelectedIndexChanged);
            // 
            // serialPort
            // 
            this.serialPort.BaudRate = 19200;
            this.serialPort.Parity = System.IO.Ports.Parity.Odd;
            this.serialPort.PortName = "X";
            this.serialPort.ReadTimeout = 100;
            this.serialPort.WriteTimeout = 200;
            // 
            // openXMLFileDialog
            // 
            this.openXMLFileDialog.Filter = "XML файлы (*.xml)|*.xml|Все файлы(*.*)|*.*";
            // 
            // Counter_of_Makes
            // 
            this.Counter_of_Makes.WorkerSupportsCancellation = true;
            this.Counter_of_Makes.DoWork += new System.ComponentModel.DoWorkEventHandler(this.Counter_of_Makes_DoWork);
            this.Counter_of_Makes.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.Counter_of_Makes_RunWorkerCompleted);
            // 
            // DeviceDetection
            // 
            this.DeviceDetection.WorkerReportsProgress = true;
            this.DeviceDetection.WorkerSupportsCancellation = true;
            this.DeviceDetection.DoWork += new System.ComponentModel.DoWorkEventHandler(this.DeviceDetection_DoWork);
            this.DeviceDetection.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.DeviceDetection_ProgressChanged);
            this.DeviceDetection.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.DeviceDetection_RunWorkerCompleted);
            // 
            // Configure
            // 
            this.Configure.WorkerReportsProgress = true;
            this.Configure.WorkerSupportsCancellation = true;
            this.Configure.DoWork += new System.ComponentModel.DoWorkEventHandler(this.Configure_DoWork);
            this.Configure.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.Configure_ProgressChanged);
            this.Configure.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.Configure_RunWorkerCompleted);
            // 
            // saveXMLFileDialog
            // 
            this.saveXMLFileDialog.Filter = "XML файлы (*.xml)|*.xml|Все файлы(*.*)|*.*";
            // 
            // Connection
            // 
            this.Connection.WorkerReportsProgress = true;
            this.Connection.WorkerSupportsCancellation = true;
            this.Connection.DoWork += new System.ComponentModel.DoWorkEventHandler(this.Connection_DoWork);
            this.Connection.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.Connection_ProgressChanged);
            this.Connection.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.Connection_RunWorkerCompleted);
            // 
            // Verification
            // 
            this.Verification.WorkerReportsProgress = true;
            this.Verification.WorkerSupportsCancellation = true;
            this.Verification.DoWork += new System.ComponentModel.DoWorkEventHandler(this.Verification_DoWork);
            this.Verification.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.Verification_ProgressChanged);
            this.Verification.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.Verification_RunWorkerCompleted);
            // 
            // tooltip
            // 
            this.toolTip.AutoPopDelay = 5000;
            this.toolTip.InitialDelay = 2000;
            this.toolTip.IsBalloon = true;
            this.toolTip.ReshowDelay = 100;
            this.toolTip.ShowAlways = true;
            // 
            // Patching
            // 
            this.Patching.WorkerSupportsCancellation = true;
            this.Patching.DoWork += new System.ComponentModel.DoWorkEventHandler(this.Patching_DoWork);
            this.Patching.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.Patching_RunWorkerCompleted);
            // 
            // Help
            // 
            this.Help.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.Help.Appearance = System.Windows.Forms.Appearance.Button;
            this.Help.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.Help.Image = global::ConfigControls.Properties.Resources.WhatThis;
            this.Help.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.Help.Location = new System.Drawing.Point(619, -52);
            this.Help.Name = "Help";
            this.Help.Size = new System.Drawing.Size(75, 110);
            this.Help.TabIndex = 71;
            this.Help.Text = "\"Что это?\"";
            this.Help.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.Help.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.Help.UseVisualStyleBackColor = true;
            this.Help.CheckedChanged += new System.EventHandler(this.Help_CheckedChanged);
            // 
            // About
            // 
            this.About.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.About.Image = global::ConfigControls.Properties.Resources.icon24ca;
            this.About.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.About.Location = new System.Drawing.Point(694, -52);
            this.About.Name = "About";
            this.About.Size = new System.Drawing.Size(89, 110);
            this.About.TabIndex = 7;
            this.About.Text = "О программе";
            this.About.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.About.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.About.UseVisualStyleBackColor = true;
            this.About.Click += new System.EventHandler(this.About_Click);
            // 
            // DeviceAdressButton
            // 
            this.DeviceAdressButton.Image = global::ConfigControls.Properties.Resources.Find;
            this.DeviceAdressButton.Location = new System.Drawing.Point(63, 60);
            this.DeviceAdressButton.Name = "DeviceAdressButton";
            this.DeviceAdressButton.Size = new System.Drawing.Size(32, 32);
            this.DeviceAdressButton.TabIndex = 0;
            this.toolTip.SetToolTip(this.DeviceAdressButton, "Поиск приборов");
            this.DeviceAdressButton.UseVisualStyleBackColor = true;                      
            this.DeviceAdressButton.Click += new System.EventHandler(this.DeviceAdressButton_ButtonClick);
            // 
            // SaveXMLButton
            // 
            this.SaveXMLButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.SaveXMLButton.Image = ((System.Drawing.Image)(resources.GetObject("SaveXMLButton.Image")));
            this.SaveXMLButton.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.SaveXMLButton.Location = new System.Drawing.Point(516, -61);
            this.SaveXMLButton.Name = "SaveXMLButton";
            this.SaveXMLButton.Size = new System.Drawing.Size(103, 119);
            this.SaveXMLButton.TabIndex = 6;
            this.SaveXMLButton.Text = "Сохранить как";
            this.SaveXMLButton.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.SaveXMLButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.SaveXMLButton.UseVisualStyleBackColor = true;
            this.SaveXMLButton.Click += new System.EventHandler(this.SaveXMLButton_Click);
            this.SaveXMLButton.MouseEnter += new System.EventHandler(this.SaveMake_BUTTONS_MouseEnter);
            // 
            // ComPortButton
            // 
            this.ComPortButton.Image = global::ConfigControls.Properties.Resources.Refresh;
            this.ComPortButton.Location = new System.Drawing.Point(63, 60);
            this.ComPortButton.Name = "ComPortButton";
            this.ComPortButton.Size = new System.Drawing.Size(32, 32);
            this.ComPortButton.TabIndex = 0;
            this.toolTip.SetToolTip(this.ComPortButton, "Обновить список портов");
            this.ComPortButton.UseVisualStyleBackColor = true;
            this.ComPortButton.Click += new System.EventHandler(this.ComPortButton_ButtonClick);
            // 
            // OpenXMLButton
            // 
            this.OpenXMLButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.OpenXMLButton.Image = ((System.Drawing.Image)(resources.GetObject("OpenXMLButton.Image")));
            this.OpenXMLButton.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.OpenXMLButton.Location = new System.Drawing.Point(374, -61);
            this.OpenXMLButton.Name = "OpenXMLButton";
            this.OpenXMLButton.Size = new System.Drawing.Size(64, 119);
            this.OpenXMLButton.TabIndex = 4;
            this.OpenXMLButton.Text = "Открыть";
            this.OpenXMLButton.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.OpenXMLButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.OpenXMLButton.UseVisualStyleBackColor = true;
            this.OpenXMLButton.Click += new System.EventHandler(this.OpenXMLButton_Click);
            this.OpenXMLButton.MouseEnter += new System.EventHandler(this.ConOpen_BUTTONS_MouseEnter);
            // 
            // simpleSaveButton
            // 
            this.simpleSaveButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.simpleSaveButton.Enabled = false;
            this.simpleSaveButton.Image = global::ConfigControls.Properties.Resources.Save;
            this.simpleSaveButton.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.simpleSaveButton.Location = new System.Drawing.Point(438, -61);
            this.simpleSaveButton.Name = "simpleSaveButton";
            this.simpleSaveButton.Size = new System.Drawing.Size(78, 119);
            this.simpleSaveButton.TabIndex = 5;
            this.simpleSaveButton.Text = "Сохранить";
            this.simpleSaveButton.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.simpleSaveButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.simpleSaveButton.UseVisualStyleBackColor = true;
            this.simpleSaveButton.Click += new System.EventHandler(this.simpleSaveButton_Click);
            this.simpleSaveButton.MouseEnter += new System.EventHandler(this.SaveMake_BUTTONS_MouseEnter);
            // 
            // ConnectButton
            // 
            this.ConnectButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.ConnectButton.Image = global::ConfigControls.Properties.Resources.deviceread;
            this.ConnectButton.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.ConnectButton.Location = new System.Drawing.Point(197, -61);
            this.ConnectButton.Name = "ConnectButton";
            this.ConnectButton.Size = new System.Drawing.Size(88, 105);
            this.ConnectButton.TabIndex = 2;
            this.ConnectButton.Text = "Прочитать";
            this.ConnectButton.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.ConnectButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.ConnectButton.UseVisualStyleBackColor = true;
            this.ConnectButton.Click += new System.EventHandler(this.ConnectButton_Click);
            this.ConnectButton.MouseEnter += new System.EventHandler(this.ConOpen_BUTTONS_MouseEnter);
            // 
            // MakeButton
            // 
            this.MakeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.MakeButton.Image = global::ConfigControls.Properties.Resources.devicewrite;
            this.MakeButton.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.MakeButton.Location = new System.Drawing.Point(285, -61);
            this.MakeButton.Name = "MakeButton";
            this.MakeButton.Size = new System.Drawing.Size(89, 105);
            this.MakeButton.TabIndex = 3;
            this.MakeButton.Text = "Записать";
            this.MakeButton.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.MakeButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.MakeButton.UseVisualStyleBackColor = true;
            this.MakeButton.Click += new System.EventHandler(this.MakeButton_Click);
            this.MakeButton.MouseEnter += new System.EventHandler(this.SaveMake_BUTTONS_MouseEnter);
            // 
            // CControls
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.Help);
            this.Controls.Add(this.MProgressBar);
            this.Controls.Add(this.About);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.SaveXMLButton);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.OpenXMLButton);
            this.Controls.Add(this.simpleSaveButton);
            this.Controls.Add(this.ConnectButton);
            this.Controls.Add(this.MakeButton);
            this.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.Margin = new System.Windows.Forms.Padding(0);
            this.MaximumSize = new System.Drawing.Size(782, 58);
            this.MinimumSize = new System.Drawing.Size(782, 58);
            this.Name = "CControls";
            this.Size = new System.Drawing.Size(782, 58);
            this.groupBox2.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ProgressBar MProgressBar;
        private System.Windows.Forms.Button About;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Button DeviceAdressButton;
        /// <summary>
        /// The entry index equals the device address. After a search, entries carry " (+)" for a
        /// found device or " (*)" for the answer from 126, and several loops search for these
        /// marks.
        /// </summary>
        private Commons.ComboAutoBox SelectD_AddressComboBox;
        private System.Windows.Forms.Label AddrDevLabel;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label ComPortLabel;
        private System.Windows.Forms.Button ComPortButton;
        /// <summary>
        /// Lists ports as "COMn" text. OpenPort uses the selected text as the port name.
        /// </summary>
        private Commons.ComboAutoBox ComboBoxPorts;
        private System.Windows.Forms.Button simpleSaveButton;
        private System.Windows.Forms.Button MakeButton;
        private System.Windows.Forms.Button ConnectButton;
        private System.Windows.Forms.Button OpenXMLButton;
        private System.Windows.Forms.Button SaveXMLButton;
        /// <summary>
        /// One port shared by every worker. It starts at 19200 baud with odd parity, and
        /// WriteToPort switches the parity inside each frame.
        /// </summary>
        private System.IO.Ports.SerialPort serialPort;
        private System.Windows.Forms.OpenFileDialog openXMLFileDialog;
        /// <summary>
        /// Runs before each write: it checks the version and raises the write-session counter.
        /// </summary>
        private System.ComponentModel.BackgroundWorker Counter_of_Makes;
        /// <summary>
        /// Polls address 126 and then the addresses 0..amountOfDevices, marking the ones that
        /// answer.
        /// </summary>
        private System.ComponentModel.BackgroundWorker DeviceDetection;
        /// <summary>
        /// Sends the memory image to the device in blocks and waits for a 0x55 acknowledgement
        /// after each block.
        /// </summary>
        private System.ComponentModel.BackgroundWorker Configure;
        private System.Windows.Forms.SaveFileDialog saveXMLFileDialog;
        /// <summary>
        /// Reads the device memory into EEPROM from MinEEP to MaxEEP.
        /// </summary>
        private System.ComponentModel.BackgroundWorker Connection;
        /// <summary>
        /// Reads back the written blocks, compares them with EEPROM and then resets the device.
        /// </summary>
        private System.ComponentModel.BackgroundWorker Verification;
        private System.Windows.Forms.CheckBox Help;
        private System.Windows.Forms.ToolTip toolTip;
        /// <summary>
        /// Reads the device type at the start of the patch chain.
        /// </summary>
        private System.ComponentModel.BackgroundWorker Patching;
        #endregion
        #region Обновление COM-портов
        /// <summary>
        /// При запуске программы проверка портов,
        /// проверка нового конфигуратора,
        /// если найден новый - выводить предложение о смене.
        /// </summary>
        private void COM_Ports_Refresh() 
        {
            // On .NET the port list comes from the Plug and Play device names found through WMI.
            // Under Mono it comes from SerialPort.GetPortNames, and the last used port is taken
            // from settings.xml.
            if (!CommonS.IsRunningOnMono())
            {
                COM_Ports_Refresh_dotNET();
            }
            else 
            {
                //XML порты
                string[] ports = System.IO.Ports.SerialPort.GetPortNames();
                ComboBoxPorts.Items.Clear();
                foreach (string buf in ports)
                {                    
                    ComboBoxPorts.Items.Add(buf);
                }
                // With no ports the list stays empty and nothing is selected.
                if (ports.Length > 0)
                {
                    ComboBoxPorts.SelectedIndex = 0;
                }
                //отображение ранее открытого порта
                string settingsname = Path.Combine(Application.StartupPath, "settings.xml");
                if (File.Exists(settingsname))
                {
                    XmlDocument xmlBuf = new XmlDocument();
                    try
                    {                        
                        // A file that fails to load is deleted and reported. Start then sees it as
                        // missing and rebuilds it at the next successful read.
                        xmlBuf.Load(settingsname);
                    }
                    catch (Exception ex)
                    {
                        ex.ToString();
                        File.Delete(settingsname);
                        MessageBox.Show("Файл settings.xml, поврежденный ранее, удален", "Ошибка");
                    }
                    // The second check skips reading the port when a damaged file was just
                    // deleted.
                    if (File.Exists(settingsname))
                    {
                        string LastOpenPort = "";                        
                        // When the COM_порт element is missing, LastOpenPort stays empty and the
                        // first port stays selected.
                        foreach (XmlNode nodebuf in xmlBuf.DocumentElement.ChildNodes)
                        {                            
                            if (nodebuf.Name == "COM_порт")
                            {
                                LastOpenPort = nodebuf.InnerText;
                            }
                        }
                        // The saved port is selected again only if it still exists in the current
                        // list.
                        if (ComboBoxPorts.Items.Contains(LastOpenPort))
                        {
                             ComboBoxPorts.SelectedItem = LastOpenPort;
                        }
                    }
                }
            }                
        }
        private void COM_Ports_Refresh_dotNET() 
        {            
            // The previous selection is kept as text, since clearing the list drops it.
            string LastSelected = "";
            if (ComboBoxPorts.SelectedIndex != -1)
            {
                LastSelected = ComboBoxPorts.SelectedItem.ToString();
            }
            // Clearing the list also clears the selection. ManageObject then adds every port again
            // and selects the configurator's port if it finds one.
            ComboBoxPorts.Items.Clear();
            if (!ManageObject())
            {                
                status_string.Text = "[E4]Конфигуратор \"Мастер-485\" не обнаружен, всего портов: " + ComboBoxPorts.Items.Count.ToString();
                status_string.ForeColor = Color.Red;
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
                SystemSounds.Beep.Play();
                // The old selection is restored only when no configurator was found; when one was
                // found, its port stays selected.
                if (LastSelected != "")
                {
                    if (ComboBoxPorts.Items.Contains(LastSelected))
                    {
                        ComboBoxPorts.SelectedItem = LastSelected;
                        DeviceAdressButton.Enabled = true;
                    }
                    else 
                    {
                        // When the old port is gone, nothing is selected and search is disabled
                        // until the user picks a port.
                        ComboBoxPorts.SelectedIndex = -1;                    
                        DeviceAdressButton.Enabled = false;
                    }                    
                }
            }                     
        }         
        /// <summary>
        /// Обработка Управляющего объекта
        /// </summary>
        private bool ManageObject() 
        {
            bool Found = false;
            // Win32_PnPEntity lists every Plug and Play device; only names that contain "COM" are
            // examined.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity");
            ManagementObjectCollection queryObjs = searcher.Get();
            foreach (ManagementObject queryObj in queryObjs)
            {
                object name = queryObj.GetPropertyValue("Name");
                if (name != null) 
                {
                    string nameStr = name.ToString();
                    if (nameStr.Contains("COM")) 
                    {
                        string[] prop = { " (COM" };
                        // Device names look like "Name (COMn)"; the closing bracket is dropped and
                        // the text split on " (COM", giving the name and the port number.
                        string[] names = nameStr.Remove(nameStr.Length - 1).Split(prop, StringSplitOptions.None);
                        // Names without " (COM", or with it more than once, give a count other
                        // than two and are skipped.
                        if (names.Length == 2) 
                        {
                            // Every port found is added to the list, not only the configurator's.
                            ComboBoxPorts.Items.Add("COM" + names[1]);
                            // Only a device named exactly "USB Serial Port" counts as the
                            // configurator; if several match, the last one found stays selected.
                            if (names[0] == "USB Serial Port") 
                            {
                            ComboBoxPorts.SelectedItem = "COM" + names[1];
                            status_string.Text = "Обнаружен конфигуратор COM" + names[1];
                            status_string.ForeColor = Color.Black;
                            if (OnStatusChange != null)
                            {
                                OnStatusChange();
                            }                            
                            Found = true;
                            DeviceAdressButton.Enabled = true;
                            }
                        }
                    }
                }
                // Each WMI object is disposed as soon as it has been read, and the collection and
                // searcher after the loop.
                queryObj.Dispose();
            }
            queryObjs.Dispose();
            searcher.Dispose();
            return Found;
        }
        #endregion

        #region Работа с портом

        private void ClearPort()
        {
            // Both buffers are emptied so that stale bytes from an earlier exchange are not read
            // as part of the next reply.
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();
        }

        /// <summary>
        /// caller chooses which controls UnFreezeInError enables again when opening fails: "dev"
        /// for the search, "c|m" for read and write.
        /// </summary>
        private void OpenPort(string caller)
        {
            try
            {
                // An open port is closed first, because SerialPort does not allow PortName to
                // change while it is open.
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                    ClearPort();
                }
                serialPort.PortName = ComboBoxPorts.SelectedItem.ToString();
                serialPort.Open();
                ClearPort();
            }
            catch
            {
                // A failed open also ends a write-to-all run, so no later step continues it.
                updAll = false;
                status_string.Text = "[E5]Невозможно открыть " + ComboBoxPorts.SelectedItem.ToString()+" !";
                status_string.ForeColor = Color.Red;
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
                SystemSounds.Beep.Play();
                UnFreezeInError(caller);
            }                        
        }
        /// <summary>
        /// подготавливает запросы для побайтной записи в порт
        /// </summary>
        /// <param name="adress_of_Device"></param>
        /// <param name="CMD"></param>
        /// <param name="Lbyte"></param>
        /// <param name="Hbyte"></param>
        /// <param name="lenght"></param>
        /// <param name="Wbytes"></param>
        /// <returns></returns>
        private byte[] MakeQ(byte adress_of_Device, string CMD, byte Lbyte, byte Hbyte, byte lenght, byte[] Wbytes) 
        {
            ArrayList datatoser = new ArrayList();
            // Every request starts with the two fixed bytes 0x5F 0x5A, then the device address;
            // the address therefore sits at index 2, which the error messages read back from the
            // request.
            datatoser.Add((byte)0x5F);
            datatoser.Add((byte)0x5A);
            datatoser.Add(adress_of_Device);
            // A reset request has no memory address or length; it is only the header, the address,
            // 0x55 0x77 and the CRC.
            if (CMD == "reset")
            {
                datatoser.Add((byte)0x55);
                datatoser.Add((byte)0x77);
            }
            else
            {
                if (CMD == "read")
                {
                    datatoser.Add((byte)0x8A);
                }
                else
                {
                    // Any command other than "reset" or "read" is sent as a write, and only
                    // "write" appends the data bytes, so an unknown command string builds a write
                    // frame with no data.
                    datatoser.Add((byte)0x39);
                }
                // The memory address is sent low byte first; addresses above 0xFFFF would lose
                // their high bits in the byte casts done by the callers.
                datatoser.Add(Lbyte);
                datatoser.Add(Hbyte);
                datatoser.Add(lenght);
                if (CMD == "write")
                {
                    // Wbytes must hold at least lenght bytes when CMD is "write", otherwise this
                    // throws.
                    for (int i = 0; i < lenght; i++)
                    {
                        datatoser.Add(Wbytes[i]);
                    }
                }
            }
            // Example: a one-byte read at address 0x0123 from device 5 gives 5F 5A 05 8A 23 01 01
            // followed by two CRC bytes, nine bytes in all.
            ushort crc16 = 0xFFFF;
            for (int i = 0; i < datatoser.Count; i++)
            {
                crc16 = this.crc16(crc16, (byte)datatoser[i]);
            }
            datatoser.Add((byte)(crc16 & 0xFF));
            datatoser.Add((byte)(crc16 >> 8));
            return (byte[])(datatoser.ToArray(typeof(byte)));
        }
        /// <summary>
        /// запись в порт
        /// </summary>
        /// <returns>
        /// возвращает строку ошибки при записи
        /// </returns>
        private String WriteToPort(byte[] Portbytes)
        {
            // An empty string means the whole frame was written; callers show any other value as a
            // warning.
            string code = "";
            try
            {
                // Buffers are cleared before every send, so a retry does not read an old reply.
                ClearPort();
                serialPort.Parity = Parity.Odd;
                // The first byte goes out with odd parity and the rest with space parity, so the
                // receiver can tell the frame start (address-style marking) from the body; the
                // Flush and 3 ms pause make the first byte leave the wire before the parity
                // setting changes.
                serialPort.Write(Portbytes, 0, 1);
                serialPort.BaseStream.Flush();
                Thread.Sleep(3);
                // Changing parity mid-frame only works because the first byte was already flushed;
                // moving this above the flush would send the start byte with the wrong parity.
                serialPort.Parity = Parity.Space;
                serialPort.Write(Portbytes, 1, Portbytes.Length - 1);
                serialPort.BaseStream.Flush();
            }
            catch
            {
                // Any exception from the port, including a write timeout of 200 ms, gives [E6].
                code = "[E6]Ошибка запроса к прибору";
            }
            return code;
        }
        /// <summary>
        /// чтение из порта
        /// </summary>
        /// <returns>
        /// возвращает массив байт
        /// </returns>
        private byte[] ReadFromPort(byte lenght,bool Wmode) 
        {
            // With Wmode true exactly lenght bytes are read; Configure_DoWork and
            // Verification_DoWork use this for one-byte acknowledgements.
            if (!Wmode) 
            {
                // A read reply carries 5 bytes besides the data: three header bytes before it
                // (data starts at index 3) and two CRC bytes after it. For a 192-byte read this
                // asks for 197 bytes, which still fits the byte type.
                lenght = (byte)(lenght + 5);
            }
            // The buffer is exactly the expected reply length, so a longer reply leaves its extra
            // bytes in the port buffer until the next ClearPort.
            byte[] recivedbytes = new byte[lenght];
            // attempts counts timeouts only. Four timeouts (0..3) end the loop, even if part of
            // the reply had already come.
            byte attempts = 0;
            int received = 0;
            do
            {
                try
                {
                    // SerialPort.Read may return fewer bytes than asked, so the loop keeps reading
                    // into the rest of the buffer; only timeouts count as attempts, so a slow but
                    // steady device is never cut off.
                    received += serialPort.Read(recivedbytes, received, lenght - received);
                }
                catch
                {
                    attempts++;
                }
            } while (received < lenght && attempts <= 3);
            // Four timeouts in one reply (attempts 0..3 all failed) turn the whole reply into
            // null; callers treat null as "device does not answer".
            if (attempts > 3) 
            {
                recivedbytes = null;
            }
            return recivedbytes;
        }
        /// <summary>
        /// проверка контрольной суммы ответа
        /// </summary>
        private bool Control_CRC16(byte[] readBytes)
        {
            // The CRC is computed over everything except the last two bytes, which hold the
            // received CRC.
            ushort crc = 0xFFFF;
            for (int i = 0; i < readBytes.Length - 2; i++)
            {
                crc = crc16(crc, readBytes[i]);
            }
            // The CRC is stored low byte first, then high byte, the same order MakeQ appends it
            // in.
            if (readBytes[readBytes.Length - 1] != (byte)(crc >> 8) || readBytes[readBytes.Length - 2] != (byte)(crc & 0xFF))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// запись и чтение
        /// </summary>
        /// <returns>
        /// возвращает структуру со строкой ошибки, которую выдаст запись и массивом прочитанных байт
        /// </returns>
        private Bytes_and_Message PortQ(byte[] Portbytes, byte lenght, bool detection = false) 
        {
            Bytes_and_Message temp = new Bytes_and_Message();
            byte[] Recivedbytes = null;
            bool CRCcontrol = false;
            byte attempts = 0;
            do
            {
                // Each retry resends the whole request; a reply that arrives but fails the CRC
                // check is retried up to four times in all.
                temp.message = WriteToPort(Portbytes);
                // The reply length is always the data length plus five, whatever request was sent.
                Recivedbytes = ReadFromPort(lenght, false);
                if (Recivedbytes == null)
                {
                    temp.message = "[E7]Прибор " + Portbytes[2].ToString() + " не отвечает";
                }
                else
                {
                    CRCcontrol = Control_CRC16(Recivedbytes);
                    // Once any reply arrives, an earlier write warning is replaced by an empty
                    // message.
                    temp.message = "";
                }
                // Example: with the 500 ms timeout of read and write, a silent device costs four
                // tries of up to four timeouts each, about 8 s, before null is returned.
                attempts++;
                
                if (detection)
                {
                    // During detection a silent address is given up after the first try, so
                    // scanning many empty addresses stays fast; a CRC error still gets retried.
                    if (Recivedbytes == null) // при поиске неответивший прибор не опрашивается повторно
                    {
                        break;
                    }
                }               
            } while (!CRCcontrol && attempts <= 3);
            // A reply that arrived but never passed the CRC check is dropped here, so callers only
            // ever see either CRC-checked bytes or null.
            if (!CRCcontrol && Recivedbytes != null)
            {
                temp.message = "[E8]Прибор " + Portbytes[2].ToString() + ": Неправильная контрольная сумма";
                Recivedbytes = null;
            }
            temp.bytes = Recivedbytes;
            return temp;
        }
        
        #endregion
        #region Кнопки при исключениях
        /// <summary>
        /// Raised when an exchange ends or fails, so the host can undo what Blocker did when it
        /// started.
        /// </summary>
        public event Unblock Unblocker;
        /// <summary>
        /// Raised by ApplyPatch after the full read in patch mode and before Configure sends
        /// EEPROM.
        /// </summary>
        public event PatchIt OnPatch;
        /// <summary>
        /// Raised after the success message of a write-to-all run is closed with OK.
        /// </summary>
        public event UpdAllComplete OnUpdAllComplete;
        #region об ошибках открытия порта
        /// <summary>
        /// метод вывода кнопок при ошибке открытия порта
        /// </summary>        
        public void UnFreezeInError(string caller)
        {
            // Restores the controls as they were before the search and resets the search button to
            // its Find state, so the next click starts a new search.
            if (caller == "dev")
            {
                DeviceAdressButton.Enabled = true;
                SelectD_AddressComboBox.Enabled = true;
                ComboBoxPorts.Enabled = true;
                ComPortButton.Enabled = true;
                DeviceAddrCLICKED = false;
                DeviceAdressButton.Image = Properties.Resources.Find;
            }
            // Restores the controls as they were before a read or write, and raises Unblocker for
            // the host.
            if (caller == "c|m")
            {
                ConnectButton.Enabled = true;
                MakeButton.Enabled = true;
                if (Unblocker != null)
                {
                    Unblocker();
                }
                DeviceAdressButton.Enabled = true;
                SelectD_AddressComboBox.Enabled = true;
                ComPortButton.Enabled = true;
                ComboBoxPorts.Enabled = true;
                SaveXMLButton.Enabled = true;
                // Quick save comes back only when a file path is known.
                if (openfilename != "")
                {
                    simpleSaveButton.Enabled = true;
                }
                OpenXMLButton.Enabled = true;
            }
        }
        #endregion
        #endregion
        #region Метод CRC-16
        /// <summary>
        /// быстрая обработка двух значений
        /// </summary>
        public ushort crc16(ushort crc, byte a) 
        {
            int i;
            // Bitwise CRC-16 with the reflected polynomial 0xA001 and start value 0xFFFF, the same
            // form Modbus RTU uses; callers fold bytes in one at a time and append the low byte
            // first.
            crc ^= a;
            for (i = 0; i < 8; ++i)
            {
                // A set low bit shifts out and folds in the polynomial; otherwise the register
                // only shifts right. This runs eight times, once per bit of the input byte.
                if ((crc & 1) > 0)
                {
                    crc = (ushort)((crc >> 1) ^ 0xA001);
                }
                else
                {
                    crc = (ushort)(crc >> 1);
                }
            }
            return crc;
        }
        #endregion

        #region Обработчик BackgroundWorker Поиск прибора
        private void DeviceDetection_DoWork(object sender, DoWorkEventArgs e)
        {
            // Progress is split evenly over the addresses 0..amountOfDevices; amountOfDevices must
            // not be 0 or the step becomes infinite.
            double percent = 100d / amountOfDevices;            

            // The search starts at address 0 unless 126 answered, in which case address 0 is
            // skipped.
            byte i = 0;
            // Address 126 is tried first; when it answers, address 0 is skipped and the 126 answer
            // is shown in the list slot of address 0 marked "(*)".
            if (DetectionRun(0, 126)) //поиск 126 адреса
            {
                i = 1;
            }            
            for (; i <= amountOfDevices; i++)
            {
                // Cancellation is checked only between addresses, so a stop waits for the current
                // poll to finish.
                if (DeviceDetection.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                // Example: with amountOfDevices 10 the step is 10, so address 7 reports 70% and
                // address 10 reports 100%.
                DetectionRun(percent, i);
            }
        }
        /// <summary>
        /// Polls one address for its version byte and reports the result as progress. It returns
        /// true only when the address answers with a supported version.
        /// </summary>
        private bool DetectionRun(double percents, byte i)
        {
            bool Det = false;
            byte[] bytes;
            bytes = MakeQ(i, "read", (byte)(A_version & 0xFF), (byte)(A_version >> 8), 1, null);
            // Reads one byte at A_version with the detection flag set, so a silent address gets a
            // single try.
            Bytes_and_Message temp = PortQ(bytes, 1, true);
            if (temp.bytes != null)
            {
                bool ValidVersion = false;
                foreach (byte iterversion in VersionBytes)
                {
                    if (temp.bytes[3] == iterversion)
                    {
                        ValidVersion = true;
                    }
                }
                if (ValidVersion)
                {
                    // The version byte in the reply is overwritten with the polled address so the
                    // progress handler knows which list entry to mark.
                    temp.bytes[3] = i;
                    Det = true;
                }
                else 
                {
                    temp.bytes = null;
                    // An answer with an unsupported version is dropped, so the address is not
                    // marked as found.
                    temp.message = "[E13]Версия ПО прибора отличается от поддерживаемых, или другой тип прибора";
                }
            }            
            // Silent addresses are reported too, so the bar keeps moving; their message carries
            // [E7]. The 126 poll is passed a step of 0, so it reports 0%.
            DeviceDetection.ReportProgress((int)(i * percents), temp);
            return Det;
        }

        private void DeviceDetection_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            bool BroadCast = false;
            // UserState carries the Bytes_and_Message built by DetectionRun; bytes[3] holds the
            // polled address, not the version.
            Bytes_and_Message buffer = (Bytes_and_Message)e.UserState;
            byte[] get = buffer.bytes;
            if (get != null)
            {
                if (get[3] == 126)
                {
                    BroadCast = true;
                    // A reply from 126 is filed under list entry "0".
                    get[3] = 0;
                }
                
                // The entry is found by its plain number, so an address already marked "(+)" or
                // "(*)" is not found again and IndexOf returns -1.
                int foundDevAddr = SelectD_AddressComboBox.Items.IndexOf(get[3].ToString());
                // Removing and then inserting at the same index replaces the text in place; for
                // example, entry "3" becomes "3 (+)" at index 3.
                SelectD_AddressComboBox.Items.Remove(get[3].ToString());
                if (!BroadCast)
                {
                    SelectD_AddressComboBox.Items.Insert(foundDevAddr, get[3].ToString() + " (+)");
                }
                else 
                {
                    SelectD_AddressComboBox.Items.Insert(foundDevAddr, get[3].ToString() + " (*)");
                }
                // The "(*)" answer from 126 is counted as a found device too.
                devicesfound++;
            }
            // The value stays within 0..100, since the address is at most amountOfDevices and the
            // step is 100 / amountOfDevices.
            MProgressBar.Value = e.ProgressPercentage;
            if (buffer.message == "")
            {
                status_string.ForeColor = Color.Black;
                status_string.Text = "["+MProgressBar.Value+"%]Поиск";
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
            }
            else
            {                
                // A silent address or a wrong version is normal during a search, so these stay
                // black; other messages, such as a CRC error, are shown in red.
                if (buffer.message.Contains("[E7]") || buffer.message.Contains("[E13]"))
                {
                    status_string.ForeColor = Color.Black;
                }
                else 
                {
                    status_string.ForeColor = Color.Red;
                }
                // The status keeps a running count of found devices next to the last message.
                status_string.Text = "[" + MProgressBar.Value + "%]Поиск: " + buffer.message + "   Всего найдено: "+devicesfound;
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
            }
        }

        private void DeviceDetection_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A search that ran to its end marks the bar full before choosing the device.
            if (!e.Cancelled && e.Error == null)
            {
                MProgressBar.Value = 100;
                DetectionFinalize();               
            }
            else
            {
                // DeviceAddrCLICKED is still true only if the worker stopped without the user
                // pressing stop, which is treated as a link error; a user stop clears it first and
                // keeps the results found so far.
                if (DeviceAddrCLICKED)
                {
                    status_string.ForeColor = Color.Red;
                    SystemSounds.Beep.Play();
                    status_string.Text = "[E10]Ошибка связи";
                    if (OnStatusChange != null)
                    {
                        OnStatusChange();
                    }
                }
                else
                {
                    DetectionFinalize();
                    status_string.ForeColor = Color.Black;
                    // The last progress text is kept after the "stopped" prefix, so the user still
                    // sees the count so far.
                    status_string.Text = "Поиск остановлен: " + status_string.Text;
                    if (OnStatusChange != null)
                    {
                        OnStatusChange();
                    }
                }
            }
            // The port is closed after every search, so read and write open it again themselves.
            serialPort.Close();
            DeviceAdressButton.Enabled = true;
            SelectD_AddressComboBox.Enabled = true;
            ComboBoxPorts.Enabled = true;
            ComPortButton.Enabled = true;
            DeviceAddrCLICKED = false;
            // Resets the button to its start state in every case, whether the search ended, was
            // stopped or failed.
            DeviceAdressButton.Image = Properties.Resources.Find;
        }

        private void DetectionFinalize() 
        {
            // CurDev is the address shown in the status: the same as currentdevice, except "0"
            // when the "(*)" entry is chosen.
            string CurDev = "";
            // Walks from the highest address down, so the lowest address marked "(+)" ends up
            // selected; a "(*)" entry (only ever at index 0) wins over all of them and is reached
            // as 126.
            for (int adr = amountOfDevices; adr >= 0; adr--)
            {
                if (SelectD_AddressComboBox.Items[adr].ToString().Contains("(+)"))
                {
                    currentdevice = SelectD_AddressComboBox.Items[adr].ToString().Replace(" (+)", "");
                    SelectD_AddressComboBox.SelectedIndex = adr;
                }
                // CurDev is overwritten on every step, so after the loop it matches the last
                // selection made.
                CurDev = currentdevice;
                if (SelectD_AddressComboBox.Items[adr].ToString().Contains("(*)"))
                {
                    currentdevice = "126";
                    SelectD_AddressComboBox.SelectedIndex = adr;
                    CurDev = "0";
                }
            }
            // When at least one device was found, read and write are enabled again; otherwise both
            // stay disabled until a new search or a new port selection.
            if (devicesfound != 0)
            {
                ConnectButton.Enabled = true;
                status_string.ForeColor = Color.Black;
                status_string.Text = "Найдено " + devicesfound + " приборов, выбран №" + CurDev;
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
                MakeButton.Enabled = true;
            }
            else
            {
                MakeButton.Enabled = false;
                ConnectButton.Enabled = false;
                status_string.ForeColor = Color.Red;
                SystemSounds.Beep.Play();
                status_string.Text = "[E9]Ни один прибор не подключен";
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
            }
        }
        #endregion

        #region Обработчик BackgroundWorker Чтение данных
        private void Connection_DoWork(object sender, DoWorkEventArgs e)
        {
            // Reads the device memory from MinEEP to MaxEEP in blocks of at most byteRate bytes; a
            // block stops early at the first address outside the saved range past MaxEEP.
            uint actual = MinEEP; // адрес последнего запроса
            // Blocks start at MinEEP, and each one covers at most byteRate addresses.
            while (actual <= MaxEEP)
            {
                bool boundreached = false;
                // byteRate is 192, so it still fits the byte count field of one request; raising
                // it past 255 would wrap the count and the reply length.
                byte counter = (byte)byteRate;
                // Only the check for addresses past MaxEEP ends a read block, so the last block is
                // the only one that can be shorter.
                for (uint j = actual; j < actual + byteRate; j++)
                {
                    if (!XmlFileBorders(j))
                    {
                        // Only addresses past MaxEEP end a read block; empty addresses inside the
                        // range are still read along with their neighbours.
                        if (j > MaxEEP)
                        {
                            boundreached = true;
                            // Example: with MaxEEP = 511 and actual = 384 the check hits j = 512,
                            // so counter = 128 and the last block covers 384..511.
                            counter = (byte)(j - actual);
                            break;
                        }                        
                    }
                }
                if (counter != 0)
                {
                    byte[] bytes;
                    // The start address is split into its low and high bytes for MakeQ.
                    bytes = MakeQ(byte.Parse(currentdevice), "read", (byte)(actual & 0xFF), (byte)(actual >> 8), counter, null);
                    Bytes_and_Message temp = PortQ(bytes, counter);
                    // Cancellation is checked after each request, so a stop waits for the current
                    // block to finish.
                    if (Connection.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    byte[] get = temp.bytes;
                    if (get != null)
                    {
                        for (byte offset = 0; offset < counter; offset++)
                        {
                            // Data in a reply starts at index 3, after the three header bytes.
                            EEPROM[actual + offset] = get[3 + offset];
                            int perc = (int)(actual + offset);
                            // Example: with MaxEEP 511, address 255 gives 255 * 100 / 511 ≈ 49.9,
                            // shown as 49%.
                            double percentPerByte = 100d / MaxEEP;
                            if (patcher)
                            {
                                // In patch mode the read is one of three phases (read, write,
                                // verify), so it fills only the first third of the bar.
                                percentPerByte = percentPerByte / 3d;
                            }
                            int percent = (int)(perc * percentPerByte);
                            // Progress is reported once per byte, and each report carries the same
                            // block reply and message.
                            Connection.ReportProgress(percent, temp);
                        }
                    }
                    else
                    {
                        // MaxEEP / 100 is integer division; it must be at least 100 or this
                        // divides by zero.
                        Connection.ReportProgress((int)(actual / (MaxEEP / 100)), temp);
                        // A block that failed ends the whole read as cancelled, and EEPROM keeps
                        // the blocks already copied.
                        e.Cancel = true;
                        return;
                    }                  
                }
                // The extra step past a boundary skips the address that ended the block, so the
                // next block starts after it.
                actual += counter;
                if (boundreached)
                {
                    actual++;
                }
            }
        }

        private void Connection_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Bytes_and_Message buffer = (Bytes_and_Message)e.UserState;
            // Values above 100 are not shown, since ProgressBar.Value throws when it exceeds the
            // bar's Maximum of 100.
            if (e.ProgressPercentage <= 100)
            {
                MProgressBar.Value = e.ProgressPercentage;
            }
            if (buffer.message == "")
            {
                status_string.ForeColor = Color.Black;
                status_string.Text = "[" + MProgressBar.Value + "%]Чтение";
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
            }
            else
            {
                status_string.ForeColor = Color.Red;
                // Any message here is a read error, so it is shown in red with a beep.
                SystemSounds.Beep.Play();
                status_string.Text = "[" + MProgressBar.Value + "%]Чтение: " + buffer.message;
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
            }
        }

        private void Connection_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null)
            {
                if (!patcher)
                {
                    if (SetEEPROM != null)
                    {
                        // The host table is cleared and then given the read memory image; without
                        // a SetEEPROM handler the table is left as it was.
                        if (ClearTable != null)
                        {
                            ClearTable();
                        }
                        SetEEPROM(EEPROM);
                    }
                    status_string.ForeColor = Color.Black;
                    status_string.Text = "[100%]Чтение";
                    if (OnStatusChange != null)
                    {
                        OnStatusChange();
                    }
                    MProgressBar.Value = 100;
                    // Shows the date, version and counter that were just read from the device.
                    ModInfo();
                }
                else 
                {
                    // The patch is applied to the freshly read image before that image is written
                    // back.
                    ApplyPatch();                
                    // The port stays open for Configure, and the controls stay disabled until the
                    // write chain ends.
                    Configure.RunWorkerAsync();
                }
            }
            else
            {
                status_string.ForeColor = Color.Red;
                SystemSounds.Beep.Play();
                status_string.Text = "[E10]Ошибка связи";
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
            }                        
            // In patch mode a read that succeeded goes on to the write, which unblocks at its end.
            if (!patcher || e.Cancelled || e.Error != null)
            {
                serialPort.Close();
                ConnectButton.Enabled = true;
                MakeButton.Enabled = true;
                ComPortLabel.Enabled = true;
                AddrDevLabel.Enabled = true;
                if (Unblocker != null)
                {
                    Unblocker();
                }
                DeviceAdressButton.Enabled = true;
                SelectD_AddressComboBox.Enabled = true;
                ComPortButton.Enabled = true;
                ComboBoxPorts.Enabled = true;
                SaveXMLButton.Enabled = true;
                if (openfilename != "")
                {
                    simpleSaveButton.Enabled = true;
                }
                OpenXMLButton.Enabled = true;
                // Focus moves back to the read button after a normal read or a failed one.
                ConnectButton.Focus();
            }            
        }
        #endregion

        #region Обработчик BackgroundWorker Запись данных
        /// <summary>
        /// Writes EEPROM to the device in blocks. Each block is resent until the device
        /// acknowledges it with 0x55 or four sends have failed.
        /// </summary>
        private void Configure_DoWork(object sender, DoWorkEventArgs e)
        {
            uint actual = MinEEP;

            while (actual <= MaxEEP)
            {
                // warning is passed as the progress UserState; an empty string means the step went
                // well.
                string warning = "";
                bool boundreached = false;
                // Like the read, a block covers at most byteRate addresses, but here it also stops
                // before the first excluded address.
                byte counter = (byte)byteRate; //количество байт в запросе                 
                for (uint j = actual; j < actual + byteRate; j++)
                {
                    // Write blocks also end at empty addresses and, unless Advanced mode is on, at
                    // developer-only addresses, so those bytes are never written to the device.
                    if (!XmlFileBorders(j) || (DeveloperSettings(j) && !Advanced))
                    {
                        boundreached = true;
                        counter = (byte)(j - actual);
                        // When the address that ended the block is MaxEEP itself, it is still
                        // included; e.g. actual = 500, j = 511 gives counter 12 for addresses
                        // 500..511.
                        if (j == MaxEEP)
                        {
                            counter++;
                        }
                        break;
                    }
                }
                // counter is 0 when the first address of a block is itself excluded. Nothing is
                // sent then, and the step below moves on past that address.
                if (counter != 0)
                {
                    byte[] Wbytes = new byte[counter];
                    // Progress while the block is prepared runs from 0 to 50% for a normal write,
                    // or from 33 to 66% in patch mode.
                    for (byte offset = 0; offset < counter; offset++)
                    {
                        Wbytes[offset] = EEPROM[actual + offset];
                        int perc = (int)(actual + offset);
                        double percentPerByte = 100d / MaxEEP;
                        if (patcher) 
                        {
                            percentPerByte = percentPerByte / 3d;
                        }
                        else 
                        {
                            percentPerByte = percentPerByte / 2d;
                        }
                        int percent = (int)(perc * percentPerByte);
                        if (patcher)
                        {
                            percent += 33;
                        }
                        Configure.ReportProgress(percent, warning);
                    }
                    byte[] bytes;
                    // The block is built once and sent again unchanged on each retry.
                    bytes = MakeQ(byte.Parse(currentdevice), "write", (byte)(actual & 0xFF), (byte)(actual >> 8), counter, Wbytes);
                    bool accepted = false;
                    byte attempts = 0;
                    byte[] reply=null;
                    bool checkans = false;
                    do
                    {
                        warning = WriteToPort(bytes);
                        // A write is acknowledged by a single byte; 0x55 means accepted.
                        reply = ReadFromPort(1, true);
                        // Cancellation is checked after every acknowledgement read, so a stop can
                        // fall between two sends of the same block.
                        if (Configure.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                        if (reply != null)
                        {
                            warning = "";
                            if (reply[0] == 0x55)
                            {
                                accepted = true;
                            }
                            else
                            {
                                // A wrong acknowledgement is shown at once, and the block is sent
                                // again.
                                warning = "[E11]Ошибка записи";
                                Configure.ReportProgress((int)((actual + counter) / (MaxEEP / 100)), warning);                            
                            }
                        }
                        attempts++;
                        // A missing or wrong acknowledgement is retried while attempts are 3 or
                        // fewer, four sends in all.
                        checkans = ((reply == null || reply[0] != 0x55) && attempts <= 3);
                    } while (checkans);
                    // After the retries, no reply at all ends the write with [E7], and a wrong
                    // reply ends it with [E12].
                    if (reply == null)
                    {
                        warning = "[E7]Прибор " + bytes[2].ToString() + " не отвечает";
                        Configure.ReportProgress((int)((actual + counter) / (MaxEEP / 100)), warning);                        
                        e.Cancel = true;
                        return;
                    }
                    else if (!accepted)
                    {
                        warning = "[E12]Прибор " + bytes[2].ToString() + ": Невозможно произвести запись";
                        Configure.ReportProgress((int)((actual + counter) / (MaxEEP / 100)), warning);
                        e.Cancel = true;
                        return;
                    }
                    else 
                    {
                        Configure.ReportProgress((int)((actual + counter) / (MaxEEP / 100)), warning);
                    }
                }
                // The same stepping as in the read: skip the written block, then the address that
                // ended it.
                actual += counter;
                if (boundreached)
                {
                    actual++;
                }
            }
        }

        private void Configure_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            string warning = (string)e.UserState;
            // Values above 100 are left out, since ProgressBar.Value would throw.
            if (e.ProgressPercentage <= 100)
            {
                MProgressBar.Value = e.ProgressPercentage;
            }
            // An empty warning shows the plain write percentage; any text is shown in red with a
            // beep.
            if (warning == "")
            {
                status_string.ForeColor = Color.Black;
                status_string.Text = "[" + MProgressBar.Value + "%]Запись";
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
            }
            else
            {
                status_string.ForeColor = Color.Red;
                SystemSounds.Beep.Play();
                status_string.Text = "[" + MProgressBar.Value + "%]Запись: " + warning;
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
            }
        }

        private void Configure_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null)
            {
                // The port stays open, and Verification reads the written blocks back and then
                // resets the device.
                Verification.RunWorkerAsync();
            }
            else
            {
                // A failed write also ends a write-to-all run, so the remaining devices are not
                // written.
                updAll = false;
                status_string.ForeColor = Color.Red;
                SystemSounds.Beep.Play();
                status_string.Text = "[E10]Ошибка связи";
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
                serialPort.Close();
                MakeButton.Enabled = true;
                if (Unblocker != null)
                {
                    Unblocker();
                }
                DeviceAdressButton.Enabled = true;
                SelectD_AddressComboBox.Enabled = true;
                ComPortButton.Enabled = true;
                ComboBoxPorts.Enabled = true;
                SaveXMLButton.Enabled = true;
                if (openfilename != "")
                {
                    simpleSaveButton.Enabled = true;
                }
                ConnectButton.Enabled = true;
                OpenXMLButton.Enabled = true;
                MakeButton.Focus();
            }
        }
        #endregion

        #region Закрытие формы
        /// <summary>
        /// Отмена всех задач при закрытии
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // CancelAsync only sets a flag; each DoWork checks it after its current request, so a
            // worker may still finish one exchange.
            if (Connection.IsBusy)
            {
                Connection.CancelAsync();
            }
            if (DeviceDetection.IsBusy)
            {
                DeviceDetection.CancelAsync();
            }
            if (Configure.IsBusy)
            {
                Configure.CancelAsync();
            }
            if (Counter_of_Makes.IsBusy)
            {
                Counter_of_Makes.CancelAsync();
            }
            if (Patching.IsBusy) 
            {
                Patching.CancelAsync();
            }
        }
        #endregion

        #region Обработчик BackgroundWorker Проверка правильности записи
        /// <summary>
        /// Reads back the same blocks Configure_DoWork wrote and compares them with EEPROM. It then
        /// sends a reset request and warns when the device does not confirm it.
        /// </summary>
        private void Verification_DoWork(object sender, DoWorkEventArgs e)
        {
            uint actual = MinEEP;
            while (actual <= MaxEEP)
            {
                bool boundreached = false;
                byte counter = (byte)byteRate;
                for (uint j = actual; j < actual + byteRate; j++)
                {
                    // Verification uses the same block boundaries as Configure_DoWork, so it reads
                    // back exactly the bytes that were written; the two loops have to change
                    // together.
                    if (!XmlFileBorders(j) || (DeveloperSettings(j) && !Advanced))
                    {
                        boundreached = true;
                        counter = (byte)(j - actual);
                        if (j == MaxEEP)
                        {
                            counter++;
                        }                        
                        break;
                    }
                }
                // A zero-length block is skipped without a request, as in the write.
                if (counter != 0)
                {
                    byte[] bytes;
                    // Reads the block just written, starting at the same address.
                    bytes = MakeQ(byte.Parse(currentdevice), "read", (byte)(actual & 0xFF), (byte)(actual >> 8), counter, null);
                    Bytes_and_Message temp = PortQ(bytes, counter);
                    if (Verification.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    byte[] get = temp.bytes;
                    if (get != null)
                    {
                        for (byte offset = 0; offset < counter; offset++)
                        {                            
                            int perc = (int)(actual + offset);
                            double percentPerByte = 100d / MaxEEP;
                            if (patcher)
                            {
                                percentPerByte = percentPerByte / 3d;
                            }
                            else
                            {
                                percentPerByte = percentPerByte / 2d;
                            }
                            int percent = (int)(perc * percentPerByte);
                            if (patcher)
                            {
                                // In patch mode verify is the last third of the bar (66..100%),
                                // otherwise the second half (50..100%).
                                percent += 66;
                            }
                            else 
                            {
                                percent += 50;
                            }
                            // Progress is reported before each comparison, so the bar shows how
                            // far verification got even when a byte differs.
                            Verification.ReportProgress(percent, temp);
                            // The first byte that differs from the local memory copy ends
                            // verification as failed; no reset is sent then.
                            if (EEPROM[actual + offset] != get[3 + offset]) e.Cancel = true;
                            if (e.Cancel == true) return;
                        }
                    }
                    else
                    {
                        // A block that got no valid reply ends verification as cancelled, and the
                        // reset is not sent.
                        Verification.ReportProgress((int)(actual / (MaxEEP / 100)), temp);
                        e.Cancel = true;
                        return;
                    }
                }
                actual += counter;
                if (boundreached)
                {
                    actual++;
                }
            }
            //выполнить сброс прибора 0x5F5A 0000 5577
            byte[] answer = new byte[1] { 0x01 };
            // Counts reset requests; the limit below allows three.
            byte attempts = 0;
            bool checkans;
            do
            {
                // After a verified write the device is reset; 0x55 confirms the reset, and up to
                // three requests are sent.
                byte[] bytes = MakeQ(byte.Parse(currentdevice), "reset", 0, 0, 0, null);
                WriteToPort(bytes);
                answer = ReadFromPort(1, true);
                if (answer == null)
                {
                    // A missing reply is replaced by a non-0x55 byte so the retry check below
                    // still works.
                    answer = new byte[1] { 0x01 };
                }
                attempts++;
                // Example: with attempts < 3, three resets are sent at most, one fewer than the
                // write retries allow.
                checkans = (answer[0] != 0x55 && attempts < 3);
            } while (checkans);
            // The warning is shown only when no try was answered 0x55.
            if (answer[0] != 0x55)
            {
                // The reset warning is only reported; verification still counts as successful.
                Bytes_and_Message tmp;
                tmp.bytes = null;
                tmp.message = "!!! Сброс прибора не произошел";
                Verification.ReportProgress(100, tmp);
            }
        }

        private void Verification_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Bytes_and_Message buffer = (Bytes_and_Message)e.UserState;
            // Values above 100 are left out, since ProgressBar.Value would throw.
            if (e.ProgressPercentage <= 100)
            {
                MProgressBar.Value = e.ProgressPercentage;
            }
            if (buffer.message == "")
            {
                status_string.ForeColor = Color.Black;
                status_string.Text = "[" + MProgressBar.Value + "%]Проверка";
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
            }
            else
            {
                status_string.ForeColor = Color.Red;
                SystemSounds.Beep.Play();
                status_string.Text = "[" + MProgressBar.Value + "%]Проверка: " + buffer.message;
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
            }
        }

        private void Verification_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only a verified write counts as success. A mismatch, a silent device or a stop all
            // end in the [E10] branch.
            if (!e.Cancelled && e.Error == null)
            {
                MProgressBar.Value = 100;
                status_string.ForeColor = Color.Black;
                status_string.Text = "[100%]Проверка";                
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
            }
            else
            {
                updAll = false;
                status_string.ForeColor = Color.Red;
                SystemSounds.Beep.Play();
                status_string.Text = "[E10]Ошибка связи";
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
            }
            // The port is closed and the controls are enabled on every outcome, before any message
            // box opens.
            serialPort.Close();
            MakeButton.Enabled = true;
            if (Unblocker != null)
            {
                Unblocker();
            }
            DeviceAdressButton.Enabled = true;
            SelectD_AddressComboBox.Enabled = true;
            ComPortButton.Enabled = true;
            ComboBoxPorts.Enabled = true;
            SaveXMLButton.Enabled = true;
            ComPortLabel.Enabled = true;
            AddrDevLabel.Enabled = true;
            if (openfilename != "")
            {
                simpleSaveButton.Enabled = true;
            }
            ConnectButton.Enabled = true;
            OpenXMLButton.Enabled = true; 
            // Success either shows a message for one device or moves a write-to-all run on to the
            // next address.
            if (!e.Cancelled && e.Error == null)
            {
                if (!updAll)
                {
                    if (MessageBox.Show("Запись настроек в прибор завершена успешно!") == DialogResult.OK)
                    {
                        MProgressBar.Value = 0;
                    }
                }
                else 
                {
                    bool complete = false;
                    // Writing to all devices continues with the next found address above the
                    // current one.
                    for (int i = int.Parse(currentdevice) + 1; i <= amountOfDevices; i++)
                    {
                        // Example: with found entries 2, 5 and 9, the loop picks 9 after 5 has
                        // been verified.
                        if (SelectD_AddressComboBox.Items[i].ToString().Contains("(+)"))
                        {
                            currentdevice = SelectD_AddressComboBox.Items[i].ToString().Replace(" (+)", "");
                            SelectD_AddressComboBox.SelectedIndex = i;
                            complete = true;
                            break;
                        }
                    }
                    if (complete)
                    {
                        // Starts the next write from here, so the chain repeats until no higher
                        // address is marked.
                        MakeButton_Click(null, null);
                    }
                    else 
                    {                        
                        // The run ends here; the message lists every address marked "(+)", for
                        // example " 2; 5; 9;".
                        updAll = false;
                        string Devices = "";
                        for (int i = 0; i <= amountOfDevices; i++)
                        {
                            if (SelectD_AddressComboBox.Items[i].ToString().Contains("(+)"))
                            {
                                Devices += " " + SelectD_AddressComboBox.Items[i].ToString().Replace(" (+)", "") + ";";
                            }
                        }
                        if (MessageBox.Show("Запись настроек в приборы с адресами:\n" + Devices + "\nзавершена успешно!") == DialogResult.OK)
                        {
                            MProgressBar.Value = 0;
                            if (OnUpdAllComplete != null) 
                            {
                                OnUpdAllComplete();
                            }
                        }
                    }
                }                
            }            
            MakeButton.Focus();
        }
        #endregion

        #region Обработчик BackgroundWorker Счетчик записей
        /// <summary>
        /// Makes two one-byte reads before a write. The first checks the device's version and
        /// copies it into EEPROM; the second reads the write-session counter and raises it in
        /// EEPROM.
        /// </summary>
        private void Counter_of_Makes_DoWork(object sender, DoWorkEventArgs e)
        {
            byte[] bytes;
            // Reads one byte at A_version, with up to four tries.
            bytes = MakeQ(byte.Parse(currentdevice), "read", (byte)(A_version & 0xFF), (byte)(A_version >> 8), 1, null);
            Bytes_and_Message temp = PortQ(bytes, 1, false);
            if (Counter_of_Makes.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            else if (temp.bytes != null)
            {
                bool ValidVersion = false;
                // A device version that is not in VersionBytes stops the write before any memory
                // is sent.
                foreach (byte iterversion in VersionBytes)
                {
                    if (temp.bytes[3] == iterversion)
                    {
                        ValidVersion = true;
                        // The device's own version byte is kept in the local copy so the written
                        // memory carries the version that is actually on the device.
                        EEPROM[A_version] = temp.bytes[3];
                    }
                }
                if (!ValidVersion)
                {
                    // Not cancelled, as a cancelled worker drops its result.
                    e.Result = "[E13]Версия ПО прибора отличается от поддерживаемых, или другой тип прибора";
                    return;
                }
            }
            else
            {                
                // A silent device cancels the worker; the completion handler then shows [E10].
                e.Result = "[E10]Ошибка связи";
                e.Cancel = true;
                return;
            }

            // The second request reads the device's current write-session counter.
            bytes=MakeQ(byte.Parse(currentdevice), "read", (byte)(A_configs_counter & 0xFF), (byte)(A_configs_counter >> 8), 1, null);
            temp=PortQ(bytes, 1, false);
            if (Counter_of_Makes.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            else if (temp.bytes != null)
            {
                // In Factory mode the counter read is ignored, and EEPROM keeps the 1 set in
                // MakeButton_Click.
                if (!Factory)
                {
                    // The write-session counter goes up by one per write and stops at 0xFF instead
                    // of wrapping to zero; in Factory mode the local value (set to 1 in
                    // MakeButton_Click) is written unchanged.
                    if (temp.bytes[3] <= 254)
                    {
                        EEPROM[A_configs_counter] = (byte)(temp.bytes[3] + 1);
                    }
                    else
                    {
                        EEPROM[A_configs_counter] = 0xFF;
                    }
                }
            }
            else
            {
                // A silent device at this step also cancels the worker, and the version already
                // copied stays in EEPROM.
                e.Result = "[E10]Ошибка связи";
                e.Cancel = true;
            }            
        }

        private void Counter_of_Makes_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        { 
            // A version mismatch leaves Cancelled false but sets Result, so it takes the error
            // branch, and that text is shown.
            if (!e.Cancelled && e.Error == null && e.Result == null)
            {
                // Shows the date, version and counter that are about to be written, before
                // Configure starts.
                ModInfo();
                Configure.RunWorkerAsync();
            }
            else
            {
                updAll = false;
                status_string.ForeColor = Color.Red;
                SystemSounds.Beep.Play();
                // Result is read only when the worker was not cancelled and had no error, since
                // reading it otherwise throws.
                status_string.Text = (e.Cancelled || e.Error != null) ? "[E10]Ошибка связи" : (string)e.Result;
                if (OnStatusChange != null)
                {
                    OnStatusChange();
                }
                serialPort.Close();
                MakeButton.Enabled = true;
                if (Unblocker != null)
                {
                    Unblocker();
                }
                DeviceAdressButton.Enabled = true;
                SelectD_AddressComboBox.Enabled = true;
                ComPortButton.Enabled = true;
                ComboBoxPorts.Enabled = true;
                SaveXMLButton.Enabled = true;
                if (openfilename != "")
                {
                    simpleSaveButton.Enabled = true;
                }
                ConnectButton.Enabled = true;
                OpenXMLButton.Enabled = true;
            }
        }
        #endregion

        #region Метод закрытия приложения
        /// <summary>
        /// Метод закрытия приложения из основной формы
        /// </summary>
        public void Closing() 
        {
            // Meant for the host to call before it closes. It does not wait; each worker stops at
            // its next cancellation check.
            if (Connection.IsBusy)
            {
                Connection.CancelAsync();
            }
            if (DeviceDetection.IsBusy)
            {
                DeviceDetection.CancelAsync();
            }
            if (Configure.IsBusy)
            {
                Configure.CancelAsync();
            }
            if (Counter_of_Makes.IsBusy)
            {
                Counter_of_Makes.CancelAsync();
            }
            if (Patching.IsBusy)
            {
                Patching.CancelAsync();
            }
        }
        #endregion

        #region методы проверки
        #region Проверка попадания в диапазон
        /// <summary>
        /// Searches DevelopBytes one by one. DevelopBytes must be set before a write starts, since
        /// foreach over null throws.
        /// </summary>
        private bool DeveloperSettings(uint i)
        {            
            foreach (uint address in DevelopBytes)
            {
                if (address == i)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion
        #endregion
        #region Запись в файл

        /// <summary>
        /// The host's handler does the patching; without a handler, the read image is written back
        /// unchanged.
        /// </summary>
        private void ApplyPatch() 
        {
            if (OnPatch != null)
            {
                OnPatch();
            }
        }

        /// <summary>
        /// Returns the user name for a key index; Save writes it as the Имя_пользователя attribute.
        /// </summary>
        public event GetTvalues Get_Tvalues;
        /// <summary>
        /// Receives a key index and a user name from a loaded file, so the host table shows the
        /// names again.
        /// </summary>
        public event SetTvalues Set_Tvalues;
        /// <summary>
        /// Clears the host table before a file load or a read, without erasing the input names.
        /// </summary>
        public event ClrTab ClearTable;
        /// <summary>
        /// Receives the opened or saved file name for the title bar.
        /// </summary>
        public event TOP_STATUS SetTopStatus;
        /// <summary>
        /// Receives the correctness setting read from settings.xml in XMLSettingsWork.
        /// </summary>
        public event CORRE CorrCha;
        //События для управляющей формы
        #region чтение настроек для корректности
        /// <summary>
        /// Загрузка настроек из XML файла
        /// </summary>
        private void XMLSettingsWork()
        {
            // settings.xml sits next to the program. ConnectButton_Click creates it and stores the
            // port there; this method only reads the correctness setting from it.
            string settingsname = Path.Combine(Application.StartupPath, "settings.xml");
            if (File.Exists(settingsname))
            {
                XmlDocument xmlBuf = new XmlDocument();
                try
                {                    
                    xmlBuf.Load(settingsname);
                }
                catch (Exception ex)
                {
                    ex.ToString();
                    File.Delete(settingsname);
                    MessageBox.Show("Файл settings.xml, поврежденный ранее, удален", "Ошибка");
                }
                if (File.Exists(settingsname))
                {                    
                    // The correctness setting is read only from a settings.xml that loaded, and
                    // its text must parse as a bool.
                    foreach (XmlNode nodebuf in xmlBuf.DocumentElement.ChildNodes)
                    {                        
                        if (nodebuf.Name == "Проверка_Корректности")
                        {
                            if (CorrCha != null) 
                            {
                                // bool.Parse accepts only "True" or "False", in any case and with
                                // surrounding spaces; any other text throws.
                                CorrCha(bool.Parse(nodebuf.InnerText));
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Сохранение файла XML, с паерезаписью и заменой настроек корректности
        /// </summary>
        private void Save(string savefile)
        {
            // The writer creates an EEPROM root that is empty apart from the processing
            // instruction, replacing any earlier file at that path. The file is then loaded and
            // filled through XmlDocument.
            XmlTextWriter writer = new XmlTextWriter(savefile, System.Text.Encoding.UTF8);
            writer.Formatting = Formatting.Indented;
            writer.WriteProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
            writer.WriteStartElement("EEPROM");
            writer.Close();
            XmlDocument xmlBuffer = new XmlDocument();
                xmlBuffer.Load(savefile);                                
            
                XmlNode nodeRootBuf = xmlBuffer.DocumentElement;
                XmlElement nodeVersionBuf = xmlBuffer.CreateElement("Версия_ПО");
                // The file is tagged with the last entry of the supported versions.
                XmlText textVersionBuf = xmlBuffer.CreateTextNode(VersionBytes[VersionBytes.Length - 1].ToString());
                nodeVersionBuf.AppendChild(textVersionBuf);
                nodeRootBuf.AppendChild(nodeVersionBuf);

                XmlElement nodeEEPROMBuf = xmlBuffer.CreateElement("Байты");
                nodeRootBuf.AppendChild(nodeEEPROMBuf);
                // Counts bytes within a group of four in the key range, so only the first byte of
                // each group gets a user name.
                byte byteInGroup = 0;
                // Saving starts at address 4 and leaves out the write-session counter and every
                // address XmlFileBorders rejects, so loading a file never overwrites these bytes.
                for (int i = 4; i < EEPROM.Length; i++)
                {
                    // Bytes outside the image bounds and the counter byte are never saved, so
                    // loading a file never changes them.
                    if (XmlFileBorders((uint)i) && i != A_configs_counter)
                    {
                        XmlElement nodeBuf = xmlBuffer.CreateElement("Байт");
                        XmlText textBuf = xmlBuffer.CreateTextNode(EEPROM[i].ToString());
                        // Example: address 300 is written as "0x012C", which XMLFileLoader reads
                        // back by dropping the "0x".
                        nodeBuf.SetAttribute("Адрес", "0x" + i.ToString("X4"));
                        // Inside the key range one user name is written per four bytes, on the
                        // first byte of each group; byteInGroup counts 0..3 within the group.
                        if (i >= A_1stKey && i <= A_LastKeyByte)
                        {
                            if (byteInGroup == 0)
                            {
                                if (Get_Tvalues != null) 
                                {
                                    // Example: i = 40 gives the key index 40 / 4 - 1 = 9 before
                                    // CalcKey, the same value XMLFileLoader computes from the same
                                    // address.
                                    nodeBuf.SetAttribute("Имя_пользователя", Get_Tvalues(CommonS.CalcKey(i / 4 - 1, 2)));
                                }
                                byteInGroup++;
                            }
                            else if (byteInGroup == 3)
                            {
                                byteInGroup = 0;
                            }
                            else 
                            {
                                byteInGroup++;
                            }
                        }
                        nodeBuf.AppendChild(textBuf);
                        nodeEEPROMBuf.AppendChild(nodeBuf);
                    }
                }

                // The filled document replaces the empty file written above.
                xmlBuffer.Save(savefile);
            status_string.Text = savefile + " сохранен.";
            status_string.ForeColor = Color.Black;
            if (OnStatusChange != null)
            {
                OnStatusChange();
            }
            // The saved path becomes the quick-save target, and the title shows it.
            openfilename = savefile;
            if (SetTopStatus != null)
            {
                SetTopStatus(openfilename);                        
            }
            simpleSaveButton.Enabled = true;
        }
        #endregion
        #region Настройка запрещенных диапазонов EEPROM
        /// <summary>
        /// метод граничных условий для создания xml-файла
        /// </summary>
        private bool XmlFileBorders(uint i)
        {
            // An address is out of bounds when it is listed in EmptyBytes or above MaxEEP; MaxEEP
            // + 5 only serves as a value no address in range can equal.
            uint buf = MaxEEP+5;
            // Only empty addresses and the upper bound are checked here; developer-only addresses
            // are handled by DeveloperSettings.
            foreach (uint address in EmptyBytes) 
            {
                if (address == i)
                {
                    buf = i;
                }
            }
            // Example: with MaxEEP 511 and EmptyBytes {10}, addresses 10 and 600 give false and 11
            // gives true.
            return !(i == buf || i > MaxEEP);
        }
        #endregion
        #endregion
    }
}
