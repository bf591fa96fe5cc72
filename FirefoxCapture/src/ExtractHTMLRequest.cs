/*
 * Builds the ExtractHTML WebSocket request for one control id and returns the HTML from the reply.
 * The static Send constructs a request and lets the base class send it over the given server. It
 * copies html only when the call returns 0 and a reply object came back. The IsResponseAcceptable
 * override adds one rule to the base check: it rejects replies whose html is null or empty.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;
using MagnetoWebSockets;

namespace FirefoxCapture
{
    [DataContract]
    [Serializable]
    public class ExtractHTMLRequest : WebSocketRequest<ExtractHTMLRequestResponse>
    {
        public ExtractHTMLRequest(ManualResetEvent masterTimeoutEvent, string controlId)
                : base(masterTimeoutEvent)
        {
            this.masterTimeoutEvent = masterTimeoutEvent;
            // The control id is the single entry of the serialized actionParams array, which is
            // sized for exactly one parameter.
            this.actionParams[0] = controlId;
        }

        protected override bool IsResponseAcceptable(ExtractHTMLRequestResponse response)
        {
            bool result = base.IsResponseAcceptable(response);
            if (result == true)
            {
                result = !string.IsNullOrEmpty(response.html);
            }
            return result;
        }

        public static int Send(MagnetoServer<FirefoxCaptureModuleConnection> wsServer, ManualResetEvent masterTimeoutEvent, string controlId, out string html)
        {
            // html stays an empty string when the send result is nonzero or no reply object comes
            // back.
            html = string.Empty;

            ExtractHTMLRequest request = new ExtractHTMLRequest(masterTimeoutEvent, controlId);

            ExtractHTMLRequestResponse response = null;
            int result = request.Send(wsServer, out response);
            if (result == 0 && response != null)
            {
                html = response.html;
            }
            return result;
        }

        #region Member Variables ============================================
        [DataMember]
        string action = "ExtractHTML";

        [DataMember]
        object[] actionParams = new object[1];

        readonly AutoResetEvent receivedResponse = new AutoResetEvent(false);
        readonly ManualResetEvent masterTimeoutEvent;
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
