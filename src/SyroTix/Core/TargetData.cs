using SyroTix.Utility;
using System.Linq;

namespace SyroTix.Core
{
    /// <summary>
    /// Pooled handle for a registered target; its ID goes back to zero when it is returned to the
    /// pool.
    /// </summary>
    class TargetData : PoolItem
    {
        /// <summary>
        /// How many of each object we pre-allocate on startup.
        /// </summary>
        public const int PoolSize = 32;

        /// <summary>
        /// A pool of initialized objects, ready to be used.
        /// </summary>
        static readonly Pool<TargetData> Pool = new Pool<TargetData>(PoolSize, pool => new TargetData(pool));

        /// <summary>
        /// The object reference of the target.
        /// </summary>
        public NeuroTags.Target Target { get { return new NeuroTags.Target{ID = ID}; } }

        /// <summary>
        /// Take an object from the pool.
        /// </summary>
        public static TargetData Spawn(uint ID)
        {
            return Pool.Spawn().Initialize(ID);
        }
        /// <summary>
        /// A unique identifier for the NeuroTag.
        /// </summary>
        public uint ID { get; private set; }

        private TargetData(IPool owner) : base(owner) { }

        private TargetData Initialize(uint ID)
        {
            this.ID = ID;
            return this;
        }

        protected override void OnDespawn()
        {
            ID = 0;
        }

        /// <summary>
        /// The hash is just the ID, so targets with equal IDs hash the same, and State uses these
        /// hashes to tell when the target list changes.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)ID;
        }
    }
}
