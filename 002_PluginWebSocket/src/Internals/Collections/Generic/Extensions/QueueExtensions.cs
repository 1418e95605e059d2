/*
 * Queue helpers that move all elements from one queue to another in order and push an item onto
 * the front of a queue.
 */
namespace Internals.Collections.Generic.Extensions
{
    using System;
    using System.Collections.Generic;

    internal static class QueueExtensions
    {
        #region Methods

        public static void Move<T>(this Queue<T> queue, Queue<T> destination)
        {
            if (ReferenceEquals(queue, null)) throw new ArgumentNullException(nameof(queue));
            if (ReferenceEquals(destination, null)) throw new ArgumentNullException(nameof(destination));
            // Drains the source completely, keeping the order, so the source ends empty.
            while (queue.Count > 0)
            {
                destination.Enqueue(queue.Dequeue());
            }
        }

        public static void EnqueueBegin<T>(this Queue<T> queue, T item)
        {
            if (ReferenceEquals(queue, null)) throw new ArgumentNullException(nameof(queue));
            // Example: queue a,b with item x. First a,b move to temp, then x is enqueued, then a,b
            // return, giving x,a,b. The cost grows with the queue's length.
            var temp = new Queue<T>(queue.Count);
            Move(queue, temp);
            queue.Enqueue(item);
            Move(temp, queue);
        }

        #endregion
    }
}
