/*
 * Listens on one address and port and serves any number of clients. Each WaitForConnection call
 * accepts one client, registers it, starts the next WaitForConnection and then reads that client
 * until it closes. Each read goes to PrevReceiver, and Connected and Disconnected are raised
 * through PrevConnector. Live clients are kept in _clients so Close can drop them all. _bExit
 * tells pending accepts and newly accepted clients to stop. Send reaches a socket through the
 * TcpClient carried in the Data's TcpConnection.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace UniversalNetFrame451.IO
{
    // 功能如下
    // 1.能和多个TCP客户端通信
    public class IOTcpServer : BaseFilter, ITcpServer
    {
        private volatile bool _bInitialize;
        private volatile bool _bOpen;
        /// <summary>
        /// Set by Close before the listener stops; every accept task reads it to decide whether to
        /// keep accepting or to close a client it has just accepted.
        /// </summary>
        private volatile bool _bExit;

        /// <summary>
        /// Stored by Open so every accept task applies the same settings to each client.
        /// </summary>
        private bool _noDelay;
        private int _receiveBufferSize;

        public string Name { get; set; }

        private TcpListener _tcpListener;

        /// <summary>
        /// Shared by the per-client tasks and Close; each add, remove and clear happens under lock
        /// (_clients).
        /// </summary>
        private readonly HashSet<TcpClient> _clients = new HashSet<TcpClient>();

        bool ITcpServer.Initialize(string name)
        {
            lock (this)
            {
                if (_bInitialize)
                {
                    return false;
                }

                Name = name;
                _bInitialize = true;
                return true;
            }
        }

        bool ITcpServer.Open(string ip, ushort port, bool noDelay, int receiveBufferSize)
        {
            lock (this)
            {
                if (!_bInitialize)
                {
                    return false;
                }

                if (_bOpen)
                {
                    return false;
                }

                _bExit = false;
                IPAddress ipAdress = IPAddress.Any;
                // A blank ip listens on IPAddress.Any; a non-blank value that does not parse makes
                // Open fail.
                if (!string.IsNullOrWhiteSpace(ip) && !IPAddress.TryParse(ip, out ipAdress))
                {
                    return false;
                }

                TcpListener tcpListener = null;

                try
                {
                    tcpListener = new TcpListener(ipAdress, port);
                    tcpListener.Start();
                }
                catch
                {
                    return false;
                }

                _noDelay = noDelay;
                _receiveBufferSize = receiveBufferSize;
                _tcpListener = tcpListener;
                // Open blocks on this until the first accept task has issued its accept call, so
                // an accept call that throws makes Open return false.
                var tsc = new TaskCompletionSource<bool>();
                Task.Factory.StartNew(() => WaitForConnection(tsc), TaskCreationOptions.LongRunning);

                if (!tsc.Task.Result)
                {
                    return false;
                }

                _bOpen = true;
                return true;
            }
        }

        // 等待客户端连接
        private async Task WaitForConnection(TaskCompletionSource<bool> tsc = null)
        {
            // Close may already have run by the time a queued accept task starts; the task then
            // does nothing.
            if (_bExit)
            {
                return;
            }
            Task<TcpClient> acceptResult = null;

            try
            {
                acceptResult = _tcpListener.AcceptTcpClientAsync();
                // Only the first call gets a tsc. Later calls pass null, so SetResult throws here,
                // and both catches swallow it after acceptResult is already set.
                tsc.SetResult(true);
            }
            catch
            {
                try
                {
                    tsc.SetResult(false);
                }
                catch
                {

                }
            }



            try
            {
                var tcpClient = await acceptResult;
                tcpClient.NoDelay = _noDelay;
                // An accept that completes after Close began is closed at once instead of being
                // served.
                if (_bExit)
                {
                    tcpClient.Close();
                    return;
                }

                var networkStream = tcpClient.GetStream();


                if (!(tcpClient.Client.LocalEndPoint is IPEndPoint) || !(tcpClient.Client.RemoteEndPoint is IPEndPoint))
                {
                    return;
                }

                // The connection carries the TcpClient itself, which is what lets Send reach this
                // socket later.
                var connection = new TcpConnection(
                        (IPEndPoint)tcpClient.Client.LocalEndPoint,
                        (IPEndPoint)tcpClient.Client.RemoteEndPoint,
                        tcpClient
                     );



                // Tracked so Close can drop every live client. _clients is also locked by Close, so
                // a client accepted while Close runs is either seen here or cleared by Close.
                lock (_clients)
                {
                    if (_bExit)
                    {
                        tcpClient.Close();
                        return;
                    }
                    _clients.Add(tcpClient);
                }


                // The next accept starts only after this client is registered, so accepts run one
                // after another while each accepted client keeps its own read loop.
                Task.Factory.StartNew(async () =>
                {
                    try
                    {
                        await WaitForConnection();
                    }
                    catch (Exception)
                    {

                    }
                }, TaskCreationOptions.LongRunning);

                try
                {
                    try
                    {
                        PrevConnector.Connected(connection);
                    }
                    catch
                    {

                    }
                    // Each client gets its own buffer of the size given to Open; for example, with
                    // 4096 and a read of 10 bytes, a 10-byte copy goes to PrevReceiver.
                    var buffer = new byte[_receiveBufferSize];
                    while (true)
                    {
                        int count = 0;
                        DateTime now;
                        try
                        {
                            count = await networkStream.ReadAsync(buffer, 0, _receiveBufferSize);
                            now = DateTime.Now;
                        }
                        catch
                        {
                            // A read error drops the client from the set and ends its loop.
                            lock (_clients)
                            {
                                _clients.Remove(tcpClient);
                            }
                            break;
                        }


                        // The remote closed normally. The client leaves the set here, as it does
                        // after a read exception above.
                        if (count <= 0)
                        {
                            lock (_clients)
                            {
                                if (_clients.Contains(tcpClient))
                                {
                                    _clients.Remove(tcpClient);
                                }
                            }
                            break;
                        }

                        var rawData = new byte[count];
                        Array.Copy(buffer, rawData, count);
                        var data = new Data(rawData, connection, now);
                        try
                        {
                            // Receiver exceptions are swallowed so the loop keeps reading.
                            PrevReceiver.Receive(data);
                        }
                        catch
                        {

                        }
                    }
                    // The socket is closed before Disconnected is raised, so a Send from a
                    // Disconnected handler returns false.
                    try
                    {
                        tcpClient.Close();
                        PrevConnector.Disconnected(connection);
                    }
                    catch
                    {
                    }
                    return;
                }
                catch
                {
                    return;
                }
            }
            catch
            {
                // A failed accept, or a client lost before it was served, must not end accepting.
                if (!_bExit)
                {
                    Task.Factory.StartNew(() => WaitForConnection(), TaskCreationOptions.LongRunning);
                }
            }
        }

        public override bool Send(Data data)
        {
            if (!_bInitialize)
            {
                return false;
            }

            if (!_bOpen)
            {
                return false;
            }

            // Only connections that carry a TcpClient can be sent to; those built by IOTcpClient
            // carry none and are refused.
            var connection = data.Connection as TcpConnection;
            if (connection == null)
            {
                return false;
            }

            if (connection.TcpClient == null)
            {
                return false;
            }

            try
            {
                var tcpClient = connection.TcpClient;
                if (!tcpClient.Connected)
                {
                    return false;
                }

                if (data.RawData == null || data.RawData.Length == 0)
                {
                    return false;
                }

                var networkStream = connection.TcpClient.GetStream();
                networkStream.Write(data.RawData, 0, data.RawData.Length);
                networkStream.Flush();
                // After a successful write, DateTime holds the send time.
                data.DateTime = DateTime.Now;
            }
            catch
            {
                return false;
            }

            return true;
        }

        bool ITcpServer.Close()
        {
            lock (this)
            {
                if (!_bInitialize)
                {
                    return false;
                }

                if (!_bOpen)
                {
                    return true;
                }

                // Set before the listener stops, so the accept that Stop makes fail sees it and
                // does not restart accepting.
                _bExit = true;

                try
                {
                    _tcpListener.Stop();

                }
                catch
                {

                }


                // Closing each client makes its pending read fail or return zero, which ends that
                // read loop on its own task; Close does not wait for those tasks.
                lock (_clients)
                {
                    foreach (var client in _clients)
                    {
                        client.Close();
                    }
                    _clients.Clear();
                }


                _bOpen = false;
                return true;
            }
        }

        /// <summary>
        /// Dispose only calls Close, so the server can be opened again afterwards.
        /// </summary>
        public void Dispose()
        {
            ((ITcpServer)this).Close();
        }
    }
}
