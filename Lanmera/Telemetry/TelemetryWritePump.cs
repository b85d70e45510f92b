/*
 * Moves telemetry writes off the caller's thread. TryPost places items in a bounded queue without
 * blocking, and one background thread takes them in order. The worker enqueues each item into the
 * outbox and, when a session file path is given, appends the line to that file as UTF-8 without a
 * byte-order mark. Posted and completed counters let DrainAndWait tell when every accepted item
 * has been handled, and Dispose closes the queue so the worker finishes what remains and exits.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Lanmera.Telemetry
{
    /// <summary>Single background writer for telemetry, independent of Unity frames.</summary>
    public sealed class TelemetryWritePump : System.IDisposable
    {
        /// <summary>
        /// When 4096 items are waiting, further posts are dropped rather than blocking the caller.
        /// </summary>
        private const int QueueCapacity = 4096;
        private readonly BlockingCollection<WriteItem> _queue =
            new BlockingCollection<WriteItem>(new ConcurrentQueue<WriteItem>(), QueueCapacity);
        private readonly TelemetryOutbox _outbox;
        private readonly Thread _worker;
        private long _dropped;
        private long _posted;
        private long _completed;
        private bool _disposed;

        public TelemetryWritePump(TelemetryOutbox outbox)
        {
            _outbox = outbox ?? throw new ArgumentNullException("outbox");
            _worker = new Thread(Run) { IsBackground = true, Name = "lanmera-telemetry-writer" };
            _worker.Start();
        }

        public long DroppedCount => Interlocked.Read(ref _dropped);

        public bool TryPost(in WriteItem item)
        {
            // The count is raised before the add because the worker may finish the item before
            // this method returns, and counting first keeps _completed from ever exceeding
            // _posted. A failed add undoes the count below.
            Interlocked.Increment(ref _posted);
            try
            {
                if (!_queue.IsAddingCompleted && _queue.TryAdd(item))
                {
                    return true;
                }
            }
            catch (System.InvalidOperationException)
            {
                // Completion can race an adapter post. Count it explicitly as a drop.
            }

            Interlocked.Decrement(ref _posted);
            Interlocked.Increment(ref _dropped);
            return false;
        }

        public bool DrainAndWait(System.TimeSpan timeout)
        {
            System.Diagnostics.Stopwatch stopwatch =
                System.Diagnostics.Stopwatch.StartNew();
            // Polls every millisecond; a zero timeout returns true only if nothing is outstanding.
            while (Interlocked.Read(ref _completed) < Interlocked.Read(ref _posted))
            {
                if (stopwatch.Elapsed >= timeout)
                {
                    return false;
                }

                Thread.Sleep(1);
            }

            return true;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Completing adding lets the worker's loop end once the remaining items are consumed.
            _disposed = true;
            try { _queue.CompleteAdding(); } catch { }
            try
            {
                // If the worker is still busy after two seconds, the queue is left undisposed
                // while the thread keeps consuming it.
                if (!_worker.Join(System.TimeSpan.FromSeconds(2.0)))
                {
                    return;
                }
            }
            catch { }

            try { _queue.Dispose(); } catch { }
        }

        private void Run()
        {
            foreach (WriteItem item in _queue.GetConsumingEnumerable())
            {
                // Failures from the outbox or the file write are swallowed per item, and the
                // finally block still counts the item. One bad write therefore neither stops the
                // thread nor leaves DrainAndWait waiting.
                try
                {
                    _outbox.Enqueue(item.SessionId, item.EventId, item.Line);
                    if (!string.IsNullOrEmpty(item.SessionFilePath))
                    {
                        File.AppendAllText(
                            item.SessionFilePath,
                            item.Line + System.Environment.NewLine,
                            new System.Text.UTF8Encoding(false));
                    }
                }
                catch { }
                finally
                {
                    Interlocked.Increment(ref _completed);
                }
            }
        }

        public readonly struct WriteItem
        {
            public WriteItem(
                string sessionId, string eventId, string line, string sessionFilePath)
            {
                SessionId = sessionId;
                EventId = eventId;
                Line = line;
                SessionFilePath = sessionFilePath;
            }

            public string SessionId { get; }
            public string EventId { get; }
            public string Line { get; }
            public string SessionFilePath { get; }
        }
    }
}
