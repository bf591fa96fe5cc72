// Stand-in for the browser with the capture extension (it also stands in for chrome.exe).
// Usage: FirefoxExtension <port> <page.xhtml> <window handle> [--wss] [browser arguments, ignored]
// Adds its MozillaWindowClass window to the window table (WIN32_WINDOWS, see stubs/win32), connects
// (again whenever it is not connected) to ws://localhost:<port>/FirefoxCapture with its process id
// (wss with --wss, trusting the server's certificate), and answers IsXULWindow, Snapshot,
// ExtractHTML and LoadTestRecord from the page. The page's control ids are "<window>:<element id>".
// A SetText command of the capture configuration sets that control's value and becomes NoOp.
// While recording it sends an activity callback for the page and a post-data callback for each
// POST form.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using WebSocketSharp;

namespace FirefoxExtension
{
    [DataContract]
    public class Message
    {
        [DataMember(EmitDefaultValue = false)] public string action;
        [DataMember(EmitDefaultValue = false)] public string windowHandle;
        [DataMember(EmitDefaultValue = false)] public object[] actionParams;
        [DataMember(EmitDefaultValue = false)] public int? errorCode;
        [DataMember(EmitDefaultValue = false)] public bool? isXULWindow;
        [DataMember(EmitDefaultValue = false)] public string xml;
        [DataMember(EmitDefaultValue = false)] public string captureConfiguration;
        [DataMember(EmitDefaultValue = false)] public string html;
        [DataMember(EmitDefaultValue = false)] public string activityXML;
        [DataMember(EmitDefaultValue = false)] public string postData;
        [DataMember(EmitDefaultValue = false)] public string httpActivityId;
    }

    public static class Program
    {
        static XDocument page;
        static string window;

        public static void Main(string[] args)
        {
            page = XDocument.Load(args[1]);
            window = args[2];
            int processId = Process.GetCurrentProcess().Id;
            File.AppendAllText(Environment.GetEnvironmentVariable("WIN32_WINDOWS"), window + " " + processId + " MozillaWindowClass 0 0 1024 768 1 0\n");
            while (true)
            {
                using (WebSocket socket = new WebSocket((args.Contains("--wss") ? "wss" : "ws") + "://localhost:" + args[0] + "/FirefoxCapture?processId=" + processId))
                {
                    socket.Log.Output = (data, path) => { };
                    if (args.Contains("--wss"))
                    {
                        socket.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                    }
                    socket.OnMessage += (sender, e) => socket.Send(ToJson(Answer(socket, FromJson(e.Data))));
                    socket.Connect();
                    if (socket.ReadyState == WebSocketState.Open)
                    {
                        Console.WriteLine("connected");
                    }
                    while (socket.ReadyState == WebSocketState.Open)
                    {
                        Thread.Sleep(200);
                    }
                }
                Thread.Sleep(500);
            }
        }

        static Message Answer(WebSocket socket, Message request)
        {
            Message response = new Message { action = request.action, errorCode = 0 };
            object parameter = request.actionParams?.FirstOrDefault();
            switch (request.action)
            {
                case "IsXULWindow":
                    response.isXULWindow = request.windowHandle == window;
                    break;
                case "Snapshot":
                    if ((string)parameter != window)
                    {
                        response.errorCode = 1400; // not this browser's window
                        break;
                    }
                    response.captureConfiguration = PerformCommands((string)request.actionParams[1] ?? string.Empty);
                    response.xml = new XElement("Window", new XAttribute("ControlID", window), new XAttribute("Title", Title()),
                        Controls().Select(e => new XElement("Control", new XAttribute("ControlID", ControlId(e)), new XAttribute("Tag", e.Name.LocalName), new XAttribute("Value", (string)e.Attribute("value") ?? string.Empty)))).ToString(SaveOptions.DisableFormatting);
                    break;
                case "ExtractHTML":
                    XElement control = Controls().FirstOrDefault(e => ControlId(e) == (string)parameter);
                    response.html = control == null ? string.Empty : control.ToString(SaveOptions.DisableFormatting);
                    break;
                case "LoadTestRecord":
                    Console.WriteLine("recording " + parameter);
                    if ((string)parameter == "Start" || (string)parameter == "Resume")
                    {
                        socket.Send(ToJson(new Message { action = "LoadTestActivityCallback", activityXML = "<Activity Url=\"" + Title() + "\" />" }));
                        foreach (XElement form in page.Descendants().Where(e => e.Name.LocalName == "form" && (string)e.Attribute("method") == "post"))
                        {
                            string postData = string.Join("&", form.Descendants().Where(e => e.Attribute("name") != null).Select(e => (string)e.Attribute("name") + "=" + Uri.EscapeDataString((string)e.Attribute("value") ?? string.Empty)));
                            socket.Send(ToJson(new Message { action = "PostDataCallback", postData = postData, httpActivityId = (string)form.Attribute("id") }));
                        }
                    }
                    break;
                default:
                    response.errorCode = 1;
                    break;
            }
            return response;
        }

        static string Title()
        {
            return page.Descendants().First(e => e.Name.LocalName == "title").Value;
        }

        static string ControlId(XElement control)
        {
            return window + ":" + (string)control.Attribute("id");
        }

        static System.Collections.Generic.IEnumerable<XElement> Controls()
        {
            return page.Descendants().Where(e => e.Attribute("id") != null);
        }

        /// <summary>
        /// Lines "controlId TAB name TAB argument TAB argumentType"; SetText on a control of this page
        /// sets its value and is rewritten to NoOp.
        /// </summary>
        static string PerformCommands(string configuration)
        {
            return string.Join("\n", configuration.Split('\n').Select(line =>
            {
                string[] fields = line.Split('\t');
                XElement control = Controls().FirstOrDefault(e => ControlId(e) == fields[0]);
                if (control == null || fields.Length < 3 || fields[1] != "SetText")
                {
                    return line;
                }
                control.SetAttributeValue("value", fields[2]);
                return string.Join("\t", fields[0], "NoOp", fields[1], "STRING");
            }));
        }

        static string ToJson(Message message)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(Message)).WriteObject(stream, message);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        static Message FromJson(string json)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (Message)new DataContractJsonSerializer(typeof(Message)).ReadObject(stream);
            }
        }
    }
}
