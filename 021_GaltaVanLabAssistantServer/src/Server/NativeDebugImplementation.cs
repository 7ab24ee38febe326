/*
 * Brings log messages from the native server library into managed logging. Start creates a
 * low-priority timer. On each tick, messages are pulled one at a time until the native side
 * reports none left. Each message is turned into a string, its line breaks become spaces, and it
 * goes to the logger method for its native level. Stop only disables the timer, and DbgEnabled
 * forwards a flag to the native library.
 */
using System;
using System.Runtime.InteropServices;

using GaltaVan.Util;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Server.Server
{
    public class NativeDebugImplementation
    {
        static private readonly GaltaVan.Diagnostics.IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(NativeDebugImplementation));

        /// <summary>
        /// The same constant sizes both scratch buffers and is also passed to the timer in Start.
        /// </summary>
        const int BufferSize = 1000;
        /// <summary>
        /// Scratch buffers are reused by every poll, not allocated per message.
        /// </summary>
        static private byte[] tmpNativeByteArray = new byte[BufferSize];
        static private char[] tmpCharArray = new char[BufferSize];

        [DllImport("NativeGaltaVanLAServer")]
        [System.Security.SuppressUnmanagedCodeSecurity]
        [return: MarshalAs(UnmanagedType.I4)]
        extern static private int Debug_GetNextDebugMessage([Out] byte[] destinationBuffer, [MarshalAs(UnmanagedType.I4)] int bufferSize ,
            [Out] out int logLevel);

        [DllImport("NativeGaltaVanLAServer")]
        [System.Security.SuppressUnmanagedCodeSecurity]
        extern static private void Debug_SetDbgPrintEnabled([MarshalAs(UnmanagedType.Bool)]bool enabled);

        private const int NativeLogLevel_Debug = 0;
        private const int NativeLogLevel_Info = 1;
        private const int NativeLogLevel_Warn = 2;
        private const int NativeLogLevel_Error = 3;
        private const int NativeLogLevel_Fatal = 4;
        
        static private GaltaVan.Util.ScheduledTimer idleDebugPrintTimer;

        static private ILogger logger = new GroupLogger(LoggerManager.GetLogger(typeof(NativeDebugImplementation)));

        static public void Start()
        {
            // Start must run before Stop, because Stop uses the timer created here.
            idleDebugPrintTimer = new GaltaVan.Util.ScheduledTimer(TimerScheduler.LowPriority, new EventHandler(idleDebugPrintTimer_Tick), BufferSize);
            idleDebugPrintTimer.Enabled = true;
        }

        static public void Stop()
        {
            idleDebugPrintTimer.Enabled = false;
        }

        static public bool DbgEnabled
        {
            set
            {
                Debug_SetDbgPrintEnabled(value);
            }
        }

        static private void PollDebugMessages()
        {
            for (;;)
            {
                int logLevel;
                // Returns the message length in bytes; a negative value ends the loop.
                int msgSize = Debug_GetNextDebugMessage(tmpNativeByteArray, tmpNativeByteArray.Length, out logLevel);
                if (msgSize < 0)
                    break; // Buffer is empty

                // Each byte is widened to a char by value, so the bytes 0x48 0x69 0x0A become
                // "Hi\n".
                for (int i = 0; i < msgSize; i++)
                {
                    tmpCharArray[i] = (char)tmpNativeByteArray[i];
                }

                String s = new String(tmpCharArray, 0, msgSize);
                // Line breaks are replaced with spaces so each message stays on one log line; the
                // "Hi\n" example becomes "Hi ".
                int k = s.IndexOf('\n');
                if (k >= 0)
                {
                    s = s.Replace('\n', ' ');
                }

                // Native levels 0 to 4 map to Debug through Fatal.
                switch (logLevel)
                {
                    case NativeLogLevel_Debug:
                        logger.Debug(s);
                        break;
                    case NativeLogLevel_Info:
                        logger.Info(s);
                        break;
                    case NativeLogLevel_Warn:
                        logger.Warn(s);
                        break;
                    case NativeLogLevel_Error:
                        logger.Error(s);
                        break;
                    case NativeLogLevel_Fatal:
                        logger.Fatal(s);
                        break;
                    default:
                        // Discard messages with unknown log levels
                        break;
                }
            }
        }

        static private void idleDebugPrintTimer_Tick(object sender, EventArgs e)
        {
            // Exceptions are logged here and not rethrown, so a failed poll does not escape the
            // timer callback and the next tick polls again.
            try
            {
                PollDebugMessages();
            }
            catch (Exception ex)
            {
                dbgLogger.Error("Exception on poll of debug messages", ex);
            }
        }
    }
}
