/*
 * Stands in for a form's UI thread. One background thread runs the queued delegates in order, and
 * ISynchronizeInvoke is built on that queue with one task per call.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Mivatix.Gps.Tests
{
    /// <summary>
    /// The thread of the host's form, which the modem classes are bound to: it runs what is invoked
    /// on it one at a time, in order.
    /// </summary>
    internal sealed class FormThread : ISynchronizeInvoke, IDisposable
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;

        public FormThread()
        {
            // The thread is a background thread, so it cannot keep the process alive. Its loop
            // ends once adding is completed and the queue is empty.
            thread = new Thread(() => { foreach (Action action in queue.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.Start();
        }

        public int ThreadId { get { return thread.ManagedThreadId; } }

        public bool InvokeRequired { get { return Thread.CurrentThread != thread; } }

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            TaskCompletionSource<object> result = new TaskCompletionSource<object>();
            queue.Add(() =>
            {
                // Exceptions are stored in the task rather than ending the thread.
                try { result.SetResult(method.DynamicInvoke(args)); }
                catch (Exception e) { result.SetException(e); }
            });
            return result.Task;
        }

        public object EndInvoke(IAsyncResult result)
        {
            // This blocks until the action has run, and it rethrows a stored exception wrapped in
            // an AggregateException.
            return ((Task<object>)result).Result;
        }

        public object Invoke(Delegate method, object[] args)
        {
            return EndInvoke(BeginInvoke(method, args));
        }

        public void Dispose()
        {
            queue.CompleteAdding();
        }
    }
}
