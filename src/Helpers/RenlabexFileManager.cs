/*
 * Static helpers for the local firmware store: a relative "firmware" folder, plus text firmware
 * files whose first line carries manufacturer, device type and version as hex pairs at fixed
 * columns. Compatibility, version and record count each reopen the file and read it on their own.
 * Except OpenFirmwareFile, every method catches its own errors and returns a neutral value: an
 * empty string, false, UNDEFINED_VERSION or 0.
 */
using System;
using System.IO;

namespace SOS_tool.Helpers
{
    class RenlabexFileManager
    {
        //Sprawdza istnienie katalogu do przechowywania plików z oprogramowaniem układowym.
        //Jak nie istnieje, tworzy go i zwraca jego nazwę.
        public static string CreateFirmwareDirectory()
        {
            string directory = "";
            // The path is relative, so it resolves against the process working directory. If
            // Create fails, the method returns an empty string instead of throwing.
            DirectoryInfo dirInfo = new DirectoryInfo("firmware" + Path.DirectorySeparatorChar);
            if (!dirInfo.Exists)
            {
                try
                {
                    dirInfo.Create();
                    directory = "firmware" + Path.DirectorySeparatorChar;
                }
                catch (Exception) {}
            }
            else {
                directory = "firmware" + Path.DirectorySeparatorChar; 
            }

            return directory;
        }
        //Otwiera plik tekstowy z oprogramowaniem układowym i zwraca obiekt do jego odczytu
        public static StreamReader OpenFirmwareFile(string filePath)
        {
            // Unlike the other helpers, this lets IO exceptions reach the caller. The caller owns
            // the returned reader and must close it.
            return File.OpenText(filePath);
        }
        //Sprawdza poprawność pliku z oprogramowaniem układowym oraz kompatybilność z podłączonym do komputera urządzeniem
        public static bool CheckFileCompatibility(string filePath, int manufacturerId, int deviceTypeId)
        {
            bool result = false;
            try
            {                
                StreamReader sr = File.OpenText(filePath);

                //Sprawdzenie testowej sekwencji w pliku
                string firstLine = sr.ReadLine();
                sr.Close();

                // Header columns 11-12 hold the manufacturer and 13-14 the device type, both in
                // hex. With "01" and "02" there, the file matches manufacturerId 1 and
                // deviceTypeId 2. An empty file or a line shorter than 15 characters throws, which
                // leaves the result false.
                int manufacturerFlag = Convert.ToInt32(firstLine.Substring(11, 2), 16);
                int deviceTypeFlag = Convert.ToInt32(firstLine.Substring(13, 2), 16);

                if (manufacturerFlag == manufacturerId && deviceTypeFlag == deviceTypeId)
                {
                    result = true;
                }

            }
            catch (Exception) { }
            return result;
        }
        //Odczytuje wersję oprogramowania znajdującego się w pliku
        public static int GetFileFirmwareVersion(string filePath)
        {
            int firmwareVersion = (int)FIRMWARE_PROPERTIES.UNDEFINED_VERSION;

            try
            {
                //odczytaj pierwszą linię pliku
                StreamReader sr = File.OpenText(filePath);
                string firstLine = sr.ReadLine();
                sr.Close();

                // Columns 15-16 are the high byte and 17-18 the low byte, so "01" and "0A" give (1
                // << 8) + 10 = 266.
                firmwareVersion = (Convert.ToInt32(firstLine.Substring(15, 2), 16) << 8) + Convert.ToInt32(firstLine.Substring(17, 2), 16);
            }
            catch (Exception) { }

            return firmwareVersion;
        }
        //Zlicza ilość rekordów w pliku z oprogramowaniem
        public static int GetFileRecordsCount(string filePath)
        {
            int result = 0;

            try
            {
                StreamReader sr = File.OpenText(filePath);
                // Every line counts, blank ones included; a missing file also returns 0, the same
                // as an empty one.
                while (sr.ReadLine() != null)
                {
                    result++;
                }
                sr.Close();
            }
            catch (Exception) { }

            return result;
        }
        //Sprawdza istnienie pliku z oprogramowaniem układowym
        public static bool CheckIfFileExist(string filePath)
        {
            return File.Exists(filePath);
        }
    }
}
