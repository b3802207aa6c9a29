/*
 * Drives the search, read and write jobs of CControls inside a Host form against device.py. The
 * tests call the button handlers directly, then pump the message loop until ComPortButton is
 * enabled again. Each test starts the script before the host, so the port exists when Open selects
 * it, and the host is disposed before the script. The memory image fixes bytes 0–4, so the date,
 * version and write counter that the host reports can be checked. The printed device lines show
 * which addresses were read, written or reset.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Commons;
using Xunit;

/// <summary>
/// The serial jobs of CControls against the device stand-in on a virtual serial port.
/// </summary>
public class DeviceTests : IDisposable
{
    public void Dispose()
    {
        // A read saves settings.xml with the port, so deleting it keeps one test's saved settings
        // out of the next.
        File.Delete(Path.Combine(Application.StartupPath, "settings.xml"));
    }

    static byte[] DeviceMemory(byte version = 0x81)
    {
        // The filler is i*3+5 cut to a byte, so index 100 gives 305-256=49. Bytes 0–2 then read as
        // the date "01/02/03", byte 3 as version 0x81=129 and byte 4 as counter 10.
        byte[] memory = Enumerable.Range(0, 512).Select(i => (byte)(i * 3 + 5)).ToArray();
        memory[0] = 1;
        memory[1] = 2;
        memory[2] = 3;
        memory[3] = version;
        memory[4] = 10;
        return memory;
    }

    static Host Open()
    {
        var host = new Host();
        host.Show();
        var ports = host.Find<ComboAutoBox>("ComboBoxPorts");
        ports.SelectedItem = Device.Port;
        // Confirms the port was really listed and taken, since every later job talks through it.
        Assert.Equal(Device.Port, ports.SelectedItem);
        return host;
    }

    static ComboAutoBox List(Host host)
    {
        return host.Find<ComboAutoBox>("SelectD_AddressComboBox");
    }

    static void Wait(Host host)
    {
        // ComPortButton turning enabled again is the sign that a serial job has ended.
        Host.Pump(() => host.Find<Button>("ComPortButton").Enabled);
    }

    static void Search(Host host)
    {
        host.Bar.DeviceAdressButton_ButtonClick(null, null);
        Wait(host);
    }

    static void Read(Host host, Button sender = null)
    {
        // The sender chooses the path: ConnectButton by default, or a button named ModbusButton
        // for the Modbus read.
        host.Bar.ConnectButton_Click(sender ?? host.Find<Button>("ConnectButton"), EventArgs.Empty);
        Wait(host);
    }

    static void Write(Host host)
    {
        host.Bar.MakeButton_Click(null, null);
        Wait(host);
    }

    static string Today
    {
        // Each part has two digits with a leading zero, and the year is taken mod 100, matching
        // the date a write stores.
        get { DateTime now = DateTime.Now; return string.Format("{0:00}/{1:00}/{2:00}", now.Day, now.Month, now.Year % 100); }
    }

    [Fact]
    public void Search_MarksFoundDevicesAndSelectsTheFirst()
    {
        using (new Device("1,3"))
        using (var host = Open())
        {
            Search(host);
            // The list always shows entries 0 to 8; only the answering addresses 1 and 3 get
            // "(+)".
            Assert.Equal(new[] { "0", "1 (+)", "2", "3 (+)", "4", "5", "6", "7", "8" }, List(host).Items.Cast<string>());
            Assert.Equal("1 (+)", List(host).SelectedItem);
            Assert.Equal("Найдено 2 приборов, выбран №1", host.Status);
            Assert.True(host.Find<Button>("ConnectButton").Enabled);
            Assert.True(host.Find<Button>("MakeButton").Enabled);
            // Addresses that stay silent during a search are reported with E7, but in black rather
            // than as an error colour.
            var silent = host.Statuses.Where(s => s.Text.Contains("[E7]")).ToList();
            Assert.NotEmpty(silent);
            Assert.All(silent, s => Assert.Equal(Color.Black, s.ForeColor));

            Assert.Equal("1", host.Devices.Last());
            List(host).SelectedIndex = 3;
            // DeviceChange reports the selected entry each time the selection moves.
            Assert.Equal("3", host.Devices.Last());
        }
    }

    [Fact]
    public void Search_WithoutDevicesReportsE9()
    {
        // Address 50 lies outside the searched entries 0–8, so nothing answers.
        using (new Device("50"))
        using (var host = Open())
        {
            Search(host);
            Assert.Equal("[E9]Ни один прибор не подключен", host.Status);
            Assert.False(host.Find<Button>("ConnectButton").Enabled);
        }
    }

    [Fact]
    public void Search_DeviceAt126IsEntryZeroAndAddressedAs126()
    {
        using (var device = new Device("126"))
        using (var host = Open())
        {
            Search(host);
            // Address 126 is shown as entry 0 marked "(*)", and a read of entry 0 is sent to
            // address 126.
            Assert.Equal("0 (*)", List(host).Items[0]);
            Assert.Equal(0, List(host).SelectedIndex);
            Assert.Equal("0", host.Devices.Last());
            Read(host);
            Assert.Contains("addr=126 read mem=0x0000 count=192", device.Lines);
            Assert.Single(host.Loaded);
        }
    }

    [Fact]
    public void Search_StopKeepsWhatWasFound()
    {
        using (new Device("1,7"))
        using (var host = Open())
        {
            host.Bar.DeviceAdressButton_ButtonClick(null, null);
            // A second click on the same button stops the search; waiting for entry 1 to be marked
            // lets the stop fall after one find.
            Host.Pump(() => List(host).Items[1].ToString() == "1 (+)");
            host.Bar.DeviceAdressButton_ButtonClick(null, null);
            Wait(host);
            Assert.Equal("Поиск остановлен: Найдено 1 приборов, выбран №1", host.Status);
            // Address 7 was not reached, so its entry stays unmarked.
            Assert.Equal("7", List(host).Items[7]);
            Assert.Equal("1 (+)", List(host).SelectedItem);
        }
    }

    [Fact]
    public void Read_HandsTheDeviceMemoryToTheHost()
    {
        byte[] memory = DeviceMemory();
        using (new Device("1", memory))
        using (var host = Open())
        {
            List(host).SelectedIndex = 1;
            Read(host);
            // The host gets the device memory byte for byte through SetEEPROM.
            Assert.Equal(memory, host.Loaded.Single());
            Assert.Equal("01/02/03 129 10", host.ModDate);
            Assert.Equal("[100%]Чтение", host.Status);
            var settings = new XmlDocument();
            settings.Load(Path.Combine(Application.StartupPath, "settings.xml"));
            Assert.Equal(Device.Port, settings.DocumentElement["COM_порт"].InnerText);
        }
    }

    [Fact]
    public void Write_SendsTheMemoryCountsVerifiesAndResets()
    {
        byte[] memory = DeviceMemory();
        using (var device = new Device("1", memory))
        using (var host = Open())
        {
            // Host bytes follow i*7+1, which differs from the device's i*3+5, so each checked byte
            // shows whether it was written or kept.
            for (int i = 0; i < host.Memory.Length; i++)
            {
                host.Memory[i] = (byte)(i * 7 + 1);
            }
            // Keeps a copy of what was written, because the later Advanced write changes Memory.
            byte[] written = (byte[])host.Memory.Clone();
            List(host).SelectedIndex = 1;
            Write(host);
            Assert.Equal(new[] { "Запись настроек в прибор завершена успешно!" }, host.Messages);
            // A write stores today's date and raises the counter from 10 to 11; version 129 is
            // unchanged.
            Assert.Equal(Today + " 129 11", host.ModDate);
            Assert.Contains("addr=1 reset", device.Lines);
            Assert.DoesNotContain(host.Statuses, s => s.Text.Contains("Сброс"));

            Read(host);
            byte[] back = host.Loaded.Last();
            Assert.Equal(Today + " 129 11", host.ModDate);
            // Bytes 0–4 are skipped because they hold date, version and counter. Empty (5–7) and
            // Develop (0x1F0–0x1F7) keep the device value, so i=6 expects 6*3+5=23, while i=8
            // expects written 8*7+1=57.
            for (int i = 5; i < back.Length; i++)
            {
                bool kept = Host.Empty.Contains((uint)i) || Host.Develop.Contains((uint)i);
                Assert.Equal(kept ? memory[i] : written[i], back[i]);
            }

            // Factory mode writes the counter as 1, Advanced mode writes the developer bytes too.
            typeof(ConfigControls.CControls).GetField("Factory", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host.Bar, true);
            // The private Factory and Advanced fields are set by reflection, as no public member
            // sets them.
            typeof(ConfigControls.CControls).GetField("Advanced", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host.Bar, true);
            host.Memory[0x1F3] = 0xEE;
            Write(host);
            Read(host);
            // In Factory mode the counter is written as 1 instead of 12.
            Assert.Equal(Today + " 129 1", host.ModDate);
            // 0x1F3 lies in Develop, so it is written only now that Advanced is on.
            Assert.Equal(0xEE, host.Loaded.Last()[0x1F3]);
        }
    }

    [Fact]
    public void OtherVersion_IsNotFoundAndNotWritten()
    {
        // Version 0x82 differs from the 0x81 that Host gives through GetVersionBytes.
        using (var device = new Device("1", DeviceMemory(0x82)))
        using (var host = Open())
        {
            Search(host);
            Assert.Equal("[E9]Ни один прибор не подключен", host.Status);
            // The version mismatch is reported with E13 in black during the search, which then
            // finds no device.
            Assert.Contains(host.Statuses, s => s.Text.Contains("[E13]") && s.ForeColor == Color.Black);

            List(host).SelectedIndex = 1;
            Write(host);
            Assert.Equal("[E13]Версия ПО прибора отличается от поддерживаемых, или другой тип прибора", host.Status);
            Assert.DoesNotContain(device.Lines, l => l.Contains(" write "));
            // A refused write leaves MakeButton usable again.
            Assert.True(host.Find<Button>("MakeButton").Enabled);
        }
    }

    [Fact]
    public void WriteToAll_WritesEveryFoundDevice()
    {
        using (var device = new Device("1,3,5"))
        using (var host = Open())
        {
            // A plain write writes the chosen device alone; lines the stand-in printed before
            // the write began, such as frames it took in while frozen, are skipped.
            Action<int> plainWrite = index =>
            {
                int before = device.Lines.Length;
                string address = "addr=" + index + " ";
                List(host).SelectedIndex = index;
                Write(host);
                Assert.Equal("Запись настроек в прибор завершена успешно!", host.Messages.Last());
                // Skips lines up to the first one for this address; every write line after that
                // must belong to the chosen device alone.
                Assert.All(device.Lines.Skip(before).SkipWhile(l => !l.StartsWith(address)).Where(l => l.Contains(" write ")), l => Assert.StartsWith(address, l));
            };

            // With no device found, nothing is written and a later plain write stays plain.
            Assert.False(host.Bar.UpdateAll());
            Assert.DoesNotContain(device.Lines, l => l.Contains(" write "));
            Search(host);
            plainWrite(3);
            host.Messages.Clear();

            int completed = 0;
            host.Bar.OnUpdAllComplete += () => completed++;
            Assert.True(host.Bar.UpdateAll());
            // OnUpdAllComplete fires once the whole batch ends; the counter lets Pump wait for it.
            Host.Pump(() => completed > 0);
            Assert.Equal(new[] { "Запись настроек в приборы с адресами:\n 1; 3; 5;\nзавершена успешно!" }, host.Messages);
            // Takes the address part of every write line; exactly 1, 3 and 5 must appear.
            Assert.Equal(new[] { "addr=1", "addr=3", "addr=5" }, device.Lines.Where(l => l.Contains(" write ")).Select(l => l.Split(' ')[0]).Distinct().OrderBy(a => a));
            // After a write to all, a plain write again reaches device 3 only.
            plainWrite(3);

            // A write to all that stops on an error, here device 3 falling silent during its
            // write, ends there.
            int sent = device.Lines.Length;
            Assert.True(host.Bar.UpdateAll());
            // Device 3 reading its counter byte (0x0004) shows its write has begun; STOP then
            // freezes the script mid-job, and CONT lets the later write reach it.
            Host.Pump(() => device.Lines.Skip(sent).Contains("addr=3 read mem=0x0004 count=1"));
            device.Signal("STOP");
            Wait(host);
            device.Signal("CONT");
            Assert.Equal("[E10]Ошибка связи", host.Status);
            // The stopped batch must not leave the next plain write sent to several devices.
            plainWrite(1);
        }
    }

    [Fact]
    public void Write_ToADeviceThatStopsAnsweringEndsWithE7()
    {
        using (var device = new Device("1"))
        using (var host = Open())
        {
            List(host).SelectedIndex = 1;
            host.Bar.MakeButton_Click(null, null);
            // The write blocks start only when the form handles the counter read's completion,
            // so the device can fall silent between the two without a race.
            while (!device.Lines.Contains("addr=1 read mem=0x0004 count=1"))
            {
                // Thread.Sleep rather than Pump leaves the form's messages unhandled, so the write
                // blocks cannot start before STOP.
                Thread.Sleep(10);
            }
            device.Signal("STOP");
            Wait(host);
            // The per-device E7 comes under "Запись:", while the final status is the general E10,
            // and both buttons are enabled again.
            Assert.Contains(host.Statuses, s => s.Text.EndsWith("Запись: [E7]Прибор 1 не отвечает"));
            Assert.Equal("[E10]Ошибка связи", host.Status);
            Assert.True(host.Find<Button>("MakeButton").Enabled);
            Assert.True(host.Find<Button>("ConnectButton").Enabled);
        }
    }

    [Fact]
    public void Modbus_WakesTheDeviceBeforeTheRead()
    {
        using (var device = new Device("1"))
        using (var host = Open())
        {
            // MdSpeed supplies the Modbus speed that this path asks for.
            host.Bar.MdSpeed += () => 9600;
            List(host).SelectedIndex = 1;
            Read(host, new Button { Name = "ModbusButton" });
            string[] lines = device.Lines;
            int wake = Array.IndexOf(lines, "modbus addr=1 wake-up reg=0x0003");
            Assert.True(wake > 0);
            // The wake-up must come straight before the memory read, with no other line between
            // them.
            Assert.Equal("addr=1 read mem=0x0000 count=192", lines[wake + 1]);
            Assert.Single(host.Loaded);
        }
    }
}
