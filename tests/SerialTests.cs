/*
 * Tests IOSerial against the port named by SERIAL_PORT, while the test itself opens SERIAL_DEVICE
 * as a file to write to and read from the other end. Each test joins a recording Stage above a new
 * IOSerial and opens it at 9600 baud, 8 data bits, no parity and one stop bit unless told
 * otherwise. The tests check the connect, data and disconnect events, which opens and sends are
 * refused, and that a failed open leaves no descriptor on the port. Counting descriptors uses
 * /proc/self/fd, so that test needs Linux.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;
using UniversalNetFrame451.IO;
using Xunit;
using static UniversalNetFrame451.Tests.Stage;

namespace UniversalNetFrame451.Tests
{
    /// <summary>
    /// Runs against the stand-in serial device: the tests run through stubs/serial-device.sh,
    /// which sets SERIAL_PORT and SERIAL_DEVICE.
    /// </summary>
    public class SerialTests
    {
        private readonly string _port = Environment.GetEnvironmentVariable("SERIAL_PORT");
        private readonly string _device = Environment.GetEnvironmentVariable("SERIAL_DEVICE");

        public SerialTests()
        {
            // xUnit builds a new instance for each test, so every test fails here when either
            // variable is unset.
            Assert.True(_port != null && _device != null, "run the tests through stubs/serial-device.sh");
        }

        /// <summary>
        /// The stage is joined before Initialize, so connect events and received data have a stage
        /// above to reach.
        /// </summary>
        private IOSerial NewSerial(Stage app)
        {
            var serial = new IOSerial();
            Join(app, serial);
            Assert.True(serial.Initialize("serial"));
            return serial;
        }

        private bool Open(IOSerial serial, out SerialConnection connection, int baudRate = 9600, int dataBits = 8)
        {
            return serial.Open(_port, baudRate, Parity.None, dataBits, StopBits.One, out connection);
        }

        [Fact]
        public async Task SerialPortConnectsExchangesDataAndCloses()
        {
            var app = new Stage();
            using var serial = NewSerial(app);
            // A buffer size of 1 lets the bytes written go straight to the device instead of
            // waiting in a FileStream buffer.
            using var device = new FileStream(_device, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);

            Assert.True(Open(serial, out var connection));
            // Connected must receive the same SerialConnection object that Open gave back.
            Assert.Same(connection, Take(app.Connects));
            Assert.Equal(_port, connection.PortName);

            device.Write(Chunk("from-device").RawData);
            device.Flush();
            var received = "";
            // Bytes may arrive split over several Receive calls, so the chunks are joined until
            // all 11 bytes of "from-device" are in, and each chunk must carry the same connection.
            while (received.Length < "from-device".Length)
            {
                var data = Take(app.Received);
                Assert.Same(connection, data.Connection);
                received += Text(data);
            }

            Assert.Equal("from-device", received);

            Assert.True(app.Send(Chunk("hi", connection)));
            var buffer = new byte[2];
            // ReadAtLeast blocks until two bytes arrive; running it on a task with WaitAsync makes
            // a missing write fail after five seconds instead of hanging.
            await Task.Run(() => device.ReadAtLeast(buffer, 2)).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("hi", Text(new Data(buffer, null, DateTime.Now)));

            Assert.True(serial.Close());
            Assert.Same(connection, Take(app.Disconnects));
        }

        // How many of this process's file descriptors are open on the port; one that another test
        // closes meanwhile is skipped.
        private int PortHandles()
        {
            var count = 0;
            // Each entry is a link to whatever that descriptor has open.
            foreach (var fd in Directory.GetFiles("/proc/self/fd"))
            {
                try
                {
                    // Passing false reads only the link itself, and a null target counts as no
                    // match.
                    count += File.ResolveLinkTarget(fd, false)?.FullName == _port ? 1 : 0;
                }
                catch (IOException)
                {
                }
            }

            return count;
        }

        [Fact]
        public void OpenRefusesUnknownPortBadSettingsNoInitializeFailedConnectAndSecondOpen()
        {
            // An IOSerial that was never initialized or joined is expected to refuse Open.
            Assert.False(new IOSerial().Open(_port, 9600, Parity.None, 8, StopBits.One, out _));

            // With FailConnect set, the stage's Connected throws, and the Open is expected to fail
            // with no descriptor left on the port.
            var app = new Stage { FailConnect = true };
            using var serial = NewSerial(app);
            Assert.False(Open(serial, out _));
            Assert.Equal(0, PortHandles());
            app.FailConnect = false;
            // After that, the test expects refusals for a path that does not exist, a baud rate of
            // 0 and 9 data bits, with a null connection when Open fails.
            Assert.False(serial.Open("/dev/ttyNOSUCHPORT", 9600, Parity.None, 8, StopBits.One, out _));
            Assert.False(Open(serial, out _, baudRate: 0));
            Assert.False(Open(serial, out var connection, dataBits: 9));
            Assert.Null(connection);

            Assert.True(Open(serial, out _));
            // A second Open while the port is already open is refused.
            Assert.False(Open(serial, out _));
            Assert.True(serial.Close());
        }

        [Fact]
        public void SendRefusesOtherConnectionEmptyDataAndAfterClose()
        {
            using var serial = NewSerial(new Stage());
            Assert.True(Open(serial, out var connection));

            // A new SerialConnection with the same port name and SerialPort is still refused, so
            // the test expects a match by object, not by its fields.
            Assert.False(serial.Send(Chunk("x", new SerialConnection(_port, connection.SerialPort))));
            Assert.False(serial.Send(Chunk("", connection)));
            Assert.True(serial.Close());
            Assert.False(serial.Send(Chunk("x", connection)));
        }
    }
}
