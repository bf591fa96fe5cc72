/*
 * Asks the browser over WebSocket whether a native window handle belongs to a XUL window. The
 * constructor passes WindowHandleInfo.GetProcessId of the handle and the master timeout event to
 * the base request, and it stores the handle for serialization. The static Send builds a request
 * and calls the instance Send. That method reads isXULWindow from the reply only when the base
 * send returns 0 with a reply object.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.Serialization;
using Capture.DNET2;
using MagnetoWebSockets;

namespace FirefoxCapture
    {
    [DataContract]
    [Serializable]
    public class IsXULWindowRequest : WebSocketRequest<IsXULWindowResponse>
        {
        public IsXULWindowRequest(IntPtr windowHandle, ManualResetEvent masterTimeoutEvent)
                : base(WindowHandleInfo.GetProcessId(windowHandle), masterTimeoutEvent)
            {
            // IntPtr.ToString gives the decimal handle value, so handle 0x1A2B is sent as "6699".
            this.windowHandle = windowHandle.ToString();
            }

        public int Send(MagnetoServer<FirefoxCaptureModuleConnection> wsServer, out bool isXULWindow)
        {
            // Reports false, not an error, whenever the send fails, so callers must check the
            // returned code to tell a failure apart from a non-XUL window.
            isXULWindow = false;
            IsXULWindowResponse response = null;
            int result = base.Send(wsServer, out response);
            if (result == 0 && response != null)
            {
                isXULWindow = response.isXULWindow;
            }
            return result;
        }

        public static int Send(MagnetoServer<FirefoxCaptureModuleConnection> wsServer, ManualResetEvent masterTimeoutEvent, IntPtr windowHandle, out bool isXULWindow)
        {
            IsXULWindowRequest request = new IsXULWindowRequest(windowHandle, masterTimeoutEvent);
            int result = request.Send(wsServer, out isXULWindow);
            return result;
        }

        #region Member Variables ============================================
        [DataMember]
        string action = "IsXULWindow";

        [DataMember]
        string windowHandle;

        readonly AutoResetEvent receivedResponse = new AutoResetEvent(false);
        readonly AutoResetEvent newConnection = new AutoResetEvent(false);
        int newConnectionCount;
        readonly Dictionary<int, IsXULWindowResponse> responseDictionary = new Dictionary<int, IsXULWindowResponse>();
        #endregion Member Variables
        #region WebSocket Request Overrides =================================
        protected override string Action
            {
            get
                {
                return this.action;
                }
            }
        #endregion WebSocket Request Overrides

        }
    }
