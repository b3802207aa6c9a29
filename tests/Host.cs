/*
 * Hosts a CControls in a form and answers its requests for memory, device layout, empty, developer
 * and version bytes from fixed data. It keeps what CControls sends back in public lists for the
 * tests. A 50 ms timer closes message boxes and saves their text, so jobs that end in a dialog do
 * not block. Pump runs the message loop until a condition holds or a time limit passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ConfigControls;
using Xunit;

/// <summary>
/// Test host: a main form that hands CControls the device layout through its events and records
/// what CControls hands back.
/// </summary>
class Host : Form
{
    public static readonly uint[] Empty = { 5, 6, 7 };
    /// <summary>
    /// Eight offsets, 0x1F0 to 0x1F7.
    /// </summary>
    public static readonly uint[] Develop = Enumerable.Range(0x1F0, 8).Select(i => (uint)i).ToArray();
    public CControls Bar = new CControls();
    /// <summary>
    /// GetEEPROM hands out this array itself, so changes a test makes before a write are what gets
    /// written.
    /// </summary>
    public byte[] Memory = new byte[512];
    public Dictionary<int, string> Names = new Dictionary<int, string>();
    public List<byte[]> Loaded = new List<byte[]>();
    public List<bool> Help = new List<bool>();
    public List<bool> Correctness = new List<bool>();
    public List<string> Devices = new List<string>();
    public List<Commons.CommonS.Status> Statuses = new List<Commons.CommonS.Status>();
    public List<string> Messages = new List<string>();
    public string ModDate;
    readonly System.Windows.Forms.Timer dialogs = new System.Windows.Forms.Timer { Interval = 50 };

    public Host()
    {
        Bar.Tag = "";
        Bar.progname = "Тестовый конфигуратор";
        Bar.version = "1.2.3";
        Bar.GetEEPROM += () => Memory;
        Bar.GetDeviceInfo += () => new uint[] { 0, 8, 0, 1, 2, 3, 8, 23, 4 };
        Bar.GetEmptyBytes += () => Empty;
        Bar.GetDevelopBytes += () => Develop;
        Bar.GetVersionBytes += () => new byte[] { 0x81 };
        // Stores a copy, so later changes to the array cannot alter what a read recorded.
        Bar.SetEEPROM += eep => Loaded.Add((byte[])eep.Clone());
        // Unknown keys give an empty string.
        Bar.Get_Tvalues += key => Names.ContainsKey(key) ? Names[key] : "";
        Bar.Set_Tvalues += (key, text) => Names[key] = text;
        Bar.SHOW_HELP += on => Help.Add(on);
        Bar.CorrCha += on => Correctness.Add(on);
        Bar.DeviceChange += device => Devices.Add(device);
        // Records the status as it stands at each change, colour included.
        Bar.OnStatusChange += () => Statuses.Add(Bar.status_string);
        Bar.ModifyDate += (date, version, counter) => ModDate = date + " " + version + " " + counter;
        Bar.Dock = DockStyle.Bottom;
        Controls.Add(Bar);
        // Start runs on Load, which fires at the first Show in Open.
        Load += (s, e) => Bar.Start();
        // Timer ticks are handled inside Pump's DoEvents and inside a message box's own loop, so
        // boxes are closed in either case.
        dialogs.Tick += CloseMessageBoxes;
        dialogs.Start();
    }

    /// <summary>
    /// Closes any open message box with OK and keeps its text.
    /// </summary>
    void CloseMessageBoxes(object sender, EventArgs e)
    {
        // ToList takes a snapshot first, because closing a box changes OpenForms during the loop.
        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
        {
            // Joins all private string fields of the box, which holds its text.
            Messages.Add(string.Join("", box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box))));
            box.DialogResult = DialogResult.OK;
        }
    }

    protected override void Dispose(bool disposing)
    {
        dialogs.Dispose();
        base.Dispose(disposing);
    }

    public string Status { get { Commons.CommonS.Status status = Bar.status_string; return status.Text; } }

    public System.Drawing.Color StatusColor { get { Commons.CommonS.Status status = Bar.status_string; return status.ForeColor; } }

    public T Find<T>(string name) where T : Control
    {
        // Searches nested controls and takes the first match; if no control has that name,
        // indexing the empty result throws.
        return (T)Bar.Controls.Find(name, true)[0];
    }

    public object Call(string method, params object[] args)
    {
        // Invokes a private instance method of CControls by name.
        return typeof(CControls).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Bar, args);
    }

    public static void Pump(Func<bool> done, int ms = 20000)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        // Checks once more after the loop, so a timeout fails with "timed out" (the limit is 20 s
        // by default).
        Assert.True(done(), "timed out");
    }
}
