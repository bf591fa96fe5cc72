using System;
using System.Collections.Generic;
using System.Threading;
using Capture.DNET2;
using MagnetoWebSockets;
using Microsoft.Win32.SafeHandles;

namespace FirefoxCapture
    {
    /// <summary>
    /// A captured browser window. Its page comes from the extension as snapshot XML; the ids of the
    /// page's controls start with the window's ControlID. The stop event handle becomes each
    /// request's masterTimeoutEvent, so a stop ends a pending request.
    /// </summary>
    public class CaptureFFWindow : CaptureElement
        {
        readonly IntPtr windowHandle;
        readonly MagnetoServer<FirefoxCaptureModuleConnection> wsServer;
        readonly IntPtr stopProcessingEvent;
        string snapshotXML = string.Empty;

        public CaptureFFWindow(IntPtr windowHandle, MagnetoServer<FirefoxCaptureModuleConnection> wsServer, IntPtr stopProcessingEvent)
            {
            this.windowHandle = windowHandle;
            this.wsServer = wsServer;
            this.stopProcessingEvent = stopProcessingEvent;
            ControlID = windowHandle.ToString();
            }

        public static bool IsXULWindow(IntPtr windowHandle, MagnetoServer<FirefoxCaptureModuleConnection> wsServer, IntPtr stopProcessingEvent)
            {
            bool isXULWindow = false;
            SendUntilStopped(stopProcessingEvent, masterTimeoutEvent => IsXULWindowRequest.Send(wsServer, masterTimeoutEvent, windowHandle, out isXULWindow));
            return isXULWindow;
            }

        /// <summary>
        /// Takes the snapshot with the configuration's text; the configuration that the browser
        /// sends back replaces it.
        /// </summary>
        public override int CollectInformation(IntPtr captureConfigHandle)
            {
            CaptureConfiguration configuration = CaptureConfiguration.FromHandle(captureConfigHandle);
            string serializedCapConfig = configuration.Text;
            List<WindowHandleInfo> applets = new List<WindowHandleInfo>();
            IntPtr applet = WindowHandleInfo.FindFirstChildWithWindowClass(this.windowHandle, FirefoxConstants.WINDOWCLASS_SUNAWTDIALOG);
            if (applet != IntPtr.Zero)
                {
                applets.Add(new WindowHandleInfo(applet));
                }
            int flashCode;
            int result = SendUntilStopped(this.stopProcessingEvent, masterTimeoutEvent => SnapshotRequest.Send(this.wsServer, masterTimeoutEvent, this.windowHandle, out this.snapshotXML, ref serializedCapConfig, out flashCode, applets));
            configuration.Text = serializedCapConfig;
            return result;
            }

        public override void WriteObject(IntPtr stream)
            {
            WriteText(stream, this.snapshotXML);
            }

        public int WriteControlHTML(IntPtr stream, string controlId)
            {
            string html = string.Empty;
            int result = SendUntilStopped(this.stopProcessingEvent, masterTimeoutEvent => ExtractHTMLRequest.Send(this.wsServer, masterTimeoutEvent, controlId, out html));
            if (result == NativeMethods.ERROR_SUCCESS)
                {
                WriteText(stream, html);
                }
            return result;
            }

        /// <summary>
        /// Like FirefoxCaptureModule's load-test requests, but the window keeps its handle to the
        /// stop event for its later requests. The event is reset afterwards, so a stop does not carry
        /// over to the next request.
        /// </summary>
        static int SendUntilStopped(IntPtr stopProcessingEvent, Func<ManualResetEvent, int> send)
            {
            using (ManualResetEvent masterTimeoutEvent = new ManualResetEvent(false))
                {
                try
                    {
                    if (stopProcessingEvent != IntPtr.Zero)
                        {
                        masterTimeoutEvent.SafeWaitHandle = new SafeWaitHandle(stopProcessingEvent, false);
                        }
                    return send(masterTimeoutEvent);
                    }
                finally
                    {
                    masterTimeoutEvent.Reset();
                    }
                }
            }
        }
    }
