/*
 * Drives a firmware update and device settings screen: view events arrive through the V-prefixed
 * methods, commands go to serial devices through an IDeviceCommunicator, and that communicator
 * reports back through the IDeviceOperationResult callbacks. Firmware comes either from a local
 * file picked in a dialog or from a file downloaded by the online update manager. StartUpdate
 * opens the file and starts a state machine held in updateState, and only replies arriving in
 * On_data_received move it forward. Every command sent is guarded by timeoutTimer, and when that
 * timer runs out the update is aborted and device search restarts. Each label or button text shown
 * is also stored as a message id, so VSetLanguage can draw it again in another language.
 */
using SOS_tool.Entity;
using SOS_tool.Helpers;
using SOS_tool.Properties;
using System;
using System.Collections.Generic;
using System.Timers;

namespace SOS_tool
{
    /// <summary>
    /// Implements IDeviceOperationResult so the serial port manager can report search results,
    /// received frames and device changes to this class. The fields below are read and written by
    /// view calls, by those callbacks and by timer events alike.
    /// </summary>
    class DfuPresenter : IDeviceOperationResult
    {
        /// <summary>
        /// stałe do sygnalizacji właściwej wiadomości dotyczącej informacji o pliku z firmwarem
        /// </summary>
        private const int UNABLE_TO_CREATE_DIRECTORY = 1;
        /// <summary>
        /// Ids 1 to 12 are kept in firmwareLabelMessageId and turned back into text by
        /// ReloadFirmwareInfoLabelMessage. A value only has to be unique within this group.
        /// </summary>
        private const int SELECT_THE_FIRMWARE_FILE = 2;
        private const int FILE_LOADED = 3;
        private const int THIS_FILE_IS_NOT_INTENDED_FOR_THIS_DEVICE = 4;
        private const int THE_SPECIFIED_FILE_WAS_NOT_FOUND = 5;
        private const int UPDATE_ERROR = 6;
        private const int INTERNAL_APPLICATION_ERROR = 7;
        private const int FIRMWARE_VERSION_FOUND = 8;
        private const int NO_SUITABLE_FIRMWARE_FOUND = 9;
        private const int STARTING_THE_UPDATE = 10;
        private const int FLASHING = 11;
        private const int UPDATE_COMPLETE = 12;

        // stałe do sygnalizacji właściwej wiadomości dotyczącej przycisku Flashuj
        private const int UPDATE = 1;
        /// <summary>
        /// Button ids reuse the numbers of the other groups. They are stored in
        /// updateButtonMessageId and read only by ReloadUpdateButtonMessage.
        /// </summary>
        private const int OPEN_THE_FILE = 2;
        private const int UPDATE_IN_PROGRESS = 3;

        // stałe do sygnalizacji właściwej wiadomości dotyczącej informacji na urządzeniu
        private const int SELECT_THE_DEVICE_TO_UPDATE = 1;
        /// <summary>
        /// Device label ids are read by ReloadDeviceLabelMessage. The starting value -1 matches no
        /// case, so nothing is redrawn until a search has finished.
        /// </summary>
        private const int NO_CSS_DEVICES_FOUND = 2;
        private const int CONNECT_THE_DEVICE = 3;

        // domyślny producent i typ urządzenia
        private const int DEFAULT_MANUFACTURER_ID = 1;
        /// <summary>
        /// Used only by VGetFirmwareFile, which checks for and downloads firmware without any
        /// device being selected.
        /// </summary>
        private const int DEFAULT_DEVICE_TYPE_ID = 1;

        private IDeviceCommunicator deviceManager;
        private IView view;
        /// <summary>
        /// Guards the latest command sent. It is recreated for each settings command and by
        /// StartUpdate, stopped when a parsable frame arrives, and restarted with an interval for
        /// each update step. When it fires, Timer_Elapsed aborts the operation.
        /// </summary>
        private System.Timers.Timer timeoutTimer;
        /// <summary>
        /// Created in update state 0 once the device reports bootloader status. It fires once after
        /// 5 s to reconnect.
        /// </summary>
        private System.Timers.Timer reconnectTimer;
        private RenlabexOnlineUpdateManager onlineUpdateManager;
        /// <summary>
        /// Open from StartUpdate until the last record is sent, a record fails, the device rejects
        /// a write or the timeout fires. UpdateRecord reads one line from it per acknowledgement.
        /// </summary>
        private System.IO.StreamReader fileReader;
        private string firmwareFilePath = "";
        /// <summary>
        /// Download target for online firmware. It is empty when CreateFirmwareDirectory failed in
        /// the constructor.
        /// </summary>
        private string firmwareFileMainDirectory = "";
        /// <summary>
        /// Replaced as a whole by On_search_device_success. List indexes from the view,
        /// selectedDeviceIndex and deviceIndex all point into the current list.
        /// </summary>
        private List<RenlabexSerialPortDevice> availableDevices;
        /// <summary>
        /// Set only by Set_online_availability_info, to the chosen device type when a server
        /// version exists and to -1 otherwise. VDeviceSelected compares it with the newly chosen
        /// type.
        /// </summary>
        private int deviceTypeOfLoadedFile = -1;
        private int choosenDeviceType = -1;
        private int choosenManufacturerId = -1;
        private bool localFileFirmware;
        /// <summary>
        /// In local mode, false makes the button open a file dialog and true makes the next press
        /// start flashing. Switching mode, changing device type or getting an online answer clears
        /// it.
        /// </summary>
        private bool fileIsLoaded;
        private int fileFirmwareVersion;
        /// <summary>
        /// The record count and the count of records sent so far give the progress percentage shown
        /// by Send_cWrite.
        /// </summary>
        private int firmwareFileRecordsNumber;
        private int readedLines;
        private string workingComName;
        /// <summary>
        /// -1 means idle, and most view actions only run then. 0 waits for bootloader status after
        /// #SWBT, 1 waits after the reconnect, 2 waits for the capture reply, 3 waits for erase, 4
        /// writes records and 5 waits for the final success reply.
        /// </summary>
        private int updateState = -1;
        private int deviceRunMode = -1;
        /// <summary>
        /// Index in availableDevices of the device being updated, as returned by StartUpdate. It is
        /// -1 when the record matched no device.
        /// </summary>
        private int deviceIndex = -1;
        private int devLabelMessageId = -1;
        private int firmwareLabelMessageId = -1;
        private int updateButtonMessageId = -1;
        /// <summary>
        /// Suffix appended to the internal error text so a language reload shows the same code.
        /// </summary>
        private string internalErrorId = "";
        /// <summary>
        /// Last positive version reported online. It is kept only so the version label can be
        /// rebuilt after a language change.
        /// </summary>
        private int fVersion = -1;
        private SosDataContentManager frameData;
        private int selectedDeviceIndex = -1;
        private bool updateButtonActive;
        /// <summary>
        /// True only while VSetLanguage rebuilds the list and restores the selection. Any
        /// VDeviceSelected call during that time returns at once, so device selection does not run
        /// again.
        /// </summary>
        private bool languageChangeReload;
        private bool trap;
        /// <summary>
        /// Set to true by a device selection and to false when a search starts. Settings commands
        /// and the online check need it to be true.
        /// </summary>
        private bool devIsConnected;

