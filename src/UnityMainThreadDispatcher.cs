using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace Peak4KScreenshot
{
    /// <summary>
    /// Enqueue may be called from any thread; Update runs the queued actions on the main thread.
    /// </summary>
    public class UnityMainThreadDispatcher : MonoBehaviour
    {
        private static readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();

        public static void Enqueue(Action action)
        {
            _queue.Enqueue(action);
        }

        private void Update()
        {
            while (_queue.TryDequeue(out Action action))
            {
                action();
            }
        }
    }
}
