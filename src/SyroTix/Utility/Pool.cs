using System;
using System.Collections.Generic;

namespace SyroTix.Utility
{
    /// <summary>
    /// A thread-safe pool: items are spawned and despawned on the main, worker and native-callback
    /// threads. It pre-allocates its size and makes a new item when none is free.
    /// </summary>
    internal class Pool<T> : IPool where T : class, IPoolItem
    {
        private readonly Stack<T> free;
        private readonly Func<IPool, T> create;

        public Pool(int size, Func<IPool, T> create)
        {
            this.create = create;
            free = new Stack<T>(size);
            for (int i = 0; i < size; i++)
            {
                free.Push(create(this));
            }
        }

        public T Spawn()
        {
            T item = null;
            lock (free)
            {
                if (free.Count > 0)
                    item = free.Pop();
            }
            var reused = item != null;
            if (!reused)
                item = create(this);
            item.Spawned(reused);
            return item;
        }

        public void Despawn(object instance)
        {
            lock (free)
            {
                free.Push((T)instance);
            }
        }
    }
}
