/*
 * Encodes text commands for the serial device and decodes its text replies into a
 * SosDataContentManager. SetDataInBuffer produces CR-terminated UTF-8 bytes, and ParseTR turns
 * received bytes into a string. ParseAPP splits that string on '#' and fills one field for each
 * recognised TAG=value frame. Errors are swallowed, so a bad field keeps its previous value and
 * ParseAPP returns an object even for null input. A CRC-16/MODBUS routine sits alongside.
 */
using System;
using System.Linq;
using System.Text;

namespace SOS_tool.Helpers
{
    internal class SosProtocolManager
    {
        /// <summary>
        /// A message that already has a CR anywhere, not only at its end, gets no extra one. For
        /// example, "#GETA?" becomes the bytes of "#GETA?\r". A null message throws.
        /// </summary>
        public static byte[] SetDataInBuffer(string message)
        {
            if (!message.Contains("\r"))
            {
                message += "\r";
            }
            return Encoding.UTF8.GetBytes(message);
        }

        /// <summary>
        /// Any exception, such as one from a null array, yields the empty string rather than
        /// propagating.
        /// </summary>
        public static string ParseTR(byte[] data)
        {
            string message = "";
            try
            {
                message = Encoding.UTF8.GetString(data);
            }
            catch (Exception)
            {

            }
            return message;
        }

