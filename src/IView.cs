/*
 * Declares what other code needs from the user interface: device and firmware text, log messages,
 * update-button state, a device picture and list, a firmware file chosen in a dialog, and loading
 * device settings.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using SOS_tool.Entity;
using SOS_tool.Helpers;
using SOS_tool.Properties;

namespace SOS_tool
{
    interface IView
    {
        void Show_device_info(string message, bool visible);
        void Show_firmware_info(string message, bool visible, bool alert);
        void Print_message(string msg);
        void Set_update_button_enabled(bool enabled, string buttonLabel);
        void Show_device_picture(int device);
        void Add_device_to_choose_list(List<string> devices);
        string Get_firmware_file_from_dialog();
        void Set_device_selection(int index);
        /// <summary>
        /// All eight settings are plain ints, so only their order tells them apart.
        /// </summary>
        void Load_device_settings(int sens, int detectTime, int noSensTime, int channelTime, int hornSens, int hornDetectTime, int outMode, int hornMode);
        void Show_download_file_info();
    }
}
