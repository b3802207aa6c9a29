/*
 * A ComboBox tied to a bit field at a hexadecimal address, whose items are built from the A_values
 * text. The text is split on '@'. Each 'a#b' part adds the decimal values a through b, named by
 * their numbers. Each 'name$hex' part names one value. Both fill a 256-slot table indexed by
 * value. Selecting an item raises SetEEP with that item's value, and GetEEP selects the item for a
 * field read from a byte. Leaving the control snaps typed text to a listed item; if none matches,
 * it falls back to the first item, raises an error event and beeps.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Media;

namespace Commons
{
    public class ComboAutoBox : ComboBox
    {
        private uint eep;
        private byte bit;
        private byte colbits = 1;
        private string values = "";
        /// <summary>
        /// Indexed by field value 0 to 255, and an empty string marks a value with no item. Items
        /// therefore holds the non-empty entries in value order.
        /// </summary>
        private string[] itemsS = new string[256];
        private string name = "";
        private bool system;
        private string MyToolTip = "";

        [Category("Config"), Description("Адресс в ЕЕР")]
        public string A_EEP
        {
            get { return eep.ToString("X4"); }
            set { eep = uint.Parse(value, System.Globalization.NumberStyles.HexNumber); }
        }

        [Category("Config"), Description("Первый бит")]
        public byte A_bit
        {
            get { return bit; }
            set { bit = value; }
        }

        [Category("Config"), Description("Значения")]
        public string A_values
        {
            get { return values; }
            set 
            {
                values = value;
                if (!(DesignMode)) { Start(); }
            }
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

        public ComboAutoBox()
        {
            DropDownStyle = ComboBoxStyle.DropDown;
            if (!CommonS.IsRunningOnMono())
            {
                AutoCompleteSource = AutoCompleteSource.ListItems;
                AutoCompleteMode = AutoCompleteMode.Append;
            }
        }

        private void Start()
        {
            // Clearing the table first makes a new A_values replace the old items rather than add
            // to them.
            for (int i = 0; i < itemsS.Length; i++)
            { itemsS[i] = ""; }

            foreach (string Str in values.Split('@'))
            {

                // Parts with neither '#' nor '$' are ignored, and any value above 255 throws.
                if (Str.Contains("#"))
                {
                    string[] bounds = Str.Split('#');
                    for (UInt32 i = UInt32.Parse(bounds[0]); i <= UInt32.Parse(bounds[1]); i++)
                    {
                        // A range fills only empty slots, while a '$' part overwrites. So
                        // "0#3@Off$0" and "Off$0@0#3" both give Off, 1, 2, 3.
                        if (itemsS[i] == "")
                        {
                            itemsS[i] = i.ToString();
                        }
                    }
                }
                else
                    if (Str.Contains("$"))
                    {
                        string[] nameAndValue = Str.Split('$');
                        itemsS[UInt32.Parse(nameAndValue[1], System.Globalization.NumberStyles.HexNumber)] = nameAndValue[0];
                    }
            }
            Items.Clear();
            for (int i = 0; i < itemsS.Length; i++)
            {
                if (itemsS[i] != "")
                {
                    Items.Add(itemsS[i]);
                }
            }
            // Selects the last item, which has the highest value. With no items this sets -1.
            SelectedIndex = Items.Count - 1;
        }

        public delegate void SetEep(object sender, uint addr, byte b, byte colb, byte val);
        public event SetEep SetEEP;

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            if (SelectedItem == null) { return; }
            int item = -1;
            for (int i = 0; i < itemsS.Length; i++)
            {
                // Items follow the values in order, so the selected index names one value even
                // when two values share the same text.
                if (itemsS[i] != "" && ++item == SelectedIndex)
                {
                    // The value sent is the slot i, not the list position. With "1#2@Max$7",
                    // selecting index 2 sends 7.
                    if (SetEEP != null) { SetEEP(this, eep, bit, colbits, (byte)i); }
                }
            }
        }

        public void GetEEP(byte Value)
        {
            int field = Value >> bit;
            byte mask = 0;
            for (int i = 0; i < colbits; i++)
            {
                mask += (byte)Math.Pow(2, i);
            }
            // With bit 4 and colbits 2, Value 0xB5 gives (0xB5 >> 4) & 3 = 0xB & 3 = 3.
            field &= mask;
            // A value with an item is selected by its place among the values, as two values may
            // share a text; one with no item sets SelectedItem to an empty string, which matches
            // no entry in Items.
            if (itemsS[field] != "") { SelectedIndex = itemsS.Take(field).Count(s => s != ""); }
            else { SelectedItem = itemsS[field]; }
        }

        public delegate void ERCHANGESTATUS();
        public event ERCHANGESTATUS OnERRORStatusChange;

        protected override void OnLeave(EventArgs e)
        {
            base.OnLeave(e);
            GetUsersValue();
        }

        private void GetUsersValue()
        {
            // Picks the first item with the typed text. Text that matches no item leaves
            // SelectedIndex at -1.
            SelectedItem = Text;
            if (SelectedIndex == -1 && Items.Count>0)
            {
                // -1 + 1 = 0, so rejected text falls back to the first item.
                SelectedIndex = SelectedIndex + 1;
                if (OnERRORStatusChange != null) { OnERRORStatusChange(); }
                SystemSounds.Beep.Play();
            }
        }
    }
}
