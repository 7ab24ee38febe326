/*
 * Shared constants for system control: a window message number, a window name, two local named
 * pipe paths, and a protocol of one-byte request codes. The codes run from 0 to 33, with 18
 * through 23 set aside as a module reset range.
 */
namespace GaltaVan.LabAssistant.WatchDog
{
    public class SystemControlCommon
    {
        //-------------------------------------------------------------------------
        // Windows messages
        public const int WM_SHUTDOWN_APPLICATION = (0x0400 + 0x0400);  // WM_USER + 0x400
        //-------------------------------------------------------------------------
        // Windows data
        public const string APPLICATION_WINDOW_NAME = "EmbeddedLabAssistant";
        //-------------------------------------------------------------------------
        // Named pipe data
        internal const string ROUTER_PIPE_NAME = "\\\\.\\pipe\\RouterSystemControlPipe";
        /// <summary>
        /// The backslashes are escaped in source; the runtime value is the local-machine named pipe
        /// form \\.\pipe\ followed by the pipe name.
        /// </summary>
        internal const string APPLICATION_PIPE_NAME = "\\\\.\\pipe\\ApplicationSystemControlPipe";
        //-------------------------------------------------------------------------
        // SystemControl protocoll
        // Requests
        internal const byte SC_CMD_START_BEEP = 0;
        /// <summary>
        /// Every request code fits in one byte and no two named codes share a value, so a single
        /// byte identifies the request.
        /// </summary>
        internal const byte SC_CMD_STOP_BEEP = 1;
        internal const byte SC_CMD_POWER_DOWN = 2;
        internal const byte SC_CMD_POWER_DOWN_WITH_DELAY = 3;
        internal const byte SC_CMD_GET_SHUTDOWN = 4;
        internal const byte SC_CMD_RESET_SHUTDOWN = 5;
        internal const byte SC_CMD_WAIT_LED_ON = 6;
        internal const byte SC_CMD_WAIT_LED_OFF = 7;
        internal const byte SC_CMD_OK_LED_ON = 8;
        internal const byte SC_CMD_OK_LED_OFF = 9;
        internal const byte SC_CMD_WARNING_LED_ON = 10;
        internal const byte SC_CMD_WARNING_LED_OFF = 11;
        internal const byte SC_CMD_MONITOR_ON = 12;
        internal const byte SC_CMD_MONITOR_OFF = 13;
        internal const byte SC_CMD_ELECTRONICS_ON = 14;
        internal const byte SC_CMD_ELECTRONICS_OFF = 15;
        internal const byte SC_CMD_PUMP_ON = 16;
        internal const byte SC_CMD_PUMP_OFF = 17;
        /// <summary>
        /// FIRST and LAST bound a range of six codes, 18 to 23. The four codes in between have no
        /// constants of their own, and CHECKPOINT continues at 24.
        /// </summary>
        internal const byte SC_CMD_RESET_MODULE_FIRST = 18;
        internal const byte SC_CMD_RESET_MODULE_LAST = 23;
        internal const byte SC_CMD_CHECKPOINT = 24;
        internal const byte SC_CMD_EXIT = 25;
        internal const byte SC_CMD_POWER_OFF_SYSTEM = 26;
        internal const byte SC_CMD_SET_CHANNEL_LEDS = 27;
        internal const byte SC_CMD_SET_PROCESS_ID = 28;
        internal const byte SC_CMD_THERMOSTAT_SERVER_FAILURE = 29;
        internal const byte SC_CMD_THERMOSTAT_MODULE_FAILURE = 30;
        internal const byte SC_CMD_GET_LAST_SHUTDOWN_TYPE = 31;
        internal const byte SC_CMD_GET_DISABLE_WATCHDOG = 32;
        /// <summary>
        /// RESTART is the highest code, 33.
        /// </summary>
        internal const byte SC_CMD_RESTART = 33;
    }
}
