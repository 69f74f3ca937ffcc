/*
 * Pooled per-device record holding a device ID and the latest confidence for each tracked target
 * ID. Spawn takes one of 64 shared instances and sets its ID, and despawning clears the map so a
 * reused instance starts empty.
 */
using SyroTix.Utility;
using System.Collections.Generic;
using UnityEngine;

namespace SyroTix.Core
{
    internal class DeviceData : PoolItem
    {
        private DeviceData(IPool owner) : base(owner) { }

        public const int PoolSize = 64;
        private static readonly Pool<DeviceData> Pool = new Pool<DeviceData>(PoolSize, pool => new DeviceData(pool));

        public static DeviceData Spawn(uint id) => 
            Pool.Spawn().Initialize(id);

        private Dictionary<uint, float> tracking = new Dictionary<uint, float>();

        public uint ID { get; private set; }
        /// <summary>
        /// Builds a new unpaired, unnamed Device on every read.
        /// </summary>
        public Devices.Device Device => new Devices.Device(ID, false, "");

        private DeviceData Initialize(uint id)
        {
            ID = id;
            return this;
        }

        protected override void OnDespawn()
        {
            tracking.Clear();
        }

        public void Track(uint id) => tracking[id] = 0;
        public void Untrack(uint id) => tracking.Remove(id);
        public void Update(uint id, float confidence)
        {
            // Updates for targets that are not tracked are ignored rather than added.
            if (tracking.ContainsKey(id))
                tracking[id] = confidence;
        }
        public override int GetHashCode() => (int)ID;
    }
}
