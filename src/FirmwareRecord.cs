/*
 * Holds a record's address, data and checksum as strings set and read through paired accessors,
 * with the checksum also readable as a 16-bit number.
 */
using System;

namespace SOS_tool
{
    class FirmwareRecord
    {
        private string address;
        private string data;
        private string crc;
        /// <summary>
        /// Starts each field empty so the getters return a string before any setter runs.
        /// </summary>
        public FirmwareRecord()
        {
            address = "";
            data = "";
            crc = "";
        }

        public void Set_address(string adr)
        {
            address = adr;
        }

        public string Get_address()
        {
            return address;
        }

        public void Set_data(string dat)
        {
            data = dat;
        }

        public string Get_data()
        {
            return data;
        }

        public void Set_crc(string cr)
        {
            crc = cr;
        }

        public UInt16 Get_crc()
        {
            UInt16 crc_val = 0;
            try
            {
                // Reads the text as hexadecimal, so "1A2F" gives 6703; text that fails to parse
                // yields 0.
                crc_val = Convert.ToUInt16(crc, 16);
            }
            catch (Exception)
            {
                // nothing
            }
            return crc_val;
        }

        public string Get_crc_str()
        {
            return crc;
        }

    }

}
