/*
 * Describes one device found on a serial port. It is built either from explicit fields or from the
 * device's reply text, Config, from which tagged values such as "#DEVI=", "#DETY=", "#FIRM=" and
 * "#MODE=" are cut at fixed offsets after the six-character tag. ToString joins device type,
 * vendor name, firmware version and port into a display label. SetDeviceRunMode edits the mode
 * character inside Config. The parsers return "" or -1 when a tag is missing or its value cannot
 * be read.
 */
using System;

namespace SOS_tool.Helpers
{
    class RenlabexSerialPortDevice
    {
        public string Address { get; }
        public string DeviceName { get; }
        public string VendorId { get; }
        public string Config { get; set; }

        public RenlabexSerialPortDevice(string com, string name, string vendor)
        {
            Address = com;
            DeviceName = name;
            VendorId = vendor;
            Config = "";
        }

        /// <summary>
        /// This constructor sets only Address, Config and VendorId, so DeviceName stays null.
        /// </summary>
        public RenlabexSerialPortDevice(string conf, string com)
        {
            Config = conf;
            Address = com;
            VendorId = GetVendor();
        }

        //Konwersja identyfikatora producenta na nazwę
        private string ConvertToVendorName(string id)
        {
            var result = "";
            // Unrecognised ids, including the empty string from a failed GetVendor, map to the
            // localized unknown-manufacturer text.
            switch (id)
            {
                case "01":
                    result = "RENLABEX System";
                    break;
                case "02":
                    result = "Quasatro";
                    break;
                default:
                    result = Properties.Messages.Unknown_manufacturer;
                    break;
            }

            return result;
        }

        //Pobiera nazwę urządzenia z ramki odpowiedzi.
        //Na razie nie jest używana.
        private string GetDeviceName()
        {
            var result = "";
            if (Config != null)
            {
                try
                {
                    // Takes the text between the first '=' and the first '\r', so Config
                    // "#DEVI=01\r" yields "01". A '=' at index 0 is rejected because start must be
                    // above 0.
                    var start = Config.IndexOf("=");
                    var end = Config.IndexOf("\r");

                    if (start > 0 && end > 0 && end > start)
                    {
                        result = Config.Substring(start + 1, end - (start + 1));
                    }

                }
                catch (Exception) { }
            }


            return result;
        }

        //Pobiera z ramki odpowiedzi identyfikator producenta
        private string GetVendor()
        {

            string result = "";

            try
            {
                int vend_offset = Config.IndexOf("#DEVI=");
                if (vend_offset >= 0)
                {
                    // Reads the two characters after the tag; if the reply ends before them,
                    // Substring throws and the result stays empty.
                    result = Config.Substring(vend_offset + 6, 2);//6 to przesunięcie o etykietę
                }
            }
            catch (Exception) { }
            return result;
        }

        //Pobiera z ramki odpowiedzi typ urządzenia
        private int GetDeviceType()
        {
            int result = -1;

            try
            {
                int type_offset = Config.IndexOf("#DETY=");
                if (type_offset >= 0)
                {
                    result = Convert.ToInt32(Config.Substring(type_offset + 6, 2), 16);//6 to przesunięcie o etykietę
                }
            }
            catch (Exception) { }
            return result;
        }

        //Konwertuje identyfikator typu urzadzenia na jego nazwę
        private string ConvertDeviceType(int deviceTypeId)
        {
            string result = "";

            switch (deviceTypeId)
            {
                case (int)DEVICE_TYPE.Perfect_SOS_AI:
                    result = "Perfect-SOS-AI";
                    break;
                default:
                    result = Properties.Messages.Unknown_device;
                    break;
            }

            return result;
        }

        //Pobiera z ramki odpowiedzi tryb pracy urządzenia
        public int GetDeviceRunMode()
        {
            int result = -1;

            try
            {
                int modeOffset = Config.IndexOf("#MODE=");
                if (modeOffset >= 0)
                {
                    // The mode is a single hex digit, so 'A' reads as 10.
                    result = Convert.ToInt32(Config.Substring(modeOffset + 6, 1), 16);//6 to przesunięcie o etykietę
                }
            }
            catch (Exception) { }
            return result;
        }

        //Pobiera z ramki odpowiedzi wersję oprogramowania
        private int GetFirmwareVersion()
        {
            int result = -1;

            try
            {
                int firmOffset = Config.IndexOf("#FIRM=");
                if (firmOffset >= 0)
                {
                    //6 to przesunięcie o etykietę, 8 to przesunięcie bajtu starszego
                    result = Convert.ToInt32(Config.Substring(firmOffset + 6, 2) + Config.Substring(firmOffset + 8, 2), 16);
                }
            }
            catch (Exception) { }
            return result;
        }

        //Przekonwertuj stałą trybu pracy urządzenia na znak i umieść w ramce do wysłania
        public void SetDeviceRunMode(int mode)
        {

            // The new value is written in decimal, while GetDeviceRunMode reads one hex digit, so
            // the two agree for modes 0 to 9. Without a "#MODE=" tag, Config is left unchanged.
            int modeOffset = Config.IndexOf("#MODE=");
            if (modeOffset >= 0)
            {
                //usuń istniejący znak
                Config = Config.Remove(modeOffset + 6, 1);
                //wstaw nowy
                Config = Config.Insert(modeOffset + 6, mode.ToString());

            }


        }

        public override string ToString()
        {
            var result = ConvertDeviceType(GetDeviceType());
            result += " (" + ConvertToVendorName(GetVendor()) + ")";
            int fw = GetFirmwareVersion();
            // The high byte is the major number and the low byte the minor. When "#FIRM=" is
            // missing, fw is -1 and the text reads v-1.255.
            result += " v" + (fw >> 8).ToString() + "." + (fw & 0xFF).ToString();
            result += " [" + Address + "]";
            return result;
        }
        //N/U
        //Pobiera z ramki odpowiedzi czułość urządzenia
        private int GetSensValue()
        {
            int result = -1;

            try
            {
                int sensOffset = Config.IndexOf("#SENS=");
                if (sensOffset >= 0)
                {
                    // Two hex digits after the tag, so the value ranges from 0 to 255.
                    result = Convert.ToInt32(Config.Substring(sensOffset + 6, 2), 16);//6 to przesunięcie o etykietę
                }
            }
            catch (Exception) { }
            return result;
        }
    }
}
