/*
 * Lets a router or application process send one-byte commands, some followed by little-endian
 * integer payloads, over a local named pipe. Init creates the single process-wide instance, or
 * installs one obtained elsewhere, and Current exposes it. The constructor opens the pipe and
 * immediately announces the process id. Every public command takes syncRoot, so a command byte,
 * its payload and any reply byte read back stay together. When the pipe could not be opened, or
 * after CleanUp has closed it, writes do nothing and queries return fixed defaults.
 */
namespace GaltaVan.LabAssistant.WatchDog {

    using System;
    using System.IO;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Lifetime;
    using System.Timers;

    using Microsoft.Win32;
    using Microsoft.Win32.SafeHandles;

    using GaltaVan.LabAssistant;
    using GaltaVan.WinInterop;

    public sealed class SystemControl: MarshalByRefObject {
        private FileStream pipe;
        /// <summary>
        /// The Write overloads do not lock on their own, so callers must hold syncRoot. The
        /// constructor is the exception, since it runs before the instance is published.
        /// </summary>
        private object syncRoot = new object();
        private static SystemControl current;

        private SystemControl(ClientType clientType) {
            string pipeName;

            // Only Router and Application have a pipe; any other ClientType throws before a handle
            // is opened.
            if (clientType == ClientType.Router)
                pipeName = "\\\\.\\pipe\\RouterSystemControlPipe";
            else if (clientType == ClientType.Application)
                pipeName = "\\\\.\\pipe\\ApplicationSystemControlPipe";
            else throw new ArgumentException("Illegal clienType supplied");

            IntPtr handle = Kernel.CreateFile(pipeName,
                unchecked((int)0xC0000000),
                0, IntPtr.Zero, (int)FileMode.Open, 0x80, IntPtr.Zero);

            // On failure, only an error line is written and pipe stays null, which turns the whole
            // object into a no-op instead of throwing.
            if (handle != WinBase.INVALID_HANDLE_VALUE) {
                // Passing true gives the SafeFileHandle ownership, so closing the FileStream also
                // releases the native handle.
                SafeFileHandle file = new SafeFileHandle(handle, true);
                pipe = new FileStream(file, FileAccess.ReadWrite);

                // Handshake: command 28, followed by the current process id, is sent before Init
                // publishes the instance.
                Write((byte)28);
                Write(Kernel.GetCurrentProcessId());
            }
            else
                Console.Error.WriteLine("Failed to open SystemControl pipe");

        }

        /// <summary>
        /// Only one initialization is allowed per process; a second call through either overload
        /// throws InvalidOperationException.
        /// </summary>
        public static void Init(ClientType clientType) {
            if (current != null)
                throw new InvalidOperationException("Cannot initialize SystemControl twice.");
            current = new SystemControl(clientType);
        }

        /// <summary>
        /// This installs an instance created elsewhere, such as a remoting proxy, since the class
        /// derives from MarshalByRefObject; no pipe is opened here.
        /// </summary>
        public static void Init(SystemControl remoteControl) {
            if (current != null)
                throw new InvalidOperationException("Cannot initialize SystemControl twice.");
            current = remoteControl;
        }

        public static SystemControl Current {
            get {
                return current;
            }
        }

        public override object InitializeLifetimeService() {
            // Make sure that the lifetimeservice never expires.
            return null;
        }

        private void Write(byte cmd) {
            if (pipe != null) {
                pipe.WriteByte(cmd);
                pipe.Flush();
            }
        }

        /// <summary>
        /// Writes all eight bytes, least significant first; for example, 0x0102 goes out as 02 01
        /// 00 00 00 00 00 00.
        /// </summary>
        private void Write(long value) {
            if (pipe != null) {
                pipe.WriteByte((byte)(value & 0xFF));
                pipe.WriteByte((byte)((value >> 8) & 0xFF));
                pipe.WriteByte((byte)((value >> 16) & 0xFF));
                pipe.WriteByte((byte)((value >> 24) & 0xFF));
                pipe.WriteByte((byte)((value >> 32) & 0xFF));
                pipe.WriteByte((byte)((value >> 40) & 0xFF));
                pipe.WriteByte((byte)((value >> 48) & 0xFF));
                pipe.WriteByte((byte)((value >> 56) & 0xFF));
                pipe.Flush();
            }
        }

        /// <summary>
        /// Writes four bytes, least significant first, so 256 is sent as 00 01 00 00.
        /// </summary>
        private void Write(int value) {
            if (pipe != null) {
                pipe.WriteByte((byte)(value & 0xFF));
                pipe.WriteByte((byte)((value >> 8) & 0xFF));
                pipe.WriteByte((byte)((value >> 16) & 0xFF));
                pipe.WriteByte((byte)((value >> 24) & 0xFF));
                pipe.Flush();
            }
        }

        // The ShutDowns are not aimed at the Router.
        // This is how the Application Tells the Watchdog what to do
        // when it has closed down.
        public void CleanUp(ShutDownAction action) {
            // An unknown action throws before anything is written and leaves the pipe open.
            // Otherwise the reply byte is awaited, then the pipe is closed and nulled, so every
            // later call is a no-op or returns its default.
            lock (syncRoot) {
                if (pipe != null) {
                    switch (action) {
                    case ShutDownAction.PowerOff:
                        Write((byte)26);
                        break;

                    case ShutDownAction.Restart:
                        Write((byte)33);
                        break;

                    case ShutDownAction.Exit:
                        Write((byte)25);
                        break;

                    default:
                        throw new ArgumentException("", nameof(action));
                    }
                    // Wait for reply from watchdog.
                    pipe.ReadByte();
                    pipe.Close();
                    pipe = null;
                }
            }
        }

