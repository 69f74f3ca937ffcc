/*
 * Maps a numeric family code and event code, such as the pair NmEvent carries, to the matching
 * event class through its single-int constructor. UNSET and any unknown family throw
 * ArgumentException. An event code missing from that class's table throws KeyNotFoundException.
 */
using System;

namespace SyroTix.Core.Event
{
    public static class EventFactory
    {
        public static EventBase Create(int familyCode, int eventCode)
        {
            switch ((EventBase.EventFamily) familyCode)
            {
                case EventBase.EventFamily.BLE:
                    return new BLEEvent(eventCode);

                case EventBase.EventFamily.OTA:
                    return new OTAEvent(eventCode);

                case EventBase.EventFamily.WEB:
                    return new WEBEvent(eventCode);
                
                case EventBase.EventFamily.BCI:
                    return new BCIEvent(eventCode);

                case EventBase.EventFamily.UNSET:
                    throw new ArgumentException("Invalid family for SyroTix Event");

                default:
                    throw new ArgumentException("Family not set for SyroTix Event");
            }
        }
    }
}
