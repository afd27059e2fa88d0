using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOS_tool.Tests
{
    // The program's window on a UI thread of its own, with the device and web-server stand-ins of stubs/.
    static class Ui
    {
        private static readonly Control marshal = Start();

        private static Control Start()
        {
            Control control = null;
            Exception failure = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try
                {
                    control = new Control();
                    control.CreateControl();
                }
                catch (Exception e)
                {
                    failure = e;
                }
                ready.Set();
                if (failure == null) Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            if (failure != null) throw failure;
            return control;
        }

        // Runs on the UI thread as a user's input does: in its own context, not the test's (Mono's
        // Invoke carries the caller's context, and with it the caller's culture, over).
        public static T Run<T>(Func<T> func)
        {
            using (ExecutionContext.SuppressFlow()) return (T)marshal.Invoke(func);
        }

        public static void Run(Action action) => Run(() => { action(); return 0; });

        // For what opens a modal dialog: the caller goes on while it is shown.
        public static void Post(Action action)
        {
            using (ExecutionContext.SuppressFlow()) marshal.BeginInvoke(action);
        }
    }

    static class Stubs
    {
        public static readonly string Folder = FindStubs();
        public static readonly string FirmwareFolder = StartFirmwareServer();

        private static string FindStubs()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "device.py")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs");
        }

        // One web-server stand-in for the run, on a copy of stubs/firmware that a test may change.
        private static string StartFirmwareServer()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sos-firmware-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(Path.Combine(Folder, "firmware")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            }
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = Python("webserver.py", port + " " + folder);
            EventHandler stop = (s, e) =>
            {
                if (!server.HasExited) server.Kill();
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            };
            AppDomain.CurrentDomain.DomainUnload += stop; // xunit runs the tests in an AppDomain of their own
            AppDomain.CurrentDomain.ProcessExit += stop;
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
            return folder;
        }

        public static Process Python(string script, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Folder, script) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            process.StandardOutput.ReadLine(); // it says where it listens once it does
            return process;
        }
    }

    static class Hex
    {
        // "0A1B..." as bytes, the way a firmware record's address and data are read
        public static byte[] Bytes(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }

    static class Private
    {
        public static object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    sealed class Device : IDisposable
    {
        private readonly Process process;

        public Device(string firmware = "0102", int number = 0)
        {
            process = Stubs.Python("device.py", number + " --firmware " + firmware);
        }

        public void Pause() => Signal("STOP");

        public void Resume() => Signal("CONT");

        private void Signal(string name) => Process.Start("kill", "-" + name + " " + process.Id).WaitForExit();

        public void Dispose()
        {
            Resume();
            Signal("TERM");
            process.WaitForExit(5000);
        }
    }

    sealed class Window : IDisposable
    {
        public readonly Form1 Form;

        public Window()
        {
            Assert.NotNull(Stubs.FirmwareFolder);
            Form = Ui.Run(() => { var form = new Form1(); form.Show(); return form; });
            WaitFor(() => Messages.Contains("Searching done"));
        }

        public T Get<T>(string name) where T : Control => Ui.Run(() => (T)Form.Controls.Find(name, true).Single());

        public string Text(string name) => Ui.Run(() => Get<Control>(name).Text);

        public string Messages => Text("messagesTextBox");

        public int Count(string text)
        {
            string messages = Messages; // once: the box may grow between two reads
            return (messages.Length - messages.Replace(text, "").Length) / text.Length;
        }

        // What a label showed, from now on
        public List<string> Seen(string name)
        {
            var seen = new List<string>();
            Ui.Run(() =>
            {
                var control = Get<Control>(name);
                control.TextChanged += (s, e) => seen.Add(control.Text);
            });
            return seen;
        }

        public void Click(string name) => Ui.Run(() => Get<Button>(name).PerformClick());

        public void Check(string name, bool check) => Ui.Run(() => Get<CheckBox>(name).Checked = check);

        public void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "Timed out; messages:\n" + Messages);
                Thread.Sleep(100);
            }
        }

        // Searches again (or lets what the action starts search again) and waits until it is done.
        public void Search(Action action = null)
        {
            int done = Count("Searching done");
            (action ?? (() => Click("refreshButton")))();
            WaitFor(() => Count("Searching done") > done);
        }

        public void SelectDevice()
        {
            WaitFor(() => Ui.Run(() => Get<ComboBox>("devicesComboBox").Items.Count) > 0);
            Ui.Run(() => Get<ComboBox>("devicesComboBox").SelectedIndex = 0);
        }

        // Clicks a button that opens a modal dialog, then answers the dialog as a user would.
        public void ThroughDialog(string button, string title, Action<Form> fillIn, string answer)
        {
            Ui.Post(() => Get<Button>(button).PerformClick());
            Form dialog = null;
            WaitFor(() => (dialog = Ui.Run(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible))) != null);
            Ui.Run(() =>
            {
                fillIn(dialog);
                dialog.Controls.OfType<Button>().Single(b => b.Text == answer).PerformClick();
            });
        }

        public void OpenFile(string path) => ThroughDialog("updateButton", "Open", dialog =>
        {
            var label = dialog.Controls.OfType<Label>().Single(l => l.Text == "File name:");
            dialog.Controls.OfType<ComboBox>().OrderBy(c => Math.Abs(c.Top - label.Top)).First().Text = path;
        }, "Open");

        public void Dispose() => Ui.Run(() => Form.Dispose());
    }
}
