/*
 * Shows a fixed dialog with the program title, its version and one of two mode lines, then reports
 * its closing. Start pulls the title and version from whatever handlers are attached to ATit and
 * AVer, so attach them before calling Start. Closing by OK, Enter (OK is the accept button) or the
 * window frame raises OnHelpClosed with the caption that Start built.
 */
using System;
using System.Windows.Forms;

namespace ConfigControls
{
    /// <summary>
    /// Окно "О программе": название и версия берутся у главной формы через ATit и AVer.
    /// </summary>
    public class AboutBox : Form
    {
        public delegate void HelpClosed(string SA);                                 //делегат закрытия окна
        public delegate string ATitle();                                            //делегат получения имени программы
        public delegate string AVersion();                                          //делегат получения версии программы

        public event HelpClosed OnHelpClosed;
        public event ATitle ATit;
        public event AVersion AVer;

        public AboutBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Вывод имени и версии программы
        /// </summary>
        public void Start(bool patcher)
        {
            string title = "";
            string version = "";
            // With no handler the title stays empty, so the caption is only the prefix and the
            // title label is blank.
            if (ATit != null)
            {
                title = ATit();
            }
            if (AVer != null)
            {
                version = AVer();
            }
            this.Text = "О программе " + title;
            this.TitleLabel.Text = title;
            this.VersionLabel.Text = "Версия " + version;
            // patcher only chooses which of the two fixed mode texts ModeLabel shows.
            if (patcher)
            {
                this.ModeLabel.Text = "Модификация ПО прибора";
            }
            else
            {
                this.ModeLabel.Text = "Конфигурирование прибора";
            }
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Hooked to FormClosed rather than to the OK button, so closing by the frame also notifies
        /// the listener, with this.Text as its argument.
        /// </summary>
        private void AboutBox_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (OnHelpClosed != null)
            {
                OnHelpClosed(this.Text);
            }
        }

        #region Код, автоматически созданный конструктором форм
        private void InitializeComponent()
        {
            this.TitleLabel = new System.Windows.Forms.Label();
            this.VersionLabel = new System.Windows.Forms.Label();
            this.ModeLabel = new System.Windows.Forms.Label();
            this.OkButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // TitleLabel
            // 
            this.TitleLabel.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.TitleLabel.Location = new System.Drawing.Point(12, 12);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.Size = new System.Drawing.Size(276, 20);
            this.TitleLabel.TabIndex = 0;
            // 
            // VersionLabel
            // 
            this.VersionLabel.Location = new System.Drawing.Point(12, 38);
            this.VersionLabel.Name = "VersionLabel";
            this.VersionLabel.Size = new System.Drawing.Size(276, 16);
            this.VersionLabel.TabIndex = 1;
            // 
            // ModeLabel
            // 
            this.ModeLabel.Location = new System.Drawing.Point(12, 60);
            this.ModeLabel.Name = "ModeLabel";
            this.ModeLabel.Size = new System.Drawing.Size(276, 16);
            this.ModeLabel.TabIndex = 2;
            // 
            // OkButton
            // 
            this.OkButton.Location = new System.Drawing.Point(213, 88);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new System.Drawing.Size(75, 23);
            this.OkButton.TabIndex = 3;
            this.OkButton.Text = "ОК";
            this.OkButton.UseVisualStyleBackColor = true;
            this.OkButton.Click += new System.EventHandler(this.OkButton_Click);
            // 
            // AboutBox
            // 
            this.AcceptButton = this.OkButton;
            this.ClientSize = new System.Drawing.Size(300, 123);
            this.Controls.Add(this.TitleLabel);
            this.Controls.Add(this.VersionLabel);
            this.Controls.Add(this.ModeLabel);
            this.Controls.Add(this.OkButton);
            this.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutBox";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "О программе";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.AboutBox_FormClosed);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label TitleLabel;
        private System.Windows.Forms.Label VersionLabel;
        private System.Windows.Forms.Label ModeLabel;
        private System.Windows.Forms.Button OkButton;
        #endregion
    }
}
