/*
 * Hosts the out-of-process capture server for Firefox. Start launches a server thread and an
 * exit-monitor thread. It then polls every 500 ms until the server is processing messages or a
 * startup error is recorded. The server thread starts a WebSocket server configured from the
 * user's registry and wraps FirefoxCaptureModule in a DNETCaptureModule. It passes that module's
 * IUnknown and an event handle to native StartOopCaptureServer. It then waits for that event or
 * for the main application's exit, running each native message on a fresh thread it joins.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Capture.DNET2;
using MagnetoWebSockets;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace FirefoxCapture
    {
    public class FirefoxCaptureServer
        {
        /// <summary>
        /// Name of the Win32 event that FirefoxCaptureModule opens or creates for each request and
        /// that SignalStopProcessingEvent sets.
        /// </summary>
        public const string STOPPROCESSINGEVENTNAME = "FirefoxCaptureStopProcessingEvent";

        /// <summary>
        /// Passed as oopCaptureType to StartOopCaptureServer and used nowhere else in this class.
        /// </summary>
        private const int FIREFOXCAPTURETYPE = 3;
        /// <summary>
        /// Used when the registry holds no FirefoxPort DWORD or the read fails; the test form uses
        /// it directly.
        /// </summary>
        public const int DEFAULTWEBSOCKETSERVERPORT = 8182;
        /// <summary>
        /// Opened under HKEY_CURRENT_USER; FirefoxSSL and FirefoxPort are values read from it.
        /// </summary>
        private const string QAWIZARDKEY = @"Software\Alrelia Software\QA Wizard Pro\";
        private const string SSLVALUENAME = "FirefoxSSL";
        private const string FIREFOXPORT = "FirefoxPort";

        /// <summary>
        /// Native entry points of OopCaptureIpc.dll; string arguments are marshalled as
        /// null-terminated UTF-16.
        /// </summary>
        public static class OopCaptureIpc
            {
            [DllImport(@"OopCaptureIpc.dll", EntryPoint = "ProcessOopCaptureServerMessage")]
            public static extern int ProcessOopCaptureServerMessage();

            [DllImport(@"OopCaptureIpc.dll", EntryPoint = "StopOopCaptureServer")]
            public static extern int StopOopCaptureServer();

            [DllImport(@"OopCaptureIpc.dll", EntryPoint = "LoadTestPostDataCallback")]
            public static extern void LoadTestPostDataCallback([MarshalAs(UnmanagedType.LPWStr)] string postData, [MarshalAs(UnmanagedType.LPWStr)] string actionId);

            [DllImport(@"OopCaptureIpc.dll", EntryPoint = "LoadTestActivityCallback")]
            public static extern void LoadTestActivityCallback([MarshalAs(UnmanagedType.LPWStr)] string activityXML);

            [DllImport(@"OopCaptureIpc.dll", EntryPoint = "LoadTestErrorCallback")]
            public static extern void LoadTestErrorCallback(int errorCode);

            /// <summary>
            /// Takes the capture type, the raw handle of the auto-reset event the server thread
            /// waits on before each ProcessOopCaptureServerMessage call, the module's COM IUnknown
            /// and the DLL folder; 0 means started.
            /// </summary>
            [DllImport(@"OopCaptureIpc.dll", EntryPoint = "StartOopCaptureServer")]
            public extern static int StartOopCaptureServer(int oopCaptureType, IntPtr messageAvailableEventHandle, IntPtr iUnknownCaptureModule, [MarshalAs(UnmanagedType.LPWStr)]string dllPath);
            }

        /// <summary>
        /// Guarded by lock(this); non-null from Start until WaitForServerToShutDown has joined the
        /// thread.
        /// </summary>
        Thread serverThread = null;
        /// <summary>
        /// Written by the server thread and polled by Start: -1331 after a SocketException,
        /// otherwise a nonzero SetDllPath or native start result.
        /// </summary>
        int serverStartupError = 0;
        /// <summary>
        /// Holds the thread running the current native message; guarded by
        /// processAMessageThreadLock and cleared after each join.
        /// </summary>
        Thread processAMessageThread = null;
        object processAMessageThreadLock = new object();
        readonly string dllPath = string.Empty;
        readonly int mainAppProcessId = -1;
        /// <summary>
        /// Set by the monitor thread when the main application exits; as WaitAny's second handle it
        /// ends the message loop.
        /// </summary>
        readonly ManualResetEvent mainAppExitedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set once the native server has started; Start waits on it in 500 ms slices.
        /// </summary>
        AutoResetEvent startedProcessingMessages = new AutoResetEvent(false);

        public FirefoxCaptureServer(int mainAppProcessId)
            {
            this.mainAppProcessId = mainAppProcessId;
            // The folder holding this assembly is the DLL path given to SetDllPath and to the
            // native server.
            this.dllPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }

        /// <summary>
        /// Closes the two events this class creates; this finalizer is the only place in the class
        /// where they are closed.
        /// </summary>
        ~FirefoxCaptureServer()
            {
            if (mainAppExitedEvent != null)
                {
                mainAppExitedEvent.Close();
                }
            if (startedProcessingMessages != null)
                {
                startedProcessingMessages.Close();
                }
            }

        /// <summary>
        /// Only the first call creates the threads; later calls return the current
        /// serverStartupError without waiting. Example: if the WebSocket server throws
        /// SocketException, the server thread stores -1331 and Start returns it at the next 500 ms
        /// poll.
        /// </summary>
        public int Start()
            {
            Thread serverThreadTemp = null;
            lock (this)
                {
                serverThreadTemp = this.serverThread;
                }
            if (serverThreadTemp == null)
                {
                lock (this)
                    {
                    this.serverThread = new Thread(ListenForAndProcessMessages);
                    this.serverThread.SetApartmentState(ApartmentState.MTA);
                    this.serverThread.IsBackground = true;
                    this.serverThread.Name = "FirefoxCaptureServerThread";
                    this.serverThread.Start();

                    Thread mainAppExitedMonitorThread = new Thread(WaitForMainAppToExit);
                    mainAppExitedMonitorThread.SetApartmentState(ApartmentState.MTA);
                    mainAppExitedMonitorThread.IsBackground = true;
                    mainAppExitedMonitorThread.Name = "MainAppExitMonitorThread";
                    mainAppExitedMonitorThread.Start();

                    // The empty loop re-checks serverStartupError every 500 ms, since the failing
                    // paths of the server thread never set startedProcessingMessages.
                    while ((this.startedProcessingMessages.WaitOne(500) == false) && (serverStartupError == 0))
                        {
                        ;
                        }
                    }
                }
            return this.serverStartupError;
            }

        /// <summary>
        /// Blocks until the server thread ends, then clears the field so that a later Start creates
        /// a new thread.
        /// </summary>
        public void WaitForServerToShutDown()
            {
            Thread serverThreadTemp = null;
            lock (this)
                {
                serverThreadTemp = this.serverThread;
                }
            if (serverThreadTemp != null)
                {
                serverThreadTemp.Join();
                lock (this)
                    {
                    this.serverThread = null;
                    }
                }
            }

        /// <summary>
        /// Opens the event only if it already exists, sets it and closes the handle; when no such
        /// event exists the call does nothing.
        /// </summary>
        public static void SignalStopProcessingEvent()
            {
            // SYNCHRONIZE | EVENT_MODIFY_STATE
            IntPtr stopProcessingEvent = NativeUtils.OpenEvent(0x00100002u, false, FirefoxCaptureServer.STOPPROCESSINGEVENTNAME);
            if (stopProcessingEvent != IntPtr.Zero)
                {
                try
                    {
                    NativeUtils.SetEvent(stopProcessingEvent);
                    }
                finally
                    {
                    NativeUtils.CloseHandle(stopProcessingEvent);
                    }
                }
            }

        /// <summary>
        /// Runs on the server thread; its outcome reaches Start only through serverStartupError and
        /// startedProcessingMessages.
        /// </summary>
        void ListenForAndProcessMessages()
            {
            int result = 0;

            using (AutoResetEvent messageAvailableEvent = new AutoResetEvent(false))
                {
                // The raw handle is valid only while the using block keeps messageAvailableEvent
                // alive, and that block encloses the StopOopCaptureServer call.
                IntPtr messageAvailableEventHandle = messageAvailableEvent.SafeWaitHandle.DangerousGetHandle();
                int webSocketPort = this.GetWebSocketPort();
                try
                    {
                    using (MagnetoServer<FirefoxCaptureModuleConnection> wsServer = new MagnetoServer<FirefoxCaptureModuleConnection>(this.UseSSL, webSocketPort, "/FirefoxCapture", (Action<FirefoxCaptureModuleConnection> handleNewConnection) => { return new FirefoxCaptureModuleConnection(handleNewConnection); }))
                        {
                        wsServer.Start();

                        // The override list holds only the Firefox wrapper, which hands this
                        // WebSocket server to FirefoxCaptureModule.
                        DNETCaptureModule dnetCaptureModule = new DNETCaptureModule();
                        ArrayList captureModuleWrappers = new ArrayList();
                        captureModuleWrappers.Add(new FirefoxCaptureModuleWrapper(this.dllPath, wsServer));
                        dnetCaptureModule.SetOverrideCaptureModuleWrappers(captureModuleWrappers);

                        result = dnetCaptureModule.SetDllPath(this.dllPath);
                        if (result == 0)
                            {
                            // GetIUnknownForObject adds a COM reference, released in the finally
                            // below once the native server has stopped or has failed to start.
                            IntPtr iUnknownCaptureModule = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(dnetCaptureModule);
                            if (iUnknownCaptureModule != IntPtr.Zero)
                                {
                                try
                                    {
                                    result = OopCaptureIpc.StartOopCaptureServer(FIREFOXCAPTURETYPE, messageAvailableEventHandle, iUnknownCaptureModule, this.dllPath);
                                    if (result == 0)
                                        {
                                        // Releases Start's polling loop; this is the only place
                                        // the success signal is set.
                                        this.startedProcessingMessages.Set();

                                        bool performCleanShutdown = true;
                                        try
                                            {
                                            bool processMessages = true;
                                            while (processMessages == true)
                                                {
                                                // Index 0 is a waiting message and index 1 the main
                                                // application's exit; WaitAny reports the lowest
                                                // signalled index, so a pending message wins. An
                                                // exit, or any of the caught exceptions, leaves
                                                // waitResult false and ends the loop.
                                                WaitHandle[] waitHandlesForWaitAny = new WaitHandle[2];
                                                waitHandlesForWaitAny[0] = messageAvailableEvent;
                                                waitHandlesForWaitAny[1] = this.mainAppExitedEvent;

                                                bool waitResult = false;
                                                try
                                                    {
                                                    int index = WaitHandle.WaitAny(waitHandlesForWaitAny);
                                                    waitResult = (index == 0);
                                                    }
                                                catch (ArgumentNullException)
                                                    {
                                                    }
                                                catch (System.NotSupportedException)
                                                    {
                                                    }
                                                catch (ApplicationException)
                                                    {
                                                    }
                                                catch (System.Threading.AbandonedMutexException)
                                                    {
                                                    }
                                                catch (System.ArgumentException)
                                                    {
                                                    }
                                                catch (System.InvalidOperationException)
                                                    {
                                                    }

                                                if (waitResult == true)
                                                    {
                                                    System.Exception processAMessageException = null;
                                                    // Runs one native message; any exception, including
                                                    // the rethrown SEHException, is stored in
                                                    // processAMessageException for the server thread to
                                                    // check after Join.
                                                    ThreadStart threadStart = delegate ()
                                                    {
                                                        try
                                                        {
                                                            try
                                                            {
                                                                OopCaptureIpc.ProcessOopCaptureServerMessage();
                                                            }
                                                            catch (System.Runtime.InteropServices.SEHException)
                                                            {
                                                                // This will be thrown when the client AppDomain gets unloaded. If this
                                                                // exception happens, we know that we won't be able to use the COM thunks any 
                                                                // more since they are gone with the client AppDomain...and thus we want
                                                                // to gracefully terminate right now.
                                                                processMessages = false;
                                                                // With this false, the outer finally does not call
                                                                // StopOopCaptureServer.
                                                                performCleanShutdown = false;
                                                                throw;
                                                            }
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            // Not rethrown: unhandled on this thread it would end
                                                            // the process. The loop below ends instead.
                                                            processAMessageException = e;
                                                        }
                                                    };
                                                    try
                                                        {
                                                        Thread tempProcessAMessageThread = null;
                                                        lock (this.processAMessageThreadLock)
                                                            {
                                                            // A fresh MTA thread per message; the server thread
                                                            // joins it before waiting again, so at most one
                                                            // message is processed at a time.
                                                            this.processAMessageThread = new Thread(threadStart);
                                                            this.processAMessageThread.SetApartmentState(ApartmentState.MTA);
                                                            this.processAMessageThread.IsBackground = true;
                                                            this.processAMessageThread.Name = "ProcessAMessageThread";
                                                            this.processAMessageThread.Start();
                                                            tempProcessAMessageThread = this.processAMessageThread;
                                                            }
                                                        tempProcessAMessageThread.Join();
                                                        }
                                                    finally
                                                        {
                                                        lock (this.processAMessageThreadLock)
                                                            {
                                                            // Cleared even when Join throws, so the field never
                                                            // outlives the message it was created for.
                                                            this.processAMessageThread = null;
                                                            }
                                                        // The worker's exception ends the loop and the server
                                                        // thread; a ThreadAbortException does not.
                                                        if ((processAMessageException != null) && ((processAMessageException is ThreadAbortException) == false))
                                                            {
                                                            processMessages = false;
                                                            }
                                                        }
                                                    }
                                                else
                                                    {
                                                    // Exit the while loop and perform clean shutdown
                                                    processMessages = false;
                                                    }
                                                }
                                            }
                                        finally
                                            {
                                            // Skipped only after an SEHException; every other way
                                            // out of the loop stops the native server.
                                            if (performCleanShutdown == true)
                                                {
                                                OopCaptureIpc.StopOopCaptureServer();
                                                }
                                            }
                                        }
                                    }
                                finally
                                    {
                                    System.Runtime.InteropServices.Marshal.Release(iUnknownCaptureModule);
                                    }
                                }
                            }
                        }
                    }
                catch(System.Net.Sockets.SocketException)
                {
                    // Any SocketException from anywhere inside the try, including creating or
                    // starting the WebSocket server, is reported as this fixed code.
                    this.serverStartupError = -1331;
                }
                }
            // A nonzero SetDllPath or StartOopCaptureServer result replaces any earlier value; 0
            // leaves serverStartupError unchanged.
            if(result != 0)
            {
                serverStartupError = result;
            }
            }

        /// <summary>
        /// Reads FirefoxPort as a DWORD: with 9000 stored the port is 9000. A missing key, a string
        /// value such as "9000" or any registry exception gives 8182.
        /// </summary>
        private int GetWebSocketPort()
            {
            int port = DEFAULTWEBSOCKETSERVERPORT;
            try
                {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(QAWIZARDKEY);
                if (key != null)
                    {
                    try
                        {
                        var value = key.GetValue(FIREFOXPORT, DEFAULTWEBSOCKETSERVERPORT);
                        if (value is int)
                            {
                            port = (int)value;
                            }
                        }
                    finally
                        {
                        key.Close();
                        }
                    }
                }
            catch (Exception)
                {
                port = DEFAULTWEBSOCKETSERVERPORT;
                }
            return port;
            }



        /// <summary>
        /// Sets mainAppExitedEvent when the main application's process ends, and also when it had
        /// already ended, so that GetProcessById no longer finds it. Any other exception is
        /// swallowed and the event is not set.
        /// </summary>
        private void WaitForMainAppToExit()
            {
            // Bail out of the wait when the main app goes away
            try
                {
                using (Process process = Process.GetProcessById(this.mainAppProcessId))
                    {
                    if (process != null)
                        {
                        // An already-exited process signals at once without entering the wait
                        // loop.
                        if (process.HasExited == true)
                            {
                            mainAppExitedEvent.Set();
                            }
                        else
                            {
                            // Mono's WaitForExit returns at once for a process that is not its
                            // child, so the exit is also polled.
                            while ((process.WaitForExit(500) == false) && (process.HasExited == false))
                                {
                                // Each round waits up to 500 ms and then sleeps 500 ms, so an exit
                                // is noticed within about a second.
                                Thread.Sleep(500);
                                }
                            mainAppExitedEvent.Set();
                            }
                        }
                    }
                }
            catch (ArgumentException)
                {
                mainAppExitedEvent.Set();
                }
            catch (Exception)
                {
                }
            }

        /// <summary>
        /// Read from the registry on every access; true only when FirefoxSSL is a DWORD equal to 1,
        /// so 0, 2, a string or a missing key all give false.
        /// </summary>
        public bool UseSSL
            {
            get
                {
                bool result = false;
                RegistryKey key = Registry.CurrentUser.OpenSubKey(QAWIZARDKEY);
                if (key != null)
                    {
                    try
                        {
                        var value = key.GetValue(SSLVALUENAME, 0);
                        if (value is int)
                            {
                            if ((int)value == 1)
                                {
                                result = true;
                                }
                            }
                        }
                    finally
                        {
                        key.Close();
                        }
                    }
                return result;
                }
            }
        }
    }
