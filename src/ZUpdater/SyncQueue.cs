/*
 * A blocking FIFO queue for handing items between threads: Push enqueues under a lock on the queue
 * object and wakes one waiter, and Pop waits while the queue is empty.
 */
using System.Collections.Generic;
using System.Threading;

namespace ZUpdater
{
    class SyncQueue<T>
    {
        private Queue<T> Q = new Queue<T>();
        public void Push(T tItem)
        {
            lock (this)
            {
                Q.Enqueue(tItem);
                Monitor.Pulse(this);
            }
        }
        public T Pop()
        {
            lock (this)
            {
                while (Q.Count == 0) Monitor.Wait(this);
                return Q.Dequeue();
            }
        }
    }
}
