/*
 * Queues only the receive direction: Receive enqueues, and the queue's handler calls BaseFilter's
 * Receive, while Send is left to BaseFilter.
 */
using System;

namespace UniversalNetFrame451.IO
{
    public class MessageReceiveQueue : BaseFilter, IDisposable
    {
        private EventQueue<Data> _receiveQueue;

        public bool Initialize()
        {
            if (_receiveQueue != null)
            {
                return false;
            }

            _receiveQueue = new EventQueue<Data>(ReceivedQueueHandler, -1, null);
            return true;
        }

        void IDisposable.Dispose()
        {
            _receiveQueue?.Dispose();
            _receiveQueue = null;
        }

        /// <summary>
        /// Returns false before Initialize and after Dispose; true means only that the item was
        /// queued.
        /// </summary>
        public override bool Receive(Data data)
        {
            if (_receiveQueue == null)
            {
                return false;
            }

            _receiveQueue?.Enqueue(data);
            return true;
        }

        private void ReceivedQueueHandler(Data data)
        {
            base.Receive(data);
        }
    }
}
