/*
 * Reads facts about one window through user32 calls: class name, screen rectangle and foreground
 * state on each property read. Static helpers return the owning process and the first child window
 * of a class. Only the handle is stored, so each read follows the window as it changes.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace Capture.DNET2
{
    /// <summary>
    /// Facts about one window, read from the system each time they are asked for.
    /// </summary>
    public class WindowHandleInfo
    {
        /// <summary>
        /// Sequential layout matches the native RECT that GetWindowRect fills, with four ints in
        /// this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassNameW(IntPtr hWnd, StringBuilder className, int maxCount);

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindowExW(IntPtr parent, IntPtr childAfter, string className, string windowName);

        readonly IntPtr windowHandle;

        public WindowHandleInfo(IntPtr windowHandle)
        {
            this.windowHandle = windowHandle;
        }

        public string WindowClassName
        {
            get
            {
                StringBuilder className = new StringBuilder(256);
                // The 256-character buffer includes the terminator, so longer class names are cut.
                // The return value is ignored, so a failing call yields an empty string.
                GetClassNameW(windowHandle, className, className.Capacity);
                return className.ToString();
            }
        }

        public Rectangle ScreenRelativeCoordinates
        {
            get
            {
                RECT rect;
                GetWindowRect(windowHandle, out rect);
                // Example: Left 10, Top 20, Right 110, Bottom 70 gives a 100 by 50 rectangle at
                // (10, 20).
                return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            }
        }

        public bool HasFocus
        {
            // True only when this window is the foreground window itself; a child of the
            // foreground window gives false.
            get { return GetForegroundWindow() == windowHandle; }
        }

        public static int GetProcessId(IntPtr windowHandle)
        {
            uint processId;
            // The returned thread id is ignored; only the process id is used.
            GetWindowThreadProcessId(windowHandle, out processId);
            return (int)processId;
        }

        /// <summary>
        /// A parent of IntPtr.Zero searches the top-level windows. IntPtr.Zero when none has the class.
        /// </summary>
        public static IntPtr FindFirstChildWithWindowClass(IntPtr parent, string className)
        {
            return FindWindowExW(parent, IntPtr.Zero, className, null);
        }
    }
}
