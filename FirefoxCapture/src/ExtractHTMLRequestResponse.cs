/*
 * Data contract for the ExtractHTML reply: errorCode, html and action are serialized fields, and
 * the Action and ErrorCode properties expose two of them for IWebSocketResponse.
 */
using System;
using System.Runtime.Serialization;

namespace FirefoxCapture
{
    [DataContract]
    [Serializable]
    public class ExtractHTMLRequestResponse : IWebSocketResponse
    {
        [DataMember]
        public int errorCode = 0;

        [DataMember]
        public string html = null;

        [DataMember]
        public string action = null;

        public string Action
        {
            get { return this.action; }
        }

        public int ErrorCode
        {
            get { return (this.errorCode); }
        }
    }
}
