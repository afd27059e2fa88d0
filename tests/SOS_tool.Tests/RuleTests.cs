/*
 * Unit tests of the protocol and file rules, run without the window. They cover parsing of text
 * answers, frame endings, CRC-16/MODBUS, the description built from an identity answer, binary
 * frames with their length and CRC, and the firmware file header. The firmware file here is the
 * same nine-record file that the update tests flash.
 */
using System.IO;
using System.Linq;
using System.Text;
using SOS_tool.Helpers;
using Xunit;

namespace SOS_tool.Tests
{
    public class RuleTests
    {
        private static readonly string firmwareFile = Path.Combine(Stubs.Folder, "firmware", "psos_0103.txt");

        [Fact]
        public void ParseAPP_reads_the_settings_of_an_identity_answer()
        {
            // Each #KEY=value field fills one member; the version "0102" stays text, while the
            // other values become numbers.
            var data = SosProtocolManager.ParseAPP("#DETY=01#DEVI=02#MODE=1#FIRM=0102#SENS=50#DETT=10#NSTI=5#CHAT=500#HRNS=30#HRNT=3#OUTS=1#HRSE=0\r");
            Assert.Equal(new object[] { 1, 2, "0102", 50, 10, 5, 500, 30, 3, 1, 0 },
                new object[] { data.appDevType, data.appDevId, data.appDevVer, data.appSensVal, data.appSensTime, data.appNoSensTime, data.appChActiveTime, data.appHornSens, data.appHornSensTime, data.outMode, data.hornMode });
        }

        [Fact]
        public void ParseAPP_reads_the_update_answers()
        {
            Assert.Equal(3, SosProtocolManager.ParseAPP("#BCMD=3\r").GetCommandStatus());
            Assert.Equal(1, SosProtocolManager.ParseAPP("#CONF=1\r").appStatus);
            // VERI uses a colon, then the hex address, a dot, 16 data bytes as hex, a comma and
            // the CRC; 00008000 becomes 0x8000.
            var read = SosProtocolManager.ParseAPP("#BCMD=4#VERI:00008000.00070E151C232A31383F464D545B6269,AE1D\r");
            Assert.Equal(2, read.GetCommandStatus());
            Assert.Equal("00070E151C232A31383F464D545B6269", read.btlData);
            Assert.Equal(new[] { 0x8000, 0xAE1D }, new[] { read.btlAddr, read.btlCrc });
            // With "=" instead of ":" the VERI field is not accepted, and the command status is 0.
            Assert.Equal(0, SosProtocolManager.ParseAPP("#VERI=broken\r").GetCommandStatus());
        }

        [Fact]
        public void ParseAPP_gathers_log_lines_and_stops_at_a_broken_frame()
        {
            // Each LOGV value becomes one line ending in \r\n, and the new-content flag is set.
            var log = SosProtocolManager.ParseAPP("#LOGV=first#LOGV=second");
            Assert.True(log.appNewLogContent);
            Assert.Equal("first\r\nsecond\r\n", log.appLogContent);
            // SENS=x gives 0 but parsing goes on to DETT=4; the empty BCMD= stops it, so NSTI=9 is
            // never read and stays 0.
            var broken = SosProtocolManager.ParseAPP("#SENS=x#DETT=4#BCMD=#NSTI=9");
            Assert.Equal(new[] { 0, 4, 0 }, new[] { broken.appSensVal, broken.appSensTime, broken.appNoSensTime });
        }

        [Fact]
        public void Frames_end_with_one_carriage_return()
        {
            // A carriage return is added only when one is missing, so it is never doubled.
            Assert.Equal("#GETA?\r", Encoding.UTF8.GetString(SosProtocolManager.SetDataInBuffer("#GETA?")));
            Assert.Equal("#GETA?\r", Encoding.UTF8.GetString(SosProtocolManager.SetDataInBuffer("#GETA?\r")));
        }

        [Fact]
        public void Crc16_modbus_matches_the_check_value_and_the_firmware_records()
        {
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            // 0x4B37 is the published check value of CRC-16/MODBUS for "123456789", and both
            // managers must produce it.
            Assert.Equal(0x4B37, SosProtocolManager.Calculate_modbus_crc_v2(check, check.Length));
            Assert.Equal(0x4B37, UniRenlabexManager.Calculate_modbus_crc_v2(check, check.Length));
            // Each line after the header holds address, data and CRC in hex, separated by spaces;
            // the CRC covers the address bytes followed by the data bytes.
            foreach (var record in File.ReadLines(firmwareFile).Skip(1).Select(line => line.Split(' ')))
            {
                byte[] bytes = Hex.Bytes(record[0] + record[1]);
                Assert.Equal(System.Convert.ToUInt16(record[2], 16), SosProtocolManager.Calculate_modbus_crc_v2(bytes, bytes.Length));
            }
        }

