/*
 * StandInPhone runs stubs/phone.sh behind a port path and a flash folder. ShownForm hosts a window
 * on its own STA message loop and reaches its controls through Invoke. Helpers adds polling,
 * detached device controls, bare socat cables, port opening and Intel HEX parsing. Phones and
 * cables are ended through Stop, and ports show up as files that the tests poll for. Tests run one
 * at a time because they reuse fixed port paths and inspect Application.OpenForms.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalteTix.Tests
{
    /// <summary> The stand-in phone of stubs/phone.sh on its own port and flash folder
    /// </summary>
    public sealed class StandInPhone : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Port;
        public readonly string Folder;
        private readonly Process process;

        public StandInPhone(string port, string folder = null)
        {
            Port = port;
            Folder = folder ?? NewFolder();
            // Deleting a leftover link first means the existence check below succeeds only once
            // this process has created the port.
            File.Delete(port);
            process = Process.Start(new ProcessStartInfo("bash", Root + "/stubs/phone.sh " + port + " " + Folder) { UseShellExecute = false });
            bool plugged = Helpers.WaitUntil(() => File.Exists(port), 30000);
            // The process is stopped before the failing assert so a half-started phone.sh does not
            // outlive the test.
            if (!plugged)
                Dispose();
            Assert.True(plugged, "no cable on " + port);
        }

        public string Flash(string name) { return Path.Combine(Folder, name); }

        public bool WaitForExit(int milliseconds) { return process.WaitForExit(milliseconds); }

        public void Dispose()
        {
            Helpers.Stop(process);
        }

        /// <summary>
        /// Each call gives a new folder named by a GUID without hyphens, so tests do not share
        /// flash contents. Nothing here deletes the folder.
        /// </summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "galtetix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the output folder until one containing stubs is found. The trailing
            // slash is trimmed because GetDirectoryName of "/a/b/" returns "/a/b" and would not
            // climb.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    /// <summary> A window run by its own message loop, as Program.Main runs it
    /// </summary>
    public sealed class ShownForm<T> : IDisposable where T : Form
    {
        public T Form;
        private readonly Thread thread;

        public ShownForm(Func<T> create)
        {
            var shown = new ManualResetEvent(false);
            // Windows Forms needs an STA thread with its own message loop. Form is assigned on
            // that thread, and the Shown wait below ensures it is set before any Invoke from the
            // test thread.
            thread = new Thread(() =>
            {
                Form = create();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(shown.WaitOne(30000), "window not shown");
        }

        public TResult On<TResult>(Func<TResult> f) { return (TResult)Form.Invoke(f); }

        public void On(Action a) { Form.Invoke(a); }

        public Control Find(string name) { return On(() => Form.Controls.Find(name, true)[0]); }

        public string Text(string name) { return On(() => Find(name).Text); }

        /// <summary>
        /// BeginInvoke does not wait for the click handler, so a handler that blocks, for example
        /// by showing a message, does not stall the test thread.
        /// </summary>
        public void Click(string name) { Form.BeginInvoke(new Action(() => ((Button)Find(name)).PerformClick())); }

        public void Dispose()
        {
            // Closing the form ends Application.Run. The join waits at most 10 s and does not fail
            // if the thread is still alive.
            if (thread.IsAlive)
                Form.BeginInvoke(new Action(Form.Close));
            thread.Join(10000);
        }
    }

    public static class Helpers
    {
        public static readonly string Images = StandInPhone.Root + "/stubs/images/folder";
        public static readonly string SampleBin = StandInPhone.Root + "/stubs/images/sample.bin";

        /// <summary>
        /// The condition is checked before the clock, so a condition already true returns at once
        /// even with a zero limit. Otherwise it polls every 20 ms, about 1500 times for 30000 ms.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary> One phone's controls, as a window hands them to the processes
        /// </summary>
        public static StaticInformation.DeviceInfoInput Device(string port)
        {
            // These controls are never placed on a form, so the processes can write status and
            // progress to them without a window.
            var device = new StaticInformation.DeviceInfoInput();
            device.Deviceinfo.PortName = port;
            device.UI.PortName = new Label();
            device.UI.Status = new Label();
            device.UI.DownloadingProgress = new ProgressBar();
            device.UI.Percentage = new Label();
            device.UI.InformationBoard = new Label();
            return device;
        }

        /// <summary> A cable with no phone: its other end is PORT.other
        /// </summary>
        public static Process StartCable(string port)
        {
            File.Delete(port);
            File.Delete(port + ".other");
            // socat joins two raw pseudo-terminals with echo off, so bytes written on port are
            // read at the .other end and the other way round.
            var cable = Process.Start("socat", "pty,raw,echo=0,link=" + port + " pty,raw,echo=0,link=" + port + ".other");
            Assert.True(WaitUntil(() => File.Exists(port) && File.Exists(port + ".other"), 5000));
            return cable;
        }

        /// <summary> Ends a stand-in with TERM, so that it removes its port links
        /// </summary>
        public static void Stop(Process process)
        {
            if (!process.HasExited)
            {
                // Waits for the kill command itself, then up to 5 s for the process to exit. A
                // process that has already exited is left alone.
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                process.WaitForExit(5000);
            }
        }

        public static SerialPort OpenPort(string port)
        {
            var serialPort = new SerialPort(port, 115200);
            serialPort.Open();
            return serialPort;
        }

        /// <summary> The data bytes of an Intel HEX file
        /// </summary>
        public static byte[] HexData(string file)
        {
            var data = new MemoryStream();
            foreach (string line in File.ReadAllLines(file))
            {
                // Only type 00 records are kept: the count is at 1–2, the type at 7–8 and the data
                // from 9. Addresses and checksums are ignored, so data is joined in file order.
                // For ":0100000055AA", count 1 keeps the byte 0x55; ":00000001FF" is type 01 and
                // is skipped.
                if (line.Length > 9 && line.Substring(7, 2) == "00")
                {
                    int length = Convert.ToInt32(line.Substring(1, 2), 16);
                    for (int i = 0; i < length; i++)
                        data.WriteByte(Convert.ToByte(line.Substring(9 + 2 * i, 2), 16));
                }
            }
            return data.ToArray();
        }
    }
}
