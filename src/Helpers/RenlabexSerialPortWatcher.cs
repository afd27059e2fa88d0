/*
 * Finds devices by probing every COM port with a query, then talks to a chosen one over the same
 * single SerialPort. ExaminePorts walks the port list as a two-state loop: it opens a port, writes
 * the query and waits about 0.4 s. Replies arrive on the port's DataReceived thread and are joined
 * until a '\r'. A reply containing responsePattern becomes a device stored under that port's name.
 * SendDataToDevice clears searching, after which complete replies go out through the DataReceived
 * event instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SOS_tool.Helpers
{
    class RenlabexSerialPortWatcher
    {

        /// <summary>
        /// Each read builds a new list from the dictionary, so the caller gets a snapshot that
        /// later finds do not change.
        /// </summary>
        public IReadOnlyCollection<RenlabexSerialPortDevice> DiscoveredDevices => mDiscoveredDevices.Values.ToList().AsReadOnly();
        /// <summary>
        /// Keyed by port name, so a second reply from the same port replaces the earlier device
        /// instead of adding another.
        /// </summary>
        private readonly Dictionary<string, RenlabexSerialPortDevice> mDiscoveredDevices = new Dictionary<string, RenlabexSerialPortDevice>();
        private readonly object mThreadLock = new object();

        private string[] availablePorts;
        /// <summary>
        /// Index of the next port to probe. It is increased before the query is written, so during
        /// the wait the port in use is availablePorts[portIndex - 1].
        /// </summary>
        private int portIndex;
        /// <summary>
        /// Scan state: 0 means open and query the next port, 1 means wait for replies.
        /// </summary>
        private int smDiscover;
        /// <summary>
        /// Holds reply text across DataReceived calls until a '\r' completes it.
        /// </summary>
        private string receivedData = "";
        private string responsePattern;
        /// <summary>
        /// The events start as empty delegates, so raising them needs no null check. They fire on
        /// the worker, task or serial-port threads.
        /// </summary>
        public event Action<RenlabexSerialPortDevice> NewDeviceFound = (RenlabexSerialPortDevice device) => { };
        public event Action SearchStarted = () => { };
        public event Action SearchStopped = () => { };
        public event Action<string> DataReceived = (string data) => { };
        public event Action SendDataFailed = () => { };
        public event Action<string> DataReceivedError = (string mess) => { };

        private readonly SerialPort serialPort;
        private bool trap;
        private BackgroundWorker worker;
        private bool searching;


        public RenlabexSerialPortWatcher()
        {
            serialPort = new SerialPort("COM1", 115200, Parity.None, 8, StopBits.One);
            serialPort.DataReceived += (port, args) =>
            {
                // Reads only the bytes waiting when the event fires; the rest of a reply arrives
                // in later events, which is why text is accumulated below.
                int numBytes = serialPort.BytesToRead;
                byte[] dataBuffer = new byte[numBytes];

                try
                {

                    serialPort.Read(dataBuffer, 0, numBytes);

                    if (searching)
                    {
                        trap = true;
                    }

                    if (serialPort.PortName == "COM24") trap = true;


                    // Raw bytes go through SosProtocolManager.ParseTR and only its text output is
                    // collected; an empty result adds nothing.
                    string incomingData = SosProtocolManager.ParseTR(dataBuffer);
                    if (searching)
                    {
                        if (incomingData.Length > 0)
                        {
                            receivedData += incomingData;
                            if (receivedData.Contains("\r"))
                            {                            
                                // A completed reply without the pattern is dropped; either way the
                                // buffer is cleared for the next reply.
                                if (receivedData.Contains(responsePattern))
                                {
                                    //update collection
                                    var device = new RenlabexSerialPortDevice(receivedData, availablePorts[portIndex - 1]);
                                    mDiscoveredDevices[availablePorts[portIndex - 1]] = device;

                                    NewDeviceFound(device);
                                }
                                receivedData = "";
                            }
                        }
                    }
                    else
                    {
                        if (incomingData.Length > 0)
                        {
                            //Obsługa otrzymanych danych
                            receivedData += incomingData;
                            if (receivedData.Contains("\r"))
                            {
                                DataReceived(receivedData);
                                receivedData = "";
                            }
                        }
                    }

                    trap = false;
                }
                catch (Exception e)
                {
                    // Read or parse failures are reported as text through DataReceivedError
                    // instead of escaping the serial-port thread.
                    DataReceivedError(e.Message);
                }

            };
            serialPort.ErrorReceived += (port, args) =>
            {
                DataReceivedError("Event");
            };
        }

        private string Read_app_language()
        {
            return Properties.Settings.Default.Language;
        }

        private void Set_app_language(string lang)
        {
            // Only en, pl and de change the culture; any other value leaves the thread's current
            // UI culture as it was.
            if (lang == "en")
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
            }
            if (lang == "pl")
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("pl-PL");
            }
            if (lang == "de")
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
            }
        }

        //uruchomiono wątek
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Sets the worker thread's UI culture from the saved Language setting, so localized
            // text produced on this thread follows it.
            Set_app_language(Read_app_language());

            ExaminePorts((byte[])e.Argument);
        }


        private void ExaminePorts(byte[] queryData)
        {
            ulong timer = 0;
            bool run = true;
            SearchStarted();
            // Each pass sleeps 100 ms and then increments timer, so timer counts ticks spent in
            // the current state.
            while (run)
            {
                switch (smDiscover)
                {
                    case 0:
                        // Cancellation is seen only here, between ports, and only while a
                        // BackgroundWorker is busy with a pending cancel.
                        if (portIndex < availablePorts.Length && !(worker != null && worker.IsBusy && worker.CancellationPending))
                        {
                            // SerialPort does not accept a new PortName while open, so a port open
                            // under another name is closed first. If it is already the right port,
                            // it stays open.
                            if (!serialPort.PortName.Equals(availablePorts[portIndex])) //if wrong open port
                            {
                                serialPort.Close();
                                serialPort.PortName = availablePorts[portIndex];
                            }

                            portIndex++;
                            try
                            {
                                if (!serialPort.IsOpen)
                                { //if port is not open already
                                    serialPort.Open();
                                }
                                // Stale bytes are dropped in both directions so a reply seen
                                // during the wait belongs to this query.
                                serialPort.DiscardOutBuffer();
                                serialPort.DiscardInBuffer();
                                serialPort.Write(queryData, 0, queryData.Length);
                            }
                            catch (Exception e)
                            {
                                // A port that cannot be opened or written to is reported, but it
                                // still gets the full wait before the scan moves on.
                                DataReceivedError("Examine: " + e.Message);
                            }

                            smDiscover = 1;
                            timer = 0;
                        }
                        else
                        {
                            run = false;
                        }
                        break;

                    case 1:
                        // Right after the write, timer is 0. The sleep at the end of each pass
                        // raises it to 1, 2, 3 and then 4, so the port closes roughly 400 ms after
                        // the query.
                        if (timer >= 4)
                        {
                            smDiscover = 0;
                            try
                            {
                                if (serialPort.IsOpen)
                                {
                                    serialPort.Close();
                                }
                            }
                            catch (Exception e)
                            {
                                DataReceivedError("Examine: " + e.Message);
                            }

                        }
                        break;
                }

                Thread.Sleep(100);

                timer++;

            }

            // The loop ends only in state 0, so smDiscover is 0 on exit and ready for the next
            // scan.
            SearchStopped();
        }

        public void StartSearchingDevices(byte[] queryData, string responsePattern)
        {
            this.responsePattern = responsePattern;

            lock (mThreadLock)
            {
                // Resets the results, the port list and the index, and turns discovery mode on
                // before any query is sent.
                mDiscoveredDevices.Clear();
                availablePorts = SerialPort.GetPortNames();
                portIndex = 0;
                searching = true;

            }
            if (availablePorts.Length > 0)
            {
                if (worker != null)
                {
                    worker.Dispose();
                }

                worker = new BackgroundWorker();
                worker.WorkerSupportsCancellation = true;
                worker.DoWork += new DoWorkEventHandler(Worker_DoWork);
                worker.RunWorkerAsync(queryData);
            }
            else
            { //no com port found
                // With no ports, SearchStopped is still raised so listeners see the end of the
                // search, although SearchStarted never fired.
                DataReceivedError("There is no COM port found");
                SearchStopped();
            }

        }

        public async Task<IReadOnlyCollection<RenlabexSerialPortDevice>> StartSearchingDevicesAsync(byte[] queryData, string responsePattern)
        {
            this.responsePattern = responsePattern;
            mDiscoveredDevices.Clear();
            // ExaminePorts runs on a thread-pool thread, and the snapshot is returned only after
            // it finishes.
            await Task.Run(() =>
            {
                lock (mThreadLock)
                {
                    availablePorts = SerialPort.GetPortNames();
                    portIndex = 0;
                    searching = true;
                }
                ExaminePorts(queryData);
            });
            return DiscoveredDevices;
        }

        public void StopSearchingDevices()
        {
            if (worker != null && worker.IsBusy)
            {
                worker.CancelAsync(); // ExaminePorts stops at the next port and reports it
            }
            else
            {
                // With no running worker there is nothing to cancel, so the stop is reported at
                // once.
                SearchStopped();
            }
        }

        public void SendDataToDevice(byte[] dataToSend, string comPort)
        {
            // Leaves discovery mode, so replies from now on are passed to DataReceived instead of
            // creating devices.
            searching = false;
            try
            {
                if (!serialPort.PortName.Equals(comPort))
                { // wrong port opened -> close it
                    serialPort.Close();
                }

                // PortName is changed only while the port is closed; an open port with the right
                // name is reused as is.
                if (!serialPort.IsOpen)
                { //if port is not open already
                    serialPort.PortName = comPort;
                    serialPort.Open();
                }

                //odczyt i zapis do wybranego urządzenia
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
                serialPort.Write(dataToSend, 0, dataToSend.Length);
            }
            catch (Exception)
            {
                // Any open or write error is reported only through SendDataFailed, without
                // details.
                SendDataFailed();
            }
        }

        public void ClosePort()
        {
            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }
        }

        public void Reconnect(string comPort)
        {
            try
            {
                // Same opening steps as SendDataToDevice but with no write; errors are ignored and
                // searching is left unchanged.
                if (!serialPort.PortName.Equals(comPort))
                { // wrong port opened -> close it
                    serialPort.Close();
                }

                if (!serialPort.IsOpen)
                { //if port is not open already
                    serialPort.PortName = comPort;
                    serialPort.Open();
                }

                //odczyt i zapis do wybranego urządzenia
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
            }
            catch (Exception) { }
        }

        public void SetLang(string lang)
        {
            // Sets the calling thread's UI culture; as in Set_app_language, values other than en,
            // pl and de are ignored.
            if (lang == "en")
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
            }
            if (lang == "pl")
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("pl-PL");
            }
            if (lang == "de")
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
            }
        }

    }
}
