using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using FirefoxCapture.FirefoxExtension;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace FirefoxCapture
    {
    /// <summary>
    /// One connection of the browser extension. The extension names its browser process in the
    /// query string when it connects (processId=...). Load-test callbacks go to the main
    /// application; every other message is a response, handed to the requests that wait for one.
    /// </summary>
    public class FirefoxCaptureModuleConnection : WebSocketBehavior
        {
        public const string POSTDATACALLBACKACTION = "PostDataCallback";
        public const string ACTIVITYCALLBACKACTION = "LoadTestActivityCallback";

        readonly Action<FirefoxCaptureModuleConnection> handleNewConnection;

        public FirefoxCaptureModuleConnection(Action<FirefoxCaptureModuleConnection> handleNewConnection)
            {
            this.handleNewConnection = handleNewConnection;
            }

        /// <summary>
        /// The browser process this connection serves, or -1 when the extension did not say.
        /// </summary>
        public int ProcessId { get; private set; } = -1;

        public event Action<FirefoxCaptureModuleConnection, string> ResponseReceived;

        protected override void OnOpen()
            {
            int processId;
            if (int.TryParse(Context.QueryString["processId"], out processId))
                {
                ProcessId = processId;
                }
            handleNewConnection(this);
            }

        protected override void OnMessage(MessageEventArgs e)
            {
            PostDataCallbackMessage message = Deserialize<PostDataCallbackMessage>(e.Data);
            if (message != null && message.action == POSTDATACALLBACKACTION)
                {
                FirefoxCaptureServer.OopCaptureIpc.LoadTestPostDataCallback(message.postData, message.httpActivityId);
                }
            else if (message != null && message.action == ACTIVITYCALLBACKACTION)
                {
                FirefoxCaptureServer.OopCaptureIpc.LoadTestActivityCallback(Deserialize<LoadTestActivityCallbackMessage>(e.Data).activityXML);
                }
            else
                {
                ResponseReceived?.Invoke(this, e.Data);
                }
            }

        public void SendRequest(string json)
            {
            Send(json);
            }

        /// <summary>
        /// The message as T, or null when it is not JSON of that shape.
        /// </summary>
        public static T Deserialize<T>(string json) where T : class
            {
            try
                {
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? string.Empty)))
                    {
                    return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T;
                    }
                }
            catch (System.Runtime.Serialization.SerializationException)
                {
                return null;
                }
            }
        }
    }
