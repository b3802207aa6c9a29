/*
 * Example host for CControls that keeps a 512-byte memory image and answers the control's requests
 * through handlers attached in the constructor. These handlers supply the memory, the layout
 * numbers, the input-name grid, status and title text, help mode and a fixed speed. Memory enters
 * through SetMemory, which copies it in and refreshes the two bit-field controls and the grid.
 * Edits in those controls come back through SetField, one bit field at a time. The handlers are
 * attached before MainForm_Load calls cControls.Start.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Commons;
using ConfigControls;

namespace Example
{
    /// <summary>
    /// Пример главной формы конфигуратора: хранит память прибора и отдает CControls ее разметку.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// SetMemory copies incoming arrays into this one with CopyTo, so they must be no longer
        /// than 512 bytes.
        /// </summary>
        byte[] memory = new byte[512];
        HelpStrings help = new HelpStrings();
        /// <summary>
        /// Set by the SHOW_HELP handler and read by ShowHelp; hover text appears only while it is
        /// true.
        /// </summary>
        bool helpMode = false;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }

        public MainForm()
        {
            InitializeComponent();
            //разметка памяти прибора
            cControls.GetEEPROM += () => memory;
            //minEEP,amountOfDevices,Aday,Amonth,Ayear,AVErsion,A1stKey,ALastKeyByte,Aconfigs_counter
            cControls.GetDeviceInfo += () => new uint[] { 0, 8, 0, 1, 2, 3, 8, 23, 4 };
            cControls.GetEmptyBytes += () => new uint[] { 5, 6, 7 };
            cControls.GetDevelopBytes += () => new uint[] { 0x1F0, 0x1F1, 0x1F2, 0x1F3, 0x1F4, 0x1F5, 0x1F6, 0x1F7 };
            cControls.GetVersionBytes += () => new byte[] { 0x81 };
            cControls.SetEEPROM += SetMemory;
            //таблица имен входов
            cControls.Get_Tvalues += key => Convert.ToString(keysGrid[key >> 16, key & 0xFFFF].Value);
            // Keys carry the grid column in the upper 16 bits and the row in the lower 16.
            // Example: 131077 = 0x20005 gives column 2 (input names), row 5.
            cControls.Set_Tvalues += (key, name) => keysGrid[key >> 16, key & 0xFFFF].Value = name;
            cControls.ClearTable += ClearKeys;
            //строка состояния и заголовок
            cControls.OnStatusChange += ShowStatus;
            cControls.ModifyDate += (date, version, counter) => dateLabel.Text = "Изменено: " + date + "   Версия ПО: " + version + "   Записей: " + counter;
            cControls.SetTopStatus += filename => Text = "Пример конфигуратора - " + Path.GetFileName(filename);
            // Switching help on or off clears the old text; new text appears only on the next
            // mouse enter.
            cControls.SHOW_HELP += on => { helpMode = on; helpLabel.Text = ""; };
            cControls.MdSpeed += () => 9600;
            //окно "Дополнительно": приходит состояние до переключения
            cControls.SHOW_ADV += on => advLabel.Visible = !on;
            // KeyPreview, set in InitializeComponent, lets the form see F1 even when a child
            // control has focus.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.F1) cControls.HotkeyHelp(); };
            // The combo box raises this when its typed value is not in its list; the message is
            // painted red.
            perezaprosComboBox.OnERRORStatusChange += () => { statusLabel.Text = "Недопустимое значение, выбрано первое"; statusLabel.ForeColor = Color.Red; };
            // Both bit-field controls write through the same SetField, each reporting its own
            // address, bit and width.
            zummerCheckBox.SetEEP += SetField;
            perezaprosComboBox.SetEEP += SetField;
            zummerCheckBox.MouseEnter += (s, e) => ShowHelp(zummerCheckBox.A_name);
            perezaprosComboBox.MouseEnter += (s, e) => ShowHelp(perezaprosComboBox.A_name);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Rows must exist before SetMemory fills rows 1 to 4 at addresses 8, 12, 16 and 20.
            keysGrid.Rows.Add(5);
            //ключи входов начинаются со строки 1 (адрес 8 / 4 - 1)
            keysGrid.Rows[0].Visible = false;
            cControls.Start();
            // memory is still all zeros here, so this fills the controls and grid from an empty
            // image.
            SetMemory(memory);
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            cControls.Closing();
        }

        /// <summary>
        /// Память, прочитанная из прибора или файла, выводится в параметры и таблицу
        /// </summary>
        private void SetMemory(byte[] EEP)
        {
            // A shorter array overwrites only its own length; the remaining bytes keep their old
            // values.
            EEP.CopyTo(memory, 0);
            // A_EEP is a hex string: "0020" gives address 32, "0021" gives 33.
            zummerCheckBox.GetEEP(memory[Convert.ToInt32(zummerCheckBox.A_EEP, 16)]);
            perezaprosComboBox.GetEEP(memory[Convert.ToInt32(perezaprosComboBox.A_EEP, 16)]);
            for (int row = 1; row < keysGrid.Rows.Count; row++)
            {
                // Example: row 1 gives address 8, shown as "0x0008", with bytes 8 to 11 shown as
                // "XX-XX-XX-XX".
                int addr = (row + 1) * 4;
                keysGrid[0, row].Value = "0x" + addr.ToString("X4");
                keysGrid[1, row].Value = BitConverter.ToString(memory, addr, 4);
            }
        }

        private void ClearKeys()
        {
            // Only the address and bytes columns are emptied; the name column and the row count
            // stay as they are.
            foreach (DataGridViewRow row in keysGrid.Rows)
            {
                row.Cells[0].Value = null;
                row.Cells[1].Value = null;
            }
        }

        private void SetField(object sender, uint addr, byte b, byte colb, byte val)
        {
            // Only the field is replaced. Example: memory byte 0x9D with bit 2, width 3, value 0
            // becomes 0x81.
            memory[addr] = CommonS.ModifyEEPByte(memory[addr], b, colb, val);
        }

        private void ShowStatus()
        {
            // The status object is read from cControls each time it raises OnStatusChange.
            CommonS.Status status = cControls.status_string;
            statusLabel.Text = status.Text;
            statusLabel.ForeColor = status.ForeColor;
        }

        private void ShowHelp(string name)
        {
            if (helpMode)
            {
                helpLabel.Text = help.GetHelpString(name);
            }
        }

        private void ModbusButton_Click(object sender, EventArgs e)
        {
            cControls.ConnectButton_Click(sender, e);
        }

        private void UpdateAllButton_Click(object sender, EventArgs e)
        {
            // UpdateAll returns false when it has no device to write to, and only then is the hint
            // shown.
            if (!cControls.UpdateAll())
            {
                statusLabel.Text = "Нет найденных приборов, выполните поиск";
                statusLabel.ForeColor = Color.Black;
            }
        }

        private void PresetsButton_Click(object sender, EventArgs e)
        {
            string root = Path.Combine(Application.StartupPath, "presets");
            // Only bare file names are passed, with the folder given separately, so PreSavedLoader
            // can combine them again. The presets folder must exist beside the executable for
            // GetFiles to succeed.
            cControls.PreSaved(Directory.GetFiles(root, "*.xml").Select(f => Path.GetFileName(f)).ToArray(), root);
        }

        #region Код, автоматически созданный конструктором форм
        private void InitializeComponent()
        {
            this.keysGrid = new System.Windows.Forms.DataGridView();
            this.zummerCheckBox = new Commons.CheckAutoBox();
            this.perezaprosLabel = new System.Windows.Forms.Label();
            this.perezaprosComboBox = new Commons.ComboAutoBox();
            this.helpLabel = new System.Windows.Forms.Label();
            this.ModbusButton = new System.Windows.Forms.Button();
            this.updateAllButton = new System.Windows.Forms.Button();
            this.presetsButton = new System.Windows.Forms.Button();
            this.advLabel = new System.Windows.Forms.Label();
            this.statusLabel = new System.Windows.Forms.Label();
            this.dateLabel = new System.Windows.Forms.Label();
            this.cControls = new ConfigControls.CControls();
            ((System.ComponentModel.ISupportInitialize)(this.keysGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // keysGrid
            // 
            this.keysGrid.AllowUserToAddRows = false;
            this.keysGrid.AllowUserToDeleteRows = false;
            this.keysGrid.ColumnCount = 3;
            this.keysGrid.Columns[0].HeaderText = "Адрес";
            this.keysGrid.Columns[0].ReadOnly = true;
            this.keysGrid.Columns[1].HeaderText = "Байты";
            this.keysGrid.Columns[1].ReadOnly = true;
            this.keysGrid.Columns[2].HeaderText = "Имя входа";
            this.keysGrid.Columns[2].Width = 150;
            this.keysGrid.Location = new System.Drawing.Point(12, 12);
            this.keysGrid.Name = "keysGrid";
            this.keysGrid.RowHeadersVisible = false;
            this.keysGrid.Size = new System.Drawing.Size(360, 130);
            this.keysGrid.TabIndex = 0;
            // 
            // zummerCheckBox
            // 
            this.zummerCheckBox.A_bit = ((byte)(2));
            this.zummerCheckBox.A_EEP = "0020";
            this.zummerCheckBox.A_name = "ZummerEnable";
            this.zummerCheckBox.Location = new System.Drawing.Point(390, 12);
            this.zummerCheckBox.Name = "zummerCheckBox";
            this.zummerCheckBox.Size = new System.Drawing.Size(200, 20);
            this.zummerCheckBox.TabIndex = 1;
            this.zummerCheckBox.Text = "Зуммер включен";
            // 
            // perezaprosLabel
            // 
            this.perezaprosLabel.Location = new System.Drawing.Point(390, 42);
            this.perezaprosLabel.Name = "perezaprosLabel";
            this.perezaprosLabel.Size = new System.Drawing.Size(90, 16);
            this.perezaprosLabel.TabIndex = 2;
            this.perezaprosLabel.Text = "Перезапрос:";
            // 
            // perezaprosComboBox
            // 
            this.perezaprosComboBox.A_bit = ((byte)(0));
            this.perezaprosComboBox.A_Colbits = ((byte)(3));
            this.perezaprosComboBox.A_EEP = "0021";
            this.perezaprosComboBox.A_name = "Perezapros";
            this.perezaprosComboBox.A_values = "0#5@Выкл$7";
            this.perezaprosComboBox.Location = new System.Drawing.Point(485, 39);
            this.perezaprosComboBox.Name = "perezaprosComboBox";
            this.perezaprosComboBox.Size = new System.Drawing.Size(80, 21);
            this.perezaprosComboBox.TabIndex = 3;
            // 
            // helpLabel
            // 
            this.helpLabel.Location = new System.Drawing.Point(390, 70);
            this.helpLabel.Name = "helpLabel";
            this.helpLabel.Size = new System.Drawing.Size(380, 175);
            this.helpLabel.TabIndex = 4;
            // 
            // ModbusButton
            // 
            this.ModbusButton.Location = new System.Drawing.Point(12, 150);
            this.ModbusButton.Name = "ModbusButton";
            this.ModbusButton.Size = new System.Drawing.Size(125, 25);
            this.ModbusButton.TabIndex = 5;
            this.ModbusButton.Text = "Прочитать (Modbus)";
            this.ModbusButton.Click += new System.EventHandler(this.ModbusButton_Click);
            // 
            // updateAllButton
            // 
            this.updateAllButton.Location = new System.Drawing.Point(143, 150);
            this.updateAllButton.Name = "updateAllButton";
            this.updateAllButton.Size = new System.Drawing.Size(115, 25);
            this.updateAllButton.TabIndex = 6;
            this.updateAllButton.Text = "Записать во все";
            this.updateAllButton.Click += new System.EventHandler(this.UpdateAllButton_Click);
            // 
            // presetsButton
            // 
            this.presetsButton.Location = new System.Drawing.Point(264, 150);
            this.presetsButton.Name = "presetsButton";
            this.presetsButton.Size = new System.Drawing.Size(108, 25);
            this.presetsButton.TabIndex = 7;
            this.presetsButton.Text = "Предустановки";
            this.presetsButton.Click += new System.EventHandler(this.PresetsButton_Click);
            // 
            // advLabel
            // 
            this.advLabel.Location = new System.Drawing.Point(12, 185);
            this.advLabel.Name = "advLabel";
            this.advLabel.Size = new System.Drawing.Size(360, 16);
            this.advLabel.TabIndex = 11;
            this.advLabel.Text = "Расширенный режим";
            this.advLabel.Visible = false;
            // 
            // statusLabel
            // 
            this.statusLabel.Location = new System.Drawing.Point(12, 250);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(760, 16);
            this.statusLabel.TabIndex = 8;
            // 
            // dateLabel
            // 
            this.dateLabel.Location = new System.Drawing.Point(12, 270);
            this.dateLabel.Name = "dateLabel";
            this.dateLabel.Size = new System.Drawing.Size(760, 16);
            this.dateLabel.TabIndex = 9;
            // 
            // cControls
            // 
            this.cControls.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.cControls.Name = "cControls";
            this.cControls.Tag = "";
            this.cControls.progname = "Пример конфигуратора";
            this.cControls.version = "1.0";
            this.cControls.TabIndex = 10;
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(782, 350);
            this.Controls.Add(this.keysGrid);
            this.Controls.Add(this.zummerCheckBox);
            this.Controls.Add(this.perezaprosLabel);
            this.Controls.Add(this.perezaprosComboBox);
            this.Controls.Add(this.helpLabel);
            this.Controls.Add(this.ModbusButton);
            this.Controls.Add(this.updateAllButton);
            this.Controls.Add(this.presetsButton);
            this.Controls.Add(this.advLabel);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.dateLabel);
            this.Controls.Add(this.cControls);
            this.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "Пример конфигуратора";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.keysGrid)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.DataGridView keysGrid;
        private Commons.CheckAutoBox zummerCheckBox;
        private System.Windows.Forms.Label perezaprosLabel;
        private Commons.ComboAutoBox perezaprosComboBox;
        private System.Windows.Forms.Label helpLabel;
        private System.Windows.Forms.Button ModbusButton;
        private System.Windows.Forms.Button updateAllButton;
        private System.Windows.Forms.Button presetsButton;
        private System.Windows.Forms.Label advLabel;
        private System.Windows.Forms.Label statusLabel;
        private System.Windows.Forms.Label dateLabel;
        private ConfigControls.CControls cControls;
        #endregion
    }
}
