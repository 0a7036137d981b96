/*
 * Runs a loopback echo over TCP. The server chain is EchoStage above IOTcpServer, and the client
 * chain is PrintStage above MessageQueue above IOTcpClient. Each command-line word after the port
 * is sent from the top of the client chain. The server echoes it back on the same connection, and
 * PrintStage prints it. Main waits on PrintStage's countdown for each reply, for up to five
 * seconds, before sending the next word, and closes the client and then the server at the end.
 */
using System;
using System.Text;
using System.Threading;
using UniversalNetFrame451.IO;

namespace Example
{
    /// <summary>
    /// Echoes every chunk back to the connection that it came from.
    /// </summary>
    class EchoStage : BaseFilter
    {
        /// <summary>
        /// The reply keeps data.Connection, so it goes back to the client the chunk came from; the
        /// result of Send reports whether the lower stage took it.
        /// </summary>
        public override bool Receive(Data data)
        {
            Console.WriteLine("server got: " + Encoding.UTF8.GetString(data.RawData));
            return Send(new Data(data.RawData, data.Connection, DateTime.Now));
        }
    }

    /// <summary>
    /// Prints what comes back to the client.
    /// </summary>
    class PrintStage : BaseFilter
    {
        /// <summary>
        /// Starts at a count of one, and each received chunk signals it once; Main sets it back to
        /// one before every word it sends.
        /// </summary>
        public readonly CountdownEvent Replies = new CountdownEvent(1);

        public override bool Receive(Data data)
        {
            Console.WriteLine("client got: " + Encoding.UTF8.GetString(data.RawData));
            Replies.Signal();
            return true;
        }
    }

    static class Program
    {
        // Joins upper above lower: sends go down, received data and connect events come up.
        static void Join(BaseFilter upper, BaseFilter lower)
        {
            upper.NextSender = lower;
            lower.PrevReceiver = upper;
            lower.PrevConnector = upper;
        }

        // Usage: Example PORT WORD...
        static int Main(string[] args)
        {
            // The port comes from args[0]; a missing argument, a non-number, or a value above
            // 65535 such as 70000 throws here.
            var port = ushort.Parse(args[0]);

            var serverIo = new IOTcpServer();
            ITcpServer server = serverIo;
            Join(new EchoStage(), serverIo);
            server.Initialize("echo server");
            if (!server.Open("127.0.0.1", port))
            {
                Console.WriteLine("server could not listen on port " + port);
                return 1;
            }

            var clientIo = new IOTcpClient();
            ITcpClient client = clientIo;
            var queue = new MessageQueue();
            var print = new PrintStage();
            // MessageQueue sits between PrintStage and the socket stage, so sends from print.Send
            // and received replies both pass through it.
            Join(queue, clientIo);
            Join(print, queue);
            queue.Initialize();
            client.Initiallize("client");
            // The connection that Open gives back goes into every Data sent, so the client stage
            // can tell which link a chunk is for.
            if (!client.Open("127.0.0.1", port, out var connection))
            {
                Console.WriteLine("client could not connect");
                return 1;
            }

            for (var i = 1; i < args.Length; i++)
            {
                print.Replies.Reset(1);
                print.Send(new Data(Encoding.UTF8.GetBytes(args[i]), connection, DateTime.Now));
                // Wait returns false after 5000 ms, and that result is ignored, so a missing reply
                // only delays the next word.
                print.Replies.Wait(5000);
            }

            client.Close();
            server.Close();
            return 0;
        }
    }
}
