/*
 * Maps a text record read from the serial port to device type and manufacturer codes by plain
 * substring search. Each method returns the matching enum value cast to int, or 0 when no known
 * marker is present.
 */
using System;

namespace SOS_tool.Helpers
{
    class DeviceHelper
    {

        //Sprawdza czy w ostatnim odczytanym rekordzie nad portem COM znajduje się typ urządzenia
        public static int GetDeviceTypeFromRecord(string record)
        {

            int return_value = 0;

            if (record.Contains("Perfect-SOS-AI"))
            {
                return_value = (int)DEVICE_TYPE.Perfect_SOS_AI;
            }

            return return_value;
        }
        //Sprawdza czy w ostatnim odczytanym rekordzie nad portem COM znajduje się typ producenta
        public static int GetDeviceManufacturerFromRecord(string record)
        {
            int return_value = 0;

            // The checks run in order, so a record holding both manufacturer markers yields the
            // first one; matching is case-sensitive.
            if (record.Contains("RENLABEX System"))
            { return_value = (int)DEVICE_MANUFACTURER.RENLABEX_System; }
            else if (record.Contains("Quasatro"))
            { return_value = (int)DEVICE_MANUFACTURER.Quasatro; }

            return return_value;
        }
    }
}
