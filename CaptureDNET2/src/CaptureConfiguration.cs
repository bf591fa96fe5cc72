using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Capture.DNET2
{
    /// <summary>
    /// The main application's capture configuration: control commands per control id, handed in as
    /// the IUnknown of this object. Its text form, one command a line as
    /// "controlId TAB name TAB argument TAB argumentType", travels to the browser and back.
    /// </summary>
    [ComVisible(true)]
    public class CaptureConfiguration
    {
        readonly List<ControlCommandInfo> commands = new List<ControlCommandInfo>();

        public CaptureConfiguration(string text)
        {
            Text = text;
        }

        public string Text
        {
            get { return string.Join("\n", commands.Select(command => string.Join("\t", command.ControlID, command.Name, command.Argument, command.ArgumentType))); }
            set
            {
                commands.Clear();
                foreach (string line in (value ?? string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] fields = line.Split('\t');
                    commands.Add(new ControlCommandInfo { ControlID = fields[0], Name = fields.ElementAtOrDefault(1), Argument = fields.ElementAtOrDefault(2) ?? string.Empty, ArgumentType = fields.ElementAtOrDefault(3) ?? "STRING" });
                }
            }
        }

        /// <summary>
        /// The configuration behind a handle; IntPtr.Zero is an empty configuration.
        /// </summary>
        public static CaptureConfiguration FromHandle(IntPtr handle)
        {
            return handle == IntPtr.Zero ? new CaptureConfiguration(null) : (CaptureConfiguration)Marshal.GetObjectForIUnknown(handle);
        }

        public static ArrayList GetControlCommandInfo(string controlId, IntPtr handle)
        {
            return new ArrayList(FromHandle(handle).commands.Where(command => command.ControlID == controlId).ToList());
        }

        public static void UpdateControlCommand(IntPtr handle, ControlCommandInfo info, string name, string argument, string argumentType)
        {
            info.Name = name;
            info.Argument = argument;
            info.ArgumentType = argumentType;
        }
    }

    public class ControlCommandInfo
    {
        /// <summary>
        /// The argument is no date, or no range of two dates.
        /// </summary>
        public const int ERROR_INVALID_ARGUMENT = -303;

        public string ControlID;
        public string Name;
        public string Argument;
        public string ArgumentType;

        /// <summary>
        /// An empty argument is DateTime.MinValue, which clears the selection.
        /// </summary>
        public int ParseSetDateArgs(ref DateTime date)
        {
            return ParseDate(Argument, ref date);
        }

        /// <summary>
        /// The argument is "start;end".
        /// </summary>
        public int ParseSetDateRangeArgs(ref DateTime startDate, ref DateTime endDate)
        {
            string[] dates = Argument.Split(';');
            int result = dates.Length == 2 ? ParseDate(dates[0], ref startDate) : ERROR_INVALID_ARGUMENT;
            return result == NativeMethods.ERROR_SUCCESS ? ParseDate(dates[1], ref endDate) : result;
        }

        static int ParseDate(string text, ref DateTime date)
        {
            DateTime parsed = DateTime.MinValue;
            if (text.Trim().Length > 0 && !DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed))
            {
                return ERROR_INVALID_ARGUMENT;
            }
            date = parsed;
            return NativeMethods.ERROR_SUCCESS;
        }
    }
}
