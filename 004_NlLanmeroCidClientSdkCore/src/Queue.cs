/*
 * A blocking FIFO queue of command wrappers built on a ConcurrentQueue. Enqueue stores an item,
 * raises ItemEnqueued on the enqueuing thread and then signals an auto-reset event. Dequeue
 * alternates between TryDequeue and waits of up to 10 ms on that event. It returns the first item
 * it gets, or null once the queue is disposed. Disposal only sets flags and releases no items, so
 * anything still queued stays in the underlying ConcurrentQueue.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;

    internal class Queue : IDisposable
    {
        /// <summary>
        /// Caps each wait, so a Dequeue notices disposal within about 10 ms even when nothing
        /// signals the event.
        /// </summary>
        private const int QueueBlockingWaitTimeout = 10;
        private readonly AutoResetEvent _dequeueAutoResetWaitEvent;
        private bool _disposed;
        private bool _disposing;

        private readonly ConcurrentQueue<CommandExecutionWrapper> _queue;

        public Queue()
        {
            this._queue = new ConcurrentQueue<CommandExecutionWrapper>();
            this._dequeueAutoResetWaitEvent = new AutoResetEvent(false);
        }

        public int Count
        {
            get { return this._queue.Count; }
        }

        public void Dispose()
        {
            // _disposing is reset afterwards, but _disposed stays true, so every later Dequeue
            // returns null at once.
            this._disposing = true;
            this.Dispose(this._disposing);
            this._disposing = false;
            GC.SuppressFinalize(this);
        }

        public event CommandEnqueuedDelegate ItemEnqueued;

        public void Enqueue(CommandExecutionWrapper item)
        {
            this._queue.Enqueue(item);
            // Subscribers run before the waiter is signalled. The item is already in the queue by
            // then, whatever a handler does.
            this.ItemEnqueued?.Invoke(this, new EventArgs());
            // Wakes one waiting Dequeue. With no waiter, the event stays set and the next WaitOne
            // returns immediately.
            this._dequeueAutoResetWaitEvent.Set();
        }

        public bool TryPeek(out CommandExecutionWrapper item)
        {
            return this._queue.TryPeek(out item);
        }

        public bool TryDequeue(out CommandExecutionWrapper item)
        {
            return this._queue.TryDequeue(out item);
        }

        public CommandExecutionWrapper Dequeue()
        {
            while (!this._disposing && !_disposed)
            {
                if (this.TryDequeue(out var item))
                {
                    return item;
                }

                this._dequeueAutoResetWaitEvent.WaitOne(QueueBlockingWaitTimeout);
            }

            return null;
        }

        private void Dispose(bool disposing)
        {
            // A second Dispose leaves the flags as they are.
            if (disposing && !this._disposed)
            {
                this._disposing = true;
                this._disposed = true;
            }
        }
    }
}
