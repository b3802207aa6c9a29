/*
 * Starts the Python script stubs/device.py on a virtual serial port, serving the given addresses
 * and an optional memory image, and collects each line it prints. The constructor blocks until a
 * line starting with "ready" arrives, so tests never open the port too early. Unix signals let
 * tests freeze, resume or end the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>
/// Runs the device stand-in, stubs/device.py, on a virtual serial port and keeps the lines it
/// prints, one per frame received.
/// </summary>
class Device : IDisposable
{
    public const string Port = "/dev/ttyUSB-stub";
    readonly Process process;
    readonly List<string> lines = new List<string>();
    readonly string memoryFile = Path.GetTempFileName();

    public Device(string addresses, byte[] memory = null)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the output folder until one holds stubs; trimming the slash makes
        // "/a/bin/" step up to "/a" instead of "/a/bin".
        while (!Directory.Exists(Path.Combine(root, "stubs")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        }
        string arguments = Path.Combine(root, "stubs", "device.py") + " --port " + Port + " --addresses " + addresses;
        if (memory != null)
        {
            File.WriteAllBytes(memoryFile, memory);
            arguments += " --memory " + memoryFile;
        }
        process = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        // Output arrives on another thread, so the list is locked here and copied under the same
        // lock in Lines.
        process.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (lines) { lines.Add(e.Data); } } };
        process.BeginOutputReadLine();
        Host.Pump(() => Lines.Any(l => l.StartsWith("ready")));
    }

    public string[] Lines
    {
        get { lock (lines) { return lines.ToArray(); } }
    }

    public void Signal(string name)
    {
        Process.Start("kill", "-" + name + " " + process.Id).WaitForExit();
    }

    public void Dispose()
    {
        // A process frozen by STOP acts on TERM only after CONT.
        Signal("TERM");
        Signal("CONT");
        process.WaitForExit(5000);
        File.Delete(memoryFile);
    }
}
