using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.Text;

namespace Capture.DNET2
{
    public class CapturedProperty
    {
        public string Name;
        public bool Hidden;
        public object PropertyValue;
    }

    /// <summary>
    /// Base of every captured element: its properties, the control commands it supports and its
    /// children, written as XML text to a COM IStream handed in as an IUnknown pointer.
    /// </summary>
    public class CaptureElement
    {
        readonly List<CapturedProperty> properties = new List<CapturedProperty>();
        readonly List<string> supportedControlCommands = new List<string>();
        readonly List<CaptureElement> childElements = new List<CaptureElement>();

        public string ControlID { get; set; }

        public List<CaptureElement> ChildElements
        {
            get { return childElements; }
        }

        public virtual int CollectInformation(IntPtr captureConfigHandle)
        {
            return NativeMethods.ERROR_SUCCESS;
        }

        public virtual int PerformControlCommands(IntPtr captureConfigHandle)
        {
            return NativeMethods.ERROR_SUCCESS;
        }

        public void AddProperty(string name, bool hidden, object value)
        {
            properties.Add(new CapturedProperty { Name = name, Hidden = hidden, PropertyValue = value });
        }

        public void RemoveProperty(string name)
        {
            properties.RemoveAll(property => property.Name == name);
        }

        /// <summary>
        /// The last value added under the name, or null when there is none.
        /// </summary>
        public CapturedProperty GetProperty(string name)
        {
            return properties.LastOrDefault(property => property.Name == name);
        }

        public void AddSupportedControlCommand(string name)
        {
            supportedControlCommands.Add(name);
        }

        /// <summary>
        /// The type that WriteObject writes: the class name, unless the element says otherwise.
        /// </summary>
        protected virtual string ElementType
        {
            get { return GetType().Name; }
        }

        public virtual void WriteObject(IntPtr stream)
        {
            StringBuilder xml = new StringBuilder();
            xml.AppendFormat("<Element Type=\"{0}\" ControlID=\"{1}\">", ElementType, SecurityElement.Escape(ControlID));
            foreach (CapturedProperty property in properties)
            {
                xml.AppendFormat("<Property Name=\"{0}\" Hidden=\"{1}\">{2}</Property>", SecurityElement.Escape(property.Name), property.Hidden, SecurityElement.Escape(Convert.ToString(property.PropertyValue)));
            }
            foreach (string command in supportedControlCommands)
            {
                xml.AppendFormat("<ControlCommand Name=\"{0}\" />", SecurityElement.Escape(command));
            }
            WriteText(stream, xml.ToString());
            WriteChildren(stream);
            WriteText(stream, "</Element>");
        }

        protected void WriteChildren(IntPtr stream)
        {
            foreach (CaptureElement child in childElements)
            {
                child.WriteObject(stream);
            }
        }

        /// <summary>
        /// Appends the text, as UTF-8, to the IStream behind the IUnknown pointer.
        /// </summary>
        protected static void WriteText(IntPtr stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            ((IStream)Marshal.GetObjectForIUnknown(stream)).Write(bytes, bytes.Length, IntPtr.Zero);
        }
    }
}
