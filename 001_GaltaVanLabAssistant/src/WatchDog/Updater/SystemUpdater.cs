/*
 * Drives a remote system over one TCP connection by sending numbered commands. Each command
 * carries length-prefixed UTF-16 strings, Int32 values or raw file bytes, and the remote side
 * answers with a status byte that is followed by a Win32 error code on failure. Every operation
 * runs as an Action on a stack that one thread owns at a time, and StartAction and Action.End
 * report progress through StatusChanged. Failures unwind that stack through RaiseError until the
 * outermost action either throws or raises ErrorOccured. On top of this sit file and folder
 * transfer, remote commands, log and device-file downloads, version comparison, and the program
 * and partition-image update sequences, which the Begin methods queue on a pool thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.WatchDog.Updater
{
    /// <summary>
    /// One instance serves one host. The connection fields and the action stack belong to the
    /// instance, and lock(this) guards the stack together with its owning thread.
    /// </summary>
    public class SystemUpdater
    {
        // Constants
        private const int StdExecuteTimeout = 300000;  // 5 minutes

        private string hostName;
        /// <summary>
        /// The four connection fields are assigned together in Connect and set back to null
        /// together in Disconnect. Connected only tests client, so the reader and writer are
        /// assumed valid whenever client is not null.
        /// </summary>
        private TcpClient client;
        private System.Net.Sockets.NetworkStream clientStream;
        private BinaryWriter clientWriter;
        /// <summary>
        /// Both the reader and the writer wrap the same stream with Encoding.Unicode, so every char
        /// goes over the wire as two bytes, and the remote side must use the same framing.
        /// </summary>
        private BinaryReader clientReader;
        private bool needRestart = false;

        /// <summary>
        /// Set once by the static constructor. It is the local root under which the Embedded folder
        /// (Versions.txt, EmbeddedFiles.txt, WatchDog.exe and the bitmap) is read.
        /// </summary>
        private static readonly string baseFolder;
        private static readonly string dotNetFolder;
        /// <summary>
        /// The order of the names fixes the index of each program in the arrays built by
        /// ParseVersions and CheckVersions. A product name must equal one of these strings exactly,
        /// case included, or its version is dropped.
        /// </summary>
        private static readonly string[] EmbeddedPrograms =
            new string[] { "WatchDog", "LabAssistant", ".NET Framework" };

        /// <summary>
        /// One entry of the progress stack. End must be called on the topmost action only, because
        /// EndAction rejects any other.
        /// </summary>
        public class Action
        {
            private SystemUpdater owner;
            private string text;
            private CancelInvoker cancelInvoker;
            /// <summary>
            /// True when the stack was empty as the action was created. RaiseError uses it to
            /// decide between reporting the error and rethrowing it to an enclosing action.
            /// </summary>
            private bool firstAction;

            internal Action(SystemUpdater owner, string text, bool firstAction, CancelInvoker cancelInvoker)
            {
                this.owner = owner;
                this.text = text;
                this.firstAction = firstAction;
                this.cancelInvoker = cancelInvoker;
            }

            /// <summary>
            /// Pops this action and publishes endText as the last status line; see EndAction for
            /// the ordering rule.
            /// </summary>
            public void End(string endText)
            {
                owner.EndAction(this, endText);
            }

            internal string Text
            {
                get { return text; }
            }

            internal bool FirstAction
            {
                get { return firstAction; }
            }
        }

        /// <summary>
        /// Carries a failure up through nested actions. It keeps the original exception and the
        /// text of the innermost action that failed, so the outermost handler can report which step
        /// actually broke.
        /// </summary>
        public class ActionException : ApplicationException
        {
            internal Exception actualException;
            internal string actionText;

            internal ActionException(Exception actualException, string actionText)
                : base("Action failed: " + actualException.Message, actualException)
            {
                this.actualException = actualException;
                this.actionText = actionText;
            }
        }

        /// <summary>
        /// Used as a stack: StartAction appends, EndAction removes the last entry, and RaiseError
        /// removes from the end downward. Index 0 is the outermost action of the running sequence.
        /// </summary>
        private ArrayList actions = new ArrayList();
        public event SystemUpdaterStatusEventHandler StatusChanged;
        public event SystemUpdaterErrorEventHandler ErrorOccured;
        public event EventHandler UpdateCompleted;


        /// <summary>
        /// Matters only for failures of an outermost action. Nested failures are always rethrown,
        /// whatever this value is.
        /// </summary>
        private bool throwActionException = true;

        /// <summary>
        /// The thread that started the current sequence. It is null when no sequence runs, and it
        /// is reset by EndAction or RaiseError when the stack empties.
        /// </summary>
        private Thread actionsThread = null;

        private LogFile _log =
            new LogFile(LogFile.GetLogPath(), LogFile.Clobber(), LogFile.GetLogLevel());

        public SystemUpdater(string hostName)
        {
            this.hostName = hostName;
        }

        // Event invokers

        protected virtual void OnStatusChanged(SystemUpdaterStatusEventArgs e)
        {
            // StartAction and EndAction call this while holding lock(this), so handlers run on the
            // action thread with the updater's lock held.
            if (StatusChanged != null)
                StatusChanged(this, e);
        }

        protected virtual void OnErrorOccured(SystemUpdaterErrorEventArgs e)
        {
            if (ErrorOccured != null)
            {
                ErrorOccured(this, e);
            }
        }

        protected virtual void OnUpdateCompleted(EventArgs e)
        {
            if (UpdateCompleted != null)
            {
                UpdateCompleted(this, e);
            }
        }

        /// <summary>
        /// Every catch block in this class funnels its failure here. For an outermost action the
        /// failure is reported or thrown and the whole sequence is dropped. For a nested action the
        /// stack is unwound to that action and an ActionException is thrown to the enclosing catch.
        /// </summary>
        private void RaiseError(Exception e, Action action)
        {
            lock (this)
            {
                // Outermost case: the sequence is over, so the failure is delivered to the caller
                // of the public method or to ErrorOccured.
                if (action.FirstAction)
                {
                    string actionText;

                    // When the failure bubbled up from a nested action, the inner exception and
                    // the innermost action text are reported instead of this action's own text.
                    // For example, an IOException inside CheckVersions during RunUpdater reports
                    // "Checking versions..." rather than the empty RunUpdater text.
                    if (e is ActionException)
                    {
                        actionText = ((ActionException)e).actionText;
                        e = ((ActionException)e).actualException;
                    }
                    else
                    {
                        actionText = action.Text;
                    }

                    // Clearing the stack ends the sequence, so the owning thread is released too.
                    actions.Clear();
                    actionsThread = null;

                    _log.LogError("SystemUpdater.cs", "RaiseError", 

                                    String.Format("****************FirstAction ExceptionMessage = {0}",
                                        e.Message)
                                  );

                    _log.LogError("SystemUpdater.cs", "RaiseError",

                                    String.Format("****************FirstAction ActionText = {0}",
                                        actionText)
                                  );


                    // With ThrowActionException false the method returns normally after raising
                    // ErrorOccured, so callers continue past RaiseError. That is why some methods
                    // then return null, 0 or -1.
                    if (throwActionException)
                    {
                        throw new ActionException(e, actionText);
                    }
                    else
                    {
                        OnErrorOccured(new SystemUpdaterErrorEventArgs(e, actionText));
                    }
                }
                else
                {
                    // Pops from the top down to and including the failing action. Entries above it
                    // are actions that were started but never ended because an exception passed
                    // through them, such as DeleteFolder or CreateFolderWithAttributes, which have
                    // no catch. Example: stack [RunUpdater, CopyFolder, CreateFolder] with
                    // CopyFolder failing removes CreateFolder, then CopyFolder.
                    for (int i = actions.Count; --i >= 0;)
                    {
                        bool foundAction = (actions[i] == action);
                        actions.RemoveAt(i);

                        if (foundAction)
                            break;
                    }

                    // An exception that is already an ActionException keeps the innermost action
                    // text; otherwise this action's text is attached now.
                    if (!(e is ActionException))
                    {
                        e = new ActionException(e, action.Text);
                    }

                    _log.LogError("SystemUpdater.cs", "RaiseError",

                                    String.Format("****************ExceptionMessage = {0}",
                                        e.Message)
                                   );

                    _log.LogError("SystemUpdater.cs", "RaiseError",

                                    String.Format("****************ActionText = {0}",
                                        action.Text)
                                   );

                    // Always thrown for nested actions, so the enclosing method's catch receives
                    // it and repeats this process one level up.
                    throw e;
                    
                }
            }
        }

        /// <summary>
        /// Pushes a new action and announces the full stack of action texts, outermost first,
        /// through StatusChanged. The cancellable flag is true only when a cancelInvoker is passed,
        /// and every call in this class passes null.
        /// </summary>
        public Action StartAction(string actionText, CancelInvoker cancelInvoker)
        {
            lock (this)
            {
                // The first action claims the calling thread. Starting an action from any other
                // thread while the stack is non-empty throws, so two sequences can never
                // interleave their commands on the connection.
                if (actionsThread == null)
                    actionsThread = Thread.CurrentThread;
                else if (actionsThread != Thread.CurrentThread)
                    throw new InvalidOperationException("Cannot initiate a new action sequence, when another one is running.");

                Action action = new Action(this, actionText, (actions.Count == 0), cancelInvoker);
                actions.Add(action);
                string[] actionTexts = new string[actions.Count];
                for (int i = 0; i < actions.Count; i++)
                {
                    actionTexts[i] = ((Action)actions[i]).Text;
                }

                // Example: with RunUpdater active, starting CheckVersions reports ["", "Checking
                // versions..."] with the cancel flag false.
                OnStatusChanged(new SystemUpdaterStatusEventArgs(actionTexts, cancelInvoker != null));
                return action;
            }
        }

        /// <summary>
        /// Pops the top action and reports the remaining texts with actionEndText appended as the
        /// last line. Emptying the stack ends the sequence.
        /// </summary>
        internal void EndAction(Action action, string actionEndText)
        {
            lock (this)
            {
                // Actions must end in reverse order of starting. Ending any action that is not on
                // top throws InvalidOperationException.
                if ((actions.Count == 0) || (actions[actions.Count - 1] != action))
                    throw new InvalidOperationException("Only the last action can be ended.");

                actions.Remove(action);
                string[] actionTexts = new string[actions.Count + 1];
                for (int i = 0; i < actions.Count; i++)
                {
                    actionTexts[i] = ((Action)actions[i]).Text;
                }

                // Example: ending CheckVersions under RunUpdater reports ["", "Versions
                // checked."], so the end text takes the place of the start text.
                actionTexts[actions.Count] = actionEndText;

                OnStatusChanged(new SystemUpdaterStatusEventArgs(actionTexts, false));
                // UpdateCompleted fires whenever an outermost action ends normally. This includes
                // a standalone Connect or CopyFile, not only a full update.
                if (actions.Count == 0)
                {
                    actionsThread = null;
                    OnUpdateCompleted(EventArgs.Empty);
                }
            }
        }

        public void CancelAction()
        {
        }

        public bool Cancelled
        {
            get { return false; }
        }

        public bool ThrowActionException
        {
            get { return throwActionException; }
            set { throwActionException = value; }
        }

        public bool UpdatingSystem
        {
            // True while any action is on the stack, whatever kind of operation it is.
            get { lock (this) return actions.Count > 0; }
        }

        public bool Connected
        {
            // Reports only whether a TcpClient object is held. It does not test whether the socket
            // is still open.
            get { lock (this) return (client != null); }
        }

        private void CheckConnected()
        {
            // Only some public methods call this. The remote-command and update-mode methods write
            // to clientWriter directly, and they fail with NullReferenceException when no
            // connection is held.
            if (!Connected)
                throw new InvalidOperationException("The updater has not been connected to the TAM III System");
        }

        public void Connect()
        {
            Connect(true);
        }

        /// <summary>
        /// Opens TCP port 25000 and wraps the stream in Unicode (UTF-16) readers and writers. With
        /// raiseError false, a failure is only logged: the action is ended, and client keeps
        /// whatever value it had before.
        /// </summary>
        public void Connect(bool raiseError)
        {
            // Each call opens a new TcpClient and replaces the connection fields without closing
            // earlier ones. Reconnect and ExecuteCommandWithRetries call Disconnect first for that
            // reason.
            Action action = StartAction(String.Format("Connecting to {0}...", hostName), null);

            _log.LogInfo("SystemUpdater.cs", "Connect",
                            String.Format("Connecting to {0}...", hostName));
            
            try
            {
                client = new TcpClient(hostName, 25000);
                clientStream = client.GetStream();
                clientWriter = new BinaryWriter(clientStream, Encoding.Unicode);
                clientReader = new BinaryReader(clientStream, Encoding.Unicode);

                action.End(String.Format("Connected to {0}.", hostName));

                _log.LogInfo("SystemUpdater.cs", "Connect",
                                String.Format("Connected to {0}.", hostName));
            }
            catch (Exception e)
            {
                // With raiseError true the failure follows the usual RaiseError rules; when
                // nested, that means an ActionException thrown to the caller. The log line below
                // runs only if RaiseError returned or raiseError was false.
                if (raiseError)
                    RaiseError(e, action);
                else
                    action.End(String.Format("Could not connect to {0}.", hostName));

                _log.LogInfo("SystemUpdater.cs", "Connect",
                                String.Format("Exception caught: {0}.", e.Message));
            }
        }


        /// <summary>
        /// The flag is not read. Each close is tried on its own, so a null or already broken
        /// reader, writer, stream or client does not stop the others, and the fields are cleared
        /// afterwards in every case.
        /// </summary>
        public void Disconnect(bool ignored)
        {
            Action action = StartAction(String.Format("Disconnecting from {0}...", hostName), null);

            _log.LogInfo("SystemUpdater.cs", "Disconnect",
                            String.Format("Disconnecting from {0}...", hostName));


            try
            {
                try
                {
                    clientReader.Close();
                }
                catch (Exception) { }

                try
                {
                    clientWriter.Close();
                }
                catch (Exception) { }

                try
                {
                    clientStream.Close();
                }
                catch (Exception) { }

                try
                {
                    client.Close();
                }
                catch (Exception) { }

                // Clearing client makes Connected false, which CheckConnected and
                // ExecuteCommandWithRetries depend on after a failed reconnection.
                clientReader = null;
                clientWriter = null;
                clientStream = null;
                client = null;

                action.End(String.Format("Disconnected from {0}.", hostName));

                _log.LogInfo("SystemUpdater.cs", "Disconnect",
                                String.Format("Disconnected from {0}...", hostName));
            }
            catch (Exception e)
            {
                // Failures here do not go through RaiseError, so Disconnect ends its action with a
                // failure text instead of throwing an ActionException. Fatal ones are first passed
                // to ExceptionManager.UnexpectedException.
                if (ExceptionManager.IsFatalException(e))
                {
                    ExceptionManager.UnexpectedException(e);
                }

                action.End(String.Format("Disconnect failed"));
                _log.LogError("SystemUpdater.cs", "Disconnect",
                                String.Format("Exception caught: {0}.", e.Message));
            }
        }


        public void Disconnect()
        {
            Disconnect(true);
        }

        /// <summary>
        /// Drops the connection, waits 2 s, then retries Connect every second until it succeeds.
        /// There is no limit on attempts, so this blocks for as long as the host refuses
        /// connections, which Restart and UpdateWatchDog rely on while the host reboots.
        /// </summary>
        public void Reconnect()
        {
            Action action = StartAction(String.Format("Reconnecting to {0}...", hostName), null);

            _log.LogInfo("SystemUpdater.cs", "Reconnect",
                            String.Format("Reconnecting from {0}...", hostName));

            try
            {
                // The argument is ignored by Disconnect; close errors are swallowed there anyway.
                Disconnect(false);

                Thread.Sleep(2000);

                bool connected = false;

                // Connect runs nested under Reconnect's action, so a socket failure reaches this
                // loop as an ActionException wrapping the SocketException. Any other failure is
                // rethrown and ends Reconnect through RaiseError.
                while (!connected)
                {
                    try
                    {
                        Connect();
                        connected = true;
                    }
                    catch (SocketException)
                    {

                    }
                    catch (ActionException e)
                    {
                        if (!(e.actualException is SocketException))
                            throw e;
                    }

                    if (!connected)
                        Thread.Sleep(1000);
                }

                action.End(String.Format("Reconnected to {0}.", hostName));

                _log.LogInfo("SystemUpdater.cs", "Reconnect",
                               String.Format("Reconnected from {0}...", hostName));
            }

            catch (Exception e)
            {
                RaiseError(e, action);

                _log.LogError("SystemUpdater.cs", "Reconnect",
                               String.Format("Exception caught: {0}.", e.Message));
            }
        }

        private bool forceUpdate;
        /// <summary>
        /// Stores the flag in a field that Update reads later, on the pool thread. The same field
        /// also governs the Update call inside UpdateWindowsEmbedded.
        /// </summary>
        public void BeginUpdate(bool forceUpdate)
        {
            _log.LogInfo("SystemUpdater.cs", "BeginUpdate",
                           String.Format("ForceUpdate = {0}.", forceUpdate));
            
            this.forceUpdate = forceUpdate;
            ThreadPoolEx.QueueUserWorkItem(new WaitCallback(RunUpdater));
        }

        /// <summary>
        /// Compares versions and, when something is out of date or forceUpdate is set, brackets the
        /// program updates between EnterUpdateMode and one of the two leave commands. It returns
        /// true when that path ran.
        /// </summary>
        private bool Update()
        {
            _log.LogInfo("SystemUpdater.cs", "Update",
                           String.Format("Called."));
                           
            needRestart = false;

            bool change = false;

            EmbeddedVersionChanges changes = CheckVersions();
            // AnyOlder comes from CheckVersions, where EmbeddedOlder marks a program whose version
            // on the host is missing or lower than the one in the local Versions.txt.
            if (changes.AnyOlder  || forceUpdate)
            {
                EnterUpdateMode();

                if ( changes.GetVersionChange(EmbeddedProgram.WatchDog) == VersionChange.EmbeddedOlder
                    || forceUpdate)
                    UpdateWatchDog();
                // The framework step is not covered by forceUpdate; it runs only when its version
                // actually compares lower or is missing on the host.
                if (changes.GetVersionChange(EmbeddedProgram.FrameWork) == VersionChange.EmbeddedOlder)
                    UpdateFrameWork();
                if (changes.GetVersionChange(EmbeddedProgram.LabAssistant) == VersionChange.EmbeddedOlder
                    || forceUpdate)
                    UpdateLabAssistant();

                // Runs after the program updates, so the host's recorded versions are replaced by
                // the local Versions.txt even for programs that were not updated.
                SetVersions();
                if (needRestart)
                    LeaveUpdateModeAndRestart();
                else
                    LeaveUpdateMode();

                change = true;
            }


            _log.LogInfo("SystemUpdater.cs", "Update",
                           String.Format("Returned {0}.", change));

            return change;
        }

        /// <summary>
        /// Pool-thread body of BeginUpdate. It owns the outermost action with an empty text, so
        /// every failure inside ends up in this catch and is reported through RaiseError on this
        /// thread.
        /// </summary>
        private void RunUpdater(object state)
        {
            Action action = StartAction("", null);

            _log.LogInfo("SystemUpdater.cs", "RunUpdater",
                           String.Format("Called."));

            try
            {
                Connect();
                bool change;
                // The finally closes the connection whether Update succeeds or throws. Disconnect
                // does not throw for close errors, so the original failure still reaches the catch
                // below.
                try
                {
                    change = Update();
                }
                finally
                {
                    Disconnect(true);

                    _log.LogInfo("SystemUpdater.cs", "RunUpdater",
                           String.Format("Returned."));
                
                }
                // Example: Update returning false ends with "System already updated", which
                // becomes the last status line before UpdateCompleted fires.
                action.End(change ? "System updated." : "System already updated");
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        /// <summary>
        /// Frames a string as an Int16 char count followed by the chars, each two bytes because of
        /// the Unicode writer. The count holds at most 32767 chars.
        /// </summary>
        private void WriteString(string str)
        {
            clientWriter.Write((short)str.Length);
            clientWriter.Write(str.ToCharArray());
        }

        /// <summary>
        /// Mirror of WriteString. Reading each char as an Int16 consumes exactly two little-endian
        /// bytes, matching the UTF-16 framing of the writer.
        /// </summary>
        private string ReadString()
        {
            short length = clientReader.ReadInt16();
            char[] chars = new char[length];

            for (int i = 0; i < chars.Length; i++)
                chars[i] = (char)clientReader.ReadInt16();

            return new string(chars);
        }

        /// <summary>
        /// Reads the one-byte status that follows every command. Zero means failure and is followed
        /// by an Int32 error number, thrown as Win32Exception; any other value means success with
        /// no further bytes.
        /// </summary>
        private void CheckStdReturn()
        {
            byte errCode = clientReader.ReadByte();
            if (errCode == 0)
            {
                int errNo = clientReader.ReadInt32();
                throw new Win32Exception(errNo);
            }
        }

        /// <summary>
        /// Parses "Name:version" entries separated by \n, \r or \r\n into an array indexed like
        /// EmbeddedPrograms. Unknown names are skipped, names that never appear stay null, and a
        /// later duplicate overwrites an earlier one. Malformed numbers throw from Int32.Parse or
        /// the Version constructor.
        /// </summary>
        private Version[] ParseVersions(string versionsStr)
        {
            Version[] versions = new Version[SystemUpdater.EmbeddedPrograms.Length];

            int currPos = 0;

            while (currPos < versionsStr.Length)
            {
                Version version = null;

                // Text without another ':' ends parsing, so trailing text without a colon is
                // ignored.
                int versionNamePos = versionsStr.IndexOf(':', currPos);
                if (versionNamePos < 0)
                    break;

                string product = versionsStr.Substring(currPos, versionNamePos - currPos);
                currPos = versionNamePos + 1;

                // The version runs to the next line break or to the end of the text when the last
                // entry has no newline.
                int versionPos = versionsStr.IndexOfAny(new char[] { '\n', '\r' }, currPos);
                if (versionPos < 0)
                    versionPos = versionsStr.Length;

                string numberStr = versionsStr.Substring(currPos, versionPos - currPos);

                // Example: "WatchDog:17" becomes 0.9.17, ".NET Framework:3705" becomes 1.0.3705,
                // and any other dotless framework build gets minor 4322.
                if (numberStr.IndexOf('.') < 0)
                {
                    // No dots, must be a framework version!
                    int major = 0, minor = 9, build = Int32.Parse(numberStr);

                    if (product == ".NET Framework")
                    {
                        major = 1;
                        // .NET 1.0 builds
                        if (build == 3705)
                            minor = 0;
                        else
                            // .NET 1.1 builds
                            minor = 4322;
                    }

                    version = new Version(major, minor, build);

                }
                else
                    version = new System.Version(numberStr);

                // After a \r, a directly following \n is skipped as well, so a \r\n pair counts as
                // one separator. The length check keeps versionPos + 1 inside the string.
                currPos = versionPos + 1;
                if (currPos < versionsStr.Length &&
                    versionsStr[versionPos] == '\r' && versionsStr[versionPos + 1] == '\n')
                    currPos++;

                // version is always set on the paths above; the loop maps the product name to its
                // slot by exact match.
                if (version != null)
                    for (int i = 0; i < SystemUpdater.EmbeddedPrograms.Length; i++)
                        if (SystemUpdater.EmbeddedPrograms[i].Equals(product))
                        {
                            versions[i] = version;
                            break;
                        }
            }

            return versions;
        }

        /// <summary>
        /// Asks the host for its program versions and compares each one with the local
        /// Versions.txt. The result holds one VersionChange per entry of EmbeddedPrograms.
        /// </summary>
        public EmbeddedVersionChanges CheckVersions()
        {
            Action action = StartAction(String.Format("Checking versions..."), null);

            _log.LogInfo("SystemUpdater.cs", "CheckVersions",
                           String.Format("Called."));

            try
            {
                CheckConnected();
                // Get version
                clientWriter.Write((short)0x7AF1);
                short vc1 = clientReader.ReadInt16();
                char[] chars2 = clientReader.ReadChars(vc1);
                CheckStdReturn();
                string programVersionsStr = new String(chars2);
                Version[] programVersions = ParseVersions(programVersionsStr);


                VersionChange[] changes = new VersionChange[SystemUpdater.EmbeddedPrograms.Length];

                using (StreamReader sr = new StreamReader(baseFolder + @"\Embedded\Versions.txt"))
                {
                    string str = sr.ReadToEnd();

                    Version[] embeddedVersions = ParseVersions(str);

                    // Example: local 2.1.0 against host 2.0.5 gives EmbeddedOlder; host 2.2.0
                    // gives EmbeddedNewer; equal versions give Same.
                    for (int i = 0; i < embeddedVersions.Length; i++)
                    {
                        // Every program must appear in the local Versions.txt; a missing one stops
                        // the check with InvalidOperationException, which reaches RaiseError.
                        if (embeddedVersions[i] == null)
                            throw new InvalidOperationException("Internal error, SystemUpdater is not matched with build script.");
                        else if (programVersions[i] == null)
                            changes[i] = VersionChange.EmbeddedOlder;
                        else if (embeddedVersions[i] > programVersions[i])
                        {
                            changes[i] = VersionChange.EmbeddedOlder;
                            _log.LogInfo("SystemUpdater.cs", "CheckVersions",
                                           String.Format("Embedded version is older."));
                            
                        }
                        else if (embeddedVersions[i] < programVersions[i])
                        {
                            changes[i] = VersionChange.EmbeddedNewer;
                            _log.LogInfo("SystemUpdater.cs", "CheckVersions",
                                           String.Format("Embedded version is newer."));

                        }

                        else
                        {
                            changes[i] = VersionChange.Same;
                            _log.LogInfo("SystemUpdater.cs", "CheckVersions",
                                           String.Format("Embedded version is the same."));
                            
                        }
                    }
                }

                action.End(String.Format("Versions checked."));

                _log.LogInfo("SystemUpdater.cs", "CheckVersions",
                           String.Format("Returned."));
                
                return new EmbeddedVersionChanges(changes);
            }
            catch (Exception e)
            {
                // Reached only when RaiseError returns, that is for an outermost action with
                // ThrowActionException false. Callers then receive null.
                RaiseError(e, action);

                return null;
            }
        }

        /// <summary>
        /// Sends the whole local Versions.txt text as one string. There is no catch, so a failure
        /// leaves this action on the stack for the enclosing RaiseError to remove.
        /// </summary>
        private void SetVersions()
        {
            Action action = StartAction("Setting versions...", null);

            _log.LogInfo("SystemUpdater.cs", "SetVersions",
                           String.Format("Called."));
            
            using (StreamReader sr = new StreamReader(baseFolder + @"\Embedded\Versions.txt"))
            {
                string version = sr.ReadToEnd();

                clientWriter.Write((short)0x7AF2);
                WriteString(version);
                CheckStdReturn();

                sr.Close();

                _log.LogInfo("SystemUpdater.cs", "SetVersions",
                               String.Format("Setting version {0}.", version));
                
            }
            _log.LogInfo("SystemUpdater.cs", "SetVersions",
                           String.Format("Returned."));
            
            action.End("Version set.");
        }

        /// <summary>
        /// Streams a local file as an Int32 byte count followed by the raw bytes. Writing byte
        /// arrays through BinaryWriter is unaffected by the Unicode encoding, and the remote side
        /// knows where the file ends only from the count.
        /// </summary>
        private void RawCopyFile(string sourceFileName)
        {
            _log.LogInfo("SystemUpdater.cs", "RawCopyFile",
                           String.Format("Called."));

            using (FileStream sourceStream = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read))
            {
                clientWriter.Write((int)sourceStream.Length);
                byte[] buf = new byte[4096];

                while (sourceStream.Position < sourceStream.Length)
                {
                    // Each read asks for at most what remains of the length, in chunks of up to
                    // 4096 bytes. Example: a 10000-byte file goes out as 4096, 4096 and 1808
                    // bytes.
                    int cbRead = sourceStream.Read(buf, 0, (int)Math.Min((sourceStream.Length - sourceStream.Position), buf.Length));
                    clientWriter.Write(buf, 0, cbRead);
                }

                sourceStream.Close();

                _log.LogInfo("SystemUpdater.cs", "RawCopyFile",
                               String.Format("Returned."));

            }
        }

        /// <summary>
        /// Receives an Int32 size followed by that many bytes into destFileName, creating its
        /// folder first.
        /// </summary>
        private void RawDownloadFile(string destFileName)
        {
            _log.LogInfo("SystemUpdater.cs", "RawDownloadFile",
                           String.Format("Called."));

            FF.DirCreate(FF.GetFilePath(destFileName));

            int size = clientReader.ReadInt32();

            // A negative size creates no file and reads nothing more, while size 0 creates an
            // empty file.
            if (size >= 0)
            {
                using (FileStream destStream =
                    new FileStream(destFileName, FileMode.Create, FileAccess.Write))
                {
                    int cbRemaining = size;
                    byte[] buf = new byte[4096];

                    while (cbRemaining > 0)
                    {
                        // BinaryReader.Read can return fewer bytes than asked, so the loop counts
                        // down actual bytes. A read of 0 means the stream has ended.
                        int cbRead = clientReader.Read(buf, 0, Math.Min(buf.Length, cbRemaining));
                        if (cbRead == 0)
                            throw new EndOfStreamException();
                        destStream.Write(buf, 0, cbRead);
                        cbRemaining -= cbRead;
                    }

                    destStream.Flush();

                    destStream.Close();

                    _log.LogInfo("SystemUpdater.cs", "RawDownloadFile",
                                   String.Format("Returned."));
                }
            }
        }

        /// <summary>
        /// Uploads a local file to destFileName on the host: command 0, the destination path, the
        /// file payload, then the status byte.
        /// </summary>
        public void CopyFile(string destFileName, string sourceFileName)
        {
            Action action = StartAction(String.Format("Copying file {0}...", destFileName), null);

            _log.LogInfo("SystemUpdater.cs", "CopyFile",
                            String.Format("Copying file '{0}'\n\t\t\tto '{1}'", sourceFileName, destFileName));

            try
            {
                CheckConnected();

                clientWriter.Write((short)0);

                WriteString(destFileName);

                RawCopyFile(sourceFileName);

                CheckStdReturn();

                action.End(String.Format("File copied {0}.", destFileName));

                _log.LogInfo("SystemUpdater.cs", "CopyFile",
                                String.Format("Returned success."));
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        public void CopyFileWithAttributes(string destFileName, string sourceFileName)
        {
            Action action = StartAction(String.Format("Copying file {0}...", destFileName), null);
            _log.LogInfo("SystemUpdater.cs", "CopyFileWithAttributes",
                            String.Format("Copying file '{0}'\n\t\t\tto '{1}'", sourceFileName, destFileName));
            try
            {
                // The local attributes are read before the connection check, so a missing source
                // file fails first. Command 8 inserts the attributes as an Int32 between the path
                // and the payload.
                FileAttributes attributes = File.GetAttributes(sourceFileName);

                CheckConnected();

                clientWriter.Write((short)8);

                WriteString(destFileName);

                clientWriter.Write((int)attributes);

                RawCopyFile(sourceFileName);

                CheckStdReturn();

                action.End(String.Format("File copied {0}.", destFileName));
                _log.LogInfo("SystemUpdater.cs", "CopyFileWithAttributes",
                                String.Format("Returned success."));
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        /// <summary>
        /// Packs the two paths into the single state object that a WaitCallback accepts.
        /// </summary>
        private class FileArguments
        {
            internal string destFileName;
            internal string sourceFileName;

            internal FileArguments(string destFileName, string sourceFileName)
            {
                this.destFileName = destFileName;
                this.sourceFileName = sourceFileName;
            }
        }

        private void CopyFile(object state)
        {
            CopyFile(((FileArguments)state).destFileName, ((FileArguments)state).sourceFileName);
        }

        /// <summary>
        /// The copy runs on a pool thread, which becomes the owner of the action sequence. Any
        /// other action started meanwhile from a different thread throws InvalidOperationException,
        /// and all events of the copy are raised on the pool thread.
        /// </summary>
        public void BeginCopyFile(string destFileName, string sourceFileName)
        {
            ThreadPoolEx.QueueUserWorkItem(new WaitCallback(CopyFile),
                                    new FileArguments(destFileName, sourceFileName));
        }

        /// <summary>
        /// Fetches a file from the host: command 4 and the source path, then the status byte, then
        /// the file payload written to destFileName.
        /// </summary>
        public void DownloadFile(string destFileName, string sourceFileName)
        {
            // The local folder is created before the action starts, so a failure here is thrown
            // directly rather than through RaiseError.
            FF.DirCreate(FF.GetFilePath(destFileName));

            Action action = StartAction(String.Format("Downloading file {0}...", destFileName), null);

            _log.LogInfo("SystemUpdater.cs", "DownloadFile",

                            String.Format("Downloading file '{0}'\n\t\t\tto '{1}'",
                                                            sourceFileName, destFileName)
                        );

            try
            {
                CheckConnected();

                clientWriter.Write((short)4);

                WriteString(sourceFileName);

                // The status comes before the payload here, so when the host reports failure no
                // payload is read and the Win32Exception goes to RaiseError.
                CheckStdReturn();

                RawDownloadFile(destFileName);

                action.End(String.Format("File downloaded {0}.", destFileName));

                _log.LogInfo("SystemUpdater.cs", "DownloadFile",
                                String.Format("Returned success."));
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        private void DownloadFile(object state)
        {
            DownloadFile(((FileArguments)state).destFileName, ((FileArguments)state).sourceFileName);
        }

        public void BeginDownloadFile(string destFileName, string sourceFileName)
        {
            ThreadPoolEx.QueueUserWorkItem(new WaitCallback(DownloadFile),
                                    new FileArguments(destFileName, sourceFileName));
        }

        public void DownloadLogFiles(string destFileName)
        {
            DownloadLogFiles(destFileName, 1);
        }

        /// <summary>
        /// Collects the host's log files into one ZIP at destFileName. It lists the host's log
        /// folder, groups the names, lets ZIPBuilder pick entries for the given number of days,
        /// downloads each picked file, and builds the archive. The one-argument overload passes
        /// days = 1.
        /// </summary>
        public void DownloadLogFiles(string destFileName, int days)
        {
            Action action = StartAction(String.Format("Downloading log files to {0}...",
                                                                   destFileName), null);

            _log.LogInfo("SystemUpdater.cs", "DownloadLogFiles",
                               String.Format("Destination file '{0}' days={1}", destFileName, days)
                         );

            try
            {
                CheckConnected();

                //####Download a list of the existing logs.

                string[] allLogFiles = DownloadDirectoryFilenames(FF.AddSep("c:\\LabAssistant Logs"));
                List<string> labAssistantServerLogFiles = new List<string>();
                List<string> LabAssistantEmbeddedLogFiles = new List<string>();
                List<string> watchDogLogFiles = new List<string>();

                // Names are matched case-insensitively by substring, so rotated copies whose names
                // contain the base name land in the same group; other names are ignored. Each kept
                // name is prefixed with the folder path.
                foreach (string filename in allLogFiles)
                {
                    if (filename.ToLower().Contains("labassistantserver.log"))
                    {
                        labAssistantServerLogFiles.Add(FF.AddSep("c:\\LabAssistant Logs") + filename);
                    }
                    else if (filename.ToLower().Contains("labassistantembedded.log"))
                    {
                        LabAssistantEmbeddedLogFiles.Add(FF.AddSep("c:\\LabAssistant Logs") + filename);
                    }
                    else if (filename.ToLower().Contains("watchdoglog.txt"))
                    {
                        watchDogLogFiles.Add(FF.AddSep("c:\\LabAssistant Logs") + filename);
                    }
                }
                // Sort followed by Reverse leaves each group in descending order before it is
                // handed to BuildLogFileMap.
                labAssistantServerLogFiles.Sort();
                labAssistantServerLogFiles.Reverse();
                LabAssistantEmbeddedLogFiles.Sort();
                LabAssistantEmbeddedLogFiles.Reverse();
                watchDogLogFiles.Sort();
                watchDogLogFiles.Reverse();

                Dictionary<string, List<ZipFileEntry>> zipMap = new Dictionary<string, List<ZipFileEntry>>();

                ZIPBuilder.BuildLogFileMap(labAssistantServerLogFiles, @"C:\LabAssistant Logs\LabAssistantServer.log", zipMap, days);
                ZIPBuilder.BuildLogFileMap(LabAssistantEmbeddedLogFiles, @"C:\LabAssistant Logs\LabAssistantEmbedded.log", zipMap, days);
                ZIPBuilder.BuildLogFileMap(watchDogLogFiles, @"C:\WatchDogLog.txt", zipMap, days);
                // Each entry's _fullFileName is downloaded from the host to its _tmpFileName;
                // every download is its own nested action.
                foreach (List<ZipFileEntry> list in zipMap.Values)
                {
                    foreach (ZipFileEntry zfe in list)
                    {
                        DownloadFile(zfe._tmpFileName, zfe._fullFileName);
                    }
                }

                // Any existing destination file is deleted before BuildZIP writes the new archive.
                FF.DirCreate(FF.GetFilePath(destFileName));
                FF.FileDelete(destFileName);
                ZIPBuilder.BuildZIP(zipMap, destFileName);
                action.End(String.Format("Log files downloaded to {0}.", destFileName));

            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        public void DownloadThermostatCalibrationFiles(string destFileName, bool convertToAscii)
        {
            DownloadDeviceFiles(destFileName, "Thermostat", convertToAscii);
        }

        public void DownloadCalorimeterCalibrationFiles(string destFileName, bool convertToAscii)
        {
            DownloadDeviceFiles(destFileName, "Calorimeter", convertToAscii);
        }

        public void DownloadMultiCalorimeterCalibrationFiles(string destFileName, bool convertToAscii)
        {
            DownloadDeviceFiles(destFileName, "Multicalorimeter", convertToAscii);
        }

        /// <summary>
        /// Zips into destFileName the instrument's files of one kind of device: its device files
        /// ("Thermostat 1[123].dat") and the calibration data files named after them, all in the
        /// server's Router\Devices folder. With convertToAscii the device files (data set files) are
        /// written as ASCII data set files.
        /// </summary>
        private void DownloadDeviceFiles(string destFileName, string productName, bool convertToAscii)
        {
            Action action = StartAction(String.Format("Downloading {0} files to {1}...", productName, destFileName), null);

            try
            {
                CheckConnected();

                string folder = @"C:\Documents and Settings\All Users\Application Data\GaltaVan\LabAssistant\Router\Devices\";
                List<FileRef> files = new List<FileRef>();

                foreach (string filename in DownloadDirectoryFilenames(folder))
                {
                    // The name must start with the product name and a space, ignoring case. For
                    // example, "Calorimeter" matches "calorimeter 11.dat" but not
                    // "Multicalorimeter 11.dat".
                    if (filename.StartsWith(productName + " ", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each matched file gets its own temp file, and the ZIP entry keeps the
                        // name from the host through FileRef.
                        string tmpFileName = Path.GetTempFileName();
                        DownloadFile(tmpFileName, folder + filename);
                        if (convertToAscii && filename.EndsWith(".dat", StringComparison.OrdinalIgnoreCase))
                        {
                            // The data set is read and written back to the same temp path, so the
                            // ZIP holds the rewritten form rather than the downloaded bytes.
                            HeadedValue.ReadHeadedValue reader = HeadedValue.readHeadedValue(tmpFileName, null, null);
                            HeadedValue.writeHeadedValue(tmpFileName, reader.HeadedValue, reader.FileHeader, reader.IsExternallyModified);
                        }
                        files.Add(new FileRef(tmpFileName, filename));
                    }
                }

                FF.DirCreate(FF.GetFilePath(destFileName));
                FF.FileDelete(destFileName);
                ZIPBuilder.BuildZIP(files.ToArray(), destFileName);
                // The temp files are deleted only after a successful BuildZIP; a failure before
                // this point leaves them in the temp folder.
                foreach (FileRef file in files)
                    File.Delete(file.FilePath);

                action.End(String.Format("{0} files downloaded to {1}.", productName, destFileName));
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        /// <summary>
        /// Command 5 followed by the level as an Int32, then the status byte.
        /// </summary>
        public void SetLogLevel(int logLevel)
        {
            Action action = StartAction(String.Format("Setting log level {0}...", logLevel), null);
            _log.LogInfo("SystemUpdater.cs", "SetLogLevel",
                            String.Format("Setting log level {0}...", logLevel));
            try
            {
                CheckConnected();

                clientWriter.Write((short)5);

                clientWriter.Write(logLevel);

                CheckStdReturn();

                action.End(String.Format("Log level {0} set", logLevel));

                _log.LogInfo("SystemUpdater.cs", "SetLogLevel",
                                String.Format("Returned success."));
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        /// <summary>
        /// Command 6. The status is read before the Int32 level that follows it.
        /// </summary>
        public int GetLogLevel()
        {
            Action action = StartAction("Getting log level", null);
            _log.LogInfo("SystemUpdater.cs", "GetLogLevel",
                            String.Format("Called."));

            try
            {
                CheckConnected();

                clientWriter.Write((short)6);

                CheckStdReturn();

                int result = clientReader.ReadInt32();

                action.End("Log level retrieved.");

                _log.LogInfo("SystemUpdater.cs", "GetLogLevel",
                                String.Format("Returned loglevel {0}.", result));

                return result;
            }
            catch (Exception e)
            {
                RaiseError(e, action);
                // Returned only when RaiseError did not throw, that is for an outermost action
                // with ThrowActionException false.
                return 0;
            }
        }

        /// <summary>
        /// Recursively mirrors a local folder onto the host. Each folder is created with its local
        /// attributes, and each file is sent with CopyFileWithAttributes, so every item is its own
        /// nested action.
        /// </summary>
        private void CopySubFolder(string destFolder, DirectoryInfo sourceFolder, FileInfoFilter filter)
        {
            _log.LogInfo("SystemUpdater.cs", "CopySubFolder",
                            String.Format("Copying srcFolder = {0}\ndstFolder = {1}",
                                sourceFolder, destFolder)
                        );

            FileSystemInfo[] fileInfos = sourceFolder.GetFileSystemInfos();

            FileAttributes folderAttributes = File.GetAttributes(sourceFolder.FullName);

            // A drive root such as "D:\" or "D:" is not created, because it already exists.
            // Subfolders below it are still created.
            if (!destFolder.EndsWith(@":\") && !destFolder.EndsWith(@":"))
            {
                CreateFolderWithAttributes(destFolder, folderAttributes);
            }

            for (int i = 0; i < fileInfos.Length; i++)
            {
                // The filter decides for folders and files alike; a rejected folder is skipped
                // with its whole content, and a null filter accepts everything.
                if ((filter == null) || filter(fileInfos[i]))
                {
                    if (fileInfos[i] is DirectoryInfo)
                    {
                        CopySubFolder(Path.Combine(destFolder, fileInfos[i].Name),
                                      (DirectoryInfo)fileInfos[i], filter);
                    }
                    else
                    {
                        CopyFileWithAttributes(Path.Combine(destFolder, fileInfos[i].Name),
                                               fileInfos[i].FullName);
                    }
                }
            }

            _log.LogInfo("SystemUpdater.cs", "CopySubFolder",
                            String.Format("Returned success."));
        }

        /// <summary>
        /// Wraps CopySubFolder in one action, so any failure from a nested file or folder step is
        /// reported once through RaiseError with the text of the step that failed.
        /// </summary>
        private void CopyFolder(string destFolder, DirectoryInfo sourceFolder, FileInfoFilter filter)
        {
            Action action = StartAction(String.Format("Copying folder: {0}", destFolder), null);
            _log.LogInfo("SystemUpdater.cs", "CopyFolder",
                            String.Format("Copying srcFolder = {0}\ndstFolder = {1}",
                                sourceFolder, destFolder)
                        );
            try
            {
                CopySubFolder(destFolder, sourceFolder, filter);

                action.End(String.Format("Folder copied: {0}", destFolder));

                _log.LogInfo("SystemUpdater.cs", "CopyFolder",
                                String.Format("Returned success."));
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        // Non public APIs

        private void DeleteFile(string fileName)
        {
            // DeleteFile and the helpers below have no catch and no connection check. They must
            // run inside an enclosing action whose catch passes failures to RaiseError, which also
            // removes their unended actions from the stack.
            Action action = StartAction(String.Format("Deleting file {0}...", fileName), null);

            _log.LogInfo("SystemUpdater.cs", "DeleteFile",
                            String.Format("Deleting file {0}...", fileName)
                        );

            clientWriter.Write((short)1);

            WriteString(fileName);

            CheckStdReturn();

            action.End(String.Format("File deleted {0}.", fileName));

            _log.LogInfo("SystemUpdater.cs", "DeleteFile",
                            String.Format("Returned success."));

        }

        /// <summary>
        /// Command 2. UpdateUpdaterImage and UpdateImage use it to remove whole trees on the host
        /// before copying new content.
        /// </summary>
        private void DeleteFolder(string folderName)
        {
            Action action = StartAction(String.Format("Deleting folder {0}...", folderName), null);

            _log.LogInfo("SystemUpdater.cs", "DeleteFolder",
                            String.Format("Deleting folder {0}...", folderName)
                        );

            clientWriter.Write((short)2);

            WriteString(folderName);

            CheckStdReturn();

            action.End(String.Format("Folder deleted {0}.", folderName));

            _log.LogInfo("SystemUpdater.cs", "DeleteFolder",
                            String.Format("Returned success."));

        }

        private void CreateFolder(string folderName)
        {
            Action action = StartAction(String.Format("Creating folder {0}...", folderName), null);

            _log.LogInfo("SystemUpdater.cs", "CreateFolder",
                            String.Format("CreateFolder folder {0}...", folderName)
                        );

            clientWriter.Write((short)7);

            WriteString(folderName);

            CheckStdReturn();

            action.End(String.Format("Folder created {0}.", folderName));

            _log.LogInfo("SystemUpdater.cs", "CreateFolder",
                            String.Format("Returned success.")
                        );
        }

        /// <summary>
        /// Command 9 sends the folder path followed by the attributes as an Int32, then reads the
        /// status byte.
        /// </summary>
        private void CreateFolderWithAttributes(string folderName, FileAttributes folderAttributes)
        {
            Action action = StartAction(String.Format("Creating folder {0}...", folderName), null);
            _log.LogInfo("SystemUpdater.cs", "CreateFolderWithAttributes",
                            String.Format("CreateFolder folder {0}...", folderName));

            clientWriter.Write((short)9);

            WriteString(folderName);

            clientWriter.Write((int)folderAttributes);

            CheckStdReturn();

            action.End(String.Format("Folder created {0}.", folderName));

            _log.LogInfo("SystemUpdater.cs", "CreateFolderWithAttributes",
                            String.Format("Returned success."));
        }
  
        /// <summary>
        /// Splits on '\n' only. A trailing '\n' adds no empty entry, two '\n' in a row add one, and
        /// empty input gives an empty array. Example: "a\nb\n" gives ["a", "b"].
        /// </summary>
        private string[] ParseMultiString(string streamedString)
        {
            List<string> strArray = new List<string>();

            int currPos = 0;
            while (currPos < streamedString.Length)
            {
                int separatorPos = streamedString.IndexOf('\n', currPos);
                if (separatorPos == -1) separatorPos = streamedString.Length;

                string parsedString = streamedString.Substring(currPos, separatorPos - currPos);
                _log.LogDebug("SystemUpdater.cs", "ParseMultiString",
                                String.Format("Parsed '{0}'", parsedString)
                             );
                strArray.Add(parsedString);

                currPos = separatorPos + 1;
            }

            return strArray.ToArray();
        }

        /// <summary>
        /// Command 10 returns the file names of folderName as one '\n'-separated string, read after
        /// the status byte.
        /// </summary>
        internal string[] DownloadDirectoryFilenames(string folderName)
        {
            Action action = StartAction(String.Format("Downloading filenames of {0}...", folderName), null);

            _log.LogInfo("SystemUpdater.cs", "DownloadDirectoryFilenames",
                            String.Format("Downloading filenames of {0}...", folderName)
                        );

            clientWriter.Write((short)10);

            WriteString(folderName);

            CheckStdReturn();

            string filenamesStr = ReadString();

            string[] filenamesArr = ParseMultiString(filenamesStr);

            action.End(String.Format("Downloaded filenames of {0}.", folderName));

            _log.LogInfo("SystemUpdater.cs", "DownloadDirectoryFilenames",
                            String.Format("Returned success.")
                        );
            return filenamesArr;
        }

        /// <summary>
        /// Same exchange as DownloadDirectoryFilenames, but command 11 lists subfolder names.
        /// </summary>
        internal string[] DownloadDirectorySubfoldernames(string folderName)
        {
            Action action = StartAction(String.Format("Downloading subfolders of {0}...", folderName), null);

            _log.LogInfo("SystemUpdater.cs", "DownloadDirectorySubfoldernames",
                            String.Format("Downloading subfolders of {0}...", folderName)
                        );

            clientWriter.Write((short)11);

            WriteString(folderName);

            CheckStdReturn();

            string filenamesStr = ReadString();

            string[] filenamesArr = ParseMultiString(filenamesStr);

            action.End(String.Format("Downloaded subfolders of {0}.", folderName));

            _log.LogInfo("SystemUpdater.cs", "DownloadDirectorySubfoldernames",
                            String.Format("Returned success.")
                        );

            return filenamesArr;
        }

        /// <summary>
        /// Downloads a host folder tree into destFolderPath, handling subfolders first and then
        /// files, with each level as its own nested action.
        /// </summary>
        public void DownloadFolderRecursive(string destFolderPath, string sourceFolderPath)
        {
            Action action = StartAction(String.Format("Downloading from folder {0}...", sourceFolderPath), null);

            _log.LogInfo("SystemUpdater.cs", "DownloadFolderRecursive",
                            String.Format("Downloading from folder {0}...", sourceFolderPath)
                        );

            try
            {
                CheckConnected();

                // A null result from the path validation is treated as an illegal destination.
                destFolderPath = FileUtilities.ValidateFolderPath(destFolderPath, true);
                if (destFolderPath == null)
                    throw new IOException("Illegal destination path");

                string[] subfolders = DownloadDirectorySubfoldernames(sourceFolderPath);
                for (int i = 0; i < subfolders.Length; i++)
                {
                    string newDestFolderPath = FileUtilities.appendToPath(destFolderPath, subfolders[i]);
                    // A name from the host that resolves outside the destination folder, for
                    // example one containing "..", stops the download with IOException before
                    // anything is written there.
                    if (!IsInsideFolder(destFolderPath, newDestFolderPath))
                        throw new IOException("Illegal destination path");
                    string newSourceFolderPath = FileUtilities.appendToPath(sourceFolderPath, subfolders[i]);

                    DownloadFolderRecursive(newDestFolderPath, newSourceFolderPath);
                }

                string[] filenames = DownloadDirectoryFilenames(sourceFolderPath);
                for (int i = 0; i < filenames.Length; i++)
                {
                    string destFilePath = FileUtilities.appendToPath(destFolderPath, filenames[i]);
                    if (!IsInsideFolder(destFolderPath, destFilePath))
                        throw new IOException("Illegal destination path");
                    string sourceFilePath = FileUtilities.appendToPath(sourceFolderPath, filenames[i]);

                    DownloadFile(destFilePath, sourceFilePath);
                }

                action.End(String.Format("Folder {0} downloaded.", sourceFolderPath));

                _log.LogInfo("SystemUpdater.cs", "DownloadFolderRecursive",
                                String.Format("Returned success.")
                            );
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        /// <summary>
        /// Compares full paths case-insensitively after forcing exactly one trailing separator on
        /// the folder. Example: folder "C:\out" becomes "C:\out\", which matches "C:\out\a.txt" but
        /// neither "C:\out2\a.txt" nor "C:\out" itself. An empty folder path means the current
        /// directory.
        /// </summary>
        private static bool IsInsideFolder(string folderPath, string path)
        {
            string fullFolder = Path.GetFullPath(folderPath.Length == 0 ? "." : folderPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs cmd on the host with command 3, sending the Int32 timeout after the string. The
        /// host's exit code is read after the status byte.
        /// </summary>
        public int ExecuteCommand(string cmd, int timeOut)
        {
            Action action = StartAction(String.Format("Executing command {0}...", cmd), null);

            _log.LogInfo("SystemUpdater.cs", "ExecuteCommand",
                            String.Format("Executing command {0}...", cmd)
                        );
            try
            {
                clientWriter.Write((short)3);

                WriteString(cmd);

                clientWriter.Write(timeOut);

                CheckStdReturn();

                int retCode = clientReader.ReadInt32();

                action.End(String.Format("Command executed {0}, exit code {1}.", cmd, retCode));

                _log.LogInfo("SystemUpdater.cs", "ExecuteCommand",
                                String.Format("Returned {0}...", retCode)
                        );

                return retCode;
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }

            // Reached only when RaiseError returned, that is for an outermost action with
            // ThrowActionException false.
            return -1;
        }

        /// <summary>
        /// Runs cmd on a fresh connection, retrying on any failure with a longer wait each time.
        /// Every attempt ends its own action before recursing, so the stack does not grow. It
        /// returns false after the last attempt fails and never passes the failure on.
        /// </summary>
        private bool ExecuteCommandWithRetries(string cmd, int retries, int sleepInterval)
        {
            Action action = StartAction(String.Format("Executing command {0} Retries left={1}...", cmd, retries), null);

            _log.LogInfo("SystemUpdater.cs", "ExecuteCommandWithRetries",
                            String.Format("cmd = {0} retried = {1} sleepInterval = {2}.",
                                cmd, retries, sleepInterval)
                        );
            // Recursion base case: with no attempts left the command is reported as failed.
            if (retries <= 0)
            {
                _log.LogInfo("SystemUpdater.cs", "ExecuteCommandWithRetries",
                                 String.Format("Returned false")
                             );
                action.End(String.Format("Command {0} failed.", cmd));
                return false;
            }
            try
            {
                Disconnect();

                Thread.Sleep(sleepInterval);

                // Only the last attempt lets a connection failure be raised. Earlier ones end
                // quietly with client null, the write below then fails, and the catch moves on to
                // the next attempt.
                Connect(retries == 1);

                Thread.Sleep(500);

                clientWriter.Write((short)3);

                WriteString(cmd);

                clientWriter.Write(SystemUpdater.StdExecuteTimeout);

                CheckStdReturn();

                int retCode = clientReader.ReadInt32();

                action.End(String.Format("Command executed {0}, exit code {1}.", cmd, retCode));

                _log.LogInfo("SystemUpdater.cs", "ExecuteCommandWithRetries",
                                String.Format("Returned true")
                             );
                return true;
            }
            catch (System.IO.FileNotFoundException e)
            {
                _log.LogInfo("SystemUpdater.cs", "ExecuteCommandWithRetries",
                                String.Format("Caught FileNotFound exception: Type={0} Msg={1}",
                                    e.GetType().ToString(), e.Message)
                             );
            }
            catch (Exception e)
            {
                _log.LogInfo("SystemUpdater.cs", "ExecuteCommandWithRetries",
                                String.Format("Caught exception: Type={0} Msg={1}",
                                    e.GetType().ToString(), e.Message)
                             );
            }

            action.End(String.Format("Command {0} attempt failed.", cmd));
            // Example: (cmd, 3, 1000) waits 1000 ms, then 2000 ms, then 3000 ms before its
            // attempts, and then returns false at retries 0.
            return ExecuteCommandWithRetries(cmd, retries - 1, sleepInterval + 1000);
        }

        /// <summary>
        /// Same exchange as ExecuteCommand but with command 12; UninstallService uses 13.
        /// </summary>
        public int InstallService(string cmd, int timeOut)
        {
            Action action = StartAction(String.Format("Installing Service {0}...", cmd), null);

            _log.LogInfo("SystemUpdater.cs", "InstallService",
                            String.Format("Installing Service {0}...", cmd));
            try
            {
                clientWriter.Write((short)12);

                WriteString(cmd);

                clientWriter.Write(timeOut);

                CheckStdReturn();

                int retCode = clientReader.ReadInt32();

                action.End(String.Format("Installed Service {0}, exit code {1}.", cmd, retCode));

                _log.LogInfo("SystemUpdater.cs", "InstallService",
                            String.Format("Returned {0}...", retCode)
                        );

                return retCode;
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }

            return -1;
        }

        public int UninstallService(string cmd, int timeOut)
        {
            Action action = StartAction(String.Format("Uninstalling Service {0}...", cmd), null);

            _log.LogInfo("SystemUpdater.cs", "UninstallService",
                            String.Format("Uninstalling Service {0}...", cmd));
            try
            {
                clientWriter.Write((short)13);

                WriteString(cmd);

                clientWriter.Write(timeOut);

                CheckStdReturn();

                int retCode = clientReader.ReadInt32();

                action.End(String.Format("Uninstalled Service {0}, exit code {1}.", cmd, retCode));

                _log.LogInfo("SystemUpdater.cs", "UninstallService",
                            String.Format("Returned {0}...", retCode)
                        );

                return retCode;
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }

            return -1;
        }

        /// <summary>
        /// Reads the local EmbeddedFiles.txt, one entry per line as a source path and an optional
        /// tab-separated target subfolder, and uploads each file into the host's install folder.
        /// The first line is read before the do-while, so the list must hold at least one line.
        /// </summary>
        private void CopyEmbeddedFiles()
        {
            _log.LogInfo("SystemUpdater.cs", "CopyEmbeddedFiles",
                          String.Format("Called."));

            using (StreamReader sr = new StreamReader(baseFolder + @"\Embedded\EmbeddedFiles.txt"))
            {
                string line = sr.ReadLine();
                do
                {
                    string[] strs = line.Split('\t');
                    string srcPath = strs[0];
                    string dstPath = "";
                    // Example: "Embedded\Tool.dll<TAB>Plugins" copies baseFolder\Embedded\Tool.dll
                    // to the install folder's Plugins\Tool.dll; without a tab the file goes
                    // straight into the install folder.
                    if (strs.Length > 1)
                        dstPath = strs[1] + @"\";

                    string fileName = Path.GetFileName(srcPath);

                    CopyFile(@"C:\Program files\GaltaVan\LabAssistant\" + dstPath + fileName, baseFolder + @"\" + srcPath);

                    line = sr.ReadLine();
                }
                while (line != null);

                _log.LogInfo("SystemUpdater.cs", "CopyEmbeddedFiles",
                          String.Format("Returned."));

            }
        }

        /// <summary>
        /// Reinstalls the application on the host: uninstall the three services, remove and
        /// recreate the install folder, upload the files, reinstall the services, then register the
        /// control.
        /// </summary>
        private void UpdateLabAssistant()
        {
            _log.LogInfo("SystemUpdater.cs", "UpdateLabAssistant",
                          String.Format("Called."));

            // Inside an update these calls are nested, so their failures arrive as
            // ActionException. Catching them lets the update continue, and Connect() opens a new
            // connection in case the failure broke the old one.
            try
            {
                UninstallService(@"""C:\Program files\GaltaVan\LabAssistant\LabAssistantServer.exe""", StdExecuteTimeout);
            }
            catch (ActionException)
            {
                Connect();
            }
            try
            {
                UninstallService(@"""C:\Program files\GaltaVan\LabAssistant\PingService.exe""", StdExecuteTimeout);
            }
            catch (ActionException)
            {
                Connect();
            }
            try
            {
                UninstallService(@"""C:\Program files\GaltaVan\LabAssistant\LabAssistantSecurityService.exe""", StdExecuteTimeout);
            }
            catch (ActionException)
            {
                Connect();
            }
            try
            {
                DeleteFolder(@"C:\Program files\GaltaVan\LabAssistant");
            }
            catch (ActionException)
            {
                Connect();
            }

            // From here on, failures are not caught, so they end the update through the enclosing
            // RaiseError.
            CreateFolder(@"C:\Program files\GaltaVan\LabAssistant");

            CopyEmbeddedFiles();

            InstallService(@"""C:\Program files\GaltaVan\LabAssistant\LabAssistantServer.exe""", StdExecuteTimeout);
            InstallService(@"""C:\Program files\GaltaVan\LabAssistant\PingService.exe""", StdExecuteTimeout);
            InstallService(@"""C:\Program files\GaltaVan\LabAssistant\LabAssistantSecurityService.exe""", StdExecuteTimeout);

            // Registration gets three attempts on new connections, waiting 1, 2 and 3 seconds. Its
            // boolean result is not checked.
            ExecuteCommandWithRetries("regsvr32 -s \"C:\\Program files\\GaltaVan\\LabAssistant\\BathControl.ocx\"", 3, 1000);


            _log.LogInfo("SystemUpdater.cs", "UpdateLabAssistant",
                          String.Format("Returned."));

        }

        /// <summary>
        /// Uploads the local dotNetFolder to a temporary folder on the host, runs the installer
        /// from there, and removes the folder again.
        /// </summary>
        private void UpdateFrameWork()
        {
            _log.LogInfo("SystemUpdater.cs", "UpdateFrameWork",
                          String.Format("Called."));

            CopyFolder(@"C:\FrameWorkUpdate", new DirectoryInfo(dotNetFolder), null);

            // The installer gets 900000 ms, three times StdExecuteTimeout.
            ExecuteCommand(@"C:\FrameworkUpdate\dotnetfx.exe /Q /C:""install.exe /q""", 900000);

            DeleteFolder(@"C:\FrameWorkUpdate");


            _log.LogInfo("SystemUpdater.cs", "UpdateFrameWork",
                          String.Format("Returned."));

        }

        /// <summary>
        /// Downloads the host's boot.ini into a local temp file, lets BootIniParser read the
        /// partition number, and deletes the temp file. The update sequences accept only 1 or 2
        /// from it.
        /// </summary>
        private int GetBootPartition()
        {
            _log.LogInfo("SystemUpdater.cs", "GetBootPartition",
                          String.Format("Called."));

            string tempPath = Path.GetTempFileName();
            tempPath = FileUtilities.ValidateFilePath(tempPath, false);

            DownloadFile(tempPath, @"c:\boot.ini");

            int partition = BootIniParser.ParseBootPartition(tempPath);

            File.Delete(tempPath);

            _log.LogInfo("SystemUpdater.cs", "GetBootPartition",
                          String.Format("Returned partition = {0}.", partition));


            return partition;
        }

        /// <summary>
        /// Replaces the host's boot.ini with the copy from the image folder, keeping its local
        /// attributes. SelectSecondaryPartition does the same with the secondary image.
        /// </summary>
        private void SelectPrimaryPartition(string imageSourceFolder)
        {
            Action action = StartAction(String.Format("Selecting primary partition..."), null);

            _log.LogInfo("SystemUpdater.cs", "SelectPrimaryPartition",
                          String.Format("Called:  imageSourceFolder = {0}", imageSourceFolder));

            try
            {
                // The old file is deleted first; if it is missing on the host, DeleteFile's
                // Win32Exception ends this action through RaiseError.
                DeleteFile(@"C:\boot.ini");

                CopyFileWithAttributes(@"C:\boot.ini", Path.Combine(imageSourceFolder, @"boot.ini"));


                action.End("Primary partition selected.");
                _log.LogInfo("SystemUpdater.cs", "SelectPrimaryPartition",
                              String.Format("Returned."));
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        private void SelectSecondaryPartition(string imageSourceFolder)
        {
            Action action = StartAction(String.Format("Selecting secondary partition..."), null);
            _log.LogInfo("SystemUpdater.cs", "SelectSecondaryPartition",
                          String.Format("Called:  imageSourceFolder = {0}", imageSourceFolder));

            try
            {
                DeleteFile(@"C:\boot.ini");

                CopyFileWithAttributes(@"C:\boot.ini", Path.Combine(imageSourceFolder, @"boot.ini"));


                action.End("Secondary partition selected.");
                _log.LogInfo("SystemUpdater.cs", "SelectSecondaryPartition",
                              String.Format("Returned."));
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        /// <summary>
        /// Checks the local folder only: it counts as an image when it holds boot.ini,
        /// Windows\explorer.exe and the WatchDog executable.
        /// </summary>
        private bool CheckIsWindowsImage(string imageSourceFolder)
        {
            if (!File.Exists(Path.Combine(imageSourceFolder, @"boot.ini")))
                return false;

            if (!File.Exists(Path.Combine(imageSourceFolder, @"Windows\explorer.exe")))
                return false;

            if (!File.Exists(Path.Combine(imageSourceFolder, @"Program files\GaltaVan\Watchdog\Watchdog.exe")))
                return false;

            return true;
        }

        /// <summary>
        /// A set must hold two such images, in subfolders C and D.
        /// </summary>
        private bool CheckIsWindowsImageSet(string imageSourceFolder)
        {
            string primaryImageSourceFolder = Path.Combine(imageSourceFolder, @"C");
            if (!CheckIsWindowsImage(primaryImageSourceFolder))
                return false;

            string updaterImageSourceFolder = Path.Combine(imageSourceFolder, @"D");
            if (!CheckIsWindowsImage(updaterImageSourceFolder))
                return false;

            return true;
        }

        /// <summary>
        /// Rewrites the host's D: drive from the secondary image. It refuses unless the partition
        /// from boot.ini is 1, so the drive being replaced is not the one in use.
        /// </summary>
        private void UpdateUpdaterImage(string imageSourceFolder)
        {
            Action action = StartAction(String.Format("Updating the secondary partition..."), null);
            _log.LogInfo("SystemUpdater.cs", "UpdateUpdaterImage",
                          String.Format("Called:  imageSourceFolder = {0}", imageSourceFolder));

            try
            {
                if (!CheckIsWindowsImage(imageSourceFolder))
                    throw new Exception("Source folder does not seem to be an Windows Embedded Image");

                if (GetBootPartition() != 1)
                    throw new Exception("Cannot update the secondary partition when it is in use");

                CheckConnected();

                // The whole drive content is deleted, then the image is copied to the root without
                // a filter. CopySubFolder skips creating the root itself.
                DeleteFolder(@"D:\");
                CopyFolder(@"D:\", new DirectoryInfo(imageSourceFolder), null);

                action.End(String.Format("Secondary partition updated."));

                _log.LogInfo("SystemUpdater.cs", "UpdateUpdaterImage",
                               String.Format("Returned."));

            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        /// <summary>
        /// Passes every folder and every file except one named exactly "boot.ini", case included,
        /// at any depth. UpdateImage uses it so that boot.ini is written only by
        /// SelectPrimaryPartition.
        /// </summary>
        private static bool RejectBootIniFilter(FileSystemInfo info)
        {
            if (info is DirectoryInfo)
                return true;

            if (info.Name == "boot.ini")
                return false;

            return true;
        }

        /// <summary>
        /// Rewrites the host's C: drive from the primary image, which is allowed only while the
        /// partition from boot.ini is 2.
        /// </summary>
        private void UpdateImage(string imageSourceFolder)
        {
            Action action = StartAction(String.Format("Updating the primary partition..."), null);
            _log.LogInfo("SystemUpdater.cs", "UpdateImage",
                          String.Format("Called: imageSourceFolder = {0}", imageSourceFolder));

            try
            {
                if (!CheckIsWindowsImage(imageSourceFolder))
                    throw new Exception("Source folder does not seem to be an Windows Embedded Image");

                if (GetBootPartition() != 2)
                    throw new Exception("Cannot update the primary partition when it is in use");

                CheckConnected();

                // Only these three top folders are removed before the copy; other content of C:,
                // including boot.ini, stays until it is overwritten.
                DeleteFolder(@"C:\Program files");
                DeleteFolder(@"C:\Windows");
                DeleteFolder(@"C:\Documents and settings");
                CopyFolder(@"C:\", new DirectoryInfo(imageSourceFolder), RejectBootIniFilter);

                action.End(String.Format("Primary partition updated."));

                _log.LogInfo("SystemUpdater.cs", "UpdateImage",
                               String.Format("Returned."));
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        /// <summary>
        /// Updates the WatchDog program only when the host's copy compares older or is missing.
        /// </summary>
        private void UpdateWatchDogIfNeeded()
        {
            _log.LogInfo("SystemUpdater.cs", "UpdateWatchDogIfNeeded",
                          String.Format("Called."));

            EmbeddedVersionChanges changes = CheckVersions();
            if (changes.AnyOlder && (changes.GetVersionChange(EmbeddedProgram.WatchDog) == VersionChange.EmbeddedOlder))
                UpdateWatchDog();

            _log.LogInfo("SystemUpdater.cs", "UpdateWatchDogIfNeeded",
                          String.Format("Returned."));
        }

        /// <summary>
        /// Two-phase image update. When the host runs from partition 1, it first rewrites D:,
        /// switches boot.ini to the secondary image and restarts. Then, now expected on partition
        /// 2, it rewrites C:, switches back, restarts, runs the regular program Update and leaves
        /// update mode. A host already on partition 2 starts at the second phase.
        /// </summary>
        public void UpdateWindowsEmbedded(string imageSourceFolder)
        {
            _log.LogInfo("SystemUpdater.cs", "UpdateWindowsEmbedded",
                          String.Format("Called: imageSourceFolder = {0}", imageSourceFolder));

            CheckConnected();

            if (!CheckIsWindowsImageSet(imageSourceFolder))
                throw new Exception("Source folder does not seem to be a Windows Embedded Image set");

            // Update mode is entered only in the first phase. When the host already runs from
            // partition 2, this method sends no enter command.
            if (GetBootPartition() == 1)
            {
                EnterUpdateMode();

                UpdateWatchDogIfNeeded();

                string newUpdaterImageSourceFolder = Path.Combine(imageSourceFolder, @"D");
                UpdateUpdaterImage(newUpdaterImageSourceFolder);

                SelectSecondaryPartition(newUpdaterImageSourceFolder);

                Restart();
                Reconnect();
            }

            // WatchDog is checked again against the image that is now running before the primary
            // partition is rewritten.
            UpdateWatchDogIfNeeded();

            string newPrimaryImageSourceFolder = Path.Combine(imageSourceFolder, @"C");
            UpdateImage(newPrimaryImageSourceFolder);
            SelectPrimaryPartition(newPrimaryImageSourceFolder);

            Restart();
            Reconnect();

            // Update uses the forceUpdate value stored by the last BeginUpdate, false if
            // BeginUpdate was never called.
            Update();

            Reconnect();

            LeaveUpdateMode();

            _log.LogInfo("SystemUpdater.cs", "UpdateWindowsEmbedded",
                          String.Format("Returned."));
        }

        /// <summary>
        /// Pool-thread body of BeginUpdateWindowsEmbedded. As in RunUpdater, its outermost action
        /// makes every failure inside report through this RaiseError, and the finally disconnects
        /// either way.
        /// </summary>
        private void RunUpdateWindowsEmbedded(object state)
        {
            string imageSetSourceFolder = (string)state;
            Action action = StartAction(String.Format("Updating Windows Embedded..."), null);

            _log.LogInfo("SystemUpdater.cs", "RunUpdateWindowsEmbedded",
                          String.Format("Called."));
            try
            {
                Connect();
                try
                {
                    UpdateWindowsEmbedded(imageSetSourceFolder);
                    _log.LogInfo("SystemUpdater.cs", "RunUpdateWindowsEmbedded",
                                  String.Format("Returned."));
                }
                finally
                {
                    Disconnect(true);
                }
                action.End("Windows Embedded updated");
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        /// <summary>
        /// The image-set path is the WaitCallback state, and the pool thread becomes the owner of
        /// the action sequence.
        /// </summary>
        public void BeginUpdateWindowsEmbedded(string imageSetSourceFolder)
        {
            ThreadPoolEx.QueueUserWorkItem(new WaitCallback(RunUpdateWindowsEmbedded), imageSetSourceFolder);
        }

        /// <summary>
        /// Command 0x7AFB with a status reply; there is no connection check, so it must run after
        /// Connect.
        /// </summary>
        public void EnterUpdateMode()
        {
            Action action = StartAction(String.Format("Entering update mode..."), null);
            _log.LogInfo("SystemUpdater.cs", "EnterUpdateMode",
                          String.Format("Called."));
            try
            {
                clientWriter.Write((short)0x7AFB);

                CheckStdReturn();

                action.End(String.Format("Update mode entered."));
                _log.LogInfo("SystemUpdater.cs", "EnterUpdateMode",
                              String.Format("Returned."));
            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        private void EnterUpdateMode(object state)
        {
            EnterUpdateMode();
        }

        /// <summary>
        /// Runs EnterUpdateMode on a pool thread, where it becomes an outermost action reported
        /// through ErrorOccured or an exception on that thread.
        /// </summary>
        private void BeginEnterUpdateMode()
        {
            ThreadPoolEx.QueueUserWorkItem(new WaitCallback(EnterUpdateMode));
        }

        /// <summary>
        /// Command 0x7AFC. Unlike EnterUpdateMode it checks the connection first.
        /// </summary>
        public void LeaveUpdateMode()
        {
            Action action = StartAction(String.Format("Leaving update mode..."), null);
            _log.LogInfo("SystemUpdater.cs", "LeaveUpdateMode",
                          String.Format("Called."));
            try
            {
                CheckConnected();

                clientWriter.Write((short)0x7AFC);

                CheckStdReturn();

                action.End(String.Format("Update mode left."));
                _log.LogInfo("SystemUpdater.cs", "LeaveUpdateMode",
                              String.Format("Returned."));

            }
            catch (Exception e)
            {
                RaiseError(e, action);
            }
        }

        private void LeaveUpdateMode(object state)
        {
            LeaveUpdateMode();
        }

        private void BeginLeaveUpdateMode()
        {
            ThreadPoolEx.QueueUserWorkItem(new WaitCallback(LeaveUpdateMode));
        }

        /// <summary>
        /// Sends command 0x7AFD and tolerates an IOException while reading the status, because the
        /// host may drop the link as it restarts. A non-zero status or an error code still ends in
        /// Win32Exception.
        /// </summary>
        private void Restart()
        {
            Action action = StartAction(String.Format("Restarting TAM III..."), null);

            _log.LogInfo("SystemUpdater.cs", "Restart",
                            String.Format("Restarting TAM III...")
                        );
            clientWriter.Write((short)0x7AFD);

            // Connection may be lost due to restart,
            // so we do not check exceptions here.
            try
            {
                CheckStdReturn();
            }
            catch (IOException) { }

            // Reconnect blocks until the host accepts connections again. Its failures are nested
            // under this action and propagate, leaving this action for the enclosing RaiseError to
            // remove.
            Reconnect();

            action.End(String.Format("TAM III restarted."));
            _log.LogInfo("SystemUpdater.cs", "Restart",
                            String.Format("TAM III restarted.")
                        );
        }

        /// <summary>
        /// Same pattern as Restart with command 0x7AFE, which sends no separate LeaveUpdateMode.
        /// </summary>
        private void LeaveUpdateModeAndRestart()
        {
            Action action = StartAction(String.Format("Restarting TAM III and leaving update mode..."), null);

            _log.LogInfo("SystemUpdater.cs", "LeaveUpdateModeAndRestart",
                            String.Format("Restarting TAM III and leaving update mode...")
                        );
            clientWriter.Write((short)0x7AFE);

            // Connection may be lost due to restart,
            // so we do not check exceptions here.
            try
            {
                CheckStdReturn();
            }
            catch (IOException) { }

            Reconnect();

            action.End(String.Format("TAM III restarted and update mode left."));

            _log.LogInfo("SystemUpdater.cs", "LeaveUpdateModeAndRestart",
                            String.Format("TAM III restarted and update mode left.")
                        );
        }

        /// <summary>
        /// Uploads the background bitmap as an ordinary file, then sends the new WatchDog
        /// executable, which may restart the connection, and reconnects.
        /// </summary>
        private void UpdateWatchDog()
        {
            Action action = StartAction(String.Format("Updating WatchDog..."), null);
            _log.LogInfo("SystemUpdater.cs", "UpdateWatchDog",
                            String.Format("Updating WatchDog...")
                        );

            CopyFile(@"C:\Program files\GaltaVan\Watchdog\TAMIIIbg.bmp", baseFolder + @"\Embedded\TAMIIIbg.bmp");

            // Command 0x7AFF is followed directly by the file payload with no path string, so the
            // destination is chosen on the host side.
            clientWriter.Write((short)0x7AFF);

            RawCopyFile(baseFolder + @"\Embedded\WatchDog.exe");

            // Connection may be lost due to restart,
            // so we do not check exceptions here.
            try
            {
                CheckStdReturn();
            }
            catch (IOException) { }

            // Waits until the host accepts connections again before the action ends and the update
            // continues.
            Reconnect();

            action.End(String.Format("WatchDog updated."));
            _log.LogInfo("SystemUpdater.cs", "UpdateWatchDog",
                            String.Format("WatchDog updated.")
                        );
        }

        /// <summary>
        /// Fills the two static folders from the current user's registry key when it exists.
        /// GetValue falls back to the given defaults for missing values, and without the key the
        /// same defaults are used.
        /// </summary>
        static SystemUpdater()
        {
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"Software\GaltaVan\LabAssistant\Folders"))
            {
                if (registryKey != null)
                {
                    // Example: with the assembly in X:\App and neither value set, baseFolder is
                    // X:\App and dotNetFolder is X:\App\DotNet. When only EmbeddedProgramFiles is
                    // set, the DotNet default follows that folder instead.
                    baseFolder =
                        (string)registryKey.GetValue("EmbeddedProgramFiles", Path.GetDirectoryName(typeof(SystemUpdater).Assembly.Location));
                    dotNetFolder =
                        (string)registryKey.GetValue("DotNetFiles", Path.Combine(baseFolder, "DotNet"));
                }
                else
                {
                    baseFolder = Path.GetDirectoryName(typeof(SystemUpdater).Assembly.Location);
                    dotNetFolder = Path.Combine(baseFolder, "DotNet");
                }
            }
        }
    }
}
