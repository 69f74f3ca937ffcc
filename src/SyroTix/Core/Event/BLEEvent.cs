/*
 * Turns a BLE status or error code into an event object that carries a severity and a readable
 * message. Each constructor casts the code to BLEEventType, passes the family and type to
 * EventBase, then reads Severity from the static dict table. ToString reads the message from the
 * same table for Value. Codes are split by sign: OK is 0, status codes count up from int.MinValue,
 * error codes count up from 1, and each END_ member sits one past the last code of its range.
 */
using System.Collections.Generic;

namespace SyroTix.Core.Event
{
    /**
     * Abstraction of BLE side errors
     */
    public class BLEEvent : EventBase<BLEEvent.BLEEventType>
    {
        /// <summary>
        /// Used by EventFactory.Create for the BLE family. The int is cast without a range check.
        /// Any value with no dict entry, including both END_ members or a number such as 25, makes
        /// the lookup below throw KeyNotFoundException, and this happens after the base constructor
        /// has already run.
        /// </summary>
        public BLEEvent(int value) : base(EventFamily.BLE, (BLEEventType) value)
        {
            // Severity comes only from the table. In this family OK and every negative code give
            // Status, and every positive code gives Error; for example 5 becomes CONNECTION_LOST
            // with Error.
            Severity = dict[(BLEEventType) value].severity;
        }

        /// <summary>
        /// Tags the event with a caller-chosen EventFamily while still reading the code as a BLE
        /// type, so the code must still be a BLE key. The message and severity stay the BLE ones
        /// whatever family is passed.
        /// </summary>
        public BLEEvent(EventFamily family, int value) : base(family, (BLEEventType) value)
        {
            Severity = dict[(BLEEventType) value].severity;
        }

        /// <summary>
        /// Takes the enum directly, so no int cast is needed. Passing an END_ member still fails
        /// the dict lookup, because those members have no entry.
        /// </summary>
        public BLEEvent(BLEEventType value) : base(EventFamily.BLE, value)
        {
            Severity = dict[value].severity;
        }

        /// <summary>
        /// Returns the table message for Value, the BLEEventType inherited from EventBase. For
        /// example CONNECTED, -2147483648, yields "Device has been connected successfully". The ??
        /// turns a null message into an empty string, but a key missing from dict throws instead of
        /// falling back.
        /// </summary>
        public override string ToString()
        {
            return dict[Value].message ?? "";
        }

        /// <summary>
        /// Incoming ints are cast straight to these members, so each number is part of the code
        /// contract and changing one changes what an existing code means. CONNECTED is
        /// int.MinValue, -2147483648, and each later status adds one; OK is 0 and errors start at
        /// 1. Adding a member also needs a dict entry, or constructing an event with it throws.
        /// </summary>
        public enum BLEEventType
        {
            /// <summary>
            /// No error
            /// </summary>
            OK,

            //STATUS
            /// <summary>
            /// connected
            /// </summary>
            CONNECTED = int.MinValue,

            /// <summary>
            /// disconnected
            /// </summary>
            DISCONNECTED = -2147483647,

            /// <summary>
            /// pairing
            /// </summary>
            PAIRING = -2147483646,

            /// <summary>
            /// pairable
            /// </summary>
            PAIRABLE = -2147483645,

            /// <summary>
            /// Pairing confirmation requested by BT device
            /// </summary>
            PAIRING_CONFIRMATION_REQUESTED = -2147483644,

            /// <summary>
            /// paired
            /// </summary>
            PAIRED = -2147483643,

            /// <summary>
            /// Update available on the bracelet
            /// </summary>
            UPDATE_AVAILABLE = -2147483642,

            /// <summary>
            /// unpaired
            /// </summary>
            UNPAIRED = -2147483641,

            /// <summary>
            /// Bluetooth radio is ON
            /// </summary>
            RADIO_ON = -2147483640,

