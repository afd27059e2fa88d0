// Stand-in for System.IO.Ports.SerialPort, compiled into the program off Windows only (see the
// csproj and README): Mono's SerialPort never raises DataReceived, and its Open fails on a
// pseudo-terminal. It holds just the members that RenlabexSerialPortWatcher calls, reads and writes
// the tty file, and raises DataReceived from a reader thread when bytes arrive.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.IO.Ports
{
    class SerialPort
    {
        private readonly List<byte> received = new List<byte>();
        private readonly HashSet<string> pathsBeingRead = new HashSet<string>();
        private FileStream output;
        private string portName;

        public event EventHandler DataReceived = (sender, args) => { };
        public event EventHandler ErrorReceived = (sender, args) => { };

        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            PortName = portName;
        }

        public string PortName
        {
            get { return portName; }
            set
            {
                if (IsOpen)
                {
                    throw new InvalidOperationException("The port is open."); // as the real one does
                }
                portName = value;
            }
        }

        public bool IsOpen { get; private set; }

        public int BytesToRead
        {
            get { lock (received) return received.Count; }
        }

        public static string[] GetPortNames()
        {
            return Directory.GetFiles("/dev", "ttyUSB*").Concat(Directory.GetFiles("/dev", "ttyACM*")).OrderBy(name => name).ToArray();
        }

        public void Open()
        {
            // Reads and writes go through separate streams: one stream shared by the reader thread
            // and the writes sent some writes twice.
            output = new FileStream(PortName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            IsOpen = true;
            lock (pathsBeingRead)
            {
                if (!pathsBeingRead.Add(PortName))
                {
                    return; // a reader of this file, still blocked after Close, hands its bytes on
                }
            }
            string path = PortName;
            new Thread(() => ReadFrom(path)) { IsBackground = true }.Start();
        }

        private void ReadFrom(string path)
        {
            try
            {
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
                {
                    var buffer = new byte[4096];
                    int count;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        lock (received)
                        {
                            if (!IsOpen || PortName != path)
                            {
                                continue; // a closed port drops what comes in
                            }
                            received.AddRange(buffer.Take(count));
                        }
                        DataReceived(this, EventArgs.Empty);
                    }
                }
            }
            catch (IOException)
            {
                ErrorReceived(this, EventArgs.Empty);
            }
            finally
            {
                lock (pathsBeingRead) pathsBeingRead.Remove(path);
            }
        }

        public void Close()
        {
            IsOpen = false;
            output?.Dispose();
            output = null;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (received)
            {
                count = Math.Min(count, received.Count);
                received.CopyTo(0, buffer, offset, count);
                received.RemoveRange(0, count);
                return count;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("The port is closed.");
            }
            output.Write(buffer, offset, count);
            output.Flush();
        }

        public void DiscardInBuffer()
        {
            lock (received) received.Clear();
        }

        public void DiscardOutBuffer()
        {
        }
    }
}