        public static SosDataContentManager ParseAPP(string data)
        {
            var appData = new SosDataContentManager();
            try
            {
                // Splitting "#DETY=3\r#FIRM=1.2" on '#' gives "", "DETY=3\r" and "FIRM=1.2". The
                // empty piece is skipped below, and a frame keeps any CR that follows its value.
                var frames = data.Split('#');
                foreach (var frame in frames)
                {
                    if (frame.Length > 0)
                    {
                        int init_position_cut = -1;
                        int end_position_cut = -1;
                        int start_position_num = -1;

                        //BTL CMD
                        if (frame.Contains("BCMD="))
                        {
                            // Each tag is found with Contains anywhere in the frame, but its value
                            // is always read from index 5, so it is right only when the tag starts
                            // the frame. This read is outside the inner try: a frame of just
                            // "BCMD=" throws to the outer catch and ends parsing of all later
                            // frames. "BCMD=12" yields 1.
                            var sub = frame.Substring(5, 1);
                            try
                            {
                                appData.btlCmd = Convert.ToInt32(sub);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        //BTL ERRCODE
                        if (frame.Contains("BERR="))
                        {
                            // Takes exactly two characters after "BERR=", so "BERR=07" gives 7. A
                            // one-digit value leaves the field unchanged.
                            try
                            {
                                var sub = frame.Substring(5, 2);
                                appData.btlErrCode = Convert.ToInt32(sub);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        //CMD b2
                        if (frame.Contains("VERI"))
                        {
                            // Each IndexOf result is increased by one, so a missing separator (-1)
                            // becomes 0 and fails the check below. The address starts after ':',
                            // the data after '.', and the checksum after ','.
                            init_position_cut = frame.IndexOf(":");
                            init_position_cut = init_position_cut + 1;

                            start_position_num = frame.IndexOf(".");
                            start_position_num = start_position_num + 1;

                            end_position_cut = frame.IndexOf(",");
                            end_position_cut = end_position_cut + 1;
                            if (init_position_cut > 0 && start_position_num > 0 && end_position_cut > 0)
                            {
                                // The fixed widths 8, 32 and 4 are counted from each separator. A
                                // shorter frame throws and aborts the parse. The address and
                                // checksum are hex.
                                string sub_address = frame.Substring(init_position_cut, 8);
                                string sub_data = frame.Substring(start_position_num, 32);
                                string sum_crc = frame.Substring(end_position_cut, 4);

                                // The command is forced to trcRead even when a BCMD field in the
                                // same message set another value.
                                appData.btlCmd = (int)eTransactions.trcRead;

                                appData.btlAddr = Convert.ToInt32(sub_address, 16);
                                appData.btlData = sub_data;
                                appData.btlCrc = Convert.ToInt32(sum_crc, 16);
                            }
                        }
                        //DEVI=
                        if (frame.Contains("DEVI="))
                        {
                            // Substring(5) keeps everything after the tag, including a trailing
                            // CR. Convert.ToInt32 accepts that as trailing white space, so
                            // "DEVI=5\r" gives 5. "DEVI=" alone gives "", which fails to convert
                            // and leaves appDevId unchanged.
                            var sub = frame.Substring(5);
                            try
                            {
                                appData.appDevId = Convert.ToInt32(sub);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        //DETY=
                        if (frame.Contains("DETY="))
                        {
                            var sub = frame.Substring(5);
                            try
                            {
                                appData.appDevType = Convert.ToInt32(sub);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        //SENS
                        if (frame.Contains("SENS="))
                        {
                            var sub = frame.Substring(5);
                            try
                            {
                                appData.appSensVal = Convert.ToInt32(sub);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        //DETT
                        if (frame.Contains("DETT="))
                        {
                            var sub = frame.Substring(5);
                            try
                            {
                                appData.appSensTime = Convert.ToInt32(sub);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        //NSTI
                        if (frame.Contains("NSTI="))
                        {
                            var sub = frame.Substring(5);
                            try
                            {
                                appData.appNoSensTime = Convert.ToInt32(sub);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        //CHAT
                        if (frame.Contains("CHAT="))
                        {
                            var sub = frame.Substring(5);
                            try
                            {
                                appData.appChActiveTime = Convert.ToInt32(sub);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        //FIRM
                        if (frame.Contains("FIRM="))
                        {
                            var sub = frame.Substring(5);
                            try
                            {
                                // Stored as text, so any CR left in the frame stays part of the
                                // version string.
                                appData.appDevVer = sub;
                            }
                            catch (Exception)
                            {

                            }
                        }
                        //LOGG
                        if (frame.Contains("LOGG="))
                        {
                            var sub = frame.Substring(5);
                            try
                            {
                                // Convert.ToBoolean accepts only "True" or "False" text, in any
                                // case and with surrounding white space, so a value such as "1"
                                // throws and leaves appLogging unchanged.
                                appData.appLogging = Convert.ToBoolean(sub);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        //HRNS
                        if (frame.Contains("HRNS="))
                        {
                            var sub = frame.Substring(5);
                            try
                            {
                                appData.appHornSens = Convert.ToInt32(sub);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        //HRNT
                        if (frame.Contains("HRNT="))
                        {
                            var sub = frame.Substring(5);
                            try
                            {
                                appData.appHornSensTime = Convert.ToInt32(sub);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        //DATE
                        if (frame.Contains("DATE="))
                        {
                            var sub = frame.Substring(5);
                            try
                            {
                                // Kept as raw text with no date parsing.
                                appData.appLastChangeDate = sub;
                            }
                            catch (Exception)
                            {

                            }
                        }
                        //LOGV
                        if (frame.Contains("LOGV="))
                        {
                            var sub = frame.Substring(5);
                            try
                            {
                                // Every LOGV frame in the message appends its value plus CRLF, so
                                // several log lines arrive in one call. If appLogContent starts
                                // empty, "LOGV=a" then "LOGV=b" give "a\r\nb\r\n", and
                                // appNewLogContent records that text was added.
                                appData.appLogContent = appData.appLogContent + sub + "\r\n";
                                appData.appNewLogContent = true;
                            }
                            catch (Exception)
                            {

                            }
                        }
                        //OUTS
                        if (frame.Contains("OUTS="))
                        {
                            var sub = frame.Substring(5);
                            try
                            {
                                appData.outMode = Convert.ToInt32(sub);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        //HRSE
                        if (frame.Contains("HRSE="))
                        {
                            var sub = frame.Substring(5);
                            try
                            {
                                appData.hornMode = Convert.ToInt32(sub);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        //CONF
                        if (frame.Contains("CONF="))
                        {
                            var sub = frame.Substring(5);
                            // This is the only tag trimmed before conversion; the other numeric
                            // tags rely on Convert.ToInt32 allowing surrounding white space.
                            sub = sub.Trim();
                            try
                            {
                                appData.appStatus = Convert.ToInt32(sub);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            // Returned even after an exception, with fields set by earlier frames kept.
            return appData;
        }

        /// <summary>
        /// CRC-16/MODBUS: start at 0xFFFF, XOR in each byte, then shift right eight times, XORing
        /// with 0xA001 whenever a 1 bit falls out. Over the ASCII bytes "123456789" it gives
        /// 0x4B37. Only the first size bytes of frameByte are read, so size must not exceed the
        /// array length.
        /// </summary>
        public static ushort Calculate_modbus_crc_v2(byte[] frameByte, int size)
        {
            ushort crc = 0xFFFF;
            ushort i;
            byte j;
            for (i = 0; i < size; i++)
            {
                crc = (ushort)(crc ^ frameByte[i]);
                for (j = 0; j < 8; j++)
                {
                    if ((crc & 0x0001) != 0)
                    {
                        crc = (ushort)(crc >> 1);
                        crc = (ushort)(crc ^ 0xA001);
                    }
                    else
                        crc = (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
