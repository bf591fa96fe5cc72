using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using MagnetoWebSockets;

namespace FirefoxCapture
    {
    /// <summary>
    /// A request to the browser extension: its [DataMember] fields as JSON, sent to one connection
    /// after another (those of one browser process, or all) until one gives an acceptable response.
    /// Each connection gets WebSocketSingleConnectionTimeout, all of them together
    /// WebSocketAllConnectionsTimeout; setting masterTimeoutEvent ends the wait at once.
    /// </summary>
    [DataContract]
    public abstract class WebSocketRequest<T> where T : class, IWebSocketResponse
        {
        /// <summary>
        /// No connection answered within the timeouts.
        /// </summary>
        public const int ERROR_TIMEOUT = 1460;
        /// <summary>
        /// The master timeout event was set.
        /// </summary>
        public const int ERROR_CANCELLED = 1223;
        /// <summary>
        /// No browser connection to send the request to.
        /// </summary>
        public const int ERROR_NOT_CONNECTED = 2250;

        readonly int processId;
        readonly ManualResetEvent masterTimeoutEvent;

        protected WebSocketRequest(int processId, ManualResetEvent masterTimeoutEvent)
            {
            this.processId = processId;
            this.masterTimeoutEvent = masterTimeoutEvent;
            }

        protected WebSocketRequest(ManualResetEvent masterTimeoutEvent)
            : this(-1, masterTimeoutEvent)
            {
            }

        protected abstract string Action { get; }

        /// <summary>
        /// A response answers this request when it names the same action.
        /// </summary>
        protected virtual bool IsResponseAcceptable(T response)
            {
            return response != null && response.Action == Action;
            }

        public int Send(MagnetoServer<FirefoxCaptureModuleConnection> wsServer, out T response)
            {
            response = null;
            List<FirefoxCaptureModuleConnection> connections = wsServer.Connections.Where(connection => this.processId < 0 || connection.ProcessId == this.processId).ToList();
            int result = connections.Count == 0 ? ERROR_NOT_CONNECTED : ERROR_TIMEOUT;
            string json = ToJson();
            Stopwatch elapsed = Stopwatch.StartNew();
            foreach (FirefoxCaptureModuleConnection connection in connections)
                {
                int remaining = FirefoxConstants.WebSocketAllConnectionsTimeout - (int)elapsed.ElapsedMilliseconds;
                if (remaining <= 0)
                    {
                    break;
                    }
                T accepted = null;
                using (ManualResetEvent received = new ManualResetEvent(false))
                    {
                    Action<FirefoxCaptureModuleConnection, string> handler = (sender, message) =>
                        {
                        T candidate = FirefoxCaptureModuleConnection.Deserialize<T>(message);
                        if (accepted == null && IsResponseAcceptable(candidate))
                            {
                            accepted = candidate;
                            received.Set();
                            }
                        };
                    connection.ResponseReceived += handler;
                    try
                        {
                        connection.SendRequest(json);
                        int index = WaitHandle.WaitAny(new WaitHandle[] { received, this.masterTimeoutEvent }, Math.Min(FirefoxConstants.WebSocketSingleConnectionTimeout, remaining));
                        if (accepted == null && index == 1)
                            {
                            return ERROR_CANCELLED;
                            }
                        }
                    finally
                        {
                        connection.ResponseReceived -= handler;
                        }
                    }
                if (accepted != null)
                    {
                    response = accepted;
                    return 0;
                    }
                }
            return result;
            }

        string ToJson()
            {
            using (MemoryStream stream = new MemoryStream())
                {
                new DataContractJsonSerializer(GetType()).WriteObject(stream, this);
                return Encoding.UTF8.GetString(stream.ToArray());
                }
            }
        }
    }
