// Stand-in for the main application's side of the IPC, reached through the native shim
// OopCaptureIpc.dll (OopCaptureIpc.c). The main application's requests are lines on standard input:
//   IsNETControl <hwnd>
//   CreateCaptureElement <hwnd> [configuration file]
//   WriteControlHTML <hwnd> <controlId>
//   StartLoadTestRecord | StopLoadTestRecord | SuspendLoadTestRecord | ResumeLoadTestRecord
// Each line sets the message event; ProcessOopCaptureServerMessage then calls the capture module
// that the server handed over and prints the answer. The load-test callbacks print what they get.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Capture.DNET2;

namespace OopCaptureIpc
{
    public static class MainApplication
    {
        static DNETCaptureModule captureModule;
        static string request;
        static readonly AutoResetEvent processed = new AutoResetEvent(false);

        public static int StartOopCaptureServer(int oopCaptureType, IntPtr messageAvailableEventHandle, IntPtr iUnknownCaptureModule, string dllPath)
        {
            captureModule = (DNETCaptureModule)Marshal.GetObjectForIUnknown(iUnknownCaptureModule);
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    request = line;
                    NativeUtils.SetEvent(messageAvailableEventHandle);
                    processed.WaitOne();
                }
            });
            reader.IsBackground = true;
            reader.Start();
            Console.WriteLine("started {0}", oopCaptureType);
            return 0;
        }

        public static int ProcessOopCaptureServerMessage()
        {
            try
            {
                string[] words = request.Split(new[] { ' ' }, 3);
                IntPtr hwnd = words.Length > 1 ? (IntPtr)long.Parse(words[1]) : IntPtr.Zero;
                ComStream stream = new ComStream();
                switch (words[0])
                {
                    case "IsNETControl":
                        Console.WriteLine("IsNETControl {0}", captureModule.IsNETControl(hwnd));
                        break;
                    case "CreateCaptureElement":
                        CaptureConfiguration configuration = new CaptureConfiguration(words.Length > 2 ? File.ReadAllText(words[2]) : string.Empty);
                        IntPtr configurationHandle = Marshal.GetIUnknownForObject(configuration);
                        CaptureElement element = null;
                        int result = captureModule.CreateCaptureElement(hwnd, configurationHandle, ref element);
                        if (result == 0 && element != null)
                        {
                            result = element.CollectInformation(configurationHandle);
                            element.WriteObject(stream.Handle);
                        }
                        Console.WriteLine("CreateCaptureElement {0} {1}", result, stream.Text);
                        Console.WriteLine("configuration {0}", configuration.Text.Replace("\t", " ").Replace("\n", "; "));
                        break;
                    case "WriteControlHTML":
                        Console.WriteLine("WriteControlHTML {0} {1}", captureModule.WriteControlHTML(hwnd, stream.Handle, words[2]), stream.Text);
                        break;
                    default:
                        object answer = typeof(ILoadTestCaptureModule).GetMethod(words[0]).Invoke(captureModule, null);
                        Console.WriteLine("{0} {1}", words[0], answer);
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("error {0}", e.Message);
            }
            finally
            {
                processed.Set();
            }
            return 0;
        }

        public static int StopOopCaptureServer()
        {
            Console.WriteLine("stopped");
            return 0;
        }

        public static void LoadTestPostDataCallback(string postData, string actionId)
        {
            Console.WriteLine("LoadTestPostDataCallback {0} {1}", actionId, postData);
        }

        public static void LoadTestActivityCallback(string activityXML)
        {
            Console.WriteLine("LoadTestActivityCallback {0}", activityXML);
        }

        public static void LoadTestErrorCallback(int errorCode)
        {
            Console.WriteLine("LoadTestErrorCallback {0}", errorCode);
        }
    }
}
