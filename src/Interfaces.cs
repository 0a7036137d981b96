/*
 * Declares the contracts that let stages be chained. Sends travel forward through NextSender,
 * while receives and connection events travel back through PrevReceiver and PrevConnector. The TCP
 * interfaces add the Initialize, Open and Close lifecycle that the IO classes implement.
 */
using System;

namespace UniversalNetFrame451.IO
{
    public enum ConnectionType
    {
        None,
        Serial,
        Tcp,
        Udp,
        Pipe
    }

    public interface IConnect
    {
        IConnect PrevConnector { get; set; }

        void Connected(Connection connection);
        void Disconnected(Connection connection);
    }

    public interface IReceiver
    {
        IReceiver PrevReceiver { get; set; }
        bool Receive(Data data);
    }

    public interface ISender
    {
        ISender NextSender { get; set; }
        bool Send(Data data);
    }

    /// <summary>
    /// A stage of a chain: it sends forward, receives backward and passes connect events backward.
    /// </summary>
    public interface IFilter : ISender, IReceiver, IConnect
    {
    }

    public interface ITcpClient : IFilter, ISender, IReceiver, IConnect, IDisposable
    {
        bool Initiallize(string name);
        /// <summary>
        /// By default the client binds no local address, leaves NoDelay off, waits 1000 ms for the
        /// connect and reads up to 4096 bytes at a time.
        /// </summary>
        bool Open(string remoteHost, ushort remotePort, out TcpConnection tcpConnection, string localHost = null, ushort localPort = 0, bool noDelay = false, int timeout = 1000, int receiveBufferSize = 4096);
        bool Close();
    }

    public interface ITcpServer : IFilter, ISender, IReceiver, IConnect, IDisposable
    {
        bool Initialize(string name);
        /// <summary>
        /// The server defaults to NoDelay on, unlike the client.
        /// </summary>
        bool Open(string ip, ushort port, bool noDelay = true, int receiveBufferSize = 4096);
        bool Close();
    }
}
