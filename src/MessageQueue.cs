/*
 * Decouples a chain by putting an EventQueue in each direction. Send and Receive only enqueue, and
 * each queue's handler passes the item on to BaseFilter's own Send or Receive.
 */
using System;

namespace UniversalNetFrame451.IO
{
    public class MessageQueue : BaseFilter, IDisposable
    {
        private EventQueue<Data> _receiveQueue;
        private EventQueue<Data> _sendQueue;

        /// <summary>
        /// Both queues must be absent, so a second Initialize fails; after Dispose it can succeed
        /// again.
        /// </summary>
        public bool Initialize()
        {
            if (_receiveQueue != null)
            {
                return false;
            }

            if (_sendQueue != null)
            {
                return false;
            }

            _receiveQueue = new EventQueue<Data>(ReceivedQueueHandler, -1, null);
            _sendQueue = new EventQueue<Data>(SendQueueHandler, -1, null);
            return true;
        }

        /// <summary>
        /// Calling Dispose before Initialize or twice does nothing.
        /// </summary>
        void IDisposable.Dispose()
        {
            _receiveQueue?.Dispose();
            _sendQueue?.Dispose();
            _receiveQueue = null;
            _sendQueue = null;
        }

        /// <summary>
        /// Returns false before Initialize and after Dispose; true only means the item was
        /// enqueued, and the result of the forwarded send is not reported.
        /// </summary>
        public override bool Send(Data data)
        {
            if (_sendQueue == null)
            {
                return false;
            }

            _sendQueue?.Enqueue(data);
            return true;
        }

        public override bool Receive(Data data)
        {
            if (_receiveQueue == null)
            {
                return false;
            }

            _receiveQueue?.Enqueue(data);
            return true;
        }

        private void SendQueueHandler(Data data)
        {
            base.Send(data);
        }

        private void ReceivedQueueHandler(Data data)
        {
            base.Receive(data);
        }
    }
}
