/*
 * Window tests without a device: startup searches and reports that nothing was found, and a
 * language chosen from the menu changes the texts at once and is saved in Settings for the next
 * start. The finally block brings back English so that other tests see English texts.
 */
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using SOS_tool.Properties;
using Xunit;

namespace SOS_tool.Tests
{
    public class WindowTests
    {
        [Fact]
        public void Start_searches_and_reports_no_device()
        {
            using (var window = new Window())
            {
                Assert.Contains("Searching done", window.Messages);
                Assert.Equal("No CSS device found", window.Text("deviceLabel"));
                Assert.Equal("Sensitivity", window.Text("sensitivityLabel"));
            }
        }

        [Fact]
        public void Language_switch_is_shown_and_kept_for_the_next_start()
        {
            try
            {
                using (var window = new Window())
                {
                    // Menu items follow Form1's order: 0 English, 1 Polski, 2 Deutsch.
                    Ui.Run(() => window.Get<MenuStrip>("languageMenu").Items[2].PerformClick());
                    Assert.Equal("Empfindlichkeit", window.Text("sensitivityLabel"));
                    Ui.Run(() => window.Get<MenuStrip>("languageMenu").Items[1].PerformClick());
                    Assert.Equal("Czułość", window.Text("sensitivityLabel"));
                    Assert.Equal("Nie znaleziono urządzenia CSS", window.Text("deviceLabel"));
                }
                // After reloading the saved settings and resetting the UI culture to English,
                // Polish texts in the new window can only come from the saved Language.
                Settings.Default.Reload();
                Ui.Run(() => Thread.CurrentThread.CurrentUICulture = new CultureInfo("en"));
                using (var window = new Window())
                {
                    Assert.Equal("Czułość", window.Text("sensitivityLabel"));
                    Assert.Equal("Nie znaleziono urządzenia CSS", window.Text("deviceLabel"));
                }
            }
            finally
            {
                // Saves English even when an assertion fails, so later tests start in English.
                Settings.Default.Language = "en";
                Settings.Default.Save();
                Ui.Run(() => Thread.CurrentThread.CurrentUICulture = new CultureInfo("en"));
            }
        }
    }
}
