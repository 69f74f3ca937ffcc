/*
 * Turns an over-the-air firmware update code into an event with a severity and a message, in the
 * same way as the other event families. The constructors cast the code to OTAEventType, hand it to
 * EventBase and read Severity from the static dict. ToString reads the message for Value. OK is 0,
 * status codes count up from -2147483636 and error codes count up from 20.
 */
using System.Collections.Generic;

namespace SyroTix.Core.Event
{
    /// <summary>
    /// Abstraction of OTA side errors
    /// </summary>
    public class OTAEvent : EventBase<OTAEvent.OTAEventType>
    {
        /// <summary>
        /// Used by EventFactory.Create for the OTA family. A code with no dict entry, such as 1 or
        /// either END_ member, throws KeyNotFoundException after the base constructor has run.
        /// </summary>
        public OTAEvent(int value) : base(EventFamily.OTA, (OTAEventType) value)
        {
            Severity = dict[(OTAEventType) value].severity;
        }

        /// <summary>
        /// Keeps the OTA reading of the code but tags the event with the given family, so the code
        /// must still be an OTA key.
        /// </summary>
        public OTAEvent(EventFamily family, int value) : base(family, (OTAEventType) value)
        {
            Severity = dict[(OTAEventType) value].severity;
        }

        /// <summary>
        /// Takes the enum directly with no cast. The END_ members still have no table entry and
        /// throw here.
        /// </summary>
        public OTAEvent(OTAEventType value) : base(EventFamily.OTA, value)
        {
            Severity = dict[value].severity;
        }

        /// <summary>
        /// For example WRITTEN_PERCENT, -2147483630, yields "One-more percent of total
        /// firmware-size has been written"; a null message would become an empty string.
        /// </summary>
        public override string ToString()
        {
            return dict[Value].message ?? "";
        }

        /// <summary>
        /// Status codes begin at -2147483636, which is int.MinValue + 12 and the same number as
        /// BLEEventType.END_NO_ERROR. Errors begin at 20, the same number as
        /// BLEEventType.END_ERROR. So OTA values do not overlap the BLE codes that have table
        /// entries.
        /// </summary>
        public enum OTAEventType
        {
            /// <summary>
            /// No error
            /// </summary>
            OK,

            //STATUS
            /// <summary>
            /// Device rebooted in DFU mode
            /// </summary>
            DFU_MODE_BOOTED = -2147483636,

            /// <summary>
            /// Starting reboot in DFU mode
            /// </summary>
            DFU_MODE_STARTING = -2147483635,

            /// <summary>
            /// Firmware prevalidation successful
            /// </summary>
            PRE_VALIDATED = -2147483634,

            /// <summary>
            /// Firmware installation launched
            /// </summary>
            INSTALLATION_STARTED = -2147483633,

            /// <summary>
            /// Firmware installation finished
            /// </summary>
            INSTALLATION_FINISHED = -2147483632,

            /// <summary>
            /// Firmware updated successfully
            /// </summary>
            UPDATED = -2147483631,

            /// <summary>
            /// Some percentage of update transfer completed
            /// </summary>
            WRITTEN_PERCENT = -2147483630,

            /// <summary>
            /// Latest firmware version is installed
            /// </summary>
            ALREADY_UP_TO_DATE = -2147483629,
            /// <summary>
            /// int.MinValue + 20, -2147483628. It is the only OTA status whose severity is Warning
            /// rather than Status.
            /// </summary>
            CANNOT_CHECK_UPDATE = -2147483628,
            /// <summary>
            /// int.MinValue + 21, one past the last status code. It has no dict entry.
            /// </summary>
            END_NO_ERROR = -2147483627,

            //ERROR
            /// <summary>
            /// One of firmware version is 0
            /// </summary>
            BAD_VERSION_INSTALLED = 20,

            /// <summary>
            /// Cannot download firmware file
            /// </summary>
            CANNOT_DOWNLOAD_FILE = 21,

            /// <summary>
            /// Firmware downgrade or equal version
            /// </summary>
            CANNOT_DOWNGRADE = 22,

