/*
 * A CheckBox tied to a bit field of a byte at a hexadecimal address. Checking or unchecking it
 * raises SetEEP with the field's address, start bit and width, plus either all ones or zero.
 * GetEEP sets the box from a byte read back. A caller sets Taged to silence the next SetEEP.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Commons
{
    public class CheckAutoBox : CheckBox
    {
        private UInt32 eep;
        private byte bit;
        private byte colbits = 1;
        public bool Taged = false;
        private string name = "";
        private bool system;
        private string MyToolTip = "";

        [Category("Config"), Description("Адресс в ЕЕР")]
        public string A_EEP
        {
            // Shown as at least four uppercase hex digits. The setter parses hex and throws on
            // text that is not hex.
            get { return eep.ToString("X4"); }
            set { eep = UInt32.Parse(value, System.Globalization.NumberStyles.HexNumber); }
        }

        [Category("Config"), Description("Первый бит")]
        public byte A_bit
        {
            get { return bit; }
            set { bit = value; }
        }

        [Category("Config"), Description("Название")]
        public string A_name
        {
            get { return name; }
            set { name = value; }
        }

        [Category("Config"), Description("Системная?")]
        public bool A_system
        {
            get { return system; }
            set { system = value; }
        }

        [Category("Config"), Description("ToolTip")]
        public string A_ToolTip
        {
            get { return MyToolTip; }
            set { MyToolTip = value; }
        }

        [Category("Config"), Description("Количество бит")]
        public byte A_Colbits
        {
            get { return colbits; }
            set { colbits = value; }
        }


        public delegate void SetEep(object sender, UInt32 addr, byte b, byte colb, byte val);
        public event SetEep SetEEP;

        protected override void OnCheckedChanged(EventArgs e)
        {

            base.OnCheckedChanged(e);
            // A set Taged swallows exactly one change and then resets. If no change follows, the
            // flag stays set and swallows the next user click.
            if (!Taged)
            {
                if (Checked)
                {
                    // For colbits 3 the value is 2^3 - 1 = 7, all field bits set. Colbits 8 gives
                    // 255.
                    if (SetEEP != null) { SetEEP(this, eep, bit, colbits, (byte)(Math.Pow(2, colbits) - 1)); }
                }
                else if (SetEEP != null) { SetEEP(this, eep, bit, colbits, 0); }
            }
            else { Taged = false; }
        }

        public void GetEEP(byte Value)
        {
            Checked = true;
            int field = Value >> bit;
            byte mask = 0;
            for (int i = 0; i < colbits; i++)
            {
                mask += (byte)Math.Pow(2, i);
            }
            // mask has colbits low ones; with Value 0x2C, bit 2, colbits 1: (0x2C >> 2) &
            // 1 = 1, so the box is checked.
            field &= mask;
            // A field of all ones, the value written on check, counts as checked.
            if (field == mask)
            {
                Checked = true;
            }
            else { Checked = false; }
        }
    }
}
