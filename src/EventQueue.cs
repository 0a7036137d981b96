using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UniversalNetFrame451.IO
{
    /// <summary>
    /// Hands each enqueued item to the handler on a worker thread of its own, one at a time and in
    /// order. maxCount is the most items held, -1 for no limit. An exception from the handler goes
    /// to errorHandler, or is dropped when that is null, and the next item follows.
    /// </summary>
    public class EventQueue<T> : IDisposable
    {
        private readonly BlockingCollection<T> _items;
        private readonly Action<T> _handler;
        private readonly Action<Exception> _errorHandler;

        public EventQueue(Action<T> handler, int maxCount, Action<Exception> errorHandler)
        {
            _handler = handler;
            _errorHandler = errorHandler;
            _items = maxCount < 0 ? new BlockingCollection<T>() : new BlockingCollection<T>(maxCount);
            new Thread(Run) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returns false when the queue is full or disposed.
        /// </summary>
        public bool Enqueue(T item)
        {
            try
            {
                return _items.TryAdd(item);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private void Run()
        {
            foreach (var item in _items.GetConsumingEnumerable())
            {
                try
                {
                    _handler(item);
                }
                catch (Exception ex)
                {
                    _errorHandler?.Invoke(ex);
                }
            }
        }

        /// <summary>
        /// Stops taking items; the worker ends after those already queued.
        /// </summary>
        public void Dispose()
        {
            _items.CompleteAdding();
        }
    }
}
