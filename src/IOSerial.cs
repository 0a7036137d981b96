/*
 * Wraps one serial port as a chain stage. Initialize must run first and names the instance. Open
 * checks the settings, opens the port and reports the connection backward through PrevConnector.
 * DataReceivedEvent then turns each batch of received bytes into a Data for PrevReceiver. Send
 * writes only to the stored connection and only while DSR is held. Close shuts the port and raises
 * Disconnected, and Dispose runs Close once.
 */
using System;
using System.IO.Ports;

namespace UniversalNetFrame451.IO
{
    public class IOSerial : BaseFilter, IDisposable
    {
        /// <summary>
        /// Set once by Initialize; Open, Send and Close all refuse to work until it is set.
        /// </summary>
        private volatile bool _init;

        /// <summary>
        /// The one connection this instance owns. Open refuses while its port is open, and Close
        /// leaves it in place, so a later Open can replace it.
        /// </summary>
        private SerialConnection _SerialPortConnection;

        private bool disposedValue;

        public string Name { get; internal set; }

        /// <summary>
        /// Only the first call succeeds; later calls return false and keep the first name.
        /// </summary>
        public bool Initialize(string name)
        {
            if (_init)
            {
                return false;
            }

            _init = true;
            Name = name;
            return true;
        }

        public bool Open(string strPortName, int baudRate, Parity parity, int dataBits, StopBits stopBits, out SerialConnection connection)
        {
            connection = null;
            if (!_init)
            {
                return false;
            }

            // A second Open is refused only while the previous port is still open.
            if (_SerialPortConnection != null && _SerialPortConnection.SerialPort.IsOpen)
            {
                return false;
            }

            // Port names are compared case-insensitively against the names the system reports, so
            // "com3" matches "COM3".
            if (!SerialPortExist(strPortName))
            {
                return false;
            }

            if (baudRate <= 0)
            {
                return false;
            }

            // Data bits outside 5 to 8 are rejected before any SerialPort is built, so 4 or 9
            // returns false.
            if (dataBits < 5 || dataBits > 8)
            {
                return false;
            }

            SerialPort serialPort = null;
            SerialConnection serialPortConnection = null;
            try
            {
                serialPort = new SerialPort(strPortName, baudRate, parity, dataBits, stopBits);
                serialPort.Open();
                serialPortConnection = new SerialConnection(strPortName, serialPort);
                // Connected runs inside the try, so if a handler throws, the port is closed and
                // Open returns false with no connection stored.
                PrevConnector?.Connected(serialPortConnection);
            }
            catch
            {
                serialPort?.Close();
                return false;
            }

            // Attached only after Open succeeded, so a failed open leaves no handler on a port
            // that is closed and discarded.
            serialPort.DataReceived += DataReceivedEvent;
            _SerialPortConnection = serialPortConnection;
            connection = _SerialPortConnection;
            return true;
        }

        private void DataReceivedEvent(object sender, SerialDataReceivedEventArgs e)
        {
            // The timestamp is taken before the read, so Data records when the event fired rather
            // than when the copy finished.
            var now = DateTime.Now;
            if (_SerialPortConnection == null)
            {
                return;
            }

            // The buffer is sized from BytesToRead at this moment. Zero bytes gives an empty Data
            // that is still passed on; a failed read passes nothing on.
            var rawBuffer = new byte[_SerialPortConnection.SerialPort.BytesToRead];
            try
            {
                _SerialPortConnection.SerialPort.Read(rawBuffer, 0, rawBuffer.Length);
            }
            catch
            {
                return;
            }

            var data = new Data(rawBuffer, _SerialPortConnection, now);
            PrevReceiver?.Receive(data);
        }

        private static bool SerialPortExist(string portName)
        {
            var bExist = false;
            foreach (var portString in SerialPort.GetPortNames())
            {
                if (portString.ToLower().Equals(portName.ToLower()))
                {
                    bExist = true;
                    break;
                }
            }

            return bExist;
        }

        public override bool Send(Data data)
        {
            if (!_init)
            {
                return false;
            }

            if (_SerialPortConnection == null)
            {
                return false;
            }

            if (!_SerialPortConnection.SerialPort.IsOpen)
            {
                return false;
            }

            // Writing needs the DSR line to be held; without it Send returns false even though the
            // port is open.
            if (!_SerialPortConnection.SerialPort.DsrHolding)
            {
                return false;
            }

            if (data.RawData == null || data.RawData.Length == 0)
            {
                return false;
            }

            if (data.Connection == null)
            {
                return false;
            }

            // Data addressed to any other connection, such as one from an earlier Open, is
            // refused.
            if (data.Connection != _SerialPortConnection)
            {
                return false;
            }

            try
            {
                _SerialPortConnection.SerialPort.BaseStream.Write(data.RawData, 0, data.RawData.Length);
                _SerialPortConnection.SerialPort.BaseStream.Flush();
            }
            catch
            {
                return false;
            }

            return true;
        }

        public bool Close()
        {
            if (!_init)
            {
                return false;
            }

            // Disconnected is raised whenever a connection is stored, whether or not its port was
            // still open.
            if (_SerialPortConnection != null)
            {
                if (_SerialPortConnection.SerialPort.IsOpen)
                {
                    _SerialPortConnection.SerialPort.Close();
                }

                PrevConnector?.Disconnected(_SerialPortConnection);
            }

            return true;
        }

        /// <summary>
        /// disposedValue makes a second Dispose do nothing; Close runs before the reference is
        /// dropped, so Disconnected still receives the connection.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposedValue)
            {
                return;
            }

            Close();

            if (disposing)
            {
                _SerialPortConnection = null;
            }

            disposedValue = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
