/*
 * Holds one protocol frame as four hex text fields. Callers store the raw strings through the
 * setters and read command, address and CRC back as numbers parsed in base 16. Parsing happens on
 * every get, so invalid text stays stored and only shows up as a fallback value: -1 for the
 * command, 0 for address and CRC.
 */
using System;

namespace SOS_tool
{
    class FrameData
    {
        private string command;
        private string address;
        private string data;
        private string crc;

        public FrameData() { command = ""; address = ""; data = ""; crc = ""; }

        public int Get_command_status() {
            // Stays -1 when the stored text does not parse as base 16; for example "0A" gives 10.
            int return_value = -1;
            try {
                return_value = System.Convert.ToInt32(this.command, 16);
            }
            catch (Exception e) {
            }
            return return_value;
        
        }
        public void Set_command_status(string cmd) { this.command = cmd; }

        public uint Get_address() {
            // A parse failure returns 0, so it cannot be told apart from a real address of 0.
            uint return_value = 0;
            try  {
                return_value = System.Convert.ToUInt32(this.address, 16);
            }
            catch (Exception e) {
            }
            return return_value;
        }
        public void Set_address(string adr) { this.address = adr; }

        public string Get_data() { return this.data; }
        public void Set_data(string data) { this.data = data; }

        public ushort Get_crc() {

            // Parses up to four hex digits, so "1A2B" gives 6699. Text above FFFF or text that is
            // not hex is caught and yields 0, the same as a real zero CRC.
            ushort return_value = 0;
            try {
                return_value = System.Convert.ToUInt16(this.crc, 16);
            }
            catch (Exception e) {
            }
            return return_value;
        }
        public void Set_crc(string crc) { this.crc = crc; }
    }
}
