/*
 * Hooks a pooled item implements: Spawned with reused flag, and Despawn.
 */
using SyroTix.Utility;
using UnityEngine;

namespace SyroTix.Utility
{
    internal interface IPoolItem
    {
        void Spawned(bool reused);

        void Despawn();
    }
}
