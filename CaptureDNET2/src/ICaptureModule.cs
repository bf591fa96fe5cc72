/*
 * Contracts of a capture module: window recognition, element creation and HTML output, plus
 * optional load-test recording control, all reporting ERROR_SUCCESS on success.
 */
using System;

namespace Capture.DNET2
{
    public interface ICaptureModule
    {
        bool IsNETControl(IntPtr hwnd);
        int CreateCaptureElement(IntPtr hwnd, IntPtr captureConfigHandle, ref CaptureElement capElement);
        int WriteControlHTML(IntPtr hwnd, IntPtr stream, string controlId);
    }

    public interface ILoadTestCaptureModule
    {
        int StartLoadTestRecord();
        int StopLoadTestRecord();
        int SuspendLoadTestRecord();
        int ResumeLoadTestRecord();
    }
}
