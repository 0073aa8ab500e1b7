/*
 * Runs queued delegates one after another on a single background thread, so every callback handed
 * to it runs on that thread. BeginInvoke wraps a delegate and its arguments in a WorkItem and
 * queues it. The loop thread takes the items in queue order and runs each one, storing its return
 * value or exception before setting its event. EndInvoke waits on that event, then returns the
 * value or rethrows the exception; Invoke combines the two.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;

namespace Obtanix.Servlink.Examples
{
    /// <summary>
    /// The synchronizing object a caller hands to the library: one thread that runs every callback in turn.
    /// </summary>
    public sealed class EventLoop : ISynchronizeInvoke, IDisposable
    {
        private readonly BlockingCollection<WorkItem> _queue = new BlockingCollection<WorkItem>();
        private readonly Thread _thread;

        public EventLoop()
        {
            // Background, so a loop that is never disposed does not keep the process alive.
            _thread = new Thread(Run) { IsBackground = true, Name = "EventLoop" };
            _thread.Start();
        }

        public bool InvokeRequired
        {
            get { return Thread.CurrentThread != _thread; }
        }

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            var item = new WorkItem(method, args);
            try
            {
                _queue.Add(item);
            }
            catch (InvalidOperationException)
            {
                // the loop is closed: callbacks that come late are dropped, and an EndInvoke of them throws
                item.Drop();
            }
            return item;
        }

        public object EndInvoke(IAsyncResult result)
        {
            var item = (WorkItem)result;
            // Blocks until the loop has run the item or it was dropped; the handle is disposed
            // right after, so each result can be ended only once.
            item.AsyncWaitHandle.WaitOne();
            item.AsyncWaitHandle.Dispose();
            if (item.Error != null)
                throw item.Error;
            return item.AsyncState;
        }

        public object Invoke(Delegate method, object[] args)
        {
            // On the loop thread itself the delegate runs at once, because queuing it and waiting
            // would block the only thread that could run it.
            if (!InvokeRequired)
                return method.DynamicInvoke(args);
            return EndInvoke(BeginInvoke(method, args));
        }

        public void Dispose()
        {
            // Items already queued still run; only later BeginInvoke calls are dropped.
            _queue.CompleteAdding();
        }

        private void Run()
        {
            // Ends once the queue is closed and emptied, which lets the thread exit.
            foreach (var item in _queue.GetConsumingEnumerable())
                item.Run();
        }

        private sealed class WorkItem : IAsyncResult
        {
            private readonly Delegate _method;
            private readonly object[] _args;
            private readonly ManualResetEventSlim _done = new ManualResetEventSlim(false); // no OS handle unless waited on

            public WorkItem(Delegate method, object[] args)
            {
                _method = method;
                _args = args;
            }

            public Exception Error { get; private set; }
            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get { return _done.WaitHandle; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get { return _done.IsSet; } }

            public void Run()
            {
                try
                {
                    AsyncState = _method.DynamicInvoke(_args);
                }
                catch (Exception ex)
                {
                    // DynamicInvoke wraps what the delegate throws in a TargetInvocationException,
                    // so the inner exception is the one EndInvoke rethrows.
                    Error = ex.InnerException ?? ex;
                    Console.Error.WriteLine(Error);
                }
                // Set in both outcomes, so EndInvoke never waits forever on an item that has run.
                _done.Set();
            }

            public void Drop()
            {
                Error = new ObjectDisposedException(typeof(EventLoop).Name);
                _done.Set();
            }
        }
    }
}