        /// <summary>
        /// The presenter registers itself as the result owner before monitoring and the first
        /// search start, so their callbacks already reach it. The saved language is applied to this
        /// thread and to the device manager before the search runs.
        /// </summary>
        public DfuPresenter(IView view)
        {
            this.view = view;
            this.deviceManager = new SerialPortManager();
            this.availableDevices = new List<RenlabexSerialPortDevice>();
            this.deviceManager.Set_communication_result_owner(this);
            this.deviceManager.Start_device_changes_monitoring();
            Set_app_language(Read_app_language());
            deviceManager.SetLanguage(Read_app_language());
            this.deviceManager.Search_for_device();

            // An empty string means the directory could not be created. The button is then
            // disabled and the label id stored, so a language change shows the same error again.
            firmwareFileMainDirectory = RenlabexFileManager.CreateFirmwareDirectory();
            if (firmwareFileMainDirectory.Equals(""))
            {
                this.view.Print_message("Unable to create directory\r\n");
                this.view.Show_firmware_info(SOS_tool.Properties.Messages.Unable_to_create_directory_for_firmware_file, true, true);
                firmwareLabelMessageId = UNABLE_TO_CREATE_DIRECTORY;
                view.Set_update_button_enabled(false, SOS_tool.Properties.Messages.Update);
                updateButtonMessageId = UPDATE;
                updateButtonActive = false;
            }

            // Every online version check and firmware download goes through this manager and the
            // configuration address it holds.
            onlineUpdateManager = new RenlabexOnlineUpdateManager("http://firmware.example/firmware/SOS/psos.txt");
        }

        /// <summary>
        /// Handles a pick in the device list. It takes type and manufacturer from the record text,
        /// loads the device's current settings from its stored Config payload, then refreshes the
        /// firmware label for the current mode.
        /// </summary>
        public async void VDeviceSelected(string deviceRecord, int listIndex)
        {
            if (!languageChangeReload)
            {
                devIsConnected = true;
                selectedDeviceIndex = listIndex;
                choosenDeviceType = DeviceHelper.GetDeviceTypeFromRecord(deviceRecord);
                choosenManufacturerId = DeviceHelper.GetDeviceManufacturerFromRecord(deviceRecord);

                // listIndex must be a valid index into availableDevices. The Config text is parsed
                // by the same parser that reads received frames.
                SosDataContentManager sdcm = SosProtocolManager.ParseAPP(availableDevices[listIndex].Config);
                view.Load_device_settings(sdcm.appSensVal, sdcm.appSensTime, sdcm.appNoSensTime, sdcm.appChActiveTime, sdcm.appHornSens, sdcm.appHornSensTime, sdcm.outMode, sdcm.hornMode);
                if (localFileFirmware)
                {
                    if (fileIsLoaded)
                    {
                        // In local mode a loaded file is kept only while the chosen type equals
                        // deviceTypeOfLoadedFile. Otherwise the flag is cleared and the button
                        // goes back to opening a file.
                        if (this.choosenDeviceType != deviceTypeOfLoadedFile)
                        {
                            this.deviceTypeOfLoadedFile = -1;
                            fileIsLoaded = false;
                            firmwareLabelMessageId = SELECT_THE_FIRMWARE_FILE;
                            this.view.Show_firmware_info(SOS_tool.Properties.Messages.Select_the_firmware_file, true, false);
                            updateButtonMessageId = OPEN_THE_FILE;
                            view.Set_update_button_enabled(true, SOS_tool.Properties.Messages.Open_the_file);
                        }
                    }
                    else
                    {
                        firmwareLabelMessageId = SELECT_THE_FIRMWARE_FILE;
                        this.view.Show_firmware_info(SOS_tool.Properties.Messages.Select_the_firmware_file, true, false);
                        updateButtonMessageId = OPEN_THE_FILE;
                        view.Set_update_button_enabled(true, SOS_tool.Properties.Messages.Open_the_file);
                    }

                }
                else
                {
                    // jeżeli została wybrana opcja internetowa pliku z firmwarem
                    Set_online_availability_info(await onlineUpdateManager.CheckConfigFileAsync(choosenManufacturerId, choosenDeviceType));
                }
            }
        }

        /// <summary>
        /// Switches between local and online firmware, but only while no update runs. Choosing
        /// local drops any loaded file. Choosing online asks the server only if a device was
        /// selected since the last search started.
        /// </summary>
        public async void VLocalFileSet(bool isLocal)
        {
            if (updateState == -1)
            {
                localFileFirmware = isLocal;
                if (isLocal)
                {
                    deviceTypeOfLoadedFile = -1;
                    fileIsLoaded = false;
                    view.Show_firmware_info(SOS_tool.Properties.Messages.Select_the_firmware_file, true, false);
                    firmwareLabelMessageId = SELECT_THE_FIRMWARE_FILE;
                    view.Set_update_button_enabled(true, SOS_tool.Properties.Messages.Open_the_file);
                    updateButtonMessageId = OPEN_THE_FILE;
                }
                else
                {
                    if (devIsConnected)
                    {
                        Set_online_availability_info(await onlineUpdateManager.CheckConfigFileAsync(choosenManufacturerId, choosenDeviceType));
                    }
                    else
                    {
                        view.Show_firmware_info(SOS_tool.Properties.Messages.No_suitable_firmware_found, false, false);
                        view.Set_update_button_enabled(false, SOS_tool.Properties.Messages.Update);
                        updateButtonMessageId = UPDATE;
                        updateButtonActive = false;
                    }
                }
            }
        }

