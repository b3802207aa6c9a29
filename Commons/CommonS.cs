using System;


namespace Commons
{
    public class CommonS
    {

        /// <summary>
        /// Generate key from row and column index.
        /// </summary>
        /// <param name="rowIndex">Row index starts from 0.</param>
        /// <param name="columnIndex">Column index starts from 0.</param>
        /// <returns>Key for given row and column.</returns>
        public static int CalcKey(int rowIndex, int columnIndex)
        {
            // Column goes in the upper 16 bits, row in the lower: row 5, column 2 gives 5 + 131072
            // = 131077. Rows of 65536 or more overlap the column part.
            return rowIndex + (columnIndex << 16);
        }

        public struct EEPDataStruct
        {
            public UInt32 Adress; //В десятеричном формате
            public byte StartBit; //В десятеричном формате
            public byte AmountOfBits; //В десятеричном формате
            public UInt16 CurrentValue; //В десятеричном формате
            public EEPDataStruct(uint addr, byte b, byte colb, UInt16 val)
            {
                Adress = addr;
                StartBit = b;
                AmountOfBits = colb;
                CurrentValue = val;
            }
        }

        public struct Status
        {
            public System.Drawing.Color ForeColor;
            public string Text;
        }

        /// <param name="Byte">Байт, в котором необходимо посмотреть состояние бита.</param>
        /// <param name="NomerBita">Позиция бита, отчитывается справа налево.</param>
        /// <returns>Если бит установлен, то TRUE, иначе FALSE.</returns>
        public static bool EEPtoCheckBox(byte Byte, byte NomerBita)
        {
            // NomerBita must be 0..7; 2^8 cast to byte is 0, so higher positions always read
            // false.
            if ((Byte & (byte)Math.Pow(2, NomerBita)) == 0) { return false; }
            return true;
        }

        /// <summary>
        /// Возвращает 1, если бит в позиции NomerBita одного байта Byte установлен, иначе возвращается  0.
        /// </summary>
        public static int EEPtoSingleCombo(byte Byte, byte NomerBita)
        {
            if ((Byte & (byte)Math.Pow(2, NomerBita)) == 0) { return 0; }
            return 1;
        }

        /// <summary>
        /// Определяет запущено ли прилоджение под MONO.
        /// </summary>
        /// <returns>Возвращает TRUE, если запущено под MONO.</returns>
        public static bool IsRunningOnMono() { return (Type.GetType("Mono.Runtime") != null); }

        /// <summary>
        /// Функция записи состояния активаторов в ЕЕР байты
        /// </summary>
        /// <param name="amountbytes">Количество байт</param>
        /// <param name="Items">Ссылка на список</param>
        /// <param name="bitNumbers">замассив с номерами битов</param>
        /// <param name="EEP_ON">Запрашивает и возвращает значение байта ВКЛ</param>
        /// <param name="EEP_OFF">Запрашивает и возвращает значение байта ВЫКЛ</param>
        /// <returns>{EEP_ON, EEP_OFF}</returns>
        public static byte[] ActivatorsWork(byte amountbytes, System.Windows.Forms.CheckState[] Items, byte[] bitNumbers, byte EEP_ON, byte EEP_OFF)
        {
            // amountbytes is the number of entries of bitNumbers to process, not a byte count;
            // Items must be long enough to index every listed bit.
            for (int i = 0; i < amountbytes; i++)
            {
                if (Items[bitNumbers[i]] == System.Windows.Forms.CheckState.Unchecked)
                {
                    // Each activator takes one bit in each byte: Unchecked clears both, Checked
                    // sets ON only, Indeterminate sets OFF only. Bits not listed are kept.
                    EEP_ON = (byte)(EEP_ON & (255 - (byte)Math.Pow(2, bitNumbers[i])));
                    EEP_OFF = (byte)(EEP_OFF & (255 - (byte)Math.Pow(2, bitNumbers[i])));
                }
                else
                {
                    if (Items[bitNumbers[i]] == System.Windows.Forms.CheckState.Checked)
                    {
                        EEP_ON = (byte)(EEP_ON | (byte)Math.Pow(2, bitNumbers[i]));
                        EEP_OFF = (byte)(EEP_OFF & (255 - (byte)Math.Pow(2, bitNumbers[i])));
                    }
                    else
                    {
                        EEP_OFF = (byte)(EEP_OFF | (byte)Math.Pow(2, bitNumbers[i]));
                        EEP_ON = (byte)(EEP_ON & (255 - (byte)Math.Pow(2, bitNumbers[i])));
                    }
                }
            }
            return new byte[2] { EEP_ON, EEP_OFF };
        }

        /// <summary>
        /// Функция по считыванию ЕЕР байтов в соответственные байты и выставлению активаторов
        /// </summary>
        /// <param name="amountbytes">Количество байт</param>
        /// <param name="bitNumbers">Массив с номерами битов</param>
        /// <param name="EEP_ON">Значение байта ВКЛ</param>
        /// <param name="EEP_OFF">Значение байта ВЫКЛ</param>
        /// <returns>Массив состояний активаторов</returns>
        public static System.Windows.Forms.CheckState[] EEPtoActivators(byte amountbytes, byte[] bitNumbers, byte EEP_ON, byte EEP_OFF)
        {
            // Always eight entries, one per bit position; unlisted positions stay Unchecked.
            System.Windows.Forms.CheckState[] Items = new System.Windows.Forms.CheckState[8];
            for (int i = 0; i < amountbytes; i++)
            {
                byte On = (byte)(EEP_ON & (byte)Math.Pow(2, bitNumbers[i]));
                byte Off = (byte)(EEP_OFF & (byte)Math.Pow(2, bitNumbers[i]));
                // ON takes precedence: a bit set in both bytes reads as Checked.
                if (On != 0)
                {
                    Items[bitNumbers[i]] = System.Windows.Forms.CheckState.Checked;
                }
                else
                {
                    if (Off != 0)
                    {
                        Items[bitNumbers[i]] = System.Windows.Forms.CheckState.Indeterminate;
                    }
                    else { Items[bitNumbers[i]] = System.Windows.Forms.CheckState.Unchecked; }
                }
            }
            return Items;
        }

        /// <summary>
        /// Replaces countbits bits starting at bit b with val, keeping the bits above and below.
        /// Example: EEP 0xFF, b 2, countbits 3, val 5: high part 0xE0, low part 3, result 0xE0 +
        /// 0x14 + 3 = 0xF7.
        /// </summary>
        public static byte ModifyEEPByte(byte EEP, byte b, byte countbits, byte val)
        {
            byte high = (byte)(EEP >> (countbits + b));
            byte low = 0;
            for (int i = 0; i < b; i++)
            {
                low += (byte)Math.Pow(2, i);
            }
            low = (byte)(EEP & low);
            // val is not masked to countbits, so a larger val adds into the bits above.
            EEP = (byte)((val << b) + (high << (countbits + b)) + low);
            return EEP;
        }
    }
}