            /// <summary>
            /// Cannot read firmware file
            /// </summary>
            CANNOT_READ_FILE = 23,

            /// <summary>
            /// Cannot send data to device
            /// </summary>
            CANNOT_WRITE_DATA = 24,

            /// <summary>
            /// Cannot boot in DFU mode
            /// </summary>
            CANNOT_BOOT_IN_DFU_MODE = 25,

            /// <summary>
            /// Cannot boot in non DFU mode
            /// </summary>
            CANNOT_BOOT_IN_NON_DFU_MODE = 26,

            /// <summary>
            /// Cannot update device firmware
            /// </summary>
            CANNOT_UPDATE = 27,

            /// <summary>
            /// One past the last error code, 27. It has no dict entry, so it cannot be constructed.
            /// </summary>
            END_ERROR = 28
        }

        #region Private members

        /// <summary>
        /// Severity and message table shared by all constructors and ToString. Codes 20 to 27 map
        /// to Error. OK and the negative codes map to Status, except CANNOT_CHECK_UPDATE, which
        /// maps to Warning.
        /// </summary>
        private static readonly Dictionary<OTAEventType, EventData> dict = new Dictionary<OTAEventType, EventData>
        {
            {OTAEventType.OK, new EventData {message = "No error", severity = EventSeverity.Status}},
            {
                OTAEventType.DFU_MODE_BOOTED,
                new EventData {message = "Device is rebooted in DFU mode", severity = EventSeverity.Status}
            },
            {
                OTAEventType.DFU_MODE_STARTING,
                new EventData {message = "Reboot of device in DFU mode is being started", severity = EventSeverity.Status}
            },
            {
                OTAEventType.PRE_VALIDATED,
                new EventData
                    {message = "Update of device's firmware has been pre-validated", severity = EventSeverity.Status}
            },
            {
                OTAEventType.INSTALLATION_STARTED,
                new EventData
                    {message = "The installation of a device's firmware has been started", severity = EventSeverity.Status}
            },
            {
                OTAEventType.INSTALLATION_FINISHED,
                new EventData {message = "A device's firmware has been installed", severity = EventSeverity.Status}
            },
            {
                OTAEventType.UPDATED,
                new EventData {message = "Device's firmware has been updated", severity = EventSeverity.Status}
            },
            {
                OTAEventType.WRITTEN_PERCENT,
                new EventData {message = "One-more percent of total firmware-size has been written", severity = EventSeverity.Status}
            },
            {
                OTAEventType.ALREADY_UP_TO_DATE,
                new EventData {message = "Latest firmware version is installed", severity = EventSeverity.Status}
            },
            {
                OTAEventType.CANNOT_CHECK_UPDATE,
                new EventData {message = "Cannot check available update over-the-air", severity = EventSeverity.Warning}
            },
            {
                OTAEventType.BAD_VERSION_INSTALLED,
                new EventData {message = "Bad version has been installed", severity = EventSeverity.Error}
            },
            {
                OTAEventType.CANNOT_DOWNLOAD_FILE,
                new EventData {message = "Cannot download firmware file", severity = EventSeverity.Error}
            },
            {
                OTAEventType.CANNOT_DOWNGRADE,
                new EventData {message = "Cannot downgrade or re-install firmware", severity = EventSeverity.Error}
            },
            {
                OTAEventType.CANNOT_READ_FILE,
                new EventData {message = "Cannot read firmware file", severity = EventSeverity.Error}
            },
            {
                OTAEventType.CANNOT_WRITE_DATA,
                new EventData {message = "Cannot write firmware data to device", severity = EventSeverity.Error}
            },
            {
                OTAEventType.CANNOT_BOOT_IN_DFU_MODE,
                new EventData {message = "Cannot boot device in DFU mode", severity = EventSeverity.Error}
            },
            {
                OTAEventType.CANNOT_BOOT_IN_NON_DFU_MODE,
                new EventData {message = "Cannot boot device in non DFU mode", severity = EventSeverity.Error}
            },
            {
                OTAEventType.CANNOT_UPDATE,
                new EventData {message = "Cannot update firmware of device", severity = EventSeverity.Error}
            }
        };
    }

    #endregion
}
