/*
 * Data contracts for web-socket messages exchanged with the Firefox capture module, plus a request
 * type that builds and sends a snapshot request. SnapshotRequest packs window geometry, system
 * scroll-bar metrics, any visible Mozilla popup and applet rectangles into a fixed 14-slot
 * parameter array, sends it through its generic base, and copies fields of the typed
 * SnapshotRequestResponse back to the caller. WindowHandleToIdMap is a process-wide, lock-guarded
 * table that links native window handles to integer window ids in both directions.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Capture.DNET2;
using System.Threading;
using System.Net.Sockets;
using FirefoxCapture.Properties;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using WinSocket = System.Net.Sockets;
using WebSocketSharp.Server;
using MagnetoWebSockets;

namespace FirefoxCapture
{
    /// <summary>
    /// Reply to an IsXULWindow query; only the three DataMember fields are serialized, and the two
    /// properties expose action and errorCode through IWebSocketResponse.
    /// </summary>
    [Serializable]
    [DataContract]
    public class IsXULWindowResponse : IWebSocketResponse
    {
        [DataMember]
        public string action;
        [DataMember]
        public int errorCode;
        [DataMember]
        public bool isXULWindow;

        public string Action
        {
            get
            {
                return action;
            }
        }        
        public int ErrorCode
        {
            get
            {
                return errorCode;
            }
        }
               
    }

    /// <summary>
    /// Only action, tabId and actionParams are DataMembers, so they alone go on the wire; the
    /// handle, handle info and events stay local to this process.
    /// </summary>
    [Serializable]
    [DataContract]
    public class SnapshotRequest : WebSocketRequest<SnapshotRequestResponse>
    {
        /// <summary>
        /// Returns milliseconds since system start as a 32-bit value, which wraps around after
        /// about 49.7 days; it is sent as slot 10 of the parameters.
        /// </summary>
        [DllImport( "Kernel32.dll" )]
        public static extern uint GetTickCount();

        [DataMember]
        private string action = "Snapshot";
        [DataMember]
        private string tabId = string.Empty;
        /// <summary>
        /// Stays empty until UpdateActionParams replaces it with the 14-slot array that Send
        /// transmits.
        /// </summary>
        [DataMember]
        private object[] actionParams = new object[] { };
        private WindowHandleInfo windowHandleInfo;
        private IntPtr windowHandle = IntPtr.Zero;

        AutoResetEvent receivedResponse = new AutoResetEvent( false );
        AutoResetEvent newConnection = new AutoResetEvent( false );
        ManualResetEvent masterTimeoutEvent = null;

        Dictionary<int, SnapshotRequestResponse> responseDictionary = new Dictionary<int, SnapshotRequestResponse>();

        /// <summary>
        /// The base request is tied to the process that owns the window, resolved from the handle
        /// before the body runs.
        /// </summary>
        public SnapshotRequest( IntPtr windowHandle, ManualResetEvent masterTimeoutEvent ) : base( WindowHandleInfo.GetProcessId( windowHandle ), masterTimeoutEvent )
        {
            windowHandleInfo = new WindowHandleInfo( windowHandle );
            this.masterTimeoutEvent = masterTimeoutEvent;
            this.windowHandle = windowHandle;
        }

        /// <summary>
        /// Builds the parameters, lets the base send and wait for a typed reply, then merges the
        /// reply into the out and ref arguments; snapshotXML is empty and flashCode is 0 unless the
        /// reply reports success.
        /// </summary>
        public int Send( MagnetoWebSockets.MagnetoServer<FirefoxCaptureModuleConnection> wsServer, out string snapshotXML,
            ref string serializedCapConfig, out int flashCode, IList<WindowHandleInfo> appletsThatRequireSupplementalCapture )
        {
            int errorCode = NativeMethods.ERROR_SUCCESS;
            snapshotXML = string.Empty;
            flashCode = 0;
            UpdateActionParams( wsServer, serializedCapConfig, windowHandle, appletsThatRequireSupplementalCapture );
            SnapshotRequestResponse responseObj;
            errorCode = base.Send( wsServer, out responseObj );
            // With no reply, the base's error code is returned unchanged and serializedCapConfig
            // keeps the caller's value.
            if (responseObj != null)
            {
                // The configuration is copied back even when the reply carries an error, as long
                // as it is not null.
                if (responseObj.captureConfiguration != null)
                {
                    serializedCapConfig = responseObj.captureConfiguration;
                }
                // The reply's own error code replaces whatever the base send returned.
                errorCode = responseObj.errorCode;
                if (errorCode == NativeMethods.ERROR_SUCCESS)
                {
                    snapshotXML = responseObj.xml;
                    if (responseObj.flashCode != 0)
                    {
                        flashCode = responseObj.flashCode;
                    }
                }
            }
            return errorCode;
        }

        /// <summary>
        /// Returns a JSON object for the first window of the given class, or an empty string when
        /// none is found or IsXULWindow says it is a XUL window. For example, handle 4660 at (10,
        /// 20) sized 300x200 gives {"controlId": "4660", "x": 10, "y": 20, "width": 300, "height":
        /// 200}, since IntPtr.ToString prints the value in decimal.
        /// </summary>
        private string FindPopup( MagnetoWebSockets.MagnetoServer<FirefoxCaptureModuleConnection> wsServer, string windowClassName )
        {
            string popupMozWindowClass = string.Empty;
            IntPtr popupMozWindowClasshWnd = WindowHandleInfo.FindFirstChildWithWindowClass( IntPtr.Zero, windowClassName );
            if (popupMozWindowClasshWnd != IntPtr.Zero)
            {
                WindowHandleInfo popupMozWindowClassWindowHandleInfo = new WindowHandleInfo( popupMozWindowClasshWnd );
                // Named as the stop event used elsewhere, so IsXULWindow can be interrupted by the
                // same stop signal.
                var captureStopProcessingEvent = NativeUtils.CreateEvent( IntPtr.Zero, true, false, "FirefoxCaptureStopProcessingEvent" );
                if (!CaptureFFWindow.IsXULWindow( popupMozWindowClasshWnd, wsServer, captureStopProcessingEvent ))
                {
                    popupMozWindowClass = "{\"controlId\": \"" + popupMozWindowClasshWnd.ToString() + "\", \"x\": " +
                                        popupMozWindowClassWindowHandleInfo.ScreenRelativeCoordinates.X + ", \"y\": " +
                                        popupMozWindowClassWindowHandleInfo.ScreenRelativeCoordinates.Y + ", \"width\": " +
                                        popupMozWindowClassWindowHandleInfo.ScreenRelativeCoordinates.Width + ", \"height\": " +
                                        popupMozWindowClassWindowHandleInfo.ScreenRelativeCoordinates.Height + "}";
                }
            }
            return popupMozWindowClass;
        }

        /// <summary>
        /// Slot layout: 0 handle as a decimal string, 1 serialized capture configuration, 2 to 5
        /// scroll-bar metrics, 6 to 9 window screen rectangle, 10 tick count, 11 popup JSON, 12
        /// focus flag, 13 applet rectangle array. A null applet list throws on Count.
        /// </summary>
        private void UpdateActionParams( MagnetoWebSockets.MagnetoServer<FirefoxCaptureModuleConnection> wsServer, string serializedCapConfig, IntPtr windowHandle, IList<WindowHandleInfo> appletsThatRequireSupplementalCapture )
        {
            WindowHandleInfo firefoxWindow = new WindowHandleInfo( windowHandle );
            actionParams = new object[ 14 ];
            actionParams[ 0 ] = windowHandle.ToString();
            actionParams[ 1 ] = serializedCapConfig;
            actionParams[ 2 ] = SystemInformation.VerticalScrollBarArrowHeight;
            actionParams[ 3 ] = SystemInformation.VerticalScrollBarWidth;
            actionParams[ 4 ] = SystemInformation.HorizontalScrollBarHeight;
            actionParams[ 5 ] = SystemInformation.HorizontalScrollBarArrowWidth;
            actionParams[ 6 ] = firefoxWindow.ScreenRelativeCoordinates.X;
            actionParams[ 7 ] = firefoxWindow.ScreenRelativeCoordinates.Y;
            actionParams[ 8 ] = firefoxWindow.ScreenRelativeCoordinates.Width;
            actionParams[ 9 ] = firefoxWindow.ScreenRelativeCoordinates.Height;
            actionParams[ 10 ] = GetTickCount();

            // The plain Mozilla window class is tried first; the drop-shadow class is only a
            // fallback when no usable popup of the first class is found.
            string popupJSON = FindPopup( wsServer, "MozillaWindowClass" );
            if (string.IsNullOrEmpty( popupJSON ))
            {
                popupJSON = FindPopup( wsServer, "MozillaDropShadowWindowClass" );
            }
            // When neither search finds a popup, slot 11 is left null rather than an empty string.
            if (!string.IsNullOrEmpty( popupJSON ))
            {
                actionParams[ 11 ] = popupJSON;
            }
            actionParams[ 12 ] = firefoxWindow.HasFocus;
            // Builds a JSON array by hand: two applets give [{"x": 0, "y": 0, "width": 10,
            // "height": 10}, {"x": ...}], and an empty list gives "[]".
            string appletRectsJSONArray = "[";
            for (int i = 0; i < appletsThatRequireSupplementalCapture.Count; i++)
            {
                WindowHandleInfo applet = appletsThatRequireSupplementalCapture[ i ];
                appletRectsJSONArray += "{";
                appletRectsJSONArray += ( "\"x\": " + applet.ScreenRelativeCoordinates.X + ", \"y\": " +
                                           applet.ScreenRelativeCoordinates.Y + ", \"width\": " +
                                           applet.ScreenRelativeCoordinates.Width + ", \"height\": " +
                                           applet.ScreenRelativeCoordinates.Height );
                appletRectsJSONArray += "}";
                // The separator is added after every element except the last, so the array has no
                // trailing comma.
                if( i != appletsThatRequireSupplementalCapture.Count - 1 )
                {
                    appletRectsJSONArray += ", ";
                }
            }
            appletRectsJSONArray += "]";
            actionParams[ 13 ] = appletRectsJSONArray;
        }

        /// <summary>
        /// Supplies the base with the same "Snapshot" value that is serialized in the action field.
        /// </summary>
        override protected string Action
        {
            get
            {
                return this.action;
            }
        }

        /// <summary>
        /// Convenience wrapper that makes a fresh request for each call, so parameters from one
        /// snapshot never carry over to the next.
        /// </summary>
        public static int Send( MagnetoWebSockets.MagnetoServer<FirefoxCaptureModuleConnection> wsServer,
            ManualResetEvent masterTimeoutEvent, IntPtr windowHandle, out string snapshotXML, ref string serializedCapConfig,
            out int flashCode, IList<WindowHandleInfo> appletsThatRequireSupplementalCapture )
        {
            int errorCode = NativeMethods.ERROR_SUCCESS;

            SnapshotRequest request = new SnapshotRequest( windowHandle, masterTimeoutEvent );

            errorCode = request.Send( wsServer, out snapshotXML, ref serializedCapConfig, out flashCode,
                appletsThatRequireSupplementalCapture );

            return errorCode;
        }
    }

    /// <summary>
    /// Typed snapshot reply; xml and flashCode are only read by SnapshotRequest.Send when errorCode
    /// is success, while captureConfiguration is read whenever it is not null.
    /// </summary>
    [Serializable]
    [DataContract]
    public class SnapshotRequestResponse : IWebSocketResponse
    {
        [DataMember]
        public int errorCode;
        [DataMember]
        public string action;
        [DataMember]
        public string xml;
        [DataMember]
        public string captureConfiguration;
        [DataMember]
        public int flashCode;
        
        public string Action
        {
            get
            {
                return action;
            }
        }               
        public int ErrorCode
        {
            get
            {
                return errorCode;
            }
        }
    }

    /// <summary>
    /// Plain callback payload; unlike the response types it does not implement IWebSocketResponse.
    /// </summary>
    [Serializable]
    [DataContract]
    public class PostDataCallbackMessage
    {
        [DataMember]
        public string httpActivityId;
        [DataMember]
        public string postData;
        [DataMember]
        public string action;
    }

    public enum LoadTestMessage { Start, Suspend, Resume, Stop };
    
    /// <summary>
    /// Common view of a reply's error code and action, implemented by both response types in this
    /// file.
    /// </summary>
    public interface IWebSocketResponse { int ErrorCode { get; } string Action { get; } };

    /// <summary>
    /// Single shared instance with a private constructor; each member locks the instance, so every
    /// read and write of the dictionary is serialized. Lookups by handle are direct, while lookups
    /// by id scan all entries.
    /// </summary>
    public class WindowHandleToIdMap
    {
        static WindowHandleToIdMap instance = new WindowHandleToIdMap();
        WindowHandleToIdMap() {}
        Dictionary<IntPtr, int> windowToWindowIdMap = new Dictionary<IntPtr, int>();

        public static WindowHandleToIdMap Instance { get { return instance; } }
        
        /// <summary>
        /// Dictionary.Add throws ArgumentException if the handle is already mapped; different
        /// handles may map to the same id.
        /// </summary>
        public void AddMatch( IntPtr windowHandle, int windowId )
        {
            lock( this )
            {
                this.windowToWindowIdMap.Add( windowHandle, windowId );
            }
        }
        
        /// <summary>
        /// Removes only the first handle found for the id; the nested lock inside
        /// GetWindowHandleForWindowId is fine because Monitor locks are reentrant on the same
        /// thread.
        /// </summary>
        public void RemoveMatch( int windowId )
        {
            lock( this )
            {
                IntPtr windowHandle = GetWindowHandleForWindowId( windowId );
                if (windowHandle != IntPtr.Zero)
                {
                    this.windowToWindowIdMap.Remove( windowHandle );
                }
            }
        }

        /// <summary>
        /// A zero handle is ignored, and removing a handle that is not present does nothing.
        /// </summary>
        public void RemoveMatch( IntPtr windowHandle)
        {
            lock( this )
            {
                if (windowHandle != IntPtr.Zero)
                {
                    this.windowToWindowIdMap.Remove( windowHandle );
                }
            }
        }
        
        /// <summary>
        /// Returns -1 when the handle has no id.
        /// </summary>
        public int GetWindowIdForWindowHandle( IntPtr windowHandle )
        {
            int result = -1;
            lock ( this )
            {
                if (this.windowToWindowIdMap.ContainsKey( windowHandle ))
                {
                    result = this.windowToWindowIdMap[ windowHandle ];
                }
            }
            return result;
        }
        /// <summary>
        /// Linear scan over all entries; returns IntPtr.Zero when no handle maps to the id, and the
        /// first match in enumeration order when several do.
        /// </summary>
        public IntPtr GetWindowHandleForWindowId(int windowId)
        {
            IntPtr windowHandle = IntPtr.Zero;
            lock( this )
            {
                foreach (IntPtr keyHandle in windowToWindowIdMap.Keys)
                {
                    if (windowToWindowIdMap[ keyHandle ] == windowId)
                    {
                        windowHandle = keyHandle;
                        break;
                    }
                }
            }
            return windowHandle;
        }

        /// <summary>
        /// Reports a match exactly when the reverse lookup returns a nonzero handle.
        /// </summary>
        public bool WindowIdHasMatch(int windowId)
        {
            bool windowIdHasMatch = false;
            lock( this )
            {
                if(GetWindowHandleForWindowId(windowId) != IntPtr.Zero)
                {
                    windowIdHasMatch = true;
                }
            }
            return windowIdHasMatch;
        }
    }
}
