using System.Collections.Generic;

namespace SyroTix.Utility
{
    /// <summary>
    /// A bounded queue filled by many producer threads and emptied by one consumer.
    /// </summary>
    internal class SingleConsumerQueue<T> : AsyncQueue<T> where T : class
    {
        private readonly Queue<T> items;
        private readonly int capacity;

        public SingleConsumerQueue(int capacity)
        {
            this.capacity = capacity;
            items = new Queue<T>(capacity);
        }

        public override bool Enqueue(T item)
        {
            lock (items)
            {
                if (items.Count >= capacity) return false;
                items.Enqueue(item);
                return true;
            }
        }

        public override T Dequeue()
        {
            lock (items)
            {
                return items.Count > 0 ? items.Dequeue() : null;
            }
        }
    }
}
