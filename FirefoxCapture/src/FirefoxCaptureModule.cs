/*
 * Answers capture queries for Firefox windows by asking the browser over the WebSocket server.
 * Each entry point opens or creates the named stop-processing event and hands its handle on with
 * the window object or request it builds. Window checks filter by Win32 class name before any
 * WebSocket round trip. The four load-test methods differ only in the LoadTestMessage they send.
 */
using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Capture.DNET2;
using MagnetoWebSockets;

namespace FirefoxCapture
    {
    public class FirefoxCaptureModule : ICaptureModule, ILoadTestCaptureModule
        {
        readonly string dllPath = string.Empty;
        MagnetoServer<FirefoxCaptureModuleConnection> wsServer;

        public FirefoxCaptureModule(string dllPath, MagnetoServer<FirefoxCaptureModuleConnection> wsServer)
            {
            this.dllPath = dllPath;
            this.wsServer = wsServer;
            }

        public bool IsNETControl(IntPtr windowHandle)
            {
            bool result = IsXULWindow(windowHandle);

            return result;
            }

        /// <summary>
        /// Determines whether the specified window handle is firefox.
        /// </summary>
        /// <param name="windowHandle">The window handle.</param>
        /// <returns>
        /// <c>true</c> if [is firefox] [the specified window handle]; otherwise, <c>false</c>.
        /// </returns>
        private bool IsXULWindow(IntPtr windowHandle)
            {
            bool result = false;
            var wndHndlInfo = new WindowHandleInfo(windowHandle);
            // Only MozillaWindowClass and MozillaDialogClass windows reach the WebSocket query;
            // any other class returns false at once.
            if (wndHndlInfo.WindowClassName == "MozillaWindowClass"
                || wndHndlInfo.WindowClassName == "MozillaDialogClass")
                {
                // CreateEvent with a name returns a handle to the existing event when there is
                // one, otherwise a new manual-reset, unsignalled event.
                IntPtr stopProcessingEvent = NativeUtils.CreateEvent(IntPtr.Zero, true, false, FirefoxCaptureServer.STOPPROCESSINGEVENTNAME);
                result = CaptureFFWindow.IsXULWindow(windowHandle, wsServer, stopProcessingEvent);
                }
            return result;
            }

        public int CreateCaptureElement(IntPtr windowHandle, IntPtr captureConfigHandle, ref CaptureElement capElement)
            {
            int result = 0;
            // capElement is null on return unless the window is a XUL window; the return value is
            // 0 in both cases.
            capElement = null;

            if (IsXULWindow(windowHandle) == true)
                {
                IntPtr stopProcessingEvent = NativeUtils.CreateEvent(IntPtr.Zero, true, false, FirefoxCaptureServer.STOPPROCESSINGEVENTNAME);
                capElement = new CaptureFFWindow(windowHandle, wsServer, stopProcessingEvent);
                }
            return result;
            }

        public int WriteControlHTML(IntPtr windowHandle, IntPtr stream, string controlId)
            {
            int result = 0;

            IntPtr stopProcessingEvent = NativeUtils.CreateEvent(IntPtr.Zero, true, false, FirefoxCaptureServer.STOPPROCESSINGEVENTNAME);
            CaptureFFWindow captureWindow = new CaptureFFWindow(windowHandle, wsServer, stopProcessingEvent);
            // Case-insensitive prefix test: with a window ControlID of AB, control id ab.3 is
            // written, while XY.3 is skipped and returns 0.
            if (controlId.StartsWith(captureWindow.ControlID, StringComparison.OrdinalIgnoreCase) == true)
                {
                result = captureWindow.WriteControlHTML(stream, controlId);
                }

            return result;
            }

        #region ILoadTestCaptureModule Members

        /// <summary>
        /// Returns the request result; Stop, Suspend and Resume below do the same with their own
        /// message.
        /// </summary>
        public int StartLoadTestRecord()
            {
            int result = this.SendLoadTestRecordRequest(LoadTestMessage.Start);
            return result;
            }

        public int StopLoadTestRecord()
            {
            return this.SendLoadTestRecordRequest(LoadTestMessage.Stop);
            }

        public int SuspendLoadTestRecord()
            {
            return this.SendLoadTestRecordRequest(LoadTestMessage.Suspend);
            }

        public int ResumeLoadTestRecord()
            {
            return this.SendLoadTestRecordRequest(LoadTestMessage.Resume);
            }

        /// <summary>
        /// Sends one load-test message, using the named stop event as the master timeout wait
        /// handle when it could be opened.
        /// </summary>
        private int SendLoadTestRecordRequest(LoadTestMessage message)
            {
            int result = 0;

            IntPtr stopProcessingEvent = NativeUtils.CreateEvent(IntPtr.Zero, true, false, FirefoxCaptureServer.STOPPROCESSINGEVENTNAME);
            using (var masterTimeoutEvent = new ManualResetEvent(false))
             {
                try
                    {
                    if (stopProcessingEvent != IntPtr.Zero)
                        {
                        // The SafeWaitHandle takes ownership of the stop event handle, so
                        // disposing masterTimeoutEvent closes it; if CreateEvent returned zero,
                        // the event's own unsignalled handle is kept.
                        masterTimeoutEvent.SafeWaitHandle = new SafeWaitHandle(stopProcessingEvent, true);
                        }
                    result = LoadTestRecordRequest.Send(this.wsServer, masterTimeoutEvent, message);
                    }
                finally
                    {
                    // When the handle is the named stop event, Reset clears that shared event, so
                    // a stop signal does not carry over to the next request.
                    masterTimeoutEvent.Reset();
                    }
                }

                return result;
            }
        #endregion ILoadTestCaptureModule Members
        }
    }
