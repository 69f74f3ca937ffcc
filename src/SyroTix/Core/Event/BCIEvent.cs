using System.Collections.Generic;

namespace SyroTix.Core.Event
{
    /**
     * Abstraction of BCI, Unity and EventManager side errors.
     */
    public class BCIEvent : EventBase<BCIEvent.BCIEventType>
    {
        /// <summary>
        /// The int is cast to the enum without a range check, so any code missing from dict makes
        /// the lookup throw KeyNotFoundException instead of building an event.
        /// </summary>
        public BCIEvent(int value) : base(EventFamily.BCI, (BCIEventType) value)
        {
            // Severity comes only from the table below; the enum's doc comments do not affect it.
            Severity = dict[(BCIEventType) value].severity;
        }

        /// <summary>
        /// The family argument is stored as given, so an event can carry a family other than BCI
        /// while its codes and messages still come from the BCI table.
        /// </summary>
        public BCIEvent(EventFamily family, int value) : base(family, (BCIEventType) value)
        {
            Severity = dict[(BCIEventType) value].severity;
        }

        public BCIEvent(BCIEventType value) : base(EventFamily.BCI, value)
        {
            Severity = dict[value].severity;
        }

        /// <summary>
        /// Unlike the base ToString, this returns the table message. Like the constructors, it
        /// throws for a value that is not in dict.
        /// </summary>
        public override string ToString()
        {
            return dict[Value].message ?? "";
        }

        /// <summary>
        /// Status codes count up from int.MinValue and error codes count up from 1, so IsError in
        /// EventBase&lt;T&gt; holds exactly for the positive values. OK is 0 and is not an error.
        /// </summary>
        public enum BCIEventType
        {
            /// <summary>
            /// No error
            /// </summary>
            OK,

            // --- REQUEST ACTIVATION ---
            /// <summary>
            /// Calibration has been launched
            /// </summary>
            CALIBRATION_STARTED = int.MinValue,

            /// <summary>
            /// Calibration is active
            /// </summary>
            CALIBRATION_ACTIVE = -2147483647,

            /// <summary>
            /// Calibration is inactive
            /// </summary>
            CALIBRATION_INACTIVE = -2147483646,

            /// <summary>
            /// Calibration is stopped (success).
            /// </summary>
            CALIBRATION_STOPPED = -2147483645,

            /// <summary>
            /// Acquisition device has established good contacts
            /// </summary>
            GOOD_CONTACT = -2147483644,

            /// <summary>
            /// BCI is up and running
            /// </summary>
            RUNNING = -2147483643,

            /// <summary>
            /// Acquisition device lost stable contacts
            /// </summary>
            BAD_CONTACT = -2147483642,

            /// <summary>
            /// END_NO_ERROR and END_ERROR mark the end of each range and have no dict entry, so
            /// constructing an event with either one throws.
            /// </summary>
            END_NO_ERROR = -2147483641,

            // --- ERROR CODES ---
            /// <summary>
            /// A voluntary action or an unknown error aborted calibration
            /// </summary>
            CALIBRATION_ABORTED = 1,

            /// <summary>
            /// An unknown error occurred inner calibration
            /// </summary>
            CALIBRATION_ERROR = 2,

            /// <summary>
            /// An unknown error occurred inner decoding
            /// </summary>
            DECODING_ERROR = 3,

            /// <summary>
            /// Too many acquisition data has been lost
            /// </summary>
            GAP_DETECTED = 4,

            /// <summary>
            /// Invalid configuration
            /// </summary>
            INVALID_CONFIGURATION = 5,

            /// <summary>
            /// Cannot start decoding because no trained model matches with selected scene
            /// </summary>
            NO_TRAINED_MODEL = 6,

            /// <summary>
            /// Some acquisition data has been dropped due to overflow
            /// </summary>
            OVERRUN_DETECTED = 7,

            /// <summary>
            /// Terms must be accepted to use SyroTix Software
            /// </summary>
            TERMS_MUST_BE_ACCEPTED = 8,

            /// <summary>
            /// Selected scene does not exist in configuration
            /// </summary>
            UNDEFINED_SCENE = 9,

            /// <summary>
            /// Unknown BCI error
            /// </summary>
            UNKNOWN = 10,

            /// <summary>
            /// One past the last error code. A new error belongs just below this value, and it also
            /// needs a dict entry.
            /// </summary>
            END_ERROR = 11
        }

        /// <summary>
        /// This table is the single source of each event's severity and message, and every real
        /// enum member needs an entry. BAD_CONTACT is a Warning, yet its value is negative, so
        /// IsError still returns false for it.
        /// </summary>
        private static readonly Dictionary<BCIEventType, EventData> dict = new Dictionary<BCIEventType, EventData>
        {
            {BCIEventType.OK, new EventData {message = "No error", severity = EventSeverity.Status}},

            // REQUEST ACTIVATION
            {
                BCIEventType.CALIBRATION_STARTED,
                new EventData {message = "Calibration is started", severity = EventSeverity.Status}
            },
            {
                BCIEventType.CALIBRATION_ACTIVE,
                new EventData {message = "Calibration is active", severity = EventSeverity.Status}
            },
            {
                BCIEventType.CALIBRATION_INACTIVE,
                new EventData {message = "Calibration is inactive", severity = EventSeverity.Status}
            },
            {
                BCIEventType.CALIBRATION_STOPPED,
                new EventData {message = "Calibration is stopped", severity = EventSeverity.Status}
            },
            {
                BCIEventType.GOOD_CONTACT,
                new EventData {message = "Acquisition device has established good contacts", severity = EventSeverity.Status}
            },
            {BCIEventType.RUNNING, new EventData {message = "BCI is up and running", severity = EventSeverity.Status}},
            {
                BCIEventType.BAD_CONTACT,
                new EventData {message = "Acquisition device lost stable contacts", severity = EventSeverity.Warning}
            },

            // ERRORS
            {
                BCIEventType.CALIBRATION_ABORTED,
                new EventData {message = "A voluntary action or an unknown error aborted calibration", severity = EventSeverity.Error}
            },
            {
                BCIEventType.CALIBRATION_ERROR,
                new EventData {message = "An unknown error occurred inner calibration", severity = EventSeverity.Error}
            },
            {
                BCIEventType.DECODING_ERROR,
                new EventData {message = "An unknown error occurred inner decoding", severity = EventSeverity.Error}
            },
            {
                BCIEventType.GAP_DETECTED,
                new EventData {message = "Too many acquisition data has been lost", severity = EventSeverity.Error}
            },
            {
                BCIEventType.INVALID_CONFIGURATION,
                new EventData {message = "Invalid configuration", severity = EventSeverity.Error}
            },
            {
                BCIEventType.NO_TRAINED_MODEL,
                new EventData {message = "Cannot start decoding because no trained model matches with selected scene", severity = EventSeverity.Error}
            },
            {
                BCIEventType.OVERRUN_DETECTED,
                new EventData {message = "Some acquisition data has been dropped due to overflow", severity = EventSeverity.Error}
            },
            {
                BCIEventType.TERMS_MUST_BE_ACCEPTED,
                new EventData {message = "Terms must be accepted to use SyroTix Software", severity = EventSeverity.Error}
            },
            {
                BCIEventType.UNDEFINED_SCENE,
                new EventData {message = "Selected scene does not exist in configuration", severity = EventSeverity.Error}
            },
            {BCIEventType.UNKNOWN, new EventData {message = "Unknown BCI error", severity = EventSeverity.Error}}
        };
    }
}
