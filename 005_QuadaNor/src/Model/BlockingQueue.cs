/*
 * A priority-ordered blocking queue. Enqueue files each item into one of four FIFO sub-queues by
 * its ImagePriority, bumps the shared _count and pulses _lock. Dequeue waits on _lock until _count
 * is positive, then takes the head of the highest non-empty sub-queue. MyBlockingQueue adds Clear,
 * which empties one priority level, optionally demoting its tokens to Background first, and then
 * recomputes _count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadaNor.Model
{
    public class BlockingQueue<T>
    {
        /// <summary>
        /// Total items across all four sub-queues. Dequeue waits on it, Enqueue increments it and
        /// Clear recomputes it.
        /// </summary>
        protected int _count; 
        public int Count
        {
            get
            {
                return _count;
            }
        }
        /// <summary>
        /// Blocks the caller until an item exists. Monitor.Wait releases _lock while waiting and
        /// retakes it when pulsed. Example: with one Low and one Heigh item queued, two calls
        /// return the Heigh item, then the Low one.
        /// </summary>
        public T Dequeue()
        {
            // If _count is positive but every sub-queue is empty, no branch returns, so the locks
            // are released and the wait is retried.
            while (true)
            {
                lock (_lock)
                {
                    while (_count <= 0)
                        System.Threading.Monitor.Wait(_lock);
                    lock (_lock2)
                    {
                        // Checked again under _lock2, because Clear changes the sub-queues and
                        // _count while holding only _lock2.
                        if (_count > 0)
                        {
                            if (queueHeigh.Count != 0)
                            {
                                _count--;
                                return queueHeigh.Dequeue();
                            }
                            else if (queueMedium.Count != 0)
                            {
                                _count--;
                                return queueMedium.Dequeue();
                            }
                            else if (queueLow.Count != 0)
                            {
                                _count--;
                                return queueLow.Dequeue();
                            }
                            else if (queueBackground.Count != 0)
                            {
                                _count--;
                                return queueBackground.Dequeue();
                            }
                        }
                    }
                }
            }
        }

        public void Enqueue(ImagePriority p, T data)
        {
            // Null items are rejected before any lock is taken.
            if (data == null) throw new ArgumentNullException("data");

            lock (_lock) // The lock guarantees that only one thread at a time can acess the queue here.
            {
                // Safely add an item to the queue:
                lock (_lock2)
                {
                    switch (p)
                    {
                        case ImagePriority.Background:
                            queueBackground.Enqueue(data);
                            break;
                        case ImagePriority.Low:
                            queueLow.Enqueue(data);
                            break;
                        case ImagePriority.Medium:
                            queueMedium.Enqueue(data);
                            break;
                        case ImagePriority.Heigh:
                            queueHeigh.Enqueue(data);
                            break;
                    }
                    // Incremented once per call, whichever branch of the switch ran.
                    _count++;
                }

                // Wakes one thread waiting in Dequeue. Monitor requires _lock to be held here, so
                // the call stays inside the lock block.
                System.Threading.Monitor.Pulse(_lock); // Unblock consumer thread
            }
        }

        /// <summary>
        /// One FIFO per priority. Dequeue drains them in the order Heigh, Medium, Low, Background.
        /// </summary>
        protected Queue<T> queueBackground = new Queue<T>();
        protected Queue<T> queueLow = new Queue<T>();
        protected Queue<T> queueMedium = new Queue<T>();
        protected Queue<T> queueHeigh = new Queue<T>();
        /// <summary>
        /// _lock is the monitor used for waiting and pulsing. _lock2 guards the sub-queues and
        /// _count.
        /// </summary>
        protected Object _lock = new Object();
        protected Object _lock2 = new Object();
    }
    public class MyBlockingQueue : BlockingQueue<ImageDownloadToken>
    {
        /// <summary>
        /// When move is true and p is not Background, each token's priority is set to Background
        /// and it is appended to queueBackground in its original order. Clearing Background, or
        /// passing move false, discards the tokens.
        /// </summary>
        public void Clear(ImagePriority p, bool move = true)
        {
            Queue<ImageDownloadToken> q = null;
            switch (p)
            {
                case ImagePriority.Background:
                    q = queueBackground;
                    break;
                case ImagePriority.Low:
                    q = queueLow;
                    break;
                case ImagePriority.Medium:
                    q = queueMedium;
                    break;
                case ImagePriority.Heigh:
                    q = queueHeigh;
                    break;
            }
            // The queue is picked and its count read before _lock2 is taken. None has no queue.
            if (q != null && q.Count > 0)
            {
                lock (_lock2)
                {
                    if (move && p!= ImagePriority.Background)
                    {
                        // Iterates over a copied array, so the source queue is not enumerated
                        // while items are moved.
                        foreach (var i in q.ToArray())
                        {
                            i.priority = ImagePriority.Background;
                            queueBackground.Enqueue(i);
                        }
                    }
                    q.Clear();
                    // Rebuilt from the sub-queue sizes instead of being decremented, because moved
                    // items stay counted. No Pulse follows.
                    _count = queueBackground.Count + queueLow.Count + queueMedium.Count + queueHeigh.Count;
                }
            }
        }
    }
}