        /// <summary>
        /// The same button does different things depending on state. In local mode without a file
        /// it opens the dialog and checks that the file fits the chosen manufacturer and type. In
        /// local mode with a file it starts flashing. In online mode it downloads and checks the
        /// file first, then starts flashing.
        /// </summary>
        public async void VStartUpdate(string record)
        {
            if (updateState == -1)
            {
                if (localFileFirmware)
                {
                    if (!fileIsLoaded)
                    {
                        firmwareFilePath = view.Get_firmware_file_from_dialog();
                        // An empty path from the dialog leaves every state unchanged.
                        if (firmwareFilePath.Length > 0)
                        {
                            if (RenlabexFileManager.CheckFileCompatibility(firmwareFilePath, choosenManufacturerId, choosenDeviceType))
                            {
                                fileIsLoaded = true;
                                // The shown name starts at the last separator and keeps it, so
                                // "C:\fw\app.txt" is shown as "\app.txt".
                                view.Show_firmware_info(SOS_tool.Properties.Messages.File_loaded + " " + firmwareFilePath.Substring(firmwareFilePath.LastIndexOf(System.IO.Path.DirectorySeparatorChar)), true, false);
                                firmwareLabelMessageId = FILE_LOADED;
                                view.Set_update_button_enabled(true, SOS_tool.Properties.Messages.Update);
                                updateButtonMessageId = UPDATE;
                                updateButtonActive = true;
                            }
                            else
                            {
                                view.Show_firmware_info(SOS_tool.Properties.Messages.This_file_is_not_intended_for_this_device, true, true);
                                firmwareLabelMessageId = THIS_FILE_IS_NOT_INTENDED_FOR_THIS_DEVICE;
                            }
                        }
                    }
                    else
                    {
                        // The path is checked again because the file may be gone between loading
                        // it and pressing Update.
                        if (RenlabexFileManager.CheckIfFileExist(firmwareFilePath))
                        {
                            deviceIndex = StartUpdate(record);
                        }
                        else
                        {
                            view.Show_firmware_info(SOS_tool.Properties.Messages.The_specified_file_was_not_found, true, true);
                            firmwareLabelMessageId = THE_SPECIFIED_FILE_WAS_NOT_FOUND;
                        }
                    }
                }
                else
                {
                    // The file is downloaded again on every press into the firmware directory and
                    // checked against the chosen ids. A failed check is reported as a missing file
                    // and nothing is sent.
                    firmwareFilePath = await onlineUpdateManager.GetFirmwareFileFromWeb(firmwareFileMainDirectory);

                    if (RenlabexFileManager.CheckFileCompatibility(firmwareFilePath, choosenManufacturerId, choosenDeviceType))
                    {
                        fileIsLoaded = true;
                        deviceIndex = StartUpdate(record);
                    }
                    else
                    {
                        view.Show_firmware_info(SOS_tool.Properties.Messages.The_specified_file_was_not_found, true, true);
                        firmwareLabelMessageId = THE_SPECIFIED_FILE_WAS_NOT_FOUND;
                    }
                }
            }
        }

        /// <summary>
        /// Downloads firmware for the default manufacturer and type into destPath without flashing
        /// it. The view is told only when the download passes the compatibility check.
        /// </summary>
        public async void VGetFirmwareFile(string destPath)
        {
            // sprawdzam plik ze strony czy jest dostępny
            int tmpFilefirmware = await onlineUpdateManager.CheckConfigFileAsync(DEFAULT_MANUFACTURER_ID, DEFAULT_DEVICE_TYPE_ID);

            // A version of zero or less stops here without any message.
            if (tmpFilefirmware > 0)
            {
                firmwareFilePath = await onlineUpdateManager.GetFirmwareFileFromWeb(destPath);

                if (RenlabexFileManager.CheckFileCompatibility(firmwareFilePath, DEFAULT_MANUFACTURER_ID, DEFAULT_DEVICE_TYPE_ID))
                {
                    fileIsLoaded = true;
                    view.Show_download_file_info();
                }
            }
        }

        /// <summary>
        /// Switches the UI culture, then redraws every stored label and button text and the device
        /// list in the new language. The flag set around the redraw keeps the selection restore
        /// from running device selection again.
        /// </summary>
        public void VSetLanguage(string lang)
        {
            languageChangeReload = true;
            Set_app_language(lang);
            ReloadFirmwareInfoLabelMessage(firmwareLabelMessageId);
            ReloadUpdateButtonMessage(updateButtonMessageId, updateButtonActive);
            ReloadDeviceLabelMessage(devLabelMessageId);
            // The list is rebuilt from each device's ToString, just as On_search_device_success
            // does.
            List<String> tdevices = new List<string>();
            foreach (RenlabexSerialPortDevice tdevice in availableDevices)
            {
                tdevices.Add(tdevice.ToString());
            }
            view.Add_device_to_choose_list(tdevices);
            view.Set_device_selection(selectedDeviceIndex);
            deviceManager.SetLanguage(lang);
            // Cleared only after the selection is restored and the device manager has the new
            // language.
            languageChangeReload = false;
        }

        /// <summary>
        /// Sends one settings command to the device whose ToString equals record. The pattern is
        /// shared by the VSet methods below. A reply that parses stops the 1 s guard. With no
        /// reply, Timer_Elapsed reports an update error and searches again.
        /// </summary>
        public void VSetDeviceSens(int sens, string record)
        {
            if (devIsConnected)
            {
                // The last matching device wins. If none matches, workingComName keeps the address
                // from an earlier command.
                foreach (RenlabexSerialPortDevice tdevice in availableDevices)
                {
                    if (tdevice.ToString().Equals(record))
                    {
                        workingComName = tdevice.Address;
                        deviceRunMode = tdevice.GetDeviceRunMode();
                    }
                }
                // The previous guard is disposed so only one timer can fire Timer_Elapsed.
                if (timeoutTimer != null)
                {
                    timeoutTimer.Dispose();
                }
                timeoutTimer = new System.Timers.Timer(1000);
                timeoutTimer.Elapsed += Timer_Elapsed;
                timeoutTimer.Interval = 1000;
                timeoutTimer.Start();

                // The value is sent as text after the prefix, so sens 5 becomes "#SENS=5" before
                // SetDataInBuffer frames it.
                byte[] packet = SosProtocolManager.SetDataInBuffer("#SENS=" + sens.ToString());
                deviceManager.Send_data_to_device(workingComName, packet);
            }
        }

