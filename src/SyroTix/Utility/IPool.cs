/*
 * Pool contract that takes an instance back through Despawn.
 */
using System.ComponentModel;

namespace SyroTix.Utility
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal interface IPool
    {
        void Despawn(object instance);
    }
}