        [Fact]
        public void A_serial_port_device_is_described_from_its_answer()
        {
            var device = new RenlabexSerialPortDevice("#DETY=01#DEVI=02#MODE=1#FIRM=010A#SENS=50\r", "COM3");
            // FIRM=010A is shown as v1.10: the high byte and the low byte are printed as decimal
            // numbers.
            Assert.Equal("Perfect-SOS-AI (Quasatro) v1.10 [COM3]", device.ToString());
            Assert.Equal((int)DEVICE_TYPE.Perfect_SOS_AI, DeviceHelper.GetDeviceTypeFromRecord(device.ToString()));
            Assert.Equal((int)DEVICE_MANUFACTURER.Quasatro, DeviceHelper.GetDeviceManufacturerFromRecord(device.ToString()));
            Assert.Equal((int)eDeviceOperationMode.slave, device.GetDeviceRunMode());
            device.SetDeviceRunMode((int)eDeviceOperationMode.bootloader);
            // Changing the run mode rewrites only the MODE digit inside Config.
            Assert.Equal("#DETY=01#DEVI=02#MODE=2#FIRM=010A#SENS=50\r", device.Config);

            var unknown = new RenlabexSerialPortDevice("#DETY=07#DEVI=09#FIRM=0001\r", "COM4");
            // Unknown type and maker numbers give 0 from both lookups, and with no MODE field the
            // run mode is -1.
            Assert.Equal("Unknown device (Unknown manufacturer) v0.1 [COM4]", unknown.ToString());
            Assert.Equal(0, DeviceHelper.GetDeviceTypeFromRecord(unknown.ToString()));
            Assert.Equal(0, DeviceHelper.GetDeviceManufacturerFromRecord(unknown.ToString()));
            Assert.Equal(-1, unknown.GetDeviceRunMode());
        }

        [Fact]
        public void Binary_frames_go_round_and_a_bad_crc_is_dropped()
        {
            byte[] frame = UniRenlabexManager.SetDataInBuffer("990100&xx04=3&xx02=00001000");
            // Bytes 3 and 4 hold the payload length, low byte first: 6 + 7 + 14 = 27 bytes.
            Assert.Equal(new byte[] { 0x1F, 0x01, 0x01, 27, 0 }, frame.Take(5).ToArray());
            // ParseTR keeps a partial frame between calls: the first nine bytes alone return
            // nothing, and the rest completes the payload.
            Assert.Equal("", UniRenlabexManager.ParseTR(frame.Take(9).ToArray()));
            string payload = UniRenlabexManager.ParseTR(frame.Skip(9).ToArray());
            Assert.Equal("990100&xx04=3&xx02=00001000", payload);
            var content = UniRenlabexManager.ParseAPP(payload);
            Assert.Equal(3, content.GetCommandStatus());
            // &xx04=3 gives command status 3, and &xx02=00001000 gives address 0x1000.
            Assert.Equal(0x1000u, content.GetAddress());

            // an empty payload, and a length more than the buffers hold, leave the next frame whole
            Assert.Equal(payload, UniRenlabexManager.ParseTR(UniRenlabexManager.SetDataInBuffer("").Concat(frame).ToArray()));
            // 0xE4, 0x03 is a length of 996.
            Assert.Equal(payload, UniRenlabexManager.ParseTR(new byte[] { 0x1F, 0x01, 0x01, 0xE4, 0x03 }.Concat(frame).ToArray()));
            byte[] polish = UniRenlabexManager.SetDataInBuffer("zażółć");
            // The length counts UTF-8 bytes, not characters: 6 characters, four of them two bytes
            // each, make 10.
            Assert.Equal(new byte[] { 10, 0 }, polish.Skip(3).Take(2).ToArray());
            Assert.Equal("zażółć", UniRenlabexManager.ParseTR(polish));

            // A one-bit change in the final byte must be enough to drop the whole frame.
            frame[frame.Length - 1] ^= 1;
            Assert.Equal("", UniRenlabexManager.ParseTR(frame));
        }

        [Fact]
        public void Firmware_file_header_gives_maker_type_and_version()
        {
            // The last two arguments must both match the file header; a missing file gives false
            // rather than an exception.
            Assert.True(RenlabexFileManager.CheckFileCompatibility(firmwareFile, 1, 1));
            Assert.False(RenlabexFileManager.CheckFileCompatibility(firmwareFile, 2, 1));
            Assert.False(RenlabexFileManager.CheckFileCompatibility(firmwareFile, 1, 2));
            Assert.False(RenlabexFileManager.CheckFileCompatibility("missing.txt", 1, 1));
            Assert.Equal(0x0103, RenlabexFileManager.GetFileFirmwareVersion(firmwareFile));
            Assert.Equal((int)FIRMWARE_PROPERTIES.UNDEFINED_VERSION, RenlabexFileManager.GetFileFirmwareVersion("missing.txt"));
            // Nine records, so the update test's 88.9% is 8 of 9.
            Assert.Equal(9, RenlabexFileManager.GetFileRecordsCount(firmwareFile));
            // The folder is created relative to the working directory and returned with a trailing
            // separator.
            Assert.Equal("firmware" + Path.DirectorySeparatorChar, RenlabexFileManager.CreateFirmwareDirectory());
            Assert.True(Directory.Exists("firmware"));
        }
    }
}