        /// <summary>
        /// Same find, guard and send steps as VSetDeviceSens, with the "#DETT=" prefix.
        /// </summary>
        public void VSetDeviceDetectTime(int dt, string record)
        {
            if (devIsConnected)
            {

                foreach (RenlabexSerialPortDevice tdevice in availableDevices)
                {
                    if (tdevice.ToString().Equals(record))
                    {
                        workingComName = tdevice.Address;
                        deviceRunMode = tdevice.GetDeviceRunMode();
                    }
                }
                if (timeoutTimer != null)
                {
                    timeoutTimer.Dispose();
                }
                timeoutTimer = new System.Timers.Timer(1000);
                timeoutTimer.Elapsed += Timer_Elapsed;
                timeoutTimer.Interval = 1000;
                timeoutTimer.Start();

                byte[] packet = SosProtocolManager.SetDataInBuffer("#DETT=" + dt.ToString());
                deviceManager.Send_data_to_device(workingComName, packet);
            }


        }

        /// <summary>
        /// Same steps as VSetDeviceSens, with the "#NSTI=" prefix.
        /// </summary>
        public void VSetDeviceNoSensTime(int nst, string record)
        {
            if (devIsConnected)
            {
                foreach (RenlabexSerialPortDevice tdevice in availableDevices)
                {
                    if (tdevice.ToString().Equals(record))
                    {
                        workingComName = tdevice.Address;
                        deviceRunMode = tdevice.GetDeviceRunMode();
                    }
                }
                if (timeoutTimer != null)
                {
                    timeoutTimer.Dispose();
                }
                timeoutTimer = new System.Timers.Timer(1000);
                timeoutTimer.Elapsed += Timer_Elapsed;
                timeoutTimer.Interval = 1000;
                timeoutTimer.Start();

                byte[] packet = SosProtocolManager.SetDataInBuffer("#NSTI=" + nst.ToString());
                deviceManager.Send_data_to_device(workingComName, packet);
            }

        }

        /// <summary>
        /// Same steps as VSetDeviceSens, with the "#CHAT=" prefix.
        /// </summary>
        public void VSetDeviceChannelActivationTime(int chat, string record)
        {
            if (devIsConnected)
            {
                foreach (RenlabexSerialPortDevice tdevice in availableDevices)
                {
                    if (tdevice.ToString().Equals(record))
                    {
                        workingComName = tdevice.Address;
                        deviceRunMode = tdevice.GetDeviceRunMode();
                    }
                }
                if (timeoutTimer != null)
                {
                    timeoutTimer.Dispose();
                }
                timeoutTimer = new System.Timers.Timer(1000);
                timeoutTimer.Elapsed += Timer_Elapsed;
                timeoutTimer.Interval = 1000;
                timeoutTimer.Start();

                byte[] packet = SosProtocolManager.SetDataInBuffer("#CHAT=" + chat.ToString());
                deviceManager.Send_data_to_device(workingComName, packet);
            }

        }

        /// <summary>
        /// Same steps as VSetDeviceSens, with the "#HRNS=" prefix.
        /// </summary>
        public void VSetDeviceHornSens(int hs, string record)
        {
            if (devIsConnected)
            {
                foreach (RenlabexSerialPortDevice tdevice in availableDevices)
                {
                    if (tdevice.ToString().Equals(record))
                    {
                        workingComName = tdevice.Address;
                        deviceRunMode = tdevice.GetDeviceRunMode();
                    }
                }
                if (timeoutTimer != null)
                {
                    timeoutTimer.Dispose();
                }
                timeoutTimer = new System.Timers.Timer(1000);
                timeoutTimer.Elapsed += Timer_Elapsed;
                timeoutTimer.Interval = 1000;
                timeoutTimer.Start();

                byte[] packet = SosProtocolManager.SetDataInBuffer("#HRNS=" + hs.ToString());
                deviceManager.Send_data_to_device(workingComName, packet);
            }


        }

        /// <summary>
        /// Same steps as VSetDeviceSens, with the "#HRNT=" prefix.
        /// </summary>
        public void VSetDeviceHornDetectTime(int hdt, string record)
        {
            if (devIsConnected)
            {
                foreach (RenlabexSerialPortDevice tdevice in availableDevices)
                {
                    if (tdevice.ToString().Equals(record))
                    {
                        workingComName = tdevice.Address;
                        deviceRunMode = tdevice.GetDeviceRunMode();
                    }
                }
                if (timeoutTimer != null)
                {
                    timeoutTimer.Dispose();
                }
                timeoutTimer = new System.Timers.Timer(1000);
                timeoutTimer.Elapsed += Timer_Elapsed;
                timeoutTimer.Interval = 1000;
                timeoutTimer.Start();

                byte[] packet = SosProtocolManager.SetDataInBuffer("#HRNT=" + hdt.ToString());
                deviceManager.Send_data_to_device(workingComName, packet);
            }


        }

        /// <summary>
        /// Same steps as VSetDeviceSens, but it sends the fixed text "#REFA=1" and takes no value.
        /// </summary>
        public void VSetRestoreFactorySettings(string record)
        {
            if (devIsConnected)
            {
                foreach (RenlabexSerialPortDevice tdevice in availableDevices)
                {
                    if (tdevice.ToString().Equals(record))
                    {
                        workingComName = tdevice.Address;
                        deviceRunMode = tdevice.GetDeviceRunMode();
                    }
                }
                if (timeoutTimer != null)
                {
                    timeoutTimer.Dispose();
                }
                timeoutTimer = new System.Timers.Timer(1000);
                timeoutTimer.Elapsed += Timer_Elapsed;
                timeoutTimer.Interval = 1000;
                timeoutTimer.Start();

                byte[] packet = SosProtocolManager.SetDataInBuffer("#REFA=1");
                deviceManager.Send_data_to_device(workingComName, packet);
            }


        }

        /// <summary>
        /// Same steps as VSetDeviceSens, with the "#LOGG=" prefix.
        /// </summary>
        public void VSetLogging(int logg, string record)
        {
            if (devIsConnected)
            {
                foreach (RenlabexSerialPortDevice tdevice in availableDevices)
                {
                    if (tdevice.ToString().Equals(record))
                    {
                        workingComName = tdevice.Address;
                        deviceRunMode = tdevice.GetDeviceRunMode();
                    }
                }
                if (timeoutTimer != null)
                {
                    timeoutTimer.Dispose();
                }
                timeoutTimer = new System.Timers.Timer(1000);
                timeoutTimer.Elapsed += Timer_Elapsed;
                timeoutTimer.Interval = 1000;
                timeoutTimer.Start();

                byte[] packet = SosProtocolManager.SetDataInBuffer("#LOGG=" + logg.ToString());
                deviceManager.Send_data_to_device(workingComName, packet);
            }


        }

