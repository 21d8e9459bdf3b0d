// Part of the stand-in phone (stubs/Device): the app's main thread. One thread runs every piece
// of app code posted to it, in order; it is the SynchronizationContext of the activity, so
// awaits, BeginInvokeOnMainThread and timers come back to it. It counts the async void methods
// in flight (the app's event handlers), so the launcher can tell when the app has settled.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace StandIn.Device
{
    internal sealed class MainLoop : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        private readonly Thread thread;
        private readonly Action<Exception> unhandled;
        private readonly Action idle;
        private int pending;
        private int operations;
        private long executed;

        public MainLoop(Action<Exception> unhandled, Action idle)
        {
            this.unhandled = unhandled;
            this.idle = idle;
            thread = new Thread(Run) { Name = "main", IsBackground = true };
        }

        /// <summary>
        /// Work posted and not yet done.
        /// </summary>
        public int Pending => Volatile.Read(ref pending);

        /// <summary>
        /// Async void methods started on this thread and not yet finished.
        /// </summary>
        public int Operations => Volatile.Read(ref operations);

        /// <summary>
        /// Pieces of work done so far.
        /// </summary>
        public long Executed => Interlocked.Read(ref executed);

        public bool IsMainThread => Thread.CurrentThread == thread;

        public void Start() => thread.Start();

        public void Stop() => queue.CompleteAdding();

        public override void Post(SendOrPostCallback d, object state)
        {
            Interlocked.Increment(ref pending);
            try
            {
                queue.Add((d, state));
            }
            catch (InvalidOperationException)
            {
                // The app has stopped: nothing runs any more.
                Interlocked.Decrement(ref pending);
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsMainThread)
                d(state);
            else
                Invoke(() => { d(state); return 0; });
        }

        public override void OperationStarted() => Interlocked.Increment(ref operations);

        public override void OperationCompleted() => Interlocked.Decrement(ref operations);

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>
        /// Runs <paramref name="func"/> on the main thread and waits for its result; its exception
        /// is thrown here.
        /// </summary>
        public T Invoke<T>(Func<T> func)
        {
            if (IsMainThread)
                return func();
            if (queue.IsAddingCompleted)
                throw new InvalidOperationException("The app has stopped.");
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(_ =>
                {
                    try
                    {
                        result = func();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                }, null);
                done.Wait();
            }
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
            {
                try
                {
                    callback(state);
                }
                catch (Exception e)
                {
                    unhandled(e);
                }
                Interlocked.Increment(ref executed);
                if (Interlocked.Decrement(ref pending) == 0)
                {
                    try
                    {
                        idle();
                    }
                    catch (Exception e)
                    {
                        unhandled(e);
                    }
                }
            }
        }
    }
}
