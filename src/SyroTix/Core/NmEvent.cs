/*
 * Two sequential ints, family then code, laid out for native marshalling.
 */
using System.Runtime.InteropServices;

namespace SyroTix.Core
{
    [StructLayout(LayoutKind.Sequential)]
    public struct NmEvent
    {
        public int family;
        public int code;
    }
}
