/*
 * Builds and reads binary frames for the update channel and turns their text records into
 * UpdateFrameDataContentManager values. SetDataInBuffer frames outgoing text. ParseTR decodes
 * incoming bytes with a state machine kept in static fields, so a frame split across several reads
 * is rebuilt over several calls. ParseAPP reads '&'-separated fixed-position records from text.
 * The receive state is shared by every caller.
 */
using System;
using System.Text;

namespace SOS_tool.Helpers
{
    /// <summary>
    /// Binary framing for the firmware update channel. A frame is 1F 01 01, then the length low and
    /// high bytes, the payload, and CRC-16/MODBUS over all preceding bytes sent low byte first. A
    /// message of n UTF-8 bytes gives n+7 bytes.
    /// </summary>
    internal class UniRenlabexManager
    {
        /// <summary>
        /// ParseTR states: 0 waits for 0x1F, 1 and 2 expect the two 0x01 bytes, 3 and 4 read the
        /// length low then high byte, 5 collects the payload, and 6 and 7 read the CRC low then
        /// high byte.
        /// </summary>
        private static int rxState = 0;
        /// <summary>
        /// Holds the whole frame from the header on, for the CRC check; rxBuffer holds the payload
        /// alone.
        /// </summary>
        private static byte[] rxByteBuffer;
        private static int rxDataSize;
        private static byte[] rxBuffer;
        private static int rxBufferIndex;
        private static int rxDataCrc;

        public static byte[] SetDataInBuffer(string message)
        {
            // Sizing and the length field use the UTF-8 byte count of the payload.
            var data = Encoding.UTF8.GetBytes(message);
            var bytes = new byte[data.Length + 7];
            bytes[0] = 0x1F;
            bytes[1] = 0x01;
            bytes[2] = 0x01;
            // The length goes low byte first. For example, a 300-byte payload (0x012C) gives 0x2C
            // then 0x01.
            bytes[3] = (byte)data.Length;
            bytes[4] = (byte)(data.Length >> 8);
            for (int i = 0; i < data.Length; i++)
            {
                bytes[i + 5] = data[i];
            }
            // The CRC covers the header, the length and the payload, which are the first n+5
            // bytes.
            var crc = Calculate_modbus_crc_v2(bytes, data.Length + 5);
            bytes[data.Length + 5] = (byte)crc;
            bytes[data.Length + 6] = (byte)(crc >> 8);
            return bytes;
        }

        public static UpdateFrameDataContentManager ParseAPP(string data)
        {
            var appData = new UpdateFrameDataContentManager();

            try
            {
                // In each record, characters 2 and 3 give the type and fields start at index 5:
                // type 02 carries an 8-character address, 03 a 32-character data block, and 04 a
                // one-character status.
                var frames = data.Split('&');
                foreach (var frame in frames)
                {
                    if (frame.Length > 0)
                    {
                        // A record shorter than 4 characters, or too short for its field, throws.
                        // The single catch then ends parsing of later records, keeping fields
                        // already set.
                        switch (frame.Substring(2, 2))
                        {
                            case "01":
                                // Type 01 counts as status "1" only when the record begins with
                                // "99" and its sixth character is '0'. Otherwise the status stays
                                // as it was.
                                if (frame.Substring(0, 2).Equals("99") && frame.Substring(5, 1).Equals("0"))
                                {
                                    appData.SetCommandStatus("1");
                                }
                                break;
                            case "04":
                                appData.SetCommandStatus(frame.Substring(5, 1));
                                break;
                            case "02":
                                appData.SetAddress(frame.Substring(5, 8));
                                break;
                            case "03":
                                appData.SetData(frame.Substring(5, 32));
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch { }
            return appData;
        }

        public static string ParseTR(byte[] data)
        {
            string strFrame = "";
            int cnt = 0;
            // One call can finish several frames, but only the text of the last frame with a
            // matching CRC is returned. An empty result means no valid frame was completed in this
            // call.
            while (cnt < data.Length)
            {
                switch (rxState)
                {
                    case 0:
                        if (data[cnt] == 0x1F)
                        {
                            rxByteBuffer = new byte[1000];
                            rxByteBuffer[0] = 0x1F;
                            rxState = 1;
                        }
                        cnt++;
                        break;
                    case 1:
                        // On a mismatch the byte is not consumed, so it is tested again in state 0
                        // as a possible 0x1F start.
                        if (data[cnt] == 0x01)
                        {
                            rxByteBuffer[1] = 0x01;
                            rxState = 2;
                            cnt++;
                        }
                        else
                        {
                            rxState = 0;
                        }
                        break;
                    case 2:
                        if (data[cnt] == 0x01)
                        {
                            rxByteBuffer[2] = 0x01;
                            rxState = 3;
                            cnt++;
                        }
                        else
                        {
                            rxState = 0;
                        }
                        break;
                    case 3:
                        rxDataSize = data[cnt];
                        rxByteBuffer[3] = data[cnt];
                        cnt++;
                        rxState = 4;
                        break;
                    case 4:
                        rxDataSize |= data[cnt] << 8;
                        rxByteBuffer[4] = data[cnt];
                        cnt++;
                        rxState = 5;
                        if (rxDataSize == 0)
                        {
                            rxState = 6;
                        }
                        else if (rxDataSize > 995)
                        {
                            rxState = 0;
                        }
                        rxBuffer = new byte[1000];
                        rxBufferIndex = 0;
                        break;
                    // An empty payload goes straight to the CRC. A declared size above 995, more
                    // than the 1000-byte buffers hold after the header, drops the frame.
                    case 5:
                        rxBuffer[rxBufferIndex] = data[cnt];
                        rxByteBuffer[rxBufferIndex + 5] = data[cnt];
                        cnt++;
                        rxBufferIndex++;
                        if (rxBufferIndex == rxDataSize)
                        {
                            rxState = 6;
                        }
                        break;
                    case 6:
                        // The received CRC is assembled low byte first, the same order
                        // SetDataInBuffer writes.
                        rxDataCrc = data[cnt];
                        cnt++;
                        rxState = 7;
                        break;
                    case 7:
                        // The state returns to 0 before the check, so a frame with a wrong CRC is
                        // dropped silently and decoding resumes with the next byte.
                        rxState = 0;
                        rxDataCrc |= data[cnt] << 8;
                        cnt++;
                        try
                        {
                            var calCrc = Calculate_modbus_crc_v2(rxByteBuffer, rxDataSize + 5);
                            if (calCrc == rxDataCrc)
                            {
                                // The payload is decoded as UTF-8, as sending encodes it.
                                strFrame = Encoding.UTF8.GetString(rxBuffer, 0, rxDataSize);
                            }
                        }
                        catch (Exception)
                        {

                        }
                        break;
                }
            }
            return strFrame;
        }

        /// <summary>
        /// This is the same CRC-16/MODBUS routine as in SosProtocolManager; both ends of the frame
        /// must use it.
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