        public void startBeep() {
            lock (syncRoot)
                Write((byte)0);
        }

        public void stopBeep() {
            lock (syncRoot)
                Write((byte)1);
        }

        public void powerDown() {
            lock (syncRoot)
                Write((byte)2);
        }

        public void powerDownWithDelay() {
            lock (syncRoot)
                Write((byte)3);
        }

        public bool getShutDownWanted() {
            lock (syncRoot) {
                if (pipe != null) {
                    Write((byte)4);
                    // ReadByte returns -1 at end of stream; that, or any value other than 0 or 1,
                    // falls through to false.
                    int value = pipe.ReadByte();
                    if (value == 1)
                        return true;
                    else if (value == 0)
                        return false;

                    // Probably a broken pipe.
                }
                return false;
            }
        }

        public void resetShutDown() {
            lock (syncRoot) {
                Write((byte)5);
            }
        }

        public void setWaitLed(bool value) {
            lock (syncRoot) {
                if (value)
                    Write((byte)6);
                else
                    Write((byte)7);
            }
        }

        public void setOkLed(bool value) {
            lock (syncRoot) {
                if (value)
                    Write((byte)8);
                else
                    Write((byte)9);
            }
        }

        public void setWarningLed(bool value) {
            lock (syncRoot) {
                if (value)
                    Write((byte)10);
                else
                    Write((byte)11);
            }
        }

        public void setMonitorPower(bool value) {
            lock (syncRoot) {
                if (value)
                    Write((byte)12);
                else
                    Write((byte)13);
            }
        }

        public void setPumpPower(bool value) {
            lock (syncRoot) {
                if (value)
                    Write((byte)16);
                else
                    Write((byte)17);
            }
        }

        public void setElectronicsPower(bool value) {
            lock (syncRoot) {
                if (value)
                    Write((byte)14);
                else
                    Write((byte)15);
            }
        }

        public void resetModule(int module) {
            lock (syncRoot) {
                // Modules 0 to 5 map to bytes 18 to 23, so module 2 sends 20; any other number is
                // ignored without error.
                if (module >= 0 && module < 6)
                    Write((byte)(18 + module));
            }
        }

        public void ReportRouterStarted() {
            lock (syncRoot) {
                // Do nothing, this is done in the constructor
            }
        }

        public void checkPoint() {
            lock (syncRoot) {
                Write((byte)24);
            }
        }

        public void SetChannelLeds(long leds) {
            lock (syncRoot) {
                // The mask is inverted before it is sent. leds = 1 becomes ~1 =
                // 0xFFFFFFFFFFFFFFFE, which goes out as FE FF FF FF FF FF FF FF.
                Write((byte)27);
                Write(~leds);
            }
        }

        public void ReportFailure(ThermostatServerFailure serverFailure, bool retry) {
            lock (syncRoot) {
                Write((byte)29);
                Write((int)serverFailure);
                // retry ? 1 : 0 is an int, so the flag takes four bytes, not one.
                Write(retry ? 1 : 0);
            }
        }

        public void ReportLastShutDownCause(ThermostatModuleFailure moduleFailure) {
            lock (syncRoot) {
                // Sends command 30 followed by the failure code as a four-byte int.
                Write((byte)30);
                Write((int)moduleFailure);
            }
        }

        public ShutDownType GetLastShutDownType() {
            lock (syncRoot) {
                if (pipe != null) {
                    Write((byte)31);
                    // The reply byte is cast straight to ShutDownType; with no pipe, the answer is
                    // always Normal.
                    return (ShutDownType)pipe.ReadByte();
                }
                else
                    return ShutDownType.Normal;
            }
        }

        public bool GetDisableWatchdog() {
            lock (syncRoot) {
                if (pipe != null) {
                    Write((byte)32);
                    // Any nonzero reply means true; without a pipe, the result is false.
                    return (pipe.ReadByte() != 0);
                }
                else
                    return false;
            }
        }

        public bool UseLocalSecurityService {
            get {
                // Reads HKLM independently of the pipe and lock. Only an int value counts, so a
                // missing key, a missing value or a value of another type all read as false.
                using (RegistryKey wdKey = Registry.LocalMachine.OpenSubKey("Software\\GaltaVan\\LabAssistant\\WatchDog")) {
                    if (wdKey != null) {
                        object value = wdKey.GetValue("UseLocalSecurityService", null);

                        if (value is int)
                            return (int)value != 0;
                    }
                }

                return false;
            }

            set {
                // CreateSubKey opens or creates the key before 1 or 0 is stored. This needs write
                // access to HKLM and throws without it.
                using (RegistryKey wdKey = Registry.LocalMachine.CreateSubKey("Software\\GaltaVan\\LabAssistant\\WatchDog")) {
                    wdKey.SetValue("UseLocalSecurityService", value ? 1 : 0);
                }
            }
        }
    }

}
