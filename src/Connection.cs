using System.IO.Ports;
using System.Net;
using System.Net.Sockets;

namespace UniversalNetFrame451.IO
{
    /// <summary>
    /// The link that data and connect events belong to.
    /// </summary>
    public abstract class Connection
    {
    }

    public class TcpConnection : Connection
    {
        public TcpConnection(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, TcpClient tcpClient)
        {
            LocalEndPoint = localEndPoint;
            RemoteEndPoint = remoteEndPoint;
            TcpClient = tcpClient;
        }

        public IPEndPoint LocalEndPoint { get; }

        public IPEndPoint RemoteEndPoint { get; }

        /// <summary>
        /// The server's socket for this client; null on a client's own connection.
        /// </summary>
        public TcpClient TcpClient { get; }
    }

    public class SerialConnection : Connection
    {
        public SerialConnection(string portName, SerialPort serialPort)
        {
            PortName = portName;
            SerialPort = serialPort;
        }

        public string PortName { get; }

        public SerialPort SerialPort { get; }
    }
}
