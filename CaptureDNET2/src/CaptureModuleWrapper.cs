using System;
using System.IO;
using System.Reflection;

namespace Capture.DNET2
{
    /// <summary>
    /// One capture module and the applications it serves. A wrapper whose captureModule is not set
    /// loads className from assemblyFileName in the dll folder, constructed with that folder.
    /// </summary>
    public class CaptureModuleWrapper
    {
        public delegate bool HandlesTargetAssemblyDelegate(Assembly targetAssembly);

        readonly HandlesTargetAssemblyDelegate handlesTargetAssembly;
        readonly string assemblyFileName;
        readonly string className;
        protected ICaptureModule captureModule;

        public CaptureModuleWrapper(HandlesTargetAssemblyDelegate handlesTargetAssembly, string assemblyFileName, string className)
        {
            this.handlesTargetAssembly = handlesTargetAssembly;
            this.assemblyFileName = assemblyFileName;
            this.className = className;
        }

        public bool HandlesTargetAssembly(Assembly targetAssembly)
        {
            return handlesTargetAssembly(targetAssembly);
        }

        public ICaptureModule GetCaptureModule(string dllPath)
        {
            if (captureModule == null)
            {
                Type moduleType = Assembly.LoadFrom(Path.Combine(dllPath, assemblyFileName)).GetType(className, true);
                captureModule = (ICaptureModule)Activator.CreateInstance(moduleType, dllPath);
            }
            return captureModule;
        }
    }
}