        /// <summary>
        /// The results come back later through On_search_device_started and then the success or
        /// fail callback.
        /// </summary>
        public void VSearchForDevices()
        {
            deviceManager.Search_for_device();
        }

        /// <summary>
        /// Required by the interface. Connection results cause no action here.
        /// </summary>
        public void On_connection_failed()
        {
        }

        public void On_connection_success()
        {
        }

        /// <summary>
        /// Handles every frame from the device. A frame that parses stops the guard timer. Pending
        /// log text is printed. During an update, the reply is then checked against the current
        /// step, and a match sends the next command and rearms the timer with that step's interval.
        /// </summary>
        public void On_data_received(string appLayerPayload)
        {
            // In states 0 to 3 the raw payload is echoed, and the calling thread pauses 50 ms
            // before parsing.
            if ((updateState >= 0) && (updateState < 4))
            {
                view.Print_message("Data confirmed (" + appLayerPayload + ")\r\n");
                System.Threading.Thread.Sleep(50);
            }

            // When parsing gives null the method returns with the timer still running, so a run of
            // bad frames ends in the timeout.
            frameData = SosProtocolManager.ParseAPP(appLayerPayload);
            if (frameData != null)
            {
                if (timeoutTimer != null)
                {
                    timeoutTimer.Stop();
                }
            }
            else
            {
                return;
            }

            // The flag is cleared after printing so the same log text is not printed again.
            if (frameData.appNewLogContent)
            {
                frameData.appNewLogContent = false;
                view.Print_message(frameData.appLogContent);
            }
            if (updateState >= 0)
            {
                switch (updateState)
                {
                    // Only a bootloader status moves on. Any other frame leaves state 0, and the
                    // guard was already stopped above. The reconnect follows after 5 s.
                    case 0: //sprawdzam czy slave zmienił tryb pracy na bootloader
                        if (frameData.appStatus == (int)eAPPStatus.fsBOOT)
                        {
                            view.Print_message("Waiting for reconnect...\r\n");
                            reconnectTimer = new System.Timers.Timer(5000);
                            reconnectTimer.Elapsed += ReconnectTimer_Elapsed;
                            reconnectTimer.Interval = 5000;
                            reconnectTimer.Start();
                        }
                        break;
                    // After the reconnect, a capture reply moves to state 2 and the capture
                    // command is sent again. The device must answer within 1 s.
                    case 1: //uaktualnienie ustawień po przejściu w tryb bootloader cCaptureTarget
                        if (frameData.GetCommandStatus() == (int)eTransactions.trcCapt)
                        {
                            updateState = 2;
                            Send_cCaptureTarget();
                            timeoutTimer.Interval = 1000;
                            timeoutTimer.Start();

                        }
                        break;
                    // The second capture reply marks the device as bootloader in the list and
                    // sends erase. It gets 5 s, more than the other steps.
                    case 2: //cCaptureTarget
                        if (frameData.GetCommandStatus() == (int)eTransactions.trcCapt)
                        {
                            availableDevices[deviceIndex].SetDeviceRunMode((int)eDeviceOperationMode.bootloader);
                            updateState = 3;
                            Send_cErase();
                            timeoutTimer.Interval = 5000;
                            timeoutTimer.Start();
                        }
                        break;
                    // Once erase is confirmed, state 4 starts and the first record goes out.
                    case 3://cErase
                        if (frameData.GetCommandStatus() == (int)eTransactions.trcEras)
                        {
                            view.Print_message("Flashing memory...\r\n");
                            updateState = 4;
                            UpdateRecord();
                            timeoutTimer.Interval = 1000;
                            timeoutTimer.Start();
                        }
                        break;
                    // Each trcRead acknowledgement sends the next record. At end of file
                    // UpdateRecord moves the state to 5. Any other status aborts: the device is
                    // marked normal, the file is closed, the device is disconnected and a new
                    // search starts.
                    case 4://cWrite
                        if (frameData.GetCommandStatus() == (int)eTransactions.trcRead)
                        {
                            UpdateRecord();
                            timeoutTimer.Interval = 1000;
                            timeoutTimer.Start();
                        }
                        else
                        {
                            view.Print_message("Error while flashing memory (" + appLayerPayload + ").\r\n");
                            view.Set_update_button_enabled(true, SOS_tool.Properties.Messages.Update);
                            updateButtonMessageId = UPDATE;
                            updateButtonActive = true;
                            availableDevices[deviceIndex].SetDeviceRunMode((int)eDeviceOperationMode.normal);
                            updateState = -1;
                            fileReader.Close();
                            timeoutTimer.Dispose();
                            deviceManager.Disconnect_device();
                            deviceManager.Search_for_device();
                        }
                        break;
                    // Only trcSucc finishes the update. The button returns to Update, the device
                    // is marked normal, and the device list is rebuilt by a new search.
                    case 5://cSuccess
                        if (frameData.GetCommandStatus() == (int)eTransactions.trcSucc)
                        {
                            view.Set_update_button_enabled(true, SOS_tool.Properties.Messages.Update);
                            updateButtonMessageId = UPDATE;
                            updateButtonActive = true;
                            availableDevices[deviceIndex].SetDeviceRunMode((int)eDeviceOperationMode.normal);
                            updateState = -1;
                            deviceManager.Disconnect_device();
                            deviceManager.Search_for_device();
                            timeoutTimer.Dispose();
                        }
                        break;
                }
            }
        }

        public void On_new_device_discovered(string device)
        {
            view.Print_message("New device discovered\r\n");
        }

        public void On_search_device_fail()
        {
            view.Print_message("Searching fail\r\n");
        }

        public void On_search_device_started()
        {
            // A new search may change the list, so a device has to be selected again before
            // settings or online checks run.
            devIsConnected = false;
            view.Print_message("Searching started\r\n");
        }

