/*
 * Checks a web server for firmware and downloads it. CheckConfigFileAsync fetches a text config
 * file, finds the line for the given manufacturer and device type, and stores that line's file
 * name in firmwareFileName. GetFirmwareFileFromWeb then downloads that file from the folder the
 * config file lives in. The two calls must run in that order on one instance, because the stored
 * name is their only link. A failed or unmatched check clears the name, which turns the download
 * into a no-op.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace SOS_tool.Helpers
{
    class RenlabexOnlineUpdateManager
    {
        private string configFileAddress = "";
        private string firmwareFileName = "";
        private string baseAddress = "";

        public RenlabexOnlineUpdateManager(string cfgFilePath)
        {
            configFileAddress = cfgFilePath;
            // Everything before the last '/' is the server folder for firmware files, so
            // "a/b/list.txt" gives "a/b". A path with no '/' makes Substring throw here.
            baseAddress = cfgFilePath.Substring(0, cfgFilePath.LastIndexOf('/'));//base url
        }
        //Sprawdza istnienie pliku konfiguracyjnego na serwerze www i przyporządkowuje mu wersję aktualnego oprogramowania
        public async Task<int> CheckConfigFileAsync(int manufacturerId, int deviceTypeId)
        {
            // The method returns the version from the first matching line, or UNDEFINED_VERSION
            // when the request fails or nothing matches. It also returns UNDEFINED_VERSION when an
            // earlier line is not valid hex, since any exception ends the whole parse.
            int webManufacturer = -1;
            int webDeviceType = -1;
            int webFirmwareVersion = -1;
            int availableFirmwareVersion = (int)FIRMWARE_PROPERTIES.UNDEFINED_VERSION;

            firmwareFileName = "";//w razie niepowodzenia poniższego kodu zapewnij brak potrzeby dalszego pobierania z www

            try
            {
                // The blocking request runs on a thread-pool thread so the awaiting caller is not
                // held up; firmwareFileName is written from that thread.
                await Task.Run(() =>
                {

                    HttpWebRequest cfgRequest = (HttpWebRequest)WebRequest.Create(configFileAddress);
                    cfgRequest.Method = "GET";
                    cfgRequest.Timeout = 5000;

                    HttpWebResponse cfgResponse = (HttpWebResponse)cfgRequest.GetResponse();

                    Stream cfgStream = cfgResponse.GetResponseStream();
                    Encoding cfgEncoding = Encoding.ASCII;

                    byte[] fileBuffer = new byte[512]; //static buffer
                    string fileContent = "";

                    // pobierz plik konfiguracyjny z serwera. W pliku opisy dostępnych plików z oprogramowaniem
                    int recCount;
                    do
                    {
                        // Reads one byte per call even though the buffer holds 512, appending each
                        // ASCII character until Read returns 0 at the end of the stream.
                        recCount = cfgStream.Read(fileBuffer, 0, 1);

                        if (recCount > 0)
                        {
                            fileContent += cfgEncoding.GetString(fileBuffer, 0, recCount);//append data from stream to string
                        }
                    }
                    while (recCount > 0);

                    //analiza pliku konfiguracyjnego
                    string[] fileRecords = fileContent.Split('\n');
                    foreach (string record in fileRecords)
                    {
                        if (record.Length < 8)
                        {
                            continue; // a blank or short line holds no record
                        }
                        // A line is eight hex digits, then ':' and the file name. For
                        // "01020A01:fw.hex" this gives manufacturer 1, device type 2, version 0x0A
                        // + (0x01 << 8) = 266 and name "fw.hex". Here the low byte comes first.
                        webManufacturer = Convert.ToInt32(record.Substring(0, 2), 16);
                        webDeviceType = Convert.ToInt32(record.Substring(2, 2), 16);
                        webFirmwareVersion = Convert.ToInt32(record.Substring(4, 2), 16) + ((Convert.ToInt32(record.Substring(6, 2), 16)) << 8);

                        if (webManufacturer == manufacturerId && webDeviceType == deviceTypeId)
                        {
                            // Trim removes the '\r' left by splitting on '\n'. Without a ':',
                            // IndexOf gives -1, so the whole line becomes the name.
                            firmwareFileName = record.Substring(record.IndexOf(':') + 1).Trim();
                            availableFirmwareVersion = webFirmwareVersion;

                            break;
                        }
                    }

                    cfgStream.Close();
                    cfgResponse.Close();
                });

            }
            catch (Exception) { }

            return availableFirmwareVersion;
        }
        //Jeżeli plik z oprogramowaniem dostępnym w pliku konfiguracyjnym nie istnieje lokalnie, 
        //to go pobiera z serwera www do lokalnego katalogu.
        public async Task<string> GetFirmwareFileFromWeb(string localFilePath)
        {
            // Returns the local path of the file, whether just downloaded or already present. It
            // returns an empty string when no name is known, when the name would leave
            // localFilePath, when the download is empty, or when any step throws.
            string result = "";

            string firmwareFileAddress = baseAddress + "/";

            if (firmwareFileName.Length > 0)//if firmware file is available for download
            {
                try
                {
                    await Task.Run(() =>
                    {

                        //the firmware file has to stay inside the local firmware directory
                        if (!IsInsideFolder(localFilePath, firmwareFileName))
                        {
                            // This return only ends the task, so result stays empty.
                            return;
                        }

                        //check if local file exist
                        if (!File.Exists(localFilePath + firmwareFileName))
                        {
                            //download binary firmware file
                            WebClient wb = new WebClient
                            {
                                BaseAddress = firmwareFileAddress
                            };

                            // The URL is the config file's folder plus the name from the config
                            // line; an existing local copy is reused without checking its version.
                            byte[] firmwareFileBuffer = wb.DownloadData(firmwareFileAddress + firmwareFileName);
                            //save downloaded firmware file to local directory
                            if (firmwareFileBuffer.Length > 0)
                            {
                                File.WriteAllBytes(localFilePath + firmwareFileName, firmwareFileBuffer);
                                result = localFilePath + firmwareFileName;
                            }
                        }
                        else
                        {
                            result = localFilePath + firmwareFileName;
                        }

                    });                    
                }
                catch (Exception) { }
            }

            return result;

        }

        //Sprawdza, czy plik o podanej nazwie znajduje się wewnątrz wskazanego katalogu
        private static bool IsInsideFolder(string folder, string fileName)
        {
            // An empty folder means the working directory. The added trailing separator stops a
            // sibling such as "firmware2" from passing as inside "firmware". For folder
            // "firmware/" and name "../x.hex", the full path leaves the folder and the check
            // fails.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(folder + fileName);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

    }
}
