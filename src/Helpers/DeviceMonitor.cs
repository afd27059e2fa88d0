/*
 * Turns Windows device-change broadcasts into a .NET event. The class is a Form so that it owns a
 * window handle. The constructor registers that handle for device-interface notifications of one
 * interface class, and the system then sends WM_DEVICECHANGE messages to WndProc. WndProc raises
 * DeviceChangeDetected when a device arrives or its removal completes. The event carries no
 * details, so subscribers have to query the devices again themselves.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SOS_tool.Helpers
{
    class DeviceMonitor : Form
    {
        /// <summary>
        /// https://learn.microsoft.com/windows/win32/api/dbt/nc-dbt-pdev_bro
        /// </summary>
        internal const uint DBT_DEVTYP_DEVICEINTERFACE = 5;
        /// <summary>
        /// https://learn.microsoft.com/windows/win32/api/winuser/nf-winuser-registerdevicenotificationa
        /// </summary>
        internal const uint DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        /// <summary>
        /// The structure used with DBT_DEVTYP_DEVICEINTERFACE. 
        /// https://learn.microsoft.com/windows/win32/api/dbt/ns-dbt-dev_broadcast_deviceinterface_a
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DEV_BROADCAST_DEVICEINTERFACE
        {
            internal uint dbcc_size;
            internal uint dbcc_devicetype;
            internal uint dbcc_reserved;
            internal Guid dbcc_classguid;
            internal char[] dbcc_name;
        }
        /// <summary>
        /// This interface class is passed in the registration filter; notifications are requested
        /// for devices of this class.
        /// </summary>
        private Guid InterfaceClassGuid = new Guid(0x4d1e55b2, 0xf16f, 0x11cf, 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30);

        //Rejestracja informacji o nadejściu informacji od urządzenia (urządzenie przyłączone do komputera)
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr RegisterDeviceNotification(
            IntPtr hRecipient,
            IntPtr NotificationFilter,
            UInt32 Flags
        );

        //Opis wywoływanych parametrów i zdarzenia.
        //https://learn.microsoft.com/windows/win32/devio/device-management
        public event Action DeviceChangeDetected = () => { };

        private const Int32 WM_DEVICECHANGE = 0x0219;
        private const Int32 DBT_DEVICEARRIVAL = 0x8000;
        private const Int32 DBT_DEVICEREMOVALCOMPLETE = 0x8004;
        private const Int32 DBT_DEVTYPVOLUME = 0x00000002;

        public DeviceMonitor() {
            //Ustawienie parametrów monitorowania urządzeń przyłączonych do komputera. Monitorowane będą urządzenia USB.
            DEV_BROADCAST_DEVICEINTERFACE devIF = new DEV_BROADCAST_DEVICEINTERFACE();

            devIF.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            // dbcc_size must hold the size of the marshaled structure, taken from the same layout
            // that is copied into the buffer below.
            devIF.dbcc_size = (UInt32)Marshal.SizeOf(devIF);
            devIF.dbcc_reserved = 0;
            devIF.dbcc_classguid = InterfaceClassGuid;

            // The API takes a pointer, so the structure is copied into unmanaged memory, and that
            // memory is freed as soon as the call returns.
            IntPtr devIFBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(devIF));
            Marshal.StructureToPtr(devIF, devIFBuffer, false);

            // Reading Handle forces the window to be created at this point, so registration
            // happens in the constructor even before the form is shown.
            RegisterDeviceNotification(Handle, devIFBuffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            Marshal.FreeHGlobal(devIFBuffer);
        }
        protected override void WndProc(ref Message m)
        {
            try
            {
                if (m.Msg == WM_DEVICECHANGE)
                {
                    // WParam carries the kind of change; all other device-change kinds are
                    // ignored.
                    if (m.WParam.ToInt32() == DBT_DEVICEARRIVAL || m.WParam.ToInt32() == DBT_DEVICEREMOVALCOMPLETE)
                    {
                        //Wywołanie zdarzenia - wykryto zmianę parametrów podłączonych urządzeń
                        DeviceChangeDetected();
                    }
                }
                // Each message goes on to the base Form so default handling is kept. An exception
                // thrown by a subscriber is caught below and skips this call.
                base.WndProc(ref m);
            }
            catch (Exception)
            {

            }
        }
    }
}
