/*
 * Bridges a serial-port watcher to an IDeviceOperationResult owner: commands go down to the
 * watcher, and events from the watcher and the device monitor come back as owner callbacks. The
 * watcher's SearchStarted event sets searchingInProgress and SearchStopped clears it. While the
 * flag is set, new searches and sends are ignored. The owner is read at each event, so
 * Set_communication_result_owner should come before any search whose events must be seen.
 */
using System.Collections.Generic;
using SOS_tool.Helpers;

namespace SOS_tool.Entity
{
    /// <summary>
    /// Adapts RenlabexSerialPortWatcher to IDeviceCommunicator and forwards its events to the
    /// owner. Events raised before an owner is set are dropped, except that found devices are still
    /// collected.
    /// </summary>
    class SerialPortManager : IDeviceCommunicator
    {
        /// <summary>
        /// Changed only by the watcher's SearchStarted and SearchStopped handlers, not by
        /// Search_for_device itself; it gates both Search_for_device and Send_data_to_device.
        /// </summary>
        private bool searchingInProgress;
        private IDeviceOperationResult owner;
        private RenlabexSerialPortWatcher mWatcher;
        private DeviceMonitor deviceMonitor;
        /// <summary>
        /// Filled by NewDeviceFound and cleared at the start of each search. The owner receives
        /// this same object when the search stops, not a copy, so its contents change when the next
        /// search starts.
        /// </summary>
        private List<RenlabexSerialPortDevice> detectedDevices;

        public SerialPortManager()
        {
            detectedDevices = new List<RenlabexSerialPortDevice>();
            mWatcher = new RenlabexSerialPortWatcher();
            mWatcher.NewDeviceFound += (device) =>
            {
                detectedDevices.Add(device);
            };
            mWatcher.SearchStarted += () =>
            {
                searchingInProgress = true;
                if (owner != null)
                {
                    owner.On_search_device_started();
                }
            };
            mWatcher.DataReceived += (data) =>
            {
                if (owner != null)
                {
                    owner.On_data_received(data);
                }
            };
            mWatcher.SearchStopped += () =>
            {
                searchingInProgress = false;
                if (owner != null)
                {
                    owner.On_search_device_success(detectedDevices);
                }
            };
            mWatcher.DataReceivedError += (mess) =>
            {
                if (owner != null) owner.Report_result("Data received error (" + mess + ")\r\n");
            };
            mWatcher.SendDataFailed += () =>
            {
                if (owner != null) owner.Report_result("Sending data fail !!!!!!!\r\n");
            };
        }

        public void Set_communication_result_owner(IDeviceOperationResult resultOwner)
        {
            this.owner = resultOwner;
        }

        public void Search_for_device()
        {
            if (!searchingInProgress)
            {
                detectedDevices.Clear();
                // The probe is "#GETA?" encoded by SosProtocolManager, which appends the CR.
                // "#DETY=" is the same tag that SosProtocolManager.ParseAPP reads into appDevType.
                mWatcher.StartSearchingDevices(SosProtocolManager.SetDataInBuffer("#GETA?\r"), "#DETY=");
            }
        }

        public void Connect_with_device(string id)
        {
            // Success is reported as soon as the search is asked to stop, with no check of any
            // device reply.
            mWatcher.StopSearchingDevices();
            if (owner != null)
            {
                owner.On_connection_success();
            }
        }

        public void Disconnect_device()
        {
            mWatcher.ClosePort();
        }

        public void Send_data_to_device(string id, byte[] data)
        {
            // A send made while a search runs is dropped, and the owner is told nothing.
            if (!searchingInProgress)
            {
                mWatcher.SendDataToDevice(data, id);
            }
        }

        public void Start_device_changes_monitoring()
        {
            // Any earlier monitor is disposed before it is replaced, so repeated calls keep only
            // the newest one referenced and subscribed.
            if (deviceMonitor != null)
            {
                deviceMonitor.Dispose();
            }
            deviceMonitor = new DeviceMonitor();
            deviceMonitor.DeviceChangeDetected += () =>
            {
                if (owner != null)
                {
                    owner.On_device_changes();
                }
            };
        }

        public void Reconnect(string comName)
        {
            mWatcher.Reconnect(comName);
        }

        public void SetLanguage(string language)
        {
            mWatcher.SetLang(language);
        }
    }
}