        /// <summary>
        /// Stores the new list and fills the view with it. When the list is empty, the firmware
        /// label is cleared and the button is set for the current mode: Open the file in local
        /// mode, and a disabled Update in online mode.
        /// </summary>
        public void On_search_device_success(List<SOS_tool.Helpers.RenlabexSerialPortDevice> devices)
        {
            availableDevices = devices;

            List<String> tdevices = new List<string>();
            foreach (SOS_tool.Helpers.RenlabexSerialPortDevice tdevice in devices)
            {
                tdevices.Add(tdevice.ToString());
            }
            view.Add_device_to_choose_list(tdevices);

            if (devices.Count > 0)
            {
                devLabelMessageId = SELECT_THE_DEVICE_TO_UPDATE;
                view.Show_device_info(SOS_tool.Properties.Messages.Select_the_device_to_update, true);
            }
            else
            {
                devLabelMessageId = NO_CSS_DEVICES_FOUND;
                view.Show_device_info(SOS_tool.Properties.Messages.No_CSS_devices_found, true);
                view.Show_firmware_info("", false, false);
                if (localFileFirmware)
                {
                    view.Set_update_button_enabled(true, SOS_tool.Properties.Messages.Open_the_file);
                    updateButtonMessageId = OPEN_THE_FILE;
                }
                else
                {
                    view.Set_update_button_enabled(false, SOS_tool.Properties.Messages.Update);
                    updateButtonMessageId = UPDATE;
                    updateButtonActive = false;
                }
            }

            view.Print_message("Searching done\r\n");



        }

        /// <summary>
        /// While an update runs no search is started, so availableDevices and deviceIndex stay as
        /// the state machine expects.
        /// </summary>
        public void On_device_changes()
        {
            view.Print_message("Changes detected\r\n");
            if (updateState == -1)
            {
                deviceManager.Search_for_device();
            }
        }

        public void Report_result(string message)
        {
            view.Print_message(message + "\r\n");
        }

