using UnityEngine;

namespace SyroTix.Unity
{
    /// <summary>
    /// Display timing handed to the library.
    /// </summary>
    internal static class Updater
    {
        /// <summary>
        /// The display's refresh rate, in Hz.
        /// </summary>
        internal static double refreshRate => Screen.currentResolution.refreshRate;

        /// <summary>
        /// The time from submitting a frame to showing it: one refresh when the display waits for
        /// the vertical sync, none otherwise.
        /// </summary>
        internal static double GetDisplayLatencyMs(bool vSync) => vSync ? 1000.0 / refreshRate : 0;
    }
}
