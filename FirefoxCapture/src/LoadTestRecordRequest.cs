/*
 * Sends one load-test message to the browser as a LoadTestRecord request and turns the answer into
 * an error code. The message's string form is the only entry of actionParams, and the base class
 * serializes both data members. It then tries the open connections of every browser process in
 * turn and accepts the first response whose action matches.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;
using MagnetoWebSockets;

namespace FirefoxCapture
    {
    /// <summary>
    /// Starts, suspends, resumes or stops load-test recording in the browser.
    /// </summary>
    [DataContract]
    public class LoadTestRecordRequest : WebSocketRequest<LoadTestRecordRequestResponse>
        {
        /// <summary>
        /// Serialized as the JSON action and also returned by Action, so only responses naming
        /// LoadTestRecord are accepted.
        /// </summary>
        [DataMember]
        string action = "LoadTestRecord";

        [DataMember]
        object[] actionParams;

        public LoadTestRecordRequest(ManualResetEvent masterTimeoutEvent, LoadTestMessage message)
                : base(masterTimeoutEvent)
            {
            this.actionParams = new object[] { message.ToString() };
            }

        protected override string Action
            {
            get
                {
                return this.action;
                }
            }

        /// <summary>
        /// The browser's error code when it answers, else the request's.
        /// </summary>
        public static int Send(MagnetoServer<FirefoxCaptureModuleConnection> wsServer, ManualResetEvent masterTimeoutEvent, LoadTestMessage message)
            {
            LoadTestRecordRequestResponse response;
            int result = new LoadTestRecordRequest(masterTimeoutEvent, message).Send(wsServer, out response);
            // response is set only when the base send returned 0; otherwise result is 2250, 1460
            // or 1223 from the base class.
            return response != null ? response.ErrorCode : result;
            }
        }

    [DataContract]
    public class LoadTestRecordRequestResponse : IWebSocketResponse
        {
        [DataMember]
        public int errorCode;

        [DataMember]
        public string action;

        public string Action
            {
            get { return this.action; }
            }

        public int ErrorCode
            {
            get { return this.errorCode; }
            }
        }
    }
