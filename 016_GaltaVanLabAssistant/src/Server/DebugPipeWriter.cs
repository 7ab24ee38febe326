/*
 * Runs a background thread that serves a pair of local named pipes as a liveness signal for an
 * outside monitor. Each pass creates both pipes, blocks until a client connects to each, then
 * writes one byte every 0.1 s on the first pipe while a nested Reader watches the second pipe for
 * incoming data. The session ends on Stop, on a write error, or after 60 s without received data;
 * the pipes are then disconnected and closed, and new ones are made after a one-second pause.
 * Start launches the loop, and Stop sets the shared flag and pulses the monitor so that pending
 * waits end early. Dispose does nothing, so Stop is the only way to end the loop.
 */
using System;
using System.Threading;
using System.IO;
using Microsoft.Win32.SafeHandles;
using GaltaVan.WinInterop;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Server
{
    /// <summary>
    /// Writes something to a pipe to be included in the event log.
    /// See: http://msdn.microsoft.com/en-us/library/cc265967.aspx
    /// </summary>
    /// <remarks>
    /// The reason for the DebugPipeWriter is to make sure that the
    /// LabAssistant server is properly terminated. It seems that
    /// LabAssistant sometimes refused to shutdown. With this pipe
    /// it is possible to diagnose the problem, though there really
    /// isn't any functionality here to force a server termination
    /// if it fails.
    /// </remarks>
    internal class DebugPipeWriter : IDisposable
    {
        private static readonly GaltaVan.Diagnostics.IDetailedLogger dbgLogger = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof(DebugPipeWriter));

        /// <summary>
        /// The second pipe uses this name with "ToServer" appended.
        /// </summary>
        internal const string LabAssistantServerPipeName = @"\\.\pipe\LabAssistantServerMonitorPipe";

        /// <summary>
        /// Read without the lock in the loop conditions and written under the lock, so the Pulse in
        /// Stop reaches a waiting WriterRun.
        /// </summary>
        private bool m_shouldTerminate = false;

        internal DebugPipeWriter()
        {
        }

        internal void Start()
        {
            // As a background thread, it does not keep the process alive if Stop is never called.
            new ThreadEx(new ThreadStart(WriterRun)) { Name = GetType().Name, IsBackground = true, Priority = ThreadPriority.Highest }.Start();
        }

        internal void Stop()
        {
            lock (this)
            {
                m_shouldTerminate = true;
                // Wakes WriterRun from its 0.1 s or 1 s wait instead of letting the timeout run
                // out.
                Monitor.Pulse(this);
            }
        }

        private void WriterRun()
        {
            while (!m_shouldTerminate)
            {
                // Mode 0 gives a byte-type pipe in blocking mode, with 100-byte output and input
                // buffers and a 10000 ms default timeout.
                IntPtr pipe = Kernel.CreateNamedPipe(LabAssistantServerPipeName, 
                    WinBase.PIPE_ACCESS_DUPLEX, 
                    0, 
                    WinBase.PIPE_UNLIMITED_INSTANCES, 
                    100, 
                    100, 
                    10000,
                    IntPtr.Zero);
                IntPtr pipeToServer = Kernel.CreateNamedPipe(LabAssistantServerPipeName + "ToServer",
                    WinBase.PIPE_ACCESS_DUPLEX,
                    0,
                    WinBase.PIPE_UNLIMITED_INSTANCES,
                    100,
                    100,
                    10000,
                    IntPtr.Zero);
                // Either failure ends the thread; no later attempt is made.
                if (pipe == WinBase.INVALID_HANDLE_VALUE || pipeToServer == WinBase.INVALID_HANDLE_VALUE)
                {
                    // Failed to create pipe.
                    dbgLogger.Error("Failed to create debug pipe");
                    return;
                }
                // With no overlapped structure, this call blocks until a client opens the pipe, so
                // a Stop issued now takes effect only after a client connects.
                if (Kernel.ConnectNamedPipe(pipe, IntPtr.Zero))
                {
                    // The client must also open the ToServer pipe before the exchange starts.
                    if (Kernel.ConnectNamedPipe(pipeToServer, IntPtr.Zero))
                    {
                        dbgLogger.Info("Connected debug pipe");
                        try
                        {
                            // Because ownsHandle is false, disposing these wrappers leaves the
                            // pipe open, so the DisconnectNamedPipe and CloseHandle calls below
                            // still use a valid handle.
                            using (SafeFileHandle handle = new SafeFileHandle(pipe, false))
                            {
                                // Create a FileStream that will write data to the pipe.
                                using (FileStream pipeStream = new FileStream(handle, FileAccess.ReadWrite))
                                {
                                    using (SafeFileHandle handleToServer = new SafeFileHandle(pipeToServer, false))
                                    {
                                        using (FileStream pipeToServerStream = new FileStream(handleToServer, FileAccess.ReadWrite))
                                        {
                                            // Reader reads the ToServer pipe on its own thread,
                                            // and disposing it calls Stop again.
                                            using (Reader reader = new Reader(pipeToServerStream))
                                            {
                                                reader.Start();
                                                while (!m_shouldTerminate)
                                                {
                                                    // If the client has gone, this write throws, and the
                                                    // catch below ends the session.
                                                    pipeStream.WriteByte(1);
                                                    pipeStream.Flush();
                                                    lock (this)
                                                        Monitor.Wait(this, TimeSpan.FromSeconds(0.1));
                                                    // Ends the session once the client has sent nothing
                                                    // for 60 seconds.
                                                    if (!reader.IsReceiving)
                                                        break;
                                                }
                                                reader.Stop();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Ignore exceptions
                        }

                        Kernel.DisconnectNamedPipe(pipeToServer);
                    }

                    Kernel.DisconnectNamedPipe(pipe);
                    dbgLogger.Info("Disconnected debug pipe");
                }

                // The pipes are closed whether or not a monitor connected, as each pass makes new ones.
                if (pipeToServer != WinBase.INVALID_HANDLE_VALUE)
                    Kernel.CloseHandle(pipeToServer);
                if (pipe != WinBase.INVALID_HANDLE_VALUE)
                    Kernel.CloseHandle(pipe);

                // Waits one second before the next pass creates new pipes, but skips the wait if
                // Stop has already been requested.
                lock (this)
                {
                    if (!m_shouldTerminate)
                        Monitor.Wait(this, TimeSpan.FromSeconds(1.0));
                }
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Tracks when data last arrived on a stream by reading it on a separate background thread.
        /// </summary>
        private class Reader : IDisposable
        {
            readonly FileStream m_stream;
            bool m_shouldTerminate = false;
            /// <summary>
            /// Set at construction, so a client has 60 seconds to send its first byte.
            /// </summary>
            DateTime m_timeLastReceive;
            /// <summary>
            /// Run signals this when it exits, and Stop waits on it, so Stop returns only after the
            /// reader thread has left its loop.
            /// </summary>
            EventSemaphore m_eventExited = new EventSemaphore(false);

            internal Reader( FileStream stream)
            {
                this.m_stream = stream;
                m_timeLastReceive = DateTime.Now;
            }

            internal void Start()
            {
                new Thread(new ThreadStart(Run)) { IsBackground = true, Priority = ThreadPriority.Highest }.Start();
            }

            internal void Stop()
            {
                m_shouldTerminate = true;
                // Closing the stream ends a blocked Read, which lets Run leave its loop.
                m_stream.Close();
                m_eventExited.@await();
            }

            public void Dispose()
            {
                Stop();
            }

            internal bool IsReceiving
            {
                // This compares wall-clock times, so a change to the system clock can shift the
                // result.
                get { return (DateTime.Now - m_timeLastReceive) < TimeSpan.FromSeconds(60.0); }
            }

            private void Run()
            {
                try
                {
                    byte[] buffer = new byte[4096];

                    while (!m_shouldTerminate)
                    {
                        // Only the byte count matters: any read above zero refreshes the
                        // timestamp, and the data itself is discarded.
                        int bytesRead = m_stream.Read(buffer, 0, buffer.Length);
                        if (bytesRead > 0)
                        {
                            m_timeLastReceive = DateTime.Now;
                        }

                        Thread.Sleep(100);
                    }
                }
                catch (Exception)
                {
                }

                // Reached after both a normal exit and an exception, because the catch swallows
                // every exception.
                m_eventExited.SetLasting();
            }
        }
    }
}
