/*
 * Plugs FirefoxCaptureModule into the capture wrapper base, naming FirefoxCapture.exe and the
 * module type, with an assembly filter that accepts every assembly.
 */
using System.Reflection;
using MagnetoWebSockets;

namespace FirefoxCapture
    {
    public class FirefoxCaptureModuleWrapper : Capture.DNET2.CaptureModuleWrapper
        {
        public FirefoxCaptureModuleWrapper(string dllPath, MagnetoServer<FirefoxCaptureModuleConnection> wsServer)
            : base(new HandlesTargetAssemblyDelegate(DummyReturnsTrue), "FirefoxCapture.exe", "FirefoxCapture.FirefoxCaptureModule")
            {
            this.captureModule = new FirefoxCaptureModule(dllPath, wsServer);
            }

        static bool DummyReturnsTrue(Assembly assembly)
            {
            return true;
            }
        }
    }
