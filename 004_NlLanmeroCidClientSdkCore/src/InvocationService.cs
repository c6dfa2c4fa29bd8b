/*
 * Runs each command on one of three paths, chosen by its execution info. Single-threaded commands
 * go to a FIFO queue drained by one dedicated worker thread. Multithreaded commands go to the
 * thread pool. Commands that cannot run yet, or that threw, go to a wait queue. A second worker
 * scans the wait queue about once a second and hands every entry that can now execute and has
 * waited at least 15 seconds back to Handle, unless it is expired. Start must run before queued or
 * waiting commands are kept, and Stop wakes and joins both workers before dropping the queues.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    using Newtonsoft.Json;
    using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
    using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
    using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading;
    using LogLevel = Nl.Lanmero.Cid.Client.Sdk.LogLevel;

    /// <summary>
    /// Service executing commands.
    /// </summary>
    internal class InvocationService : IDisposable
    {
        /// <summary>
        /// Null when the parameterless constructor is used, which is why every logging check goes
        /// through the null-conditional operator.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Serializes Start and Stop. The unlocked Status test before each lock is only a quick
        /// pre-check, repeated inside the lock.
        /// </summary>
        private readonly object _lock = new object();

        public InvocationService()
        {
            this.Status = ServiceStatus.Stopped;
            _lock = new object();
        }

        public InvocationService(ILogger logger)
        {
            this.Status = ServiceStatus.Stopped;
            this._logger = logger;
        }

        private enum ServiceStatus
        {
            Stopped = 0,
            Running = 1,
        }

        /// <summary>
        /// Read by both worker loops without the lock. Either loop ends on its next check after
        /// Status becomes Stopped.
        /// </summary>
        private ServiceStatus Status { get; set; }

        private Thread QueueWorkerThread { get; set; }
        private Thread WaitQueueWorkerThread { get; set; }

        private AutoResetEvent WaitQueueAutoResetEvent { get; set; }

        /// <summary>
        /// Queue, WaitQueue and WaitQueueAutoResetEvent are null before Start and after Stop.
        /// </summary>
        private Queue Queue { get; set; }

        private ConcurrentDictionary<CommandExecutionWrapper, bool> WaitQueue { get; set; }

        public void Start()
        {
            if (this.Status == ServiceStatus.Stopped)
            {
                // Lock this object.
                lock (this._lock)
                {
                    // Check if service is not started somewhere in between.
                    if (this.Status == ServiceStatus.Stopped)
                    {
                        this.WaitQueue = new ConcurrentDictionary<CommandExecutionWrapper, bool>();
                        this.Queue = new Queue();
                        var queueThread = new ThreadStart(this.QueueEntryHandler);
                        var waitQueueThread = new ThreadStart(this.WaitQueueEntryHandler);

                        // Set before either thread starts; otherwise both loops would read Stopped
                        // and exit at once.
                        this.Status = ServiceStatus.Running;

                        this.WaitQueueWorkerThread = new Thread(waitQueueThread);
                        this.QueueWorkerThread = new Thread(queueThread);
                        this.QueueWorkerThread.Start();
                        // Created before the wait worker starts because that loop calls WaitOne on
                        // it at the end of every pass.
                        this.WaitQueueAutoResetEvent = new AutoResetEvent(false);
                        this.WaitQueueWorkerThread.Start();
                    }
                }
            }
        }

        public void Stop()
        {
            if (this.Status == ServiceStatus.Running)
            {
                // Lock this object.
                lock (this._lock)
                {
                    // Check if service is not stopped somewhere in between.
                    if (this.Status == ServiceStatus.Running)
                    {
                        // Status turns Stopped first, and both workers are woken and joined
                        // before the queues are nulled, so neither reads a null queue nor runs
                        // on beside the workers of a following Start.
                        this.Status = ServiceStatus.Stopped;
                        // Disposing the queue makes a blocked Dequeue return null within its 10 ms
                        // wait, so the queue worker can re-read Status and leave its loop.
                        this.Queue?.Dispose();
                        this.WaitQueueAutoResetEvent?.Set();
                        // The join is skipped when Stop runs on that worker itself, for example
                        // from a command executing on the queue thread, since a thread joining
                        // itself never returns.
                        if (Thread.CurrentThread != this.QueueWorkerThread) this.QueueWorkerThread?.Join();
                        if (Thread.CurrentThread != this.WaitQueueWorkerThread) this.WaitQueueWorkerThread?.Join();
                        // Nulling the wait queue makes later Wait calls no-ops through the
                        // null-conditional TryAdd.
                        this.WaitQueue = null;
                        this.Queue = null;
                        this.WaitQueueAutoResetEvent?.Dispose();
                        this.WaitQueueAutoResetEvent = null;
                    }
                }
            }
        }

        public void QueueEntryHandler()
        {
            while (this.Status == ServiceStatus.Running)
            {
                // Blocks until an item arrives; it returns null only once the queue is disposed.
                var queueEntry = this.Queue.Dequeue();
                if (queueEntry != null)
                {
                    var command = queueEntry.Command;

                    if (this._logger?.LogLevel >= LogLevel.Verbose)
                    {
                        this._logger.LogVerbose($"Dequeue (Queue)|{command.GetType().Name}|{command.InvocationId}");
                    }
                    // CanExecute is read again at dequeue time because the state may have changed
                    // since Handle queued the command.
                    if (queueEntry.ExecutionInfo.CanExecute)
                    {
                        // Invoke.
                        try
                        {
                            queueEntry.Command.Execute();
                            if (this._logger?.LogLevel >= LogLevel.Verbose)
                            {
                                this._logger.LogVerbose($"Executed|{command.GetType().Name}|{command.InvocationId}");
                            }
                        }
                        catch (Exception ex)
                        {
                            if (this._logger?.LogLevel >= LogLevel.Error)
                            {
                                this._logger.LogError($"Exception|{command.GetType().Name}|{command.InvocationId}|{command.ToJson()}", ex);
                            }
                            // A failed single-threaded command is retried at least 15 seconds
                            // later through Handle, which reads the mode again and may then send
                            // it elsewhere.
                            this.Wait(queueEntry);
                        }
                    }
                    else
                    {
                        this.Wait(queueEntry);
                    }
                }
            }
        }

        public void WaitQueueEntryHandler()
        {
            while (this.Status == ServiceStatus.Running)
            {
                // An entry with Enqueued = t and CanExecute true qualifies from t + 15 s. With a
                // pass about every second, it is picked up between t + 15 s and roughly t + 16 s.
                // Entries whose CanExecute stays false remain in the wait queue.
                foreach (var item in this.WaitQueue.Keys.Where(p => p.ExecutionInfo.CanExecute && p.Enqueued.AddSeconds(15) <= DateTime.UtcNow))
                {
                    if (this._logger?.LogLevel >= LogLevel.Verbose)
                    {
                        this._logger.LogVerbose($"Dequeue (WaitQueue)|{item.Command.GetType().Name}|{item.Command.InvocationId}");
                    }
                    // Lets a Stop made during a pass end the pass without handing out more
                    // entries.
                    if (this.Status != ServiceStatus.Running)
                    {
                        return;
                    }
                    // TryRemove takes out exactly the due item that gets handled afterwards.
                    if (this.WaitQueue.TryRemove(item, out _))
                    {
                        // Expired entries are removed and dropped without running.
                        if (item.Expired == false)
                        {
                            this.Handle(item);
                        }
                    }
                }
                // Waits 1000 ms between scans. Stop sets the event so the loop can see Stopped
                // without waiting out the timeout.
                this.WaitQueueAutoResetEvent.WaitOne(1000);
            }
        }

        /// <summary>
        /// Runs on a pool thread. A thrown exception takes the same wait-queue path as on the
        /// dedicated worker.
        /// </summary>
        public void ThreadpoolEntryHandler(CommandExecutionWrapper commandExecutionWrapper)
        {
            var command = commandExecutionWrapper.Command;

            if (this._logger?.LogLevel >= LogLevel.Verbose)
            {
                this._logger.LogVerbose($"Dequeue (Threadpool)|{command.GetType().Name}|{command.InvocationId}");
            }

            try
            {
                command.Execute();
                if (this._logger?.LogLevel >= LogLevel.Verbose)
                {
                    this._logger.LogVerbose($"Executed|{command.GetType().Name}|{command.InvocationId}");
                }
            }
            catch (Exception ex)
            {
                if (this._logger?.LogLevel >= LogLevel.Error)
                {
                    this._logger.LogError($"Exception|{command.GetType().Name}|{command.InvocationId}|{command.ToJson()}", ex);
                }
                this.Wait(commandExecutionWrapper);
            }
        }

        /// <summary>
        /// Shared entry point for new commands and for retries from the wait queue.
        /// </summary>
        private void Handle(CommandExecutionWrapper commandExecutionWrapper)
        {
            // Check if execution can continue.
            if (!commandExecutionWrapper.ExecutionInfo.CanExecute)
            {
                this.Wait(commandExecutionWrapper);
                return;
            }

            // Check execution mode.
            switch (commandExecutionWrapper.ExecutionInfo.ExecutionMode)
            {
                // A mode matching neither case is neither queued nor run.
                case ExecutionMode.SingleThreaded:
                    this.Enqueue(commandExecutionWrapper);
                    break;
                case ExecutionMode.Multithreaded:
                    // This path does not check Status, so multithreaded commands also run before
                    // Start and after Stop.
                    this.Execute(commandExecutionWrapper);
                    break;
            }
        }

        public void Execute(ICommand command, IExecutionInfo executionInfo)
        {
            // Construct command wrapper.
            var commandExecutionWrapper = new CommandExecutionWrapper(command, executionInfo);

            // Queue command.
            this.Handle(commandExecutionWrapper);
        }

        private void Enqueue(CommandExecutionWrapper commandExecutionWrapper)
        {
            // Exceptions from the logger or from ToJson are swallowed here, so Handle's caller
            // never sees them; the command is then not queued.
            try
            {
                if (this._logger?.LogLevel >= LogLevel.Verbose)
                {
                    this._logger?.LogVerbose($"Enqueue (Queue)|{commandExecutionWrapper.Command.GetType().Name}|{commandExecutionWrapper.Command.InvocationId}|{commandExecutionWrapper.Command.ToJson()}");
                }
                // Null before Start and after Stop, in which case the command is not stored
                // anywhere.
                this.Queue?.Enqueue(commandExecutionWrapper);
            }
            catch { }
        }

        private void Execute(CommandExecutionWrapper commandExecutionWrapper)
        {
            try
            {
                var command = commandExecutionWrapper.Command;

                if (this._logger?.LogLevel >= LogLevel.Verbose)
                {
                    this._logger.LogVerbose($"Enqueue (Threadpool)|{command.GetType().Name}|{command.InvocationId}|{command.ToJson()}");
                }

                // The lambda captures the wrapper, so the pool thread runs exactly this command.
                ThreadPool.QueueUserWorkItem((p) => this.ThreadpoolEntryHandler(commandExecutionWrapper));
            }
            catch { }
        }

        private void Wait(CommandExecutionWrapper commandExecutionWrapper)
        {
            try
            {
                var command = commandExecutionWrapper.Command;

                if (this._logger?.LogLevel >= LogLevel.Verbose)
                {
                    this._logger.LogVerbose($"Enqueue (WaitQueue)|{command.GetType().Name}|{command.InvocationId}|{command.ToJson()}");
                }
                // Reset on every call, so the 15-second delay counts from the latest failure or
                // refusal.
                commandExecutionWrapper.Enqueued = DateTime.UtcNow;
                // If an equal key is already present, TryAdd leaves the dictionary unchanged but
                // the wrapper keeps its new timestamp.
                this.WaitQueue?.TryAdd(commandExecutionWrapper, true);
            }
            catch { }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stop does the joining. The lines after it still dispose and clear the queue when
                // Stop found Status already Stopped and did nothing.
                this.Stop();
                this.Status = ServiceStatus.Stopped;
                WaitQueueAutoResetEvent?.Set();
                this.Queue?.Dispose();
                this.Queue = null;
                this.WaitQueue = null;
            }
        }
    }
}
