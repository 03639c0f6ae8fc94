using System;
using System.Collections.Generic;
using System.Threading;

namespace GoogleDrive
{
    /// <summary>
    /// Runs actions on the thread pool with at most ten running at once. Further actions wait in a
    /// first-in, first-out queue and start as running ones finish.
    /// </summary>
    internal static class AsyncHelper
    {
        private static readonly object _queueLock = new object();
        private const int _maxActiveThreads = 10;
        private static readonly Queue<Action> _actionQueue = new Queue<Action>();
        private static int _currentActiveThreads = 0;

        public static void Invoke(Action action)
        {
            lock (_queueLock)
            {
                if (_currentActiveThreads >= _maxActiveThreads)
                {
                    _actionQueue.Enqueue(action);
                    return;
                }

                InvokeAction(action);
            }
        }

        private static void InvokeAction(Action action)
        {
            _currentActiveThreads++;
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    action();
                }
                catch
                {
                    // An action's failure must not escape the pool thread and end the process.
                }
                finally
                {
                    // Runs after the action returns or throws, freeing its slot and starting the
                    // next queued action under the same lock Invoke uses.
                    ActionFinished();
                }
            });
        }

        private static void ActionFinished()
        {
            lock (_queueLock)
            {
                _currentActiveThreads--;
                if (_currentActiveThreads < _maxActiveThreads && _actionQueue.Count > 0)
                {
                    InvokeAction(_actionQueue.Dequeue());
                }
            }
        }
    }
}
