/*
 * End-to-end tests that run the window and the serial-port watcher against one or two Device
 * instances. Controls are found by the names Form1 gives them. Tests change setting boxes, then
 * search and select again, so the values they read back come from the device rather than from the
 * boxes. Logging, timeouts and searches are checked through the messages text box. Fixed sleeps
 * give the background work time to finish before each assertion.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SOS_tool.Helpers;
using Xunit;

namespace SOS_tool.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Same order as Form1's settingNames, so index i here is the row that Send_setting index i
        /// writes.
        /// </summary>
        private static readonly string[] boxes = { "sensitivityBox", "detectionTimeBox", "insensitivityTimeBox", "stimulationTimeBox", "hornSensitivityBox", "hornDetectionTimeBox" };
        /// <summary>
        /// Settings the device reports before any change; the restore test expects exactly these
        /// values back.
        /// </summary>
        private static readonly int[] factory = { 50, 10, 5, 500, 30, 3 };

        private static int[] Settings(Window window) => Ui.Run(() => boxes.Select(box => (int)window.Get<NumericUpDown>(box).Value).ToArray());

        private static void Change(Window window, int index, int value)
        {
            Ui.Run(() => window.Get<NumericUpDown>(boxes[index]).Value = value);
            // Gives each write 200 ms before the test moves on.
            Thread.Sleep(200);
        }

        /// <summary>
        /// A new search and selection reloads the settings from the device, which replaces anything
        /// typed into the boxes.
        /// </summary>
        private static void SearchAndSelect(Window window)
        {
            window.Search();
            window.SelectDevice();
        }

        [Fact]
        public void Search_lists_the_device_as_type_maker_version_and_port()
        {
            using (new Device())
            using (var window = new Window())
            {
                // Exactly one entry, built from type, maker, version and port.
                Assert.Equal(new[] { "Perfect-SOS-AI (RENLABEX System) v1.2 [/dev/ttyUSB0]" }, Ui.Run(() => window.Get<ComboBox>("devicesComboBox").Items.Cast<string>().ToArray()));
                Assert.Equal("Select the device to update", window.Text("deviceLabel"));
            }
        }

        [Fact]
        public void Selecting_the_device_loads_its_settings_and_the_firmware_info()
        {
            using (new Device())
            using (var window = new Window())
            {
                window.SelectDevice();
                Assert.Equal(factory, Settings(window));
                Assert.Equal("1", window.Text("outModeTextBox"));
                Assert.Equal("0", window.Text("hornModeTextBox"));
                // The firmware text arrives later than the settings, so the test waits for it.
                window.WaitFor(() => window.Text("firmwareLabel") == "Firmware update file is available v1.3");
            }
        }

        [Fact]
        public void Changed_settings_reach_the_device()
        {
            using (new Device())
            using (var window = new Window())
            {
                window.SelectDevice();
                int[] values = { 61, 12, 7, 900, 33, 4 };
                for (int i = 0; i < values.Length; i++)
                {
                    Change(window, i, values[i]);
                }
                // After 1.2 s none of the six writes may have logged a timeout; the read-back
                // below then confirms every value.
                Thread.Sleep(1200);
                Assert.DoesNotContain("Timeout", window.Messages);
                SearchAndSelect(window);
                Assert.Equal(values, Settings(window));
            }
        }

        [Fact]
        public void Restoring_factory_settings_brings_back_the_factory_values()
        {
            using (new Device())
            using (var window = new Window())
            {
                window.SelectDevice();
                Change(window, 0, 77);
                SearchAndSelect(window);
                // Reading 77 back proves the write reached the device, so the factory values seen
                // later must come from the restore.
                Assert.Equal(77, Settings(window)[0]);
                window.Click("restoreButton");
                Thread.Sleep(300);
                SearchAndSelect(window);
                Assert.Equal(factory, Settings(window));
            }
        }

        [Fact]
        public void Logging_shows_the_device_lines_until_it_is_switched_off()
        {
            using (new Device())
            using (var window = new Window())
            {
                window.SelectDevice();
                window.Check("loggingCheckBox", true);
                // Waits for at least two log lines; after switching logging off, 1.5 s lets lines
                // already sent arrive, and the uptime count must then stay the same for 2.5 s.
                window.WaitFor(() => window.Count("sensitivity 50, horn 30") >= 2);
                window.Check("loggingCheckBox", false);
                Thread.Sleep(1500);
                int lines = window.Count("uptime");
                Thread.Sleep(2500);
                Assert.Equal(lines, window.Count("uptime"));
            }
        }

        [Fact]
        public void A_search_drops_lines_that_are_no_answer_and_a_stop_ends_it_once()
        {
            using (new Device())
            using (new Device(number: 1))
            {
                var watcher = new RenlabexSerialPortWatcher();
                int stopped = 0;
                watcher.SearchStopped += () => stopped++;
                // The first search sends a setter, so any answer that does not start with #DETY=
                // must be dropped. The second search then has to find both devices with proper
                // identity answers.
                watcher.StartSearchingDevicesAsync(SosProtocolManager.SetDataInBuffer("#SENS=50"), "#DETY=").Wait();
                var found = watcher.StartSearchingDevicesAsync(SosProtocolManager.SetDataInBuffer("#GETA?"), "#DETY=").Result;
                Assert.All(found, device => Assert.StartsWith("#DETY=", device.Config));
                Assert.Equal(2, found.Count);

                stopped = 0;
                // Stopping right after starting must raise SearchStopped exactly once, and the
                // search must end before both devices are found.
                watcher.StartSearchingDevices(SosProtocolManager.SetDataInBuffer("#GETA?"), "#DETY=");
                watcher.StopSearchingDevices();
                Thread.Sleep(1500);
                Assert.Equal(1, stopped);
                Assert.True(watcher.DiscoveredDevices.Count < 2);
            }
        }

        [Fact]
        public void A_device_change_message_starts_a_new_search()
        {
            using (new Device())
            using (var window = new Window())
            {
                // Follows the private fields presenter, deviceManager and deviceMonitor to reach
                // the monitor that the window uses.
                var monitor = (DeviceMonitor)Private.Field(Private.Field(Private.Field(window.Form, "presenter"), "deviceManager"), "deviceMonitor");
                var wndProc = typeof(DeviceMonitor).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
                // Sends a message built from these constants straight into the monitor's WndProc;
                // the log must show the detection and a second search.
                window.Search(() => Ui.Run(() => wndProc.Invoke(monitor, new object[] { Message.Create(monitor.Handle, 0x0219, (IntPtr)0x8000, IntPtr.Zero) })));
                Assert.Contains("Changes detected", window.Messages);
                Assert.Equal(2, window.Count("Searching started"));
            }
        }

        [Fact]
        public void A_device_that_does_not_answer_ends_in_the_timeout_and_a_new_search()
        {
            using (var device = new Device())
            using (var window = new Window())
            {
                window.SelectDevice();
                // shown keeps firmwareLabel texts so the test can find an error text that is
                // displayed only for a moment.
                var shown = window.Seen("firmwareLabel");
                device.Pause();
                // With the device paused, a setting change gets no answer; this leads to a
                // timeout, the error text and a search that finds no device.
                window.Search(() => Change(window, 0, 70));
                Assert.Contains("Timeout time elapsed!!!", window.Messages);
                Assert.Contains("An error has occurred. Try to update again", Ui.Run(() => shown.ToList()));
                Assert.Equal("No CSS device found", window.Text("deviceLabel"));
            }
        }
    }
}
