namespace SyroTix.Utility
{
    /// <summary>
    /// A bounded queue shared between threads.
    /// </summary>
    internal abstract class AsyncQueue<T> where T : class
    {
        /// <summary>
        /// Returns false when the queue is full.
        /// </summary>
        public abstract bool Enqueue(T item);

        /// <summary>
        /// Returns null when the queue is empty.
        /// </summary>
        public abstract T Dequeue();
    }
}
