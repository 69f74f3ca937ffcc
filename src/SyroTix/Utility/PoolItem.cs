using System;

namespace SyroTix.Utility
{
    /// <summary>
    /// An object owned by a pool: Despawn hands it back to its owner, once per spawn.
    /// </summary>
    internal abstract class PoolItem : IPoolItem, IDisposable
    {
        private readonly IPool owner;
        private bool spawned;

        protected PoolItem(IPool owner)
        {
            this.owner = owner;
        }

        public void Spawned(bool reused)
        {
            spawned = true;
        }

        public void Despawn()
        {
            if (!spawned) return;
            spawned = false;
            OnDespawn();
            owner.Despawn(this);
        }

        public void Dispose()
        {
            Despawn();
        }

        /// <summary>
        /// Resets the item before it goes back to the pool.
        /// </summary>
        protected virtual void OnDespawn() { }
    }
}
