/*
 * Lightweight handle to a target ID. Its validity check and supervision calls go to System, and
 * requests for more targets or release of IDs go to Core.Worker.MainThread. NeuroTag.LateUpdate
 * uses IsValid to decide activation and reads stimulation state by the ID.
 */
using System;

namespace SyroTix.NeuroTags
{
    internal struct Target
    {
        public uint ID { get; internal set; }

        /// <summary>
        /// Not cached: every read asks System again, so the answer can change between frames.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return System.ValidTarget(ID);
            }
        }
        
        
        public bool SetSupervised(bool supervised, double timestamp)
        {
            return System.SetSupervised(this, supervised, timestamp);
        }
        

        public delegate void TargetRequestCompleteHandler(int requestedTotal, int maximum, int currentlyAvailable);

        /// <summary>
        /// Asks for additionalTargets more targets; both callbacks are optional and default to
        /// null.
        /// </summary>
        internal static bool Request(uint additionalTargets, TargetRequestCompleteHandler onComplete = null, Action<Target> onAvailable = null)
        {
            return Core.Worker.MainThread.RequestTargets(additionalTargets, onComplete, onAvailable);
        }
        public static bool RequestFree(uint[] targetIDs, TargetRequestCompleteHandler onComplete = null)
        {
            return Core.Worker.MainThread.FreeTargets(targetIDs, onComplete);
        }

        public override string ToString()
        {
            // For example, ID 3 that is valid prints "Target 3 (True)".
            return string.Format("Target {0} ({1})", ID, IsValid);
        }

        public override int GetHashCode()
        {
            // In the default unchecked context, IDs above int.MaxValue wrap to negative, e.g.
            // 4294967295 gives -1.
            return (int)ID;
        }
    }
}
