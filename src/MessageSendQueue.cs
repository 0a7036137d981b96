/*
 * Queues only the send direction: Send enqueues, and the queue's handler calls BaseFilter's Send,
 * while receives are left to BaseFilter.
 */
using System;

namespace UniversalNetFrame451.IO
{
    public class MessageSendQueue : BaseFilter, IDisposable
    {
        private EventQueue<Data> _sendQueue;

        /// <summary>
        /// A second Initialize fails until Dispose has cleared the queue.
        /// </summary>
        public bool Initialize()
        {
            if (_sendQueue != null)
            {
                return false;
            }

            _sendQueue = new EventQueue<Data>(SendQueueHandler, -1, null);
            return true;
        }

        void IDisposable.Dispose()
        {
            _sendQueue?.Dispose();
            _sendQueue = null;
        }

        public override bool Send(Data data)
        {
            if (_sendQueue == null)
            {
                return false;
            }

            _sendQueue?.Enqueue(data);
            return true;
        }

        private void SendQueueHandler(Data data)
        {
            base.Send(data);
        }
    }
}
