/*
 * Wraps an Action in a pooled object. Consume invokes the action and then returns the Task to the
 * pool, so a Task must not be used after Consume. If the action throws, Despawn is skipped.
 */
using SyroTix.Utility;
using System;

namespace SyroTix.Core
{
    class Task : PoolItem
    {
        private const int PoolSize = 256;
        private static readonly Pool<Task> Pool = new Pool<Task>(PoolSize, pool => new Task(pool));

        private Action call;

        public static Task Spawn(Action call)
        {
            return Pool.Spawn().Initialize(call);
        }

        private Task(IPool owner) : base(owner) { }

        private Task Initialize(Action call)
        {
            this.call = call;
            return this;
        }

        protected override void OnDespawn()
        {
            call = null;
        }

        public void Consume()
        {
            call();
            Despawn();
        }

    }
}
