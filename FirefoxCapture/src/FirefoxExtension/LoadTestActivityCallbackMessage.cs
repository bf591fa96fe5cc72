/*
 * Data contract for a load-test activity message, carrying the activity XML and its action name.
 */
using System;
using System.Runtime.Serialization;

namespace FirefoxCapture.FirefoxExtension
    {
    [DataContract]
    [Serializable]
    public class LoadTestActivityCallbackMessage
        {
        [DataMember]
        public string activityXML;

        [DataMember]
        public string action;
        }
    }
