/*
 * Holds the fields of one parsed update-channel record as strings and converts them when read. The
 * status, error code, address, CRC and parameter are read as hexadecimal. A failed conversion
 * returns -1 from the int getters and 0 from the unsigned ones. Every field starts as the empty
 * string, which fails conversion, so an unset field returns its fallback.
 */
using System;

namespace SOS_tool.Helpers
{
    internal class UpdateFrameDataContentManager
    {
        private string command;
        private string address;
        private string data;
        private string crc;
        private string errorCode;
        private string paramValue;
        public UpdateFrameDataContentManager()
        {
            command = "";
            address = "";
            data = "";
            crc = "";
            errorCode = "";
            paramValue = "";

        }
        public int GetCommandStatus()
        {
            int rs = -1;
            try
            {
                // Read as hex, so status "A" gives 10. The one-character statuses from
                // UniRenlabexManager.ParseAPP therefore range from 0 to 15.
                rs = Convert.ToInt32(this.command, 16);
            }
            catch (Exception)
            {
            }
            return rs;
        }
        public void SetCommandStatus(string cmd)
        {
            this.command = cmd;
        }
        public uint GetAddress()
        {
            uint rs = 0;
            try
            {
                // A value wider than 8 hex digits overflows and returns 0, the same as an unset
                // address.
                rs = Convert.ToUInt32(this.address, 16);
            }
            catch (Exception)
            {
            }
            return rs;
        }
        public void SetAddress(string adr)
        {
            this.address = adr;
        }
        public String GetData()
        {
            // The data is returned as the raw text, with no hex conversion.
            return this.data;
        }
        public void SetData(string data)
        {
            this.data = data;
        }
        public UInt16 GetCrc()
        {
            UInt16 rs = 0;
            try
            {
                // A value above FFFF overflows and returns 0.
                rs = Convert.ToUInt16(this.crc, 16);
            }
            catch (Exception)
            {
            }
            return rs;
        }
        public void SetCrc(string crc)
        {
            this.crc = crc;
        }
        public int GetErrorCode()
        {
            int rs = -1;
            try
            {
                rs = Convert.ToInt32(this.errorCode, 16);
            }
            catch (Exception)
            {
            }
            return rs;
        }
        public void SetErrorCode(string err)
        {
            this.errorCode = err;
        }
        public uint GetParamValue()
        {
            uint rs = 0;
            try
            {
                rs = Convert.ToUInt32(this.paramValue, 16);
            }
            catch (Exception)
            {
            }
            return rs;
        }
        public void SetParamValue(string val)
        {
            this.paramValue = val;
        }
    }
}
