/*
 * End-to-end update tests against the simulated device and a web server whose list file they
 * rewrite for a while. They cover updating from a file, a refused file, an online download, a
 * missing list entry, a device that falls silent partway through, and downloading into a chosen
 * folder. Progress and error texts that show only briefly are checked through collected
 * firmwareLabel texts.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SOS_tool.Helpers;
using Xunit;

namespace SOS_tool.Tests
{
    public class UpdateTests
    {
        private static readonly string firmwareFile = Path.Combine(Stubs.Folder, "firmware", "psos_0103.txt");

        private static string TempFile(string text)
        {
            // Each call gets a new temporary file holding exactly the given text.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        // The web server's list reads the given text while run runs.
        private static void WithList(string text, System.Action run)
        {
            // The original list is read first and written back in finally, so later tests see it
            // even when run throws.
            string list = Path.Combine(Stubs.FirmwareFolder, "psos.txt");
            string listed = File.ReadAllText(list);
            File.WriteAllText(list, text);
            try
            {
                run();
            }
            finally
            {
                File.WriteAllText(list, listed);
            }
        }

        private static void LoadFile(Window window, string path)
        {
            // The checkbox is set before selecting, so selecting asks for a file instead of
            // looking for firmware online.
            window.Check("fromFileCheckBox", true);
            window.SelectDevice();
            Assert.Equal("Select the firmware file", window.Text("firmwareLabel"));
            window.OpenFile(path);
        }

        // Update runs to its end, which searches again and finds the device at the new version.
        private static void UpdateToVersion13(Window window)
        {
            var shown = window.Seen("firmwareLabel");
            window.Search(() => window.Click("updateButton"));
            Assert.Contains("Flashing memory...", window.Messages);
            // 88.9% is the progress after 8 of the file's 9 records.
            Assert.Contains("Flashing ( 88.9% )", Ui.Run(() => shown.ToList()));
            Assert.True("The update has been completed successfully" == window.Text("firmwareLabel"), window.Messages);
            // The update ends with a new search, which must list the single device at v1.3.
            Assert.Equal("Perfect-SOS-AI (RENLABEX System) v1.3 [/dev/ttyUSB0]", Ui.Run(() => window.Get<ComboBox>("devicesComboBox").Items.Cast<string>().Single()));
        }

        [Fact]
        public void Update_from_a_file_flashes_the_device()
        {
            using (new Device())
            using (var window = new Window())
            {
                LoadFile(window, firmwareFile);
                window.WaitFor(() => window.Text("updateButton") == "Update");
                Assert.Equal("File loaded /psos_0103.txt", window.Text("firmwareLabel"));
                UpdateToVersion13(window);
            }
        }

        [Fact]
        public void A_file_for_another_device_is_refused()
        {
            using (new Device())
            using (var window = new Window())
            {
                // A header differing from the valid file only in its type digits must be refused,
                // and the button stays at opening a file.
                LoadFile(window, TempFile("SOSFIRMWARE01020103\n"));
                window.WaitFor(() => window.Text("firmwareLabel") == "This file is not intended for this device");
                Assert.Equal("Open the file", window.Text("updateButton"));
            }
        }

        [Fact]
        public void Online_update_downloads_the_listed_file_and_flashes_the_device()
        {
            string downloaded = Path.Combine("firmware", "psos_0103.txt");
            // Deleting any earlier copy makes the comparison below prove a fresh download.
            File.Delete(downloaded);
            WithList("01010301:psos_0103.txt\r\n", () => // with line ends as written on Windows
            {
                using (new Device())
                using (var window = new Window())
                {
                    window.SelectDevice();
                    window.WaitFor(() => window.Text("firmwareLabel") == "Firmware update file is available v1.3");
                    UpdateToVersion13(window);
                    Assert.Equal(File.ReadAllText(firmwareFile), File.ReadAllText(downloaded));
                }
            });
        }

        [Fact]
        public void Without_a_listed_file_no_firmware_is_offered()
        {
            // The only listed line differs in its first digits from the line the online test uses,
            // so no file matches this device.
            WithList("02010301:psos_0103.txt\n", () =>
            {
                using (new Device())
                using (var window = new Window())
                {
                    window.SelectDevice();
                    window.WaitFor(() => window.Text("firmwareLabel") == "No suitable firmware file found");
                    Assert.False(Ui.Run(() => window.Get<Button>("updateButton").Enabled));
                }
            });
        }

        /// <summary>
        /// The device is paused at two different points, either while waiting for a reconnect or
        /// while flashing.
        /// </summary>
        [Theory]
        [InlineData("Waiting for reconnect...")]
        [InlineData("Flashing memory...")]
        public void A_device_that_goes_silent_during_the_update_ends_in_the_update_error(string silentAfter)
        {
            // enough records that the device can be stopped while they are flashed
            string records = string.Concat(Enumerable.Range(0, 3000).Select(i =>
            {
                // For i = 1 the line is address 00008010 followed by sixteen 01 bytes; (byte)i
                // wraps after 255. The CRC covers the 4 address bytes plus the 16 data bytes, 20
                // in all.
                string line = (0x8000 + 16 * i).ToString("X8") + " " + string.Concat(Enumerable.Repeat(((byte)i).ToString("X2"), 16));
                byte[] bytes = Hex.Bytes(line.Replace(" ", ""));
                return line + " " + SosProtocolManager.Calculate_modbus_crc_v2(bytes, 20).ToString("X4") + "\n";
            }));
            using (var device = new Device())
            using (var window = new Window())
            {
                // The header of this accepted file differs from the refused one.
                LoadFile(window, TempFile("SOSFIRMWARE01010104\n" + records));
                window.WaitFor(() => window.Text("updateButton") == "Update");
                var shown = window.Seen("firmwareLabel");
                window.Click("updateButton");
                window.WaitFor(() => window.Messages.Contains(silentAfter));
                window.Search(device.Pause);
                Assert.Contains("Timeout time elapsed!!!", window.Messages);
                Assert.Contains("An error has occurred. Try to update again", Ui.Run(() => shown.ToList()));
                // A silent device must never end in the success text.
                Assert.DoesNotContain("The update has been completed successfully", Ui.Run(() => shown.ToList()));
            }
        }

        [Fact]
        public void Download_saves_the_firmware_file_into_the_chosen_folder()
        {
            // A new random folder means the file found there can only come from this download.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            using (var window = new Window())
            {
                var dialog = (FolderBrowserDialog)Private.Field(window.Form, "folderBrowserDialog");
                // The folder is put into the private dialog before OK is pressed, so no real
                // folder browsing takes place.
                window.ThroughDialog("downloadButton", "Browse For Folder", form => dialog.SelectedPath = folder, "OK");
                window.WaitFor(() => window.Text("downloadLabel") == "Firmware file downloaded");
                Assert.Equal(File.ReadAllText(firmwareFile), File.ReadAllText(Path.Combine(folder, "psos_0103.txt")));
            }
        }
    }
}
