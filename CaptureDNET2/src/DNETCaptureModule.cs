/*
 * Sends each call from the main application to the capture modules whose wrapper accepts the
 * process's entry assembly. Each wrapper loads its module on first use from the folder stored by
 * SetDllPath and keeps it afterwards. SetDllPath must therefore run before the first call that
 * loads a module, and a later path change does not reload one. Element creation and HTML output
 * stop at the first module that answers. Load-test calls reach every matching module that
 * implements ILoadTestCaptureModule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Capture.DNET2
{
    /// <summary>
    /// The entry that the main application calls. Each call goes to the capture modules whose
    /// wrapper accepts the application's assembly (the process's entry assembly).
    /// </summary>
    [ComVisible(true)]
    public class DNETCaptureModule : ICaptureModule, ILoadTestCaptureModule
    {
        /// <summary>
        /// Every entry must be a CaptureModuleWrapper, because CaptureModules casts each entry and
        /// Cast throws on any other type.
        /// </summary>
        ArrayList captureModuleWrappers = new ArrayList
        {
            new CaptureModuleWrapper(IsWPF4Application, "CaptureWPF4.dll", "Capture.WPF4.WPFCaptureModule4")
        };
        string dllPath = string.Empty;

        static bool IsWPF4Application(Assembly targetAssembly)
        {
            return targetAssembly != null && targetAssembly.GetReferencedAssemblies().Any(name => name.Name == "PresentationFramework" && name.Version.Major >= 4);
        }

        /// <summary>
        /// Replaces the whole list, including the default WPF 4 wrapper, for every later call.
        /// </summary>
        public void SetOverrideCaptureModuleWrappers(ArrayList captureModuleWrappers)
        {
            this.captureModuleWrappers = captureModuleWrappers;
        }

        /// <summary>
        /// The folder that the wrappers load their modules from.
        /// </summary>
        public int SetDllPath(string dllPath)
        {
            this.dllPath = dllPath;
            return NativeMethods.ERROR_SUCCESS;
        }

        /// <summary>
        /// The query is lazy, so wrappers are tested and modules loaded only as the caller
        /// enumerates. Any and FirstOrDefault stop loading at the first match.
        /// </summary>
        IEnumerable<ICaptureModule> CaptureModules()
        {
            // This is null when the process started from unmanaged code; IsWPF4Application then
            // rejects it.
            Assembly targetAssembly = Assembly.GetEntryAssembly();
            return captureModuleWrappers.Cast<CaptureModuleWrapper>().Where(wrapper => wrapper.HandlesTargetAssembly(targetAssembly)).Select(wrapper => wrapper.GetCaptureModule(dllPath));
        }

        public bool IsNETControl(IntPtr hwnd)
        {
            return CaptureModules().Any(module => module.IsNETControl(hwnd));
        }

        /// <summary>
        /// The first module that makes an element, or returns an error, answers.
        /// </summary>
        public int CreateCaptureElement(IntPtr hwnd, IntPtr captureConfigHandle, ref CaptureElement capElement)
        {
            // With no matching module, success is returned and capElement keeps the value it was
            // passed.
            int result = NativeMethods.ERROR_SUCCESS;
            foreach (ICaptureModule module in CaptureModules())
            {
                result = module.CreateCaptureElement(hwnd, captureConfigHandle, ref capElement);
                // Example: success with a null element tries the next module. Success with an
                // element, or any error code, ends the loop.
                if (result != NativeMethods.ERROR_SUCCESS || capElement != null)
                {
                    break;
                }
            }
            return result;
        }

        public int WriteControlHTML(IntPtr hwnd, IntPtr stream, string controlId)
        {
            // Only the first module that recognizes the window writes. When none does, nothing is
            // written and success is returned.
            ICaptureModule module = CaptureModules().FirstOrDefault(candidate => candidate.IsNETControl(hwnd));
            return module == null ? NativeMethods.ERROR_SUCCESS : module.WriteControlHTML(hwnd, stream, controlId);
        }

        public int StartLoadTestRecord()
        {
            return ForEachLoadTestModule(module => module.StartLoadTestRecord());
        }

        public int StopLoadTestRecord()
        {
            return ForEachLoadTestModule(module => module.StopLoadTestRecord());
        }

        public int SuspendLoadTestRecord()
        {
            return ForEachLoadTestModule(module => module.SuspendLoadTestRecord());
        }

        public int ResumeLoadTestRecord()
        {
            return ForEachLoadTestModule(module => module.ResumeLoadTestRecord());
        }

        /// <summary>
        /// Every load-test module gets the call; the first error is returned.
        /// </summary>
        int ForEachLoadTestModule(Func<ILoadTestCaptureModule, int> call)
        {
            int result = NativeMethods.ERROR_SUCCESS;
            foreach (ILoadTestCaptureModule module in CaptureModules().OfType<ILoadTestCaptureModule>())
            {
                int moduleResult = call(module);
                // Example: results 0, 5, 7 return 5, and the modules after a failure still get the
                // call.
                if (result == NativeMethods.ERROR_SUCCESS)
                {
                    result = moduleResult;
                }
            }
            return result;
        }
    }
}
