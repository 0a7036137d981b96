/*
 * Records every call that reaches a test stage, so tests on other threads can wait for events.
 * Connected, Disconnected, Receive and Send each add their argument to a blocking collection, and
 * Receive and Send also add the calling thread's id. Take waits up to five seconds for each entry.
 * The static helpers build and read UTF-8 chunks, join two stages with all three links, and pick a
 * free loopback port.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UniversalNetFrame451.IO;
using Xunit;

namespace UniversalNetFrame451.Tests
{
    /// <summary>
    /// An application stage that records what reaches it; with Echo set it sends each chunk back,
    /// and with FailConnect set its Connected throws.
    /// </summary>
    class Stage : BaseFilter
    {
        public readonly BlockingCollection<Connection> Connects = new BlockingCollection<Connection>();
        public readonly BlockingCollection<Connection> Disconnects = new BlockingCollection<Connection>();
        public readonly BlockingCollection<Data> Received = new BlockingCollection<Data>();
        public readonly BlockingCollection<Data> Sent = new BlockingCollection<Data>();
        /// <summary>
        /// Receive and Send both add to this one collection, so a stage that is used in both
        /// directions mixes their ids together.
        /// </summary>
        public readonly BlockingCollection<int> Threads = new BlockingCollection<int>();
        public bool Echo;
        public bool FailConnect;

        public override void Connected(Connection connection)
        {
            // The connection is recorded before the throw, so a refused connect still shows up in
            // Connects.
            Connects.Add(connection);
            if (FailConnect)
            {
                throw new InvalidOperationException("refused by the application");
            }
        }

        /// <summary>
        /// The base method is not called, so a disconnect goes no higher than this stage.
        /// </summary>
        public override void Disconnected(Connection connection) => Disconnects.Add(connection);

        public override bool Receive(Data data)
        {
            Received.Add(data);
            Threads.Add(Environment.CurrentManagedThreadId);
            // Nothing is passed further up. Without Echo the call returns true, and with Echo it
            // returns whether the reply was sent back on the same connection.
            return !Echo || Send(new Data(data.RawData, data.Connection, DateTime.Now));
        }

        /// <summary>
        /// At the bottom of a chain, with no NextSender, a send counts as taken.
        /// </summary>
        public override bool Send(Data data)
        {
            Sent.Add(data);
            Threads.Add(Environment.CurrentManagedThreadId);
            return NextSender == null || base.Send(data);
        }

        public static T Take<T>(BlockingCollection<T> items)
        {
            // Tests fail with the message "nothing arrived in time" after 5000 ms.
            Assert.True(items.TryTake(out var item, 5000), "nothing arrived in time");
            return item;
        }

        public static Data Chunk(string text, Connection connection = null)
        {
            return new Data(Encoding.UTF8.GetBytes(text), connection, DateTime.Now);
        }

        public static string Text(Data data)
        {
            return Encoding.UTF8.GetString(data.RawData);
        }

        public static void Join(BaseFilter upper, BaseFilter lower)
        {
            upper.NextSender = lower;
            lower.PrevReceiver = upper;
            lower.PrevConnector = upper;
        }

        public static ushort FreePort()
        {
            // Port 0 makes the system choose a free port, and stopping the listener releases it
            // again for the test to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return (ushort)port;
        }
    }
}
