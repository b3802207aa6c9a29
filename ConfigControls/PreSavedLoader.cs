/*
 * Shows the file names handed in through PreConfs and lets the user pick one by OK, Enter or
 * double-click. Closing the window in any way raises OnPreloadClosed. It passes the folder given
 * to Start combined with the chosen name, or nulls when no choice was made. Set PreConfs before
 * calling Start.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ConfigControls
{
    /// <summary>
    /// Окно выбора предустановленной конфигурации: список файлов PreConfs из папки Root.
    /// При закрытии один раз вызывает OnPreloadClosed: с полным путем и именем выбранного файла,
    /// либо с null, null, если файл не выбран.
    /// </summary>
    public class PreSavedLoader : Form
    {
        public delegate void PreLoadClosed(string selected, string name);          //делегат закрытия окна выбора

        public event PreLoadClosed OnPreloadClosed;
        public string[] PreConfs;
        string root = "";
        /// <summary>
        /// Both stay null until OpenButton_Click accepts a selection, which is how closing without
        /// a choice reports null, null.
        /// </summary>
        string selected = null;
        string selectedname = null;

        public PreSavedLoader()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Вывод списка конфигураций из папки Root
        /// </summary>
        public void Start(string Root)
        {
            root = Root;
            ConfList.Items.Clear();
            ConfList.Items.AddRange(PreConfs);
            if (ConfList.Items.Count > 0)
            {
                // Preselecting the first entry lets OK or Enter open it without a click.
                ConfList.SelectedIndex = 0;
            }
        }

        private void OpenButton_Click(object sender, EventArgs e)
        {
            // With an empty list nothing is selected, so the click does nothing and the window
            // stays open.
            if (ConfList.SelectedItem != null)
            {
                selectedname = ConfList.SelectedItem.ToString();
                // Example: root "presets" and item "a.xml" give "presets\a.xml", while the bare
                // name goes out as the second argument.
                selected = Path.Combine(root, selectedname);
                Close();
            }
        }

        private void PreSavedLoader_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (OnPreloadClosed != null)
            {
                OnPreloadClosed(selected, selectedname);
            }
        }

        #region Код, автоматически созданный конструктором форм
        private void InitializeComponent()
        {
            this.ConfList = new System.Windows.Forms.ListBox();
            this.OpenButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // ConfList
            // 
            this.ConfList.FormattingEnabled = true;
            this.ConfList.Location = new System.Drawing.Point(12, 12);
            this.ConfList.Name = "ConfList";
            this.ConfList.Size = new System.Drawing.Size(276, 186);
            this.ConfList.TabIndex = 0;
            this.ConfList.DoubleClick += new System.EventHandler(this.OpenButton_Click);
            // 
            // OpenButton
            // 
            this.OpenButton.Location = new System.Drawing.Point(213, 206);
            this.OpenButton.Name = "OpenButton";
            this.OpenButton.Size = new System.Drawing.Size(75, 23);
            this.OpenButton.TabIndex = 1;
            this.OpenButton.Text = "ОК";
            this.OpenButton.UseVisualStyleBackColor = true;
            this.OpenButton.Click += new System.EventHandler(this.OpenButton_Click);
            // 
            // PreSavedLoader
            // 
            this.AcceptButton = this.OpenButton;
            this.ClientSize = new System.Drawing.Size(300, 241);
            this.Controls.Add(this.ConfList);
            this.Controls.Add(this.OpenButton);
            this.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PreSavedLoader";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Предустановленные конфигурации";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.PreSavedLoader_FormClosed);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.ListBox ConfList;
        private System.Windows.Forms.Button OpenButton;
        #endregion
    }
}
