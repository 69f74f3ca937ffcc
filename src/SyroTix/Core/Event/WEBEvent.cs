/*
 * Turns a web-side code into an event with a severity and a message, using the same cast, base
 * call and static dict lookup as the other event families. OK is 0, the two status codes sit at
 * int.MinValue and int.MinValue + 1, and error codes run from 1 to 9.
 */
using System.Collections.Generic;

namespace SyroTix.Core.Event
{
    /// <summary>
    /// Abstraction of WEB side errors
    /// </summary>
    public class WEBEvent : EventBase<WEBEvent.WEBEventType>
    {
        /// <summary>
        /// Used by EventFactory.Create for the WEB family. For example 8 becomes PAGE_NOT_FOUND
        /// with Error severity, while 10 (END_ERROR) or -2147483646 (END_NO_ERROR) throws
        /// KeyNotFoundException.
        /// </summary>
        public WEBEvent(int value) : base(EventFamily.WEB, (WEBEventType) value)
        {
            Severity = dict[(WEBEventType) value].severity;
        }

        /// <summary>
        /// Reads the code as a WEB type but tags the event with the given family.
        /// </summary>
        public WEBEvent(EventFamily family, int value) : base(family, (WEBEventType) value)
        {
            Severity = dict[(WEBEventType) value].severity;
        }

        public WEBEvent(WEBEventType value) : base(EventFamily.WEB, value)
        {
            Severity = dict[value].severity;
        }

        public override string ToString()
        {
            // Returns the message for Value, or an empty string if that entry's message is null.
            // For example NO_INTERNET_CONNECTION reads "Not connected to web".
            return dict[Value].message ?? "";
        }

        /// <summary>
        /// These numbers reuse those of other families. CONNECTED equals BLEEventType.CONNECTED,
        /// and 1 is also BCIEventType.CALIBRATION_ABORTED, so a code only has meaning together with
        /// its family.
        /// </summary>
        public enum WEBEventType
        {
            /// <summary>
            /// No error
            /// </summary>
            OK,

            //STATUS
            /// <summary>
            /// Connected to web server
            /// </summary>
            CONNECTED = int.MinValue,

            /// <summary>
            /// Not connected to internet
            /// </summary>
            NO_INTERNET_CONNECTION = -2147483647,

            /// <summary>
            /// One past the last status code, int.MinValue + 2. It is not in dict.
            /// </summary>
            END_NO_ERROR = -2147483646,

            //ERROR
            /// <summary>
            /// Web operation has not completed
            /// </summary>
            NOT_COMPLETED = 1,

            /// <summary>
            /// Invalid connection arguments (url, ..)
            /// </summary>
            INVALID_ARGUMENTS = 2,

            /// <summary>
            /// Could not connect to web server
            /// </summary>
            COULD_NOT_CONNECT = 3,

            /// <summary>
            /// Could not connect to web server (timed out)
            /// </summary>
            CONNECTION_TIMED_OUT = 4,

            /// <summary>
            /// Session already exists
            /// </summary>
            SESSION_ALREADY_EXISTS = 5,

            /// <summary>
            /// Session not ready
            /// </summary>
            SESSION_NOT_READY = 6,

            /// <summary>
            /// Unable to parse html response
            /// </summary>
            PARSE_HTML_ERROR = 7,
            
            /// <summary>
            /// 404 error 
            /// </summary>
            PAGE_NOT_FOUND = 8,

            /// <summary>
            /// Unknown error
            /// </summary>
            UNKNOWN = 9,

            /// <summary>
            /// One past the last error code, 9. It is not in dict.
            /// </summary>
            END_ERROR = 10
        }

        #region Private members

        /// <summary>
        /// NO_INTERNET_CONNECTION is the only status with Warning severity, and every positive code
        /// maps to Error.
        /// </summary>
        private static readonly Dictionary<WEBEventType, EventData> dict = new Dictionary<WEBEventType, EventData>
        {
            {WEBEventType.OK, new EventData {message = "No error", severity = EventSeverity.Status}},

            {
                WEBEventType.CONNECTED,
                new EventData {message = "Connected to web server", severity = EventSeverity.Status}
            },
            {
                WEBEventType.NO_INTERNET_CONNECTION,
                new EventData {message = "Not connected to web", severity = EventSeverity.Warning}
            },
            {
                WEBEventType.NOT_COMPLETED,
                new EventData {message = "Web operation has not completed", severity = EventSeverity.Error}
            },
            {
                WEBEventType.INVALID_ARGUMENTS,
                new EventData {message = "Invalid connection arguments (url, ..)", severity = EventSeverity.Error}
            },
            {
                WEBEventType.COULD_NOT_CONNECT,
                new EventData {message = "Could not connect to web server", severity = EventSeverity.Error}
            },
            {
                WEBEventType.CONNECTION_TIMED_OUT,
                new EventData {message = "Could not connect to web server. Timed out", severity = EventSeverity.Error}
            },
            {
                WEBEventType.SESSION_ALREADY_EXISTS,
                new EventData {message = "Session already exists", severity = EventSeverity.Error}
            },
            {
                WEBEventType.SESSION_NOT_READY,
                new EventData {message = "Session is not ready", severity = EventSeverity.Error}
            },
            {
                WEBEventType.PARSE_HTML_ERROR,
                new EventData {message = "Unable to parse html response", severity = EventSeverity.Error}
            },
            {
                WEBEventType.PAGE_NOT_FOUND,
                new EventData {message = "Page not found (404 error)", severity = EventSeverity.Error}
            },
            {
                WEBEventType.UNKNOWN,
                new EventData {message = "Unknown error", severity = EventSeverity.Error}
            }
        };

        #endregion
    }
}
