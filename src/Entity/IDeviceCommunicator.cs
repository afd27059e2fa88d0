/*
 * Declares the two-way contract with the device layer: IDeviceCommunicator takes commands such as
 * search, connect, send and reconnect, and IDeviceOperationResult receives the outcomes as
 * callbacks.
 */
using System.Collections.Generic;
using SOS_tool.Helpers;

namespace SOS_tool.Entity
{
    interface IDeviceCommunicator
    {
        void Set_communication_result_owner(IDeviceOperationResult resultOwner);
        void Search_for_device();
        void Connect_with_device(string id);
        void Disconnect_device();
        void Send_data_to_device(string id, byte[] data);
        void Start_device_changes_monitoring();
        void Reconnect(string comName);
        void SetLanguage(string lang);
    }

    interface IDeviceOperationResult
    {
        /// <summary>
        /// SerialPortManager passes its own collected list here, and clears that same list object
        /// when the next search starts.
        /// </summary>
        void On_search_device_success(List<RenlabexSerialPortDevice> devices);        
        void On_search_device_started();
        void On_new_device_discovered(string device);
        void On_search_device_fail();
        void On_connection_success();
        void On_connection_failed();
        void On_data_received(string data);
        void On_device_changes();
        void Report_result(string message);
    }
}