            /// <summary>
            /// Scanner has stopped after timeout
            /// </summary>
            SCAN_TIMEOUT = -2147483639,
            /// <summary>
            /// int.MinValue + 10, -2147483638. It maps to "Scanner has been stopped successfully"
            /// with Status severity.
            /// </summary>
            SCAN_STOPPED = -2147483638,
            /// <summary>
            /// int.MinValue + 11, the last status code in use, with Status severity.
            /// </summary>
            SCAN_DISABLED_BY_USER = -2147483637,

            /// <summary>
            /// One past the last status code, int.MinValue + 12. It has no dict entry, so
            /// constructing a BLEEvent with it throws KeyNotFoundException.
            /// </summary>
            END_NO_ERROR = -2147483636,

            //ERROR
            /// <summary>
            /// Already scanning
            /// </summary>
            ALREADY_SCANNING = 1,

            /// <summary>
            /// Already connected
            /// </summary>
            ALREADY_CONNECTED = 2,

            /// <summary>
            /// Bluetooth is powered off
            /// </summary>
            BLUETOOTH_POWERED_OFF = 3,

            /// <summary>
            /// Device is busy
            /// </summary>
            BUSY = 4,

            /// <summary>
            /// Connection has been interrupted
            /// </summary>
            CONNECTION_LOST = 5,

            /// <summary>
            /// Connection timeout expired
            /// </summary>
            CONNECTION_TIMEOUT = 6,

            /// <summary>
            /// Could not scan
            /// </summary>
            COULD_NOT_SCAN = 7,

            /// <summary>
            /// Could not connect
            /// </summary>
            COULD_NOT_CONNECT = 8,

            /// <summary>
            /// Could not configure
            /// </summary>
            COULD_NOT_CONFIGURE = 9,

            /// <summary>
            /// Could not read data
            /// </summary>
            COULD_NOT_READ_DATA = 10,

            /// <summary>
            /// Could not write data
            /// </summary>
            COULD_NOT_WRITE_DATA = 11,

            /// <summary>
            /// Could not find any Bluetooth capability
            /// </summary>
            NO_BLUETOOTH = 12,

            /// <summary>
            /// Invalid arguments
            /// </summary>
            INVALID_ARGUMENTS = 13,

            /// <summary>
            /// Very low battery
            /// </summary>
            LOW_BATTERY = 14,

            /// <summary>
            /// Pairing error
            /// </summary>
            PAIRING_ERROR = 15,

            /// <summary>
            /// Bluetooth radio is OFF
            /// </summary>
            RADIO_OFF = 16,
            /// <summary>
            /// Error 17, which the table maps to "Unpairing error" with Error severity.
            /// </summary>
            UNPAIRING_ERROR = 17,

            /// <summary>
            /// An update of device's firmware is required
            /// </summary>
            UPDATE_REQUIRED = 18,

            /// <summary>
            /// Unknown reason
            /// </summary>
            UNKNOWN_ERROR = 19,

            /// <summary>
            /// One past the last error code, 19. Like END_NO_ERROR it has no dict entry and cannot
            /// be constructed.
            /// </summary>
            END_ERROR = 20
        }

        #region Private members

