/*
 * Exercises the in-process capture library directly: named events through native calls, the
 * tab-separated command configuration, XML serialisation of capture elements, and how
 * DNETCaptureModule loads wrappers and delegates to them. Each test builds its own objects.
 * RecordingModule keeps a static call log, which the delegation test clears first. RecordingModule
 * is the module that the delegation test's accepting wrapper loads from the test assembly by type
 * name. It answers each call with a fixed number, so the test can tell the forwarded calls apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Capture.DNET2;
using OopCaptureIpc;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace Tests
{
    public class CaptureDNET2Tests
    {
        [Fact]
        public void NamedEvents_OneNameOneEvent_SetThroughAnotherHandleEndsWait_CloseOnlyOwnHandle()
        {
            // A fresh name on each run keeps these events apart from any left over by another run.
            string name = "Event" + Guid.NewGuid();
            IntPtr first = NativeUtils.CreateEvent(IntPtr.Zero, true, false, name);
            // Creating the same name again yields a second handle to the same event, which is why
            // closing this handle later does not affect the wait on first.
            IntPtr second = NativeUtils.CreateEvent(IntPtr.Zero, true, false, name);
            IntPtr opened = NativeUtils.OpenEvent(0x00100002u, false, name);
            // An unknown name must give a zero handle rather than opening an event.
            Assert.Equal(IntPtr.Zero, NativeUtils.OpenEvent(0x00100002u, false, "Unknown" + name));
            NativeUtils.CloseHandle(second);

            using (ManualResetEvent waiter = new ManualResetEvent(false))
            {
                // The native handle is wrapped with ownsHandle set to true, so disposing waiter
                // closes first; only second and opened are closed by hand.
                waiter.SafeWaitHandle = new SafeWaitHandle(first, true);
                // Setting the event through opened after a 200 ms delay must release a wait on
                // first, which shows both handles refer to one event; the wait is bounded at 5000
                // ms.
                new Thread(() => { Thread.Sleep(200); NativeUtils.SetEvent(opened); }).Start();
                Assert.True(waiter.WaitOne(5000));
            }
            NativeUtils.CloseHandle(opened);
        }

        [Fact]
        public void CaptureConfiguration_CommandsPerControlParsedAndRewritten()
        {
            // The configuration text holds one command per line, with four tab-separated fields:
            // control, command, arguments and type. Dates are written in the current culture's
            // short date format, and a date range joins two dates with a semicolon.
            CaptureConfiguration configuration = new CaptureConfiguration("cal\tSetDate\t\tSTRING\npicker\tSetDate\t" + new DateTime(2024, 3, 5).ToShortDateString() + "\tSTRING\n"
                + "cal\tSetDateRange\t" + new DateTime(2024, 1, 2).ToShortDateString() + ";" + new DateTime(2024, 1, 9).ToShortDateString() + "\tSTRING\npicker\tSetDate\tno date\tSTRING");
            // The static helpers take the configuration as a COM IUnknown pointer rather than as
            // an object reference.
            IntPtr handle = Marshal.GetIUnknownForObject(configuration);

            ArrayList calendar = CaptureConfiguration.GetControlCommandInfo("cal", handle);
            ArrayList picker = CaptureConfiguration.GetControlCommandInfo("picker", handle);
            // Lines are grouped by control name in the order they appear: cal gets its SetDate and
            // SetDateRange lines, and picker gets its two SetDate lines.
            Assert.Equal(2, calendar.Count);
            DateTime date = DateTime.Now, end = DateTime.Now;
            // An empty argument field parses successfully and yields DateTime.MinValue,
            // overwriting the earlier value of date.
            Assert.Equal(0, ((ControlCommandInfo)calendar[0]).ParseSetDateArgs(ref date));
            Assert.Equal(DateTime.MinValue, date);
            Assert.Equal(0, ((ControlCommandInfo)picker[0]).ParseSetDateArgs(ref date));
            Assert.Equal(new DateTime(2024, 3, 5), date);
            Assert.Equal(0, ((ControlCommandInfo)calendar[1]).ParseSetDateRangeArgs(ref date, ref end));
            Assert.Equal(new[] { new DateTime(2024, 1, 2), new DateTime(2024, 1, 9) }, new[] { date, end });
            // An argument that is not a date gives ERROR_INVALID_ARGUMENT from both parsers.
            Assert.Equal(ControlCommandInfo.ERROR_INVALID_ARGUMENT, ((ControlCommandInfo)picker[1]).ParseSetDateArgs(ref date));
            Assert.Equal(ControlCommandInfo.ERROR_INVALID_ARGUMENT, ((ControlCommandInfo)picker[1]).ParseSetDateRangeArgs(ref date, ref end));

            // Rewriting the first cal command replaces its command, argument and type fields in
            // place inside the configuration's Text; the following lines are kept.
            CaptureConfiguration.UpdateControlCommand(handle, (ControlCommandInfo)calendar[0], "NoOp", "SetDate", "STRING");
            Assert.StartsWith("cal\tNoOp\tSetDate\tSTRING\npicker", configuration.Text);
            // A zero handle yields an empty list instead of an exception.
            Assert.Empty(CaptureConfiguration.GetControlCommandInfo("cal", IntPtr.Zero));
        }

        [Fact]
        public void CaptureElement_WritesPropertiesCommandsAndChildrenToTheStream()
        {
            // The angle brackets in the ControlID check that attribute values are escaped in the
            // output.
            CaptureElement parent = new CaptureElement { ControlID = "win<1>" };
            parent.AddProperty("Text", false, "a & b");
            parent.AddProperty("Focused", true, true);
            // Text is removed before writing, so only Focused is serialised, and GetProperty then
            // returns null.
            parent.RemoveProperty("Text");
            parent.AddSupportedControlCommand("SetDate");
            parent.ChildElements.Add(new CaptureElement { ControlID = "child" });
            ComStream stream = new ComStream();

            parent.WriteObject(stream.Handle);

            Assert.Null(parent.GetProperty("Text"));
            // Expected shape: element attributes, then properties (the hidden flag as an
            // attribute, the boolean value as True), then commands, then children as nested
            // Element tags.
            Assert.Equal("<Element Type=\"CaptureElement\" ControlID=\"win&lt;1&gt;\"><Property Name=\"Focused\" Hidden=\"True\">True</Property><ControlCommand Name=\"SetDate\" />"
                + "<Element Type=\"CaptureElement\" ControlID=\"child\"></Element></Element>", stream.Text);
        }

        [Fact]
        public void DNETCaptureModule_HandsCallsToAcceptingWrappersLoadedFromTheDllFolder()
        {
            // Calls is static, so it is cleared first to drop entries left by earlier tests.
            RecordingModule.Calls.Clear();
            DNETCaptureModule module = new DNETCaptureModule();
            Assert.False(module.IsNETControl((IntPtr)7)); // the default WPF 4 wrapper: this is no WPF application
            // The first wrapper never accepts and names a missing assembly, so delegation must
            // pass over it. The second accepts when the assembly it is handed is the entry
            // assembly, and it loads RecordingModule from Tests.dll.
            module.SetOverrideCaptureModuleWrappers(new ArrayList
            {
                new CaptureModuleWrapper(assembly => false, "Missing.dll", "Missing.Module"),
                new CaptureModuleWrapper(assembly => assembly == System.Reflection.Assembly.GetEntryAssembly(), "Tests.dll", typeof(RecordingModule).FullName)
            });
            // The folder given here is passed to the loaded module's constructor, as the first
            // recorded call shows.
            module.SetDllPath(Path.GetDirectoryName(typeof(RecordingModule).Assembly.Location));
            CaptureElement element = null;

            Assert.True(module.IsNETControl((IntPtr)7));
            Assert.Equal(0, module.CreateCaptureElement((IntPtr)7, IntPtr.Zero, ref element));
            Assert.Equal("7", element.ControlID);
            // Each method's fixed return value (5, and 11 to 14) proves that the call reached
            // RecordingModule.
            Assert.Equal(5, module.WriteControlHTML((IntPtr)7, IntPtr.Zero, "7.1"));
            Assert.Equal(11, module.StartLoadTestRecord());
            Assert.Equal(12, module.SuspendLoadTestRecord());
            Assert.Equal(13, module.ResumeLoadTestRecord());
            Assert.Equal(14, module.StopLoadTestRecord());
            // Only one construction is logged after all these calls, so the module is created once
            // and reused. Only the constructor and WriteControlHTML record anything.
            Assert.Equal(new[] { "new " + Path.GetDirectoryName(typeof(RecordingModule).Assembly.Location), "WriteControlHTML 7.1" }, RecordingModule.Calls);
        }
    }

    public class RecordingModule : ICaptureModule, ILoadTestCaptureModule
    {
        public static readonly List<string> Calls = new List<string>();

        /// <summary>
        /// dllPath is the folder given to SetDllPath; it is logged so the test can check that it
        /// was passed through.
        /// </summary>
        public RecordingModule(string dllPath)
        {
            Calls.Add("new " + dllPath);
        }

        public bool IsNETControl(IntPtr hwnd) => hwnd == (IntPtr)7;

        public int CreateCaptureElement(IntPtr hwnd, IntPtr captureConfigHandle, ref CaptureElement capElement)
        {
            capElement = new CaptureElement { ControlID = hwnd.ToString() };
            return 0;
        }

        public int WriteControlHTML(IntPtr hwnd, IntPtr stream, string controlId)
        {
            Calls.Add("WriteControlHTML " + controlId);
            return 5;
        }

        public int StartLoadTestRecord() => 11;
        public int SuspendLoadTestRecord() => 12;
        public int ResumeLoadTestRecord() => 13;
        public int StopLoadTestRecord() => 14;
    }
}
