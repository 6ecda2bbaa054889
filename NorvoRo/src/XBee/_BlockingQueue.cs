/*
 * A thread-safe first-in, first-out queue whose Dequeue blocks until an item exists. Both methods
 * lock the same object, and each Enqueue pulses to wake one waiting consumer.
 */
using System.Collections.Generic;
using System.Threading;

namespace NorvoRo.XBee
{
    /// <summary>
    /// https://stackoverflow.com/questions/530211/creating-a-blocking-queuet-in-net
    /// </summary>
    public class _BlockingQueue<T>
    {
        private readonly object listLock = new object();

        private Queue<T> queue = new Queue<T>();

        public void Enqueue(T o)
        {
            lock (listLock)
            {
                queue.Enqueue(o);
                Monitor.Pulse(listLock);
            }
        }

        public T Dequeue()
        {
            lock (listLock)
            {
                while (queue.Count == 0)
                {
                    // Wait releases the lock while asleep and takes it back on waking. The while
                    // loop checks Count again because another consumer may have taken the item
                    // first.
                    Monitor.Wait(listLock);
                }

                return queue.Dequeue();
            }
        }
    }
}