        /// <summary>
        /// A single lookup table for severity and message, built once at type initialisation and
        /// read by every constructor and by ToString. Each code needs exactly one entry. A
        /// duplicate key makes the initializer's Add throw, which surfaces as a
        /// TypeInitializationException on first use of the class. A missing key makes construction
        /// or ToString throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<BLEEventType, EventData> dict = new Dictionary<BLEEventType, EventData>
        {
            {BLEEventType.OK, new EventData {message = "No error", severity = EventSeverity.Status}},

            {
                BLEEventType.CONNECTED,
                new EventData {message = "Device has been connected successfully", severity = EventSeverity.Status}
            },
            {
                BLEEventType.DISCONNECTED,
                new EventData {message = "Device is disconnected", severity = EventSeverity.Status}
            },
            {
                BLEEventType.PAIRING,
                new EventData {message = "Initiating pairing procedure", severity = EventSeverity.Status}
            },
            {
                BLEEventType.PAIRABLE,
                new EventData {message = "Device is pairable", severity = EventSeverity.Status}
            },
            {
                BLEEventType.PAIRING_CONFIRMATION_REQUESTED,
                new EventData {message = "Pairing must be confirmed on Bluetooth device", severity = EventSeverity.Status}
            },
            {
                BLEEventType.PAIRED,
                new EventData {message = "Device has been paired successfully", severity = EventSeverity.Status}
            },
            {
                BLEEventType.UPDATE_AVAILABLE,
                new EventData {message = "An update of device's firmware is available", severity = EventSeverity.Status}
            },
            {
                BLEEventType.UNPAIRED,
                new EventData {message = "Device has been unpaired successfully", severity = EventSeverity.Status}
            },
            {
                BLEEventType.RADIO_ON,
                new EventData {message = "Bluetooth radio is on", severity = EventSeverity.Status}
            },
            {
                BLEEventType.SCAN_TIMEOUT,
                new EventData {message = "Scanner stopped after timeout", severity = EventSeverity.Status}
            },
            {
                BLEEventType.SCAN_STOPPED,
                new EventData {message = "Scanner has been stopped successfully", severity = EventSeverity.Status}
            },
            {
                BLEEventType.SCAN_DISABLED_BY_USER,
                new EventData {message = "Scanning disabled by user", severity = EventSeverity.Status}
            },
            {
                BLEEventType.ALREADY_SCANNING,
                new EventData {message = "BLE scan is already started", severity = EventSeverity.Error}
            },
            {
                BLEEventType.ALREADY_CONNECTED,
                new EventData {message = "Device is already connected", severity = EventSeverity.Error}
            },
            {
                BLEEventType.BLUETOOTH_POWERED_OFF,
                new EventData {message = "Bluetooth is powered off", severity = EventSeverity.Error}
            },
            {
                BLEEventType.BUSY,
                new EventData {message = "Device is busy", severity = EventSeverity.Error}
            },
            {
                BLEEventType.CONNECTION_LOST,
                new EventData {message = "Connection has been interrupted", severity = EventSeverity.Error}
            },
            {
                BLEEventType.CONNECTION_TIMEOUT,
                new EventData {message = "Connection timeout expired", severity = EventSeverity.Error}
            },
            {
                BLEEventType.COULD_NOT_SCAN,
                new EventData {message = "Could not scan", severity = EventSeverity.Error}
            },
            {
                BLEEventType.COULD_NOT_CONNECT,
                new EventData {message = "Could not connect", severity = EventSeverity.Error}
            },
            {
                BLEEventType.COULD_NOT_CONFIGURE,
                new EventData {message = "Could not configure", severity = EventSeverity.Error}
            },
            {
                BLEEventType.COULD_NOT_READ_DATA,
                new EventData {message = "Could not read data", severity = EventSeverity.Error}
            },
            {
                BLEEventType.COULD_NOT_WRITE_DATA,
                new EventData {message = "Could not write data", severity = EventSeverity.Error}
            },
            {
                BLEEventType.NO_BLUETOOTH,
                new EventData {message = "Bluetooth capabilities are yet to be proven", severity = EventSeverity.Error}
            },
            {
                BLEEventType.INVALID_ARGUMENTS,
                new EventData {message = "Invalid arguments", severity = EventSeverity.Error}
            },
            {
                BLEEventType.LOW_BATTERY,
                new EventData {message = "Very low battery", severity = EventSeverity.Error}
            },
            {
                BLEEventType.PAIRING_ERROR,
                new EventData {message = "Pairing error", severity = EventSeverity.Error}
            },
            {
                BLEEventType.RADIO_OFF,
                new EventData {message = "Bluetooth radio is off", severity = EventSeverity.Error}
            },
            {
                BLEEventType.UNPAIRING_ERROR,
                new EventData {message = "Unpairing error", severity = EventSeverity.Error}
            },
            {
                BLEEventType.UPDATE_REQUIRED,
                new EventData {message = "An update of device's firmware is required", severity = EventSeverity.Error}
            },
            {
                BLEEventType.UNKNOWN_ERROR,
                new EventData {message = "Unknown reason", severity = EventSeverity.Error}
            }
        };

        #endregion
    }
}
