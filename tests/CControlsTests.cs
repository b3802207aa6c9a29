/*
 * xUnit tests that drive CControls through a Host form and check what it recorded: Memory, Names,
 * Loaded, Status, Help and Correctness. Each test creates, shows and disposes its own Host.
 * SaveSample writes a file with a known byte pattern, i * 7 + 1, and names for grid rows 1 to 4,
 * and later tests load that file back. One test shadows /dev in a private mount namespace so that
 * no serial ports are visible while the host starts.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using Commons;
using ConfigControls;
using Xunit;

public class CControlsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own empty GUID
    /// folder.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public CControlsTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        // The recursive delete also removes the XML files that were saved there.
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Start_ListsAddressesAndHandsOnTheCorrectnessSetting()
    {
        // The test expects settings.xml beside the executable to be read when the host starts. It
        // is deleted in finally so later hosts start without it.
        string settings = Path.Combine(Application.StartupPath, "settings.xml");
        File.WriteAllText(settings, "<?xml version='1.0' encoding='UTF-8'?><SETTINGS><Проверка_Корректности>true</Проверка_Корректности></SETTINGS>");
        try
        {
            using (var host = new Host())
            {
                host.Show();
                var list = host.Find<ComboAutoBox>("SelectD_AddressComboBox");
                // Range(0, 9) gives the strings "0" through "8", in order.
                Assert.Equal(Enumerable.Range(0, 9).Select(i => i.ToString()), list.Items.Cast<string>());
                // Exactly one correctness value, true, must reach the host during start.
                Assert.Equal(new[] { true }, host.Correctness);
            }
        }
        finally
        {
            File.Delete(settings);
        }

        // A machine with no serial ports: this thread alone sees an empty /dev while it starts.
        int mountNamespace = open("/proc/thread-self/ns/mnt", 0);
        // Switching the mount view back can move the working directory, so it is saved here and
        // set again in finally.
        string current = Directory.GetCurrentDirectory();
        // Every libc call is asserted to return 0, so a failed step stops the test instead of
        // letting it run against the real /dev.
        Assert.Equal(0, unshare(0x20000));
        try
        {
            Assert.Equal(0, mount(null, "/", null, 0x4000 | 0x40000, IntPtr.Zero));
            // An empty tmpfs over /dev hides the device nodes for this namespace only; the next
            // line checks that GetPortNames really sees none.
            Assert.Equal(0, mount("none", "/dev", "tmpfs", 0, IntPtr.Zero));
            Assert.Empty(System.IO.Ports.SerialPort.GetPortNames());
            using (var host = new Host())
            {
                host.Show();
                var ports = host.Find<ComboAutoBox>("ComboBoxPorts");
                Assert.Empty(ports.Items);
                // With no ports, nothing is selected and the address button stays disabled.
                Assert.Equal(-1, ports.SelectedIndex);
                Assert.False(host.Find<Button>("DeviceAdressButton").Enabled);
            }
        }
        finally
        {
            // Returns the thread to the saved mount namespace so later tests on it see the real
            // /dev.
            Assert.Equal(0, setns(mountNamespace, 0x20000));
            close(mountNamespace);
            Directory.SetCurrentDirectory(current);
        }
    }

    /// <summary>
    /// Direct libc calls, so this test runs only where libc and /proc/thread-self exist.
    /// </summary>
    [DllImport("libc")] static extern int open(string path, int flags);
    [DllImport("libc")] static extern int close(int fd);
    [DllImport("libc")] static extern int unshare(int flags);
    [DllImport("libc")] static extern int setns(int fd, int nstype);
    [DllImport("libc")] static extern int mount(string source, string target, string type, ulong flags, IntPtr data);

    [Fact]
    public void About_OpensOneBoxAtATime()
    {
        using (var host = new Host())
        {
            host.Show();
            host.Bar.About_Click(null, null);
            AboutBox first = Application.OpenForms.OfType<AboutBox>().Single();
            Assert.Contains("Тестовый конфигуратор", first.Text);
            // The version text is looked up among the box's child controls, because AboutBox puts
            // it in a label rather than in the caption.
            Assert.Contains(first.Controls.Cast<Control>(), c => c.Text.Contains("1.2.3"));

            // A second click while the box is open must not open another one.
            host.Bar.About_Click(null, null);
            Assert.Single(Application.OpenForms.OfType<AboutBox>());

            first.Close();
            // Waits until the box has really gone before clicking again; otherwise the click would
            // still see the old box.
            Host.Pump(() => !Application.OpenForms.OfType<AboutBox>().Any());
            host.Bar.About_Click(null, null);
            AboutBox second = Application.OpenForms.OfType<AboutBox>().Single();
            // After closing, a click must create a new instance.
            Assert.NotSame(first, second);
            second.Close();
        }
    }

    [Fact]
    public void Help_ButtonAndHotkeyToggleHelpMode()
    {
        using (var host = new Host())
        {
            host.Show();
            var help = host.Find<CheckBox>("Help");
            help.Checked = true;
            help.Checked = false;
            // Each change of the check box is recorded once, in order.
            Assert.Equal(new[] { true, false }, host.Help);

            // HotkeyHelp flips both the check box and the recorded help state.
            host.Bar.HotkeyHelp();
            Assert.True(help.Checked);
            Assert.True(host.Help.Last());
            host.Bar.HotkeyHelp();
            Assert.False(help.Checked);
            Assert.False(host.Help.Last());
        }
    }

    string SaveSample(string file)
    {
        using (var host = new Host())
        {
            host.Show();
            for (int i = 0; i < host.Memory.Length; i++)
            {
                // The byte cast wraps: address 8 gives 57, and address 40 gives 281, stored as 25.
                host.Memory[i] = (byte)(i * 7 + 1);
            }
            for (int row = 1; row <= 4; row++)
            {
                // CalcKey(row, 2) keys column 2 of a row, the same layout that 131077 = (2 << 16)
                // | 5 has.
                host.Names[CommonS.CalcKey(row, 2)] = "Вход " + row;
            }
            string path = Path.Combine(dir, file);
            host.Call("Save", path);
            Assert.Equal(path + " сохранен.", host.Status);
            return path;
        }
    }

    [Fact]
    public void Xml_SaveThenLoadGivesTheSameBytesAndNames()
    {
        string path = SaveSample("conf.xml");
        var xml = new XmlDocument();
        xml.Load(path);
        Assert.Equal("129", xml.DocumentElement["Версия_ПО"].InnerText);
        var bytes = xml.DocumentElement["Байты"].ChildNodes.Cast<XmlElement>().ToList();
        // Range(4, 508) covers addresses 4 to 511; address 4 and the Host.Empty addresses are
        // expected to be missing from the file.
        var expected = Enumerable.Range(4, 508).Where(a => a != 4 && !Host.Empty.Contains((uint)a)).ToList();
        Assert.Equal(expected, bytes.Select(b => Convert.ToInt32(b.GetAttribute("Адрес"), 16)));
        Assert.All(bytes, b => Assert.Equal((byte)(Convert.ToInt32(b.GetAttribute("Адрес"), 16) * 7 + 1), byte.Parse(b.InnerText)));
        // Only the four named rows carry a name attribute, and they come out in row order.
        Assert.Equal(new[] { "Вход 1", "Вход 2", "Вход 3", "Вход 4" }, bytes.Where(b => b.HasAttribute("Имя_пользователя")).Select(b => b.GetAttribute("Имя_пользователя")));

        using (var host = new Host())
        {
            host.Show();
            host.Call("XMLFileLoader", xml, path, true);
            byte[] loaded = host.Loaded.Single();
            for (int i = 0; i < loaded.Length; i++)
            {
                // Addresses that were not saved must load as 0, not keep the pattern.
                Assert.Equal(expected.Contains(i) ? (byte)(i * 7 + 1) : (byte)0, loaded[i]);
            }
            Assert.Equal("Вход 3", host.Names[CommonS.CalcKey(3, 2)]);
            // Exactly the four saved names come back, with no extra keys.
            Assert.Equal(4, host.Names.Count);
            Assert.Equal(path + " открыт.", host.Status);
        }
    }

    [Fact]
    public void Xml_FileOfAnotherVersionIsRefused()
    {
        string path = SaveSample("conf.xml");
        var xml = new XmlDocument();
        xml.Load(path);
        // Changing only the version must make the whole file be refused.
        xml.DocumentElement["Версия_ПО"].InnerText = "130";
        using (var host = new Host())
        {
            host.Show();
            host.Call("XMLFileLoader", xml, path, true);
            Assert.StartsWith("[E2]", host.Status);
            Assert.Equal(Color.Red, host.StatusColor);
            Assert.Empty(host.Loaded);
            Assert.Empty(host.Names);
            // Besides the [E2] status in red, nothing is loaded or named and memory stays all
            // zeros.
            Assert.All(host.Memory, b => Assert.Equal(0, b));
        }
    }

    [Fact]
    public void Presets_ChosenEntryIsLoadedAndClosingLoadsNothing()
    {
        SaveSample("a.xml");
        using (var host = new Host())
        {
            host.Show();
            // "b.xml" is listed but never created; index 1 picks "a.xml".
            host.Bar.PreSaved(new[] { "b.xml", "a.xml" }, dir);
            PreSavedLoader loader = Application.OpenForms.OfType<PreSavedLoader>().Single();
            ((ListBox)loader.Controls.Find("ConfList", true)[0]).SelectedIndex = 1;
            ((Button)loader.Controls.Find("OpenButton", true)[0]).PerformClick();
            Host.Pump(() => !Application.OpenForms.OfType<PreSavedLoader>().Any());
            // Address 8 holds 8 * 7 + 1 = 57 from SaveSample.
            Assert.Equal(8 * 7 + 1, host.Loaded.Single()[8]);
            Assert.Equal("a.xml открыт.", host.Status);

            // Closing without a choice must not load again and must leave the status empty.
            host.Bar.PreSaved(new[] { "a.xml" }, dir);
            Application.OpenForms.OfType<PreSavedLoader>().Single().Close();
            Host.Pump(() => !Application.OpenForms.OfType<PreSavedLoader>().Any());
            Assert.Single(host.Loaded);
            Assert.Equal("", host.Status);
        }
    }
}
