/*
 * Builds the main window entirely in code and acts as the view for DfuPresenter. User actions go
 * to the presenter's V* methods, most of them with the combo box text of the selected device. The
 * presenter calls back through the IView methods, and each of those runs its control changes
 * through OnUiThread. Setting boxes send changes to the device, except while Load_device_settings
 * fills them, because the loadingSettings flag blocks the echo. A language change is stored in
 * Settings so it is used again at the next start, and then the texts are applied again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using SOS_tool.Properties;

namespace SOS_tool
{
    /// <summary>
    /// Główne okno programu, widok dla DfuPresenter. Prezenter woła widok także z wątków portu
    /// szeregowego, workera i timerów: takie wywołania są przekazywane do wątku okna.
    /// </summary>
    class Form1 : Form, IView
    {
        //kolejność ustawień taka jak w IView.Load_device_settings
        private static readonly string[] settingNames = { "sensitivity", "detectionTime", "insensitivityTime", "stimulationTime", "hornSensitivity", "hornDetectionTime" };

        /// <summary>
        /// Created only after CreateHandle, and every event handler below goes through it.
        /// </summary>
        private readonly DfuPresenter presenter;
        private readonly ComboBox devicesComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label deviceLabel = new Label();
        private readonly PictureBox devicePictureBox = new PictureBox { Visible = false };
        private readonly GroupBox updatesGroupBox = new GroupBox();
        private readonly Label firmwareLabel = new Label();
        private readonly Button updateButton = new Button { Enabled = false };
        private readonly CheckBox fromFileCheckBox = new CheckBox();
        private readonly Button downloadButton = new Button();
        private readonly Label downloadLabel = new Label();
        /// <summary>
        /// Both arrays follow the order of settingNames, so index i is also the case that
        /// Send_setting uses.
        /// </summary>
        private readonly Label[] settingLabels = new Label[6];
        private readonly NumericUpDown[] settingBoxes = new NumericUpDown[6];
        private readonly Label outModeLabel = new Label();
        private readonly TextBox outModeTextBox = new TextBox { ReadOnly = true };
        private readonly Label hornModeLabel = new Label();
        private readonly TextBox hornModeTextBox = new TextBox { ReadOnly = true };
        private readonly Button restoreButton = new Button();
        private readonly CheckBox loggingCheckBox = new CheckBox();
        private readonly TextBox messagesTextBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly ToolTip toolTip = new ToolTip();
        private readonly OpenFileDialog openFileDialog = new OpenFileDialog();
        private readonly FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
        /// <summary>
        /// True only while Load_device_settings writes the boxes, so their ValueChanged handlers
        /// skip Send_setting.
        /// </summary>
        private bool loadingSettings;

        public Form1()
        {
            InitializeComponent();
            CreateHandle(); //uchwyt okna jest potrzebny, zanim prezenter zacznie wołać widok z innych wątków
            presenter = new DfuPresenter(this);
            // ApplyTexts never sets this button's text; after this point only
            // Set_update_button_enabled changes it.
            updateButton.Text = Messages.Update;
            ApplyTexts();
        }

        /// <summary>
        /// Control names are part of the contract, because the tests look up controls by these
        /// names. The SelectedIndex &gt;= 0 guard skips the event raised when the selection is
        /// cleared. Setting rows are 28 px apart, so row 5 sits at y = 214 + 140 = 354. The
        /// int.MinValue..int.MaxValue range means every int the device reports can be shown and
        /// cast back to int.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "SOS tool";
            ClientSize = new Size(720, 600);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            var menu = new MenuStrip { Name = "languageMenu" };
            menu.Items.Add("English", null, (s, e) => SetLanguage("en"));
            menu.Items.Add("Polski", null, (s, e) => SetLanguage("pl"));
            menu.Items.Add("Deutsch", null, (s, e) => SetLanguage("de"));
            Controls.Add(menu);
            MainMenuStrip = menu;

            Place(this, devicesComboBox, "devicesComboBox", 12, 36, 560, 24);
            devicesComboBox.SelectedIndexChanged += (s, e) =>
            {
                if (devicesComboBox.SelectedIndex >= 0)
                {
                    presenter.VDeviceSelected(devicesComboBox.Text, devicesComboBox.SelectedIndex);
                }
            };
            Place(this, new Button { Text = "↻" }, "refreshButton", 580, 35, 40, 26).Click += (s, e) => presenter.VSearchForDevices();
            Place(this, deviceLabel, "deviceLabel", 12, 66, 600, 20);
            Place(this, devicePictureBox, "devicePictureBox", 630, 36, 78, 78);

            Place(this, updatesGroupBox, "updatesGroupBox", 12, 92, 696, 108);
            Place(updatesGroupBox, firmwareLabel, "firmwareLabel", 10, 22, 676, 20);
            Place(updatesGroupBox, updateButton, "updateButton", 10, 46, 180, 28).Click += (s, e) => presenter.VStartUpdate(devicesComboBox.Text);
            Place(updatesGroupBox, fromFileCheckBox, "fromFileCheckBox", 200, 50, 220, 22).CheckedChanged += (s, e) => presenter.VLocalFileSet(fromFileCheckBox.Checked);
            Place(updatesGroupBox, downloadButton, "downloadButton", 430, 46, 256, 28).Click += (s, e) =>
            {
                if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
                {
                    presenter.VGetFirmwareFile(folderBrowserDialog.SelectedPath + Path.DirectorySeparatorChar);
                }
            };
            Place(updatesGroupBox, downloadLabel, "downloadLabel", 430, 78, 256, 20);

            for (int i = 0; i < settingBoxes.Length; i++)
            {
                int index = i;
                settingLabels[i] = Place(this, new Label(), settingNames[i] + "Label", 12, 214 + i * 28, 290, 22);
                settingBoxes[i] = Place(this, new NumericUpDown { Minimum = int.MinValue, Maximum = int.MaxValue }, settingNames[i] + "Box", 310, 212 + i * 28, 110, 22);
                settingBoxes[i].ValueChanged += (s, e) =>
                {
                    if (!loadingSettings)
                    {
                        Send_setting(index, (int)settingBoxes[index].Value, devicesComboBox.Text);
                    }
                };
            }
            Place(this, outModeLabel, "outModeLabel", 440, 214, 160, 22);
            Place(this, outModeTextBox, "outModeTextBox", 608, 212, 100, 22);
            Place(this, hornModeLabel, "hornModeLabel", 440, 242, 160, 22);
            Place(this, hornModeTextBox, "hornModeTextBox", 608, 240, 100, 22);
            Place(this, restoreButton, "restoreButton", 440, 278, 268, 28).Click += (s, e) => presenter.VSetRestoreFactorySettings(devicesComboBox.Text);
            Place(this, loggingCheckBox, "loggingCheckBox", 440, 314, 268, 22).CheckedChanged += (s, e) => presenter.VSetLogging(loggingCheckBox.Checked ? 1 : 0, devicesComboBox.Text);

            Place(this, messagesTextBox, "messagesTextBox", 12, 384, 696, 204);
        }

        /// <summary>
        /// Names, positions and attaches the control, then returns it with its own type so callers
        /// can hook an event in the same expression.
        /// </summary>
        private static T Place<T>(Control parent, T control, string name, int x, int y, int width, int height) where T : Control
        {
            control.Name = name;
            control.SetBounds(x, y, width, height);
            parent.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// Maps a row index to its presenter setter and passes along the selected device text; an
        /// index outside 0..5 does nothing.
        /// </summary>
        private void Send_setting(int index, int value, string record)
        {
            switch (index)
            {
                case 0: presenter.VSetDeviceSens(value, record); break;
                case 1: presenter.VSetDeviceDetectTime(value, record); break;
                case 2: presenter.VSetDeviceNoSensTime(value, record); break;
                case 3: presenter.VSetDeviceChannelActivationTime(value, record); break;
                case 4: presenter.VSetDeviceHornSens(value, record); break;
                case 5: presenter.VSetDeviceHornDetectTime(value, record); break;
            }
        }

        //Napisy okna w bieżącym języku
        private void ApplyTexts()
        {
            // Both arrays must keep the row order, because element i labels row i and becomes the
            // tooltip of its label and its box.
            string[] names = { Messages.Sensitivity, Messages.Detection_time, Messages.Time_of_insensitivity, Messages.Stimulation_time, Messages.Sensitivity_of_horn, Messages.Horn_detection_time };
            string[] explanations = { Messages.Sensitivity_explanation, Messages.Detection_time_explanation, Messages.Time_of_insensitivity_explanation, Messages.Stimulation_time_explanation, Messages.Sensitivity_of_horn_explanation, Messages.Horn_detection_time_explanation };
            for (int i = 0; i < settingLabels.Length; i++)
            {
                settingLabels[i].Text = names[i];
                toolTip.SetToolTip(settingLabels[i], explanations[i]);
                toolTip.SetToolTip(settingBoxes[i], explanations[i]);
            }
            updatesGroupBox.Text = Messages.Updates;
            fromFileCheckBox.Text = Messages.Update_from_file;
            downloadButton.Text = Messages.Download_firmware_file;
            outModeLabel.Text = Messages.Output_channel;
            hornModeLabel.Text = Messages.Sound_of_horn;
            restoreButton.Text = Messages.Restore_factory_settings;
            loggingCheckBox.Text = Messages.Logging;
        }

        /// <summary>
        /// The presenter hears of the change first; the choice is then saved to user settings, and
        /// only after that are the texts read again from Messages.
        /// </summary>
        private void SetLanguage(string lang)
        {
            presenter.VSetLanguage(lang);
            Settings.Default.Language = lang;
            Settings.Default.Save();
            ApplyTexts();
        }

        /// <summary>
        /// BeginInvoke queues the action and returns without waiting, so a worker thread's updates
        /// happen later, in the order they were posted. On the window thread the action runs at
        /// once.
        /// </summary>
        private void OnUiThread(Action action)
        {
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        public void Show_device_info(string message, bool visible)
        {
            OnUiThread(() => { deviceLabel.Text = message; deviceLabel.Visible = visible; });
        }

        public void Show_firmware_info(string message, bool visible, bool alert)
        {
            OnUiThread(() =>
            {
                firmwareLabel.Text = message;
                firmwareLabel.Visible = visible;
                firmwareLabel.ForeColor = alert ? Color.Red : SystemColors.ControlText;
            });
        }

        public void Print_message(string msg)
        {
            //wiersze LOGV kończą się "\r\r\n": pole tekstowe Mono przestaje wtedy odświeżać się i przewijać
            OnUiThread(() => messagesTextBox.AppendText(msg.Replace("\r\r\n", "\r\n")));
        }

        public void Set_update_button_enabled(bool enabled, string buttonLabel)
        {
            OnUiThread(() => { updateButton.Enabled = enabled; updateButton.Text = buttonLabel; });
        }

        public void Show_device_picture(int device)
        {
            OnUiThread(() => devicePictureBox.Visible = true);
        }

        /// <summary>
        /// Replaces the whole list, and clearing the items also drops the current selection.
        /// </summary>
        public void Add_device_to_choose_list(List<string> devices)
        {
            OnUiThread(() =>
            {
                devicesComboBox.Items.Clear();
                devicesComboBox.Items.AddRange(devices.ToArray());
            });
        }

        /// <summary>
        /// Runs on the caller's thread rather than through OnUiThread; an empty string means the
        /// dialog was cancelled.
        /// </summary>
        public string Get_firmware_file_from_dialog()
        {
            return openFileDialog.ShowDialog(this) == DialogResult.OK ? openFileDialog.FileName : "";
        }

        public void Set_device_selection(int index)
        {
            // An index past the list becomes -1: with 3 items, index 5 clears the selection. The
            // handler's guard then keeps the presenter from being called.
            OnUiThread(() => devicesComboBox.SelectedIndex = index < devicesComboBox.Items.Count ? index : -1);
        }

        public void Load_device_settings(int sens, int detectTime, int noSensTime, int channelTime, int hornSens, int hornDetectTime, int outMode, int hornMode)
        {
            OnUiThread(() =>
            {
                // Without this flag, each of the six writes below would send its value back to the
                // device.
                loadingSettings = true;
                int[] values = { sens, detectTime, noSensTime, channelTime, hornSens, hornDetectTime };
                for (int i = 0; i < values.Length; i++)
                {
                    settingBoxes[i].Value = values[i];
                }
                // Both modes are shown as plain numbers in read-only boxes.
                outModeTextBox.Text = outMode.ToString();
                hornModeTextBox.Text = hornMode.ToString();
                loadingSettings = false;
            });
        }

        public void Show_download_file_info()
        {
            OnUiThread(() => downloadLabel.Text = Messages.Firmware_file_downloaded);
        }
    }
}
