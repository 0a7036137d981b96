/*
 * Connects to one TCP server and runs a long-lived read task for it. That task reports the
 * connection backward, turns each read into a Data for PrevReceiver and, when the stream ends or
 * fails, closes the socket and raises Disconnected. Open blocks its caller until the read task
 * signals that Connected has run, so the connection it returns is already live. Close closes the
 * socket and waits for that task. Initialize, Open and Close share one lock on the instance, while
 * Send takes no lock and checks _bOpen and the socket state.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UniversalNetFrame451.IO
{
    public class IOTcpClient : BaseFilter, ITcpClient
    {
        private bool _bInitialize;
        /// <summary>
        /// Set by the read task just before Connected is raised, and cleared when its loop ends or
        /// when Close or a failed Open finishes; volatile so Send on another thread sees the read
        /// task's writes.
        /// </summary>
        private volatile bool _bOpen;

        private TcpClient _tcpClient;

        public string Name { get; internal set; }

        /// <summary>
        /// Completes once the read loop and its cleanup have finished; set to null by Close.
        /// </summary>
        Task _readTask;

        /// <summary>
        /// Written by the read task and read by Open after the event is signalled; this is how the
        /// connection reaches the caller.
        /// </summary>
        private TcpConnection _tcpConnection;

        bool ITcpClient.Initiallize(string name)
        {
            lock (this)
            {
                if (_bInitialize)
                {
                    return false;
                }

                _bInitialize = true;
                Name = name;
                return true;
            }
        }

        bool ITcpClient.Open(string remoteHost, ushort remotePort, out TcpConnection tcpConnection, string localHost, ushort localPort, bool noDelay, int timeout, int receiveBufferSize)
        {
            tcpConnection = null;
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

                IPAddress remoteIp;
                // Only IP address literals are accepted; a host name fails TryParse, and Open
                // returns false without resolving it.
                if (!IPAddress.TryParse(remoteHost, out remoteIp) || remoteIp is null)
                {
                    return false;
                }

                var allowOpenEvent = new AutoResetEvent(false);

                var result = false;
                try
                {
                    // A missing or unparsable local address falls back to an unbound client, and
                    // localPort is then ignored.
                    if (string.IsNullOrEmpty(localHost) || !IPAddress.TryParse(localHost, out var ip) || ip is null)
                    {
                        _tcpClient = new TcpClient { NoDelay = noDelay };
                    }
                    else
                    {
                        var local = new IPEndPoint(ip, localPort);
                        _tcpClient = new TcpClient(local) { NoDelay = noDelay };
                    }


                    var cts = new CancellationTokenSource();
                    try
                    {
                        // Waits at most timeout ms for the connect. On expiry the socket is closed,
                        // which ends the pending connect, and Open returns false.
                        if (!_tcpClient.ConnectAsync(remoteIp, remotePort).Wait(timeout))
                        {
                            cts.Cancel();
                            _tcpClient.Close();
                            _tcpClient = null;
                            return false;
                        }
                        TcpConnection connection = null;
                        // StartNew with an async lambda returns a Task<Task>; Unwrap makes _readTask
                        // complete when the read loop ends.
                        _readTask = Task.Factory.StartNew(async () =>
                        {
                            try
                            {
                                if (!(_tcpClient.Client.LocalEndPoint is IPEndPoint) || !(_tcpClient.Client.RemoteEndPoint is IPEndPoint))
                                {
                                    return;
                                }

                                // Client-side connections carry no TcpClient, unlike those
                                // IOTcpServer builds, so IOTcpServer.Send would refuse them.
                                connection = new TcpConnection(
                                    _tcpClient.Client.LocalEndPoint as IPEndPoint,
                                    _tcpClient.Client.RemoteEndPoint as IPEndPoint,
                                    null);

                                _tcpConnection = connection;

                                var networkStream = _tcpClient.GetStream();
                                Thread.Sleep(0);
                                try
                                {
                                    _bOpen = true;
                                    PrevConnector?.Connected(connection);
                                    result = true;
                                }
                                finally
                                {
                                    // Set in finally so Open wakes up even if a Connected handler
                                    // throws. In that case result stays false, and Open closes the
                                    // socket.
                                    allowOpenEvent.Set();
                                }

                                // Each read is capped at receiveBufferSize; for example, with 4096
                                // and a read that returns 10 bytes, a 10-byte Data goes to
                                // PrevReceiver.
                                var buffer = new byte[receiveBufferSize];
                                while (true)
                                {
                                    int count = 0;
                                    DateTime now;
                                    try
                                    {
                                        count = await networkStream.ReadAsync(buffer, 0, buffer.Length);
                                        now = DateTime.Now;
                                    }
                                    catch
                                    {
                                        break;
                                    }


                                    // A count of zero means the remote side closed the stream;
                                    // this and a read exception are the only ways out of the loop.
                                    if (count <= 0)
                                    {
                                        break;
                                    }

                                    // The bytes are copied out because the next read reuses buffer
                                    // and would overwrite data a receiver still holds.
                                    var rawData = new byte[count];
                                    Array.Copy(buffer, rawData, count);
                                    var data = new Data(rawData, connection, now);
                                    try
                                    {
                                        // Exceptions from receivers are swallowed so one failing
                                        // handler does not end the connection.
                                        PrevReceiver?.Receive(data);
                                    }
                                    catch
                                    {

                                    }
                                }

                                buffer = null;
                                try
                                {
                                    // Cleanup order is socket closed, then Disconnected raised,
                                    // then state reset, so by the time _bOpen is false the
                                    // handlers have already run.
                                    _tcpClient?.Close();
                                }
                                catch
                                {

                                }

                                try
                                {
                                    PrevConnector?.Disconnected(connection);
                                }
                                catch
                                {

                                }

                                _tcpClient = null;
                                _bOpen = false;
                                networkStream = null;
                            }
                            catch
                            {

                            }
                        }, TaskCreationOptions.LongRunning).Unwrap();

                    }
                    finally
                    {
                        cts.Dispose();
                    }
                }
                catch
                {
                    _tcpClient?.Close();
                    _tcpClient = null;
                    return false;
                }

                // Blocks until the read task has raised Connected, whether or not a handler threw.
                allowOpenEvent.WaitOne();
                tcpConnection = _tcpConnection;
                if (result)
                {
                    return true;
                }

                // Reached when a Connected handler threw; the read task has already stopped
                // without entering its loop, so the socket and _bOpen, which was set just before
                // Connected, are reset here.
                _tcpClient.Close();
                _tcpClient = null;
                _bOpen = false;
                return false;
            }
        }

        // 关闭
        bool ITcpClient.Close()
        {
            lock (this)
            {
                if (!_bInitialize)
                {
                    return false;
                }

                // Closing when nothing is open counts as success.
                if (!_bOpen)
                {
                    return true;
                }

                try
                {
                    // Closing the socket makes the pending ReadAsync fail or return zero, which
                    // ends the read loop.
                    _tcpClient?.Close();
                }
                catch
                {

                }

                // Waits for the read loop to end, so Disconnected has run by the time Close returns.
                _readTask?.Wait();
                _readTask = null;
                _bOpen = false;
                return true;
            }
        }

        // 发送数据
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

            if (_tcpClient?.Connected != true)
            {
                return false;
            }

            // Data.Connection is not checked, since this instance has only one socket.
            if (data.RawData == null || data.RawData.Length == 0)
            {
                return false;
            }

            try
            {
                var networkStream = _tcpClient.GetStream();
                networkStream.Write(data.RawData, 0, data.RawData.Length);
                networkStream.Flush();
                // DateTime is overwritten with the time the write finished, so after Send it holds
                // the send time.
                data.DateTime = DateTime.Now;
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Dispose only calls Close, so Open can be called again afterwards.
        /// </summary>
        void IDisposable.Dispose()
        {
            ((ITcpClient)this).Close();
        }
    }
}
