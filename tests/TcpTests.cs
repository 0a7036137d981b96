/*
 * Tests IOTcpServer and IOTcpClient over loopback. Each is used through its ITcpServer or
 * ITcpClient interface, with a recording Stage joined above it. Because xUnit creates a new
 * instance for each test, every test gets its own port from FreePort. The tests cover connecting
 * and echoing data with matching connection objects at both ends. They also cover a server with
 * two clients and its close, a client reopened many times, and refused or timed-out calls.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using UniversalNetFrame451.IO;
using Xunit;
using static UniversalNetFrame451.Tests.Stage;

namespace UniversalNetFrame451.Tests
{
    public class TcpTests
    {
        /// <summary>
        /// A field initializer, so the port is chosen again for each test.
        /// </summary>
        private readonly ushort _port = FreePort();

        private ITcpServer StartServer(Stage app)
        {
            var io = new IOTcpServer();
            Join(app, io);
            ITcpServer server = io;
            Assert.True(server.Initialize("server"));
            Assert.True(server.Open("127.0.0.1", _port));
            return server;
        }

        private ITcpClient NewClient(Stage app)
        {
            var io = new IOTcpClient();
            Join(app, io);
            ITcpClient client = io;
            Assert.True(client.Initiallize("client"));
            return client;
        }

        [Fact]
        public void ClientAndServerConnectAndExchangeData()
        {
            // With Echo set, the server stage sends every received chunk back on the connection it
            // came from.
            var serverApp = new Stage { Echo = true };
            var server = StartServer(serverApp);
            var clientApp = new Stage();
            var client = NewClient(clientApp);

            Assert.True(client.Open("127.0.0.1", _port, out var connection));
            Assert.Same(connection, Take(clientApp.Connects));
            // The server has its own TcpConnection for this client, a different object from the
            // client's one.
            var atServer = (TcpConnection)Take(serverApp.Connects);
            // The client's socket is dual mode, so its end points carry IPv4-mapped addresses.
            Assert.Equal(atServer.RemoteEndPoint, new IPEndPoint(connection.LocalEndPoint.Address.MapToIPv4(), connection.LocalEndPoint.Port));
            // The server's local end point must be the port the test chose.
            Assert.Equal(atServer.LocalEndPoint, new IPEndPoint(connection.RemoteEndPoint.Address.MapToIPv4(), _port));

            Assert.True(clientApp.Send(Chunk("ping", connection)));
            Assert.Equal("ping", Text(Take(serverApp.Received)));
            // The echoed chunk must come back with the client's own connection object.
            var reply = Take(clientApp.Received);
            Assert.Equal("ping", Text(reply));
            Assert.Same(connection, reply.Connection);

            Assert.True(client.Close());
            // Closing the client gives the server a Disconnected with the same object that its
            // Connected received.
            Assert.Same(atServer, Take(serverApp.Disconnects));
            Assert.True(server.Close());
        }

        [Fact]
        public void ServerAnswersEachClientAndItsCloseDisconnectsThemAll()
        {
            var serverApp = new Stage { Echo = true };
            var server = StartServer(serverApp);
            var firstApp = new Stage();
            var first = NewClient(firstApp);
            var secondApp = new Stage();
            var second = NewClient(secondApp);
            Assert.True(first.Open("127.0.0.1", _port, out var firstConnection));
            Assert.True(second.Open("127.0.0.1", _port, out var secondConnection));

            // The second client sends first, so each reply is checked to reach only the client
            // that sent it; the second client's Received stays empty after the first client's
            // echo.
            Assert.True(secondApp.Send(Chunk("two", secondConnection)));
            Assert.Equal("two", Text(Take(secondApp.Received)));
            Assert.True(firstApp.Send(Chunk("one", firstConnection)));
            Assert.Equal("one", Text(Take(firstApp.Received)));
            Assert.Empty(secondApp.Received);

            Assert.True(server.Close());
            // Both server-side disconnects are expected, in either order, so they are only taken
            // and not compared.
            Take(serverApp.Disconnects);
            Take(serverApp.Disconnects);
            Assert.Same(firstConnection, Take(firstApp.Disconnects));
            Assert.Same(secondConnection, Take(secondApp.Disconnects));
        }

        [Fact]
        public void ClientOpensAgainAfterAFailedOpenAndAfterEachClose()
        {
            var serverApp = new Stage();
            var server = StartServer(serverApp);
            var clientApp = new Stage { FailConnect = true };
            var client = NewClient(clientApp);
            // A Connected handler that throws fails the Open, and the socket is closed.
            Assert.False(client.Open("127.0.0.1", _port, out _));
            // The server still saw the connection, and then saw it closed.
            Take(serverApp.Disconnects);
            clientApp.FailConnect = false;
            // Twenty rounds on the same client object check that each Close leaves it able to open
            // again.
            for (var round = 0; round < 20; round++)
            {
                Assert.True(client.Open("127.0.0.1", _port, out var connection), "open in round " + round);
                Assert.True(clientApp.Send(Chunk("round " + round, connection)));
                Assert.Equal("round " + round, Text(Take(serverApp.Received)));
                Assert.True(client.Close());
                // TryTake does not wait, so Disconnected must have been reported before Close
                // returned.
                Assert.True(clientApp.Disconnects.TryTake(out var closed), "no Disconnected before Close returned");
                Assert.Same(connection, closed);
            }

            Assert.True(server.Close());
        }

        [Fact]
        public void ClientRefusesBadHostNoListenerTimeoutSendBeforeOpenAndSecondInitiallize()
        {
            var app = new Stage();
            var client = NewClient(app);

            // A second Initiallize is refused.
            Assert.False(client.Initiallize("again"));
            Assert.False(client.Send(Chunk("early")));
            // Both opens are expected to fail, and nothing listens on the port yet; the second
            // also expects a null connection and no Connected event.
            Assert.False(client.Open("localhost", _port, out _));
            Assert.False(client.Open("127.0.0.1", _port, out var connection));
            Assert.Null(connection);
            Assert.Empty(app.Connects);

            // A listener that accepts nothing and whose backlog is full lets a connect time out;
            // the client's socket is then closed, so no connection reaches the listener later.
            using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, _port));
            listener.Listen(1);
            var waiting = new List<Socket>();
            // Connects are added until one does not finish within 200 ms, which shows that the
            // listener's backlog is full.
            while (waiting.Count == 0 || waiting[^1].Connected)
            {
                waiting.Add(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));
                waiting[^1].ConnectAsync(IPAddress.Loopback, _port).Wait(200);
            }

            waiting[^1].Dispose();
            // The timeout is 200 ms, so the connect gives up while the backlog is still full.
            Assert.False(client.Open("127.0.0.1", _port, out _, timeout: 200));
            // Starting at 1 accepts one socket for each connect that finished, which leaves only a
            // connect from the client, if one went on.
            for (var i = 1; i < waiting.Count; i++)
            {
                listener.Accept().Dispose();
            }

            // Poll waits 3,000,000 microseconds, or three seconds; a readable listener would mean
            // a further pending connection.
            Assert.False(listener.Poll(3000000, SelectMode.SelectRead), "the timed-out connect went on");
        }

        [Fact]
        public void ServerRefusesBadIpSecondOpenAndSecondInitialize()
        {
            // No stage is joined, so this server only checks Initialize and Open.
            ITcpServer server = new IOTcpServer();
            Assert.True(server.Initialize("server"));
            Assert.False(server.Initialize("again"));
            Assert.False(server.Open("not-an-ip", _port));
            Assert.True(server.Open("127.0.0.1", _port));
            // A second Open on a server that is already listening is refused.
            Assert.False(server.Open("127.0.0.1", _port));
            Assert.True(server.Close());
        }
    }
}
