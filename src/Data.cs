using System;

namespace UniversalNetFrame451.IO
{
    /// <summary>
    /// One chunk of bytes with the connection it belongs to and a time stamp.
    /// </summary>
    public class Data
    {
        public Data(byte[] rawData, Connection connection, DateTime time)
        {
            RawData = rawData;
            Connection = connection;
            DateTime = time;
        }

        public byte[] RawData { get; }

        public Connection Connection { get; }

        public DateTime DateTime { get; set; }
    }
}
