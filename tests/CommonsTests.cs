/*
 * Unit tests for the Commons bit-field helpers and controls. CheckAutoBox and ComboAutoBox report
 * edits through SetEEP as address, bit, width and value, and show a field read back from a byte.
 * CommonS packs and unpacks bit fields, three-state activators and grid keys, and HelpStrings
 * wraps its text. Test parallelization is turned off for the whole assembly, so the form and
 * mount-namespace tests in CControlsTests never run at the same time as others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Commons;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CommonsTests
{
    [Fact]
    public void CheckAutoBox_TogglesAndShowsAMultiBitField()
    {
        // A_EEP "0021" shows up as address 33 in the reported calls.
        var box = new CheckAutoBox { A_EEP = "0021", A_bit = 2, A_Colbits = 3 };
        var calls = new List<string>();
        box.SetEEP += (s, addr, b, colb, val) => calls.Add(addr + "/" + b + "/" + colb + "/" + val);
        box.Checked = true;
        box.Checked = false;
        // Checking writes all ones into the 3-bit field (7); unchecking writes 0.
        Assert.Equal(new[] { "33/2/3/7", "33/2/3/0" }, calls);

        // A multi-bit field reads as checked only when all its bits are set: 7 gives true, 3 gives
        // false.
        box.GetEEP(CommonS.ModifyEEPByte(0x83, 2, 3, 7));
        Assert.True(box.Checked);
        box.GetEEP(CommonS.ModifyEEPByte(0x83, 2, 3, 3));
        Assert.False(box.Checked);

        var single = new CheckAutoBox { A_bit = 2 };
        // 0x2C has bit 2 set, so it reads as checked; 0x28 lacks that bit, so it does not.
        single.GetEEP(0x2C);
        Assert.True(single.Checked);
        single.GetEEP(0x28);
        Assert.False(single.Checked);
    }

    [Fact]
    public void ComboAutoBox_BuildsItemsSelectsAndReportsValues()
    {
        var box = new ComboAutoBox { A_EEP = "0021", A_bit = 1, A_Colbits = 3 };
        box.A_values = "Выкл$7@2#3@0#1@Авто$1";
        // Items come out ordered by value, and a named value takes the place of the number it
        // names, so 1 shows as "Авто" and 7 as "Выкл".
        Assert.Equal(new object[] { "0", "Авто", "2", "3", "Выкл" }, box.Items.Cast<object>().ToArray());

        var values = new List<string>();
        box.SetEEP += (s, addr, b, colb, val) => values.Add(addr + "/" + b + "/" + colb + "/" + val);
        box.SelectedIndex = 1;
        // Index 1 ("Авто") reports value 1 at bit 1 with width 3.
        Assert.Equal(new[] { "33/1/3/1" }, values);

        // (0x04 >> 1) & 7 = 2 selects "2"; (0xFE >> 1) & 7 = 7 selects "Выкл".
        box.GetEEP(0x04);
        Assert.Equal("2", box.SelectedItem);
        box.GetEEP(0xFE);
        Assert.Equal("Выкл", box.SelectedItem);
    }

    [Fact]
    public void ComboAutoBox_LeavingWithUnknownTextSelectsFirstItemAndReportsError()
    {
        // OnLeave is not public, so reflection calls it to simulate leaving the box.
        MethodInfo leave = typeof(ComboAutoBox).GetMethod("OnLeave", BindingFlags.NonPublic | BindingFlags.Instance);
        var box = new ComboAutoBox();
        box.A_values = "0#3";
        int errors = 0;
        box.OnERRORStatusChange += () => errors++;
        box.SelectedIndex = -1;
        // "9" is outside 0 to 3, so leaving selects the first item and raises one error; "2" is
        // then accepted with no new error.
        box.Text = "9";
        leave.Invoke(box, new object[] { EventArgs.Empty });
        Assert.Equal(0, box.SelectedIndex);
        Assert.Equal(1, errors);

        box.Text = "2";
        leave.Invoke(box, new object[] { EventArgs.Empty });
        Assert.Equal("2", box.SelectedItem);
        Assert.Equal(1, errors);
    }

    [Fact]
    public void CommonS_ModifyEEPByteReplacesOnlyTheField()
    {
        // 0xFF with bits 2 to 4 cleared is 0xE3; ORing 5 << 2 = 0x14 gives 0xF7.
        Assert.Equal(0xF7, CommonS.ModifyEEPByte(0xFF, 2, 3, 5));
        Assert.Equal(0x81, CommonS.ModifyEEPByte(0x9D, 2, 3, 0));
        Assert.Equal(0x80, CommonS.ModifyEEPByte(0x00, 7, 1, 1));
    }

    [Fact]
    public void CommonS_ActivatorsRoundTripTheThreeStates()
    {
        var items = new CheckState[8];
        items[0] = CheckState.Checked;
        items[3] = CheckState.Indeterminate;
        items[5] = CheckState.Unchecked;
        byte[] bits = { 0, 3, 5 };
        // Per listed bit, Checked is first byte 1 and second 0, Indeterminate is 0 and 1, and
        // Unchecked is 0 and 0; unlisted bits keep their values, so 0xE9 becomes 0xC1 and 0x66
        // becomes 0x4E.
        byte[] eep = CommonS.ActivatorsWork(3, items, bits, 0xE9, 0x66);
        Assert.Equal(new byte[] { 0xC1, 0x4E }, eep);
        CheckState[] back = CommonS.EEPtoActivators(3, bits, eep[0], eep[1]);
        Assert.Equal(items, back);
        // Both bytes set also reads back as Checked.
        Assert.Equal(CheckState.Checked, CommonS.EEPtoActivators(1, new byte[] { 4 }, 0x10, 0x10)[4]);
    }

    [Fact]
    public void CommonS_KeysAndSingleBits()
    {
        // 131077 = (2 << 16) | 5.
        Assert.Equal(131077, CommonS.CalcKey(5, 2));
        Assert.True(CommonS.EEPtoCheckBox(0x04, 2));
        Assert.False(CommonS.EEPtoCheckBox(0x04, 1));
        Assert.Equal(1, CommonS.EEPtoSingleCombo(0x80, 7));
        Assert.Equal(0, CommonS.EEPtoSingleCombo(0x7F, 7));
    }

    [Fact]
    public void HelpStrings_WrapsJustOver40AndKeepsBreaks()
    {
        var help = new HelpStrings();
        string text = help.GetHelpString("EventSleifVhNew");
        string[] lines = text.Split('\n');
        // At least one line exceeds 40 characters, yet no line has a space past index 40, so
        // wrapping breaks at the first space after column 40.
        Assert.Contains(lines, l => l.Length > 40);
        foreach (string line in lines)
        {
            Assert.True(line.TrimEnd().LastIndexOf(' ') <= 40, line);
        }
        for (int i = 1; i <= 8; i++)
        {
            Assert.Contains(lines, l => l.StartsWith(i + ". "));
        }
        // Items 1 to 8 each start their own line, and blank lines in the source survive; an
        // unknown key gives "".
        Assert.Contains("", lines);
        Assert.Equal("", help.GetHelpString("NoSuchKey"));
    }

    [Fact]
    public void Resources_GiveTheHelpStringsSourceText()
    {
        var help = new HelpStrings();
        var properties = typeof(Commons.Properties.Resources).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(string)).ToList();
        // The resources expose 80 string properties; each must match its help text once whitespace
        // runs are collapsed, so wrapping changes only whitespace.
        Assert.Equal(80, properties.Count);
        foreach (PropertyInfo p in properties)
        {
            string text = (string)p.GetValue(null);
            Assert.NotNull(text);
            Assert.Equal(Regex.Replace(help.GetHelpString(p.Name), @"\s+", " "), Regex.Replace(text, @"\s+", " ").Trim());
        }
    }
}