        /// <summary>
        /// procedura odczytuje z pliku kolejny rekord, sprawdza sumę kontrolną i jeżeli jest poprawna to wysyła dane do urządzenia 
        /// </summary>
        private void UpdateRecord()
        {
            // Each call sends at most one record. The next one only goes out after
            // On_data_received sees the device's acknowledgement, which keeps the device and the
            // file in step.
            try
            {
                FirmwareRecord fr = new FirmwareRecord();
                string line = fileReader.ReadLine();
                if (line != null)
                {
                    // A record line holds three space-separated tokens: address, data and
                    // checksum. Only the first four characters of the checksum token are used.
                    string[] substrings = line.Split(' ');
                    if (substrings.Length == 3)
                    {
                        fr.Set_address(substrings[0]);
                        fr.Set_data(substrings[1]);
                        fr.Set_crc(substrings[2].Substring(0, 4));

                        // The first 40 hex characters of address plus data give 20 bytes. For
                        // example, "1A" at the start gives byte 0 = 26.
                        string s = fr.Get_address() + fr.Get_data();
                        byte[] recordBytes = new byte[20];
                        for (int i = 0; i < 20; i++)
                        {
                            recordBytes[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
                        }
                        // The CRC computed over those 20 bytes must equal the file's value. On a
                        // mismatch the file is closed, the device is disconnected and the state
                        // goes back to -1.
                        ushort ccrc = SosProtocolManager.Calculate_modbus_crc_v2(recordBytes, recordBytes.Length);
                        ushort crc = fr.Get_crc();
                        if (ccrc == crc)
                        {
                            if (!Send_cWrite(fr.Get_address(), fr.Get_data(), fr.Get_crc_str()))
                            {
                                view.Print_message("Error while sending data.\r\n");
                                fileReader.Close();
                                deviceManager.Disconnect_device();
                                updateState = -1;
                            }
                        }
                        else
                        {
                            view.Print_message("Błąd danych w pliku ERR:0002");
                            fileReader.Close();
                            deviceManager.Disconnect_device();
                            updateState = -1;
                        }
                    }
                    else
                    {
                        // A line with any other number of tokens only prints ERR:0003. Nothing is
                        // sent.
                        view.Print_message("Błąd danych w pliku ERR:0003.\r\n");
                    }
                }
                else
                {
                    // End of file: #DONE is sent and the machine waits in state 5 for the device
                    // to confirm.
                    Send_cSuccess();
                    fileReader.Close();
                    updateState = 5;
                }

            }
            catch (Exception ex)
            {
                // Any exception, such as a short data token or bad hex, is only printed.
                // updateState is left unchanged.
                view.Print_message(ex.Message);
            }
        }

        /// <summary>
        /// Odświeża informację dotyczącą pliku z firmwerem
        /// </summary>
        /// <param name="id">Kolejna dostępna wiadomość ze zmiennej firmwareLabelMessageId</param>
        private void ReloadFirmwareInfoLabelMessage(int id)
        {
            // Shows again the firmware label text for the stored id, using the current UI culture.
            // An unknown id or -1 shows nothing.
            switch (id)
            {
                case UNABLE_TO_CREATE_DIRECTORY:
                    view.Show_firmware_info(SOS_tool.Properties.Messages.Unable_to_create_directory_for_firmware_file, true, true);
                    break;
                case SELECT_THE_FIRMWARE_FILE:
                    view.Show_firmware_info(SOS_tool.Properties.Messages.Select_the_firmware_file, true, false);
                    break;
                case FILE_LOADED:
                    view.Show_firmware_info(SOS_tool.Properties.Messages.File_loaded + " " + firmwareFilePath.Substring(firmwareFilePath.LastIndexOf(System.IO.Path.DirectorySeparatorChar)), true, false);
                    break;
                case DfuPresenter.THIS_FILE_IS_NOT_INTENDED_FOR_THIS_DEVICE:
                    this.view.Show_firmware_info(SOS_tool.Properties.Messages.This_file_is_not_intended_for_this_device, true, true);
                    break;
                case DfuPresenter.THE_SPECIFIED_FILE_WAS_NOT_FOUND:
                    this.view.Show_firmware_info(SOS_tool.Properties.Messages.The_specified_file_was_not_found, true, true);
                    break;
                case DfuPresenter.UPDATE_ERROR:
                    this.view.Show_firmware_info(SOS_tool.Properties.Messages.Update_error, true, true);
                    break;
                case DfuPresenter.INTERNAL_APPLICATION_ERROR:
                    this.view.Show_firmware_info(SOS_tool.Properties.Messages.Internal_application_error + internalErrorId, true, true);
                    break;
                case DfuPresenter.FIRMWARE_VERSION_FOUND:
                    // The version is shown as high byte "." low byte, so fVersion 258 shows as
                    // "v1.2".
                    this.view.Show_firmware_info(SOS_tool.Properties.Messages.Firmware_version_found + " v" + (fVersion / 256).ToString() + "." + (fVersion % 256).ToString(), true, false);
                    break;
                case DfuPresenter.NO_SUITABLE_FIRMWARE_FOUND:
                    this.view.Show_firmware_info(SOS_tool.Properties.Messages.No_suitable_firmware_found, true, true);
                    break;
                case DfuPresenter.STARTING_THE_UPDATE:
                    this.view.Show_firmware_info(SOS_tool.Properties.Messages.Starting_the_update, true, false);
                    break;
                case DfuPresenter.FLASHING:
                    this.view.Show_firmware_info(SOS_tool.Properties.Messages.Flashing, true, false);
                    break;
                case DfuPresenter.UPDATE_COMPLETE:
                    this.view.Show_firmware_info(SOS_tool.Properties.Messages.Update_complete, true, false);
                    break;
            }
        }

        /// <summary>
        /// Odświeża informację dotyczącą stanu przycisku update
        /// </summary>
        /// <param name="id">Kolejna dostępna wiadomość ze zmiennej updateButtonMessageId</param>
        private void ReloadUpdateButtonMessage(int id, bool isActive)
        {
            // Only the Update text uses isActive. Open the file is always enabled and Update in
            // progress is always disabled.
            switch (id)
            {
                case UPDATE:
                    view.Set_update_button_enabled(isActive, SOS_tool.Properties.Messages.Update);
                    break;
                case OPEN_THE_FILE:
                    view.Set_update_button_enabled(true, SOS_tool.Properties.Messages.Open_the_file);
                    break;
                case UPDATE_IN_PROGRESS:
                    view.Set_update_button_enabled(false, SOS_tool.Properties.Messages.Update_in_progress);
                    break;
            }
        }

        private void ReloadDeviceLabelMessage(int id)
        {
            // Ids outside the two known values leave the device label untouched.
            switch (id)
            {
                case SELECT_THE_DEVICE_TO_UPDATE:
                    view.Show_device_info(SOS_tool.Properties.Messages.Select_the_device_to_update, true);
                    break;
                case NO_CSS_DEVICES_FOUND:
                    view.Show_device_info(SOS_tool.Properties.Messages.No_CSS_devices_found, true);
                    break;
            }
        }

        /// <summary>
        /// Odczytuje ostatni używany język z konfiguracji programu
        /// </summary>
        /// <returns>Kod języka</returns>
        private string Read_app_language()
        {
            // Reads the language code saved in the application settings.
            return Settings.Default.Language;
        }

        /// <summary>
        /// Ustawia język programu
        /// </summary>
        /// <param name="lang">Kod używanego języka</param>
        private void Set_app_language(string lang)
        {
            // Sets the UI culture of the current thread only, so later lookups of Messages strings
            // on this thread use the matching resources. Codes other than en, pl and de leave the
            // culture unchanged.
            if (lang == "en")
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en");
            }
            if (lang == "pl")
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("pl-PL");
            }
            if (lang == "de")
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("de-DE");
            }
        }

        /// <summary>
        /// timer generuje przerwanie, przerywa procedurę
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Timer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            // Fires when the device does not answer in time. It closes the firmware file if one
            // was opened, returns to idle, shows the update error and restarts device search.
            timeoutTimer.Stop();
            view.Print_message("Timeout time elapsed!!!\r\n");
            if (fileReader != null)
            {
                fileReader.Close();
            }
            updateState = -1;
            view.Show_firmware_info(SOS_tool.Properties.Messages.Update_error, true, true);
            firmwareLabelMessageId = UPDATE_ERROR;
            view.Set_update_button_enabled(true, SOS_tool.Properties.Messages.Update);
            updateButtonMessageId = UPDATE;
            updateButtonActive = true;
            deviceManager.Disconnect_device();
            deviceManager.Search_for_device();
        }

        private void ReconnectTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            // Runs once, 5 s after bootloader status was seen. It reconnects to the stored port,
            // then waits in state 1 with a 5 s guard for the device to answer.
            reconnectTimer.Stop();
            view.Print_message("Reconnecting!!!\r\n");
            deviceManager.Reconnect(workingComName);
            updateState = 1;
            timeoutTimer.Interval = 5000; // the bootloader must call within it
            timeoutTimer.Start();
            reconnectTimer.Dispose();
        }

        /// <summary>
        /// rozpoczyna cały proces wgrywania firmware
        /// </summary>
        /// <returns>Indeks wybranego urządzenia na liście</returns>
        private int StartUpdate(string rec)
        {
            // Reads the version and record count, opens the file, then finds the target device by
            // its record text. A device in slave mode starts at state 0 with #SWBT. Any other mode
            // goes straight to capture at state 2. If no device matches, the file is closed and
            // ERR:0001 is shown.
            int tdeviceIndex = -1;

            view.Print_message("Start updating...\r\n");
            fileFirmwareVersion = RenlabexFileManager.GetFileFirmwareVersion(firmwareFilePath);
            firmwareFileRecordsNumber = RenlabexFileManager.GetFileRecordsCount(firmwareFilePath);
            fileReader = RenlabexFileManager.OpenFirmwareFile(firmwareFilePath);
            fileReader.ReadLine(); //pominięcie pierwszego wiersza pliku z firmware
            workingComName = "";
            deviceRunMode = -1;
            updateState = -1;
            // The last matching device wins, and its position is looked up with IndexOf.
            foreach (SOS_tool.Helpers.RenlabexSerialPortDevice tdevice in availableDevices)
            {
                if (tdevice.ToString().Equals(rec))
                {
                    workingComName = tdevice.Address;
                    deviceRunMode = tdevice.GetDeviceRunMode();
                    tdeviceIndex = availableDevices.IndexOf(tdevice);
                }
            }
            if (workingComName.Length > 0)
            {
                view.Set_update_button_enabled(false, SOS_tool.Properties.Messages.Update_in_progress);
                updateButtonMessageId = UPDATE_IN_PROGRESS;
                updateButtonActive = false;
                if (deviceRunMode == (int)eDeviceOperationMode.slave)
                {
                    updateState = 0; //czekam na slave w trybie slave
                    Send_cSwitchToBootloader();
                }
                else
                {
                    updateState = 2; //czekam na slave w trybie bootloader
                    Send_cCaptureTarget();
                }
                // A fresh 1 s guard replaces any earlier timer before the first reply is expected.
                if (timeoutTimer != null)
                {
                    timeoutTimer.Dispose();
                }
                timeoutTimer = new System.Timers.Timer(1000);
                timeoutTimer.Elapsed += Timer_Elapsed;
                timeoutTimer.Interval = 1000;
                timeoutTimer.Start();
            }
            else
            {
                fileReader.Close();
                view.Show_firmware_info(SOS_tool.Properties.Messages.Internal_application_error + " ERR:0001", true, true);
                firmwareLabelMessageId = INTERNAL_APPLICATION_ERROR;
                internalErrorId = " ERR:0001";
            }
            // Returns -1 when no device matched, and the caller stores this in deviceIndex.
            return tdeviceIndex;
        }

        /// <summary>
        /// Odpowiada za informację wyświetlaną w labelu z informacją o firmwerze z online
        /// </summary>
        /// <param name="version">Wersja pliku z firmwerem znajdowanego w serwerze</param>
        private void Set_online_availability_info(int version)
        {
            // A positive version marks firmware for the chosen type as available and enables
            // Update. The number packs major and minor into its high and low bytes, so 258 is
            // shown as "v1.2".
            if (version > 0)
            {
                deviceTypeOfLoadedFile = choosenDeviceType;
                fileIsLoaded = false;
                view.Show_firmware_info(SOS_tool.Properties.Messages.Firmware_version_found + " v" + (version / 256).ToString() + "." + (version % 256).ToString(), true, false);
                firmwareLabelMessageId = FIRMWARE_VERSION_FOUND;
                fVersion = version;
                view.Set_update_button_enabled(true, SOS_tool.Properties.Messages.Update);
                updateButtonMessageId = UPDATE;
                updateButtonActive = true;
            }
            else
            {
                deviceTypeOfLoadedFile = -1;
                fileIsLoaded = false;
                view.Show_firmware_info(SOS_tool.Properties.Messages.No_suitable_firmware_found, true, true);
                firmwareLabelMessageId = NO_SUITABLE_FIRMWARE_FOUND;
                view.Set_update_button_enabled(false, SOS_tool.Properties.Messages.Update);
                updateButtonMessageId = UPDATE;
                updateButtonActive = false;
            }
        }

        /// <summary>
        /// Wysyła pakiet komunikatu żądającego zmiany trybu pracy urządzenia na bootloader (cSwitchToBootloader)
        /// </summary>
        /// <returns>True jeżeli wysłanie zakończyło się pomyślnie</returns>
        private bool Send_cSwitchToBootloader()
        {
            try
            {
                // Sent only from StartUpdate for devices in slave mode. The reply is handled in
                // state 0.
                byte[] packet = SosProtocolManager.SetDataInBuffer("#SWBT=1");
                deviceManager.Send_data_to_device(workingComName, packet);
                view.Print_message("Set device into bootloader mode (cSwitchToBootloader)\r\n");
                return true;
            }
            catch (Exception e)
            {
                view.Print_message(e.Message + "\r\n");
                return false;
            }
        }

        /// <summary>
        /// Wysyła pakiet komunikatu żądającego zmiany trybu pracy urządzenia na bootloader (cCaptureTarget)
        /// </summary>
        /// <returns>True jeżeli wysłanie zakończyło się pomyślnie</returns>
        private bool Send_cCaptureTarget()
        {
            try
            {
                byte[] packet = SosProtocolManager.SetDataInBuffer("#BINI=1");
                // The sent record count is reset with every capture command, so progress restarts
                // at zero on each attempt.
                readedLines = 0;
                deviceManager.Send_data_to_device(workingComName, packet);
                view.Print_message("Set device into bootloader mode (cCaptureTarget)\r\n");
                view.Show_firmware_info(SOS_tool.Properties.Messages.Starting_the_update, true, false);
                firmwareLabelMessageId = STARTING_THE_UPDATE;
                return true;
            }
            catch (Exception e)
            {
                view.Print_message(e.Message + "\r\n");
                return false;
            }
        }

        /// <summary>
        /// Wysyła pakiet komunikatu żądającego skasowania pamięci flash urządzenia (cErase)
        /// </summary>
        /// <returns>True jeżeli wysłanie zakończyło się pomyślnie</returns>
        private bool Send_cErase()
        {
            try
            {
                byte[] packet = SosProtocolManager.SetDataInBuffer("#ERAS=1");
                deviceManager.Send_data_to_device(workingComName, packet);
                view.Print_message("Erase memory (cErase)\r\n");
                return true;
            }
            catch (Exception e)
            {
                view.Print_message(e.Message + "\r\n");
                return false;
            }
        }

        /// <summary>
        /// Wysyła ramkę z paczką danych 
        /// </summary>
        /// <param name="dataAddress">Adres danych w formacie ASCII</param>
        /// <param name="data">Dane w formacie ASCII</param>
        /// <param name="crc">Suma kontrolna w formacie ASCII</param>
        /// <returns>True jeżeli wysłanie zakończyło się pomyślnie</returns>
        private bool Send_cWrite(string dataAddress, string data, string crc)
        {
            try
            {
                // Address, data and CRC are sent as the file's text. For example "0800", "AB12"
                // and "1F2E" give "#FLSH:0800.AB12,1F2E".
                byte[] packet = SosProtocolManager.SetDataInBuffer("#FLSH:" + dataAddress + "." + data + "," + crc);
                deviceManager.Send_data_to_device(workingComName, packet);
                readedLines++;
                // The share of records sent is shown with one decimal, so 50 of 200 shows as
                // 25.0%.
                float wp = (float)readedLines / firmwareFileRecordsNumber * 100.0f;
                view.Show_firmware_info(SOS_tool.Properties.Messages.Flashing + " ( " + wp.ToString("F1") + "% )", true, false);
                firmwareLabelMessageId = FLASHING;
                return true;
            }
            catch (Exception e)
            {
                view.Print_message(e.Message + "\r\n");
                return false;
            }
        }

        /// <summary>
        /// komenda informuje o poprawnym zakończeniu procedury zaprogramowania pamięci flash. Urządzenie zmienia tryb pracy na normal
        /// </summary>
        /// <returns>True jeżeli wysłanie zakończyło się pomyślnie</returns>
        private bool Send_cSuccess()
        {
            try
            {
                // The file version is sent as four uppercase hex digits, so 258 becomes
                // "#DONE=0102".
                byte[] packet = SosProtocolManager.SetDataInBuffer("#DONE=" + fileFirmwareVersion.ToString("X4"));
                deviceManager.Send_data_to_device(workingComName, packet);
                this.view.Print_message("Update success! (cSuccess)\r\nDevice switched to normal mode\r\n\r\n");
                view.Show_firmware_info(SOS_tool.Properties.Messages.Update_complete, true, false);
                firmwareLabelMessageId = UPDATE_COMPLETE;
                return true;
            }
            catch (Exception e)
            {
                this.view.Print_message(e.Message + "\r\n");
                return false;
            }
        }
    }
}
