using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Capture.DNET2
{
    /// <summary>
    /// Named events as raw handles, which the caller owns and closes with CloseHandle (or hands to a
    /// SafeWaitHandle that owns it). They are the runtime's own event handles, so a WaitHandle whose
    /// SafeWaitHandle is set to one waits on that event.
    /// </summary>
    public static class NativeUtils
    {
        public static IntPtr CreateEvent(IntPtr attributes, bool manualReset, bool initialState, string name)
        {
            return Detach(new EventWaitHandle(initialState, manualReset ? EventResetMode.ManualReset : EventResetMode.AutoReset, name));
        }

        /// <summary>
        /// IntPtr.Zero when no event of that name exists. The access rights are not checked.
        /// </summary>
        public static IntPtr OpenEvent(uint access, bool inherit, string name)
        {
            EventWaitHandle existing;
            return EventWaitHandle.TryOpenExisting(name, out existing) ? Detach(existing) : IntPtr.Zero;
        }

        public static bool SetEvent(IntPtr handle)
        {
            using (EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset))
            {
                waitHandle.SafeWaitHandle = new SafeWaitHandle(handle, false);
                return waitHandle.Set();
            }
        }

        public static void CloseHandle(IntPtr handle)
        {
            new SafeWaitHandle(handle, true).Dispose();
        }

        /// <summary>
        /// Takes the raw handle out of the wait handle, which then no longer closes it.
        /// </summary>
        static IntPtr Detach(EventWaitHandle waitHandle)
        {
            IntPtr handle = waitHandle.SafeWaitHandle.DangerousGetHandle();
            waitHandle.SafeWaitHandle.SetHandleAsInvalid();
            return handle;
        }
    }
}
