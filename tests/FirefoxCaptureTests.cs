using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Capture.DNET2;
using OopCaptureIpc;
using FirefoxCapture;
using MagnetoWebSockets;
using Xunit;

namespace Tests
{
    public class FirefoxCaptureTests : IClassFixture<BrowserFixture>
    {
        readonly BrowserFixture browser;
        readonly IntPtr window = (IntPtr)BrowserFixture.Window;

        public FirefoxCaptureTests(BrowserFixture browser)
        {
            this.browser = browser;
        }

        [Fact]
        public void WindowCheck_OnlyTheBrowsersOwnMozillaWindow()
        {
            // Each row gives a window handle, the owning process id, a class name and numbers.
            // Both rows belong to the browser's own process but carry other class names, so a
            // matching process alone must not be enough for a window to count.
            File.AppendAllText(browser.Table, "77 " + browser.Browser.Id + " Edit 0 0 1 1 0 0\n78 " + browser.Browser.Id + " MozillaDialogClass 0 0 1 1 0 0\n");

            Assert.True(browser.Module.IsNETControl(window));
            Assert.False(browser.Module.IsNETControl((IntPtr)77));
            Assert.False(browser.Module.IsNETControl((IntPtr)78));
        }

        [Fact]
        public void WindowCapture_SnapshotXmlAndTheConfigurationTheBrowserSendsBack()
        {
            // One SetText command for the name control, keyed by window and element id. The
            // browser applies it (the name field comes back as Bob) and sends the rewritten
            // configuration back.
            CaptureConfiguration configuration = new CaptureConfiguration("4242:name\tSetText\tBob\tSTRING");
            IntPtr configurationHandle = Marshal.GetIUnknownForObject(configuration);
            CaptureElement element = null;
            ComStream stream = new ComStream();

            // CreateCaptureElement runs first, then CollectInformation; the snapshot collected
            // with the configuration handle is what WriteObject later serialises.
            Assert.Equal(0, browser.Module.CreateCaptureElement(window, configurationHandle, ref element));
            Assert.Equal(0, element.CollectInformation(configurationHandle));
            element.WriteObject(stream.Handle);

            // Controls appear in document order, with ids prefixed by the window number. Only name
            // carries the value set by the command; the value of count comes from the page.
            Assert.Equal("<Window ControlID=\"4242\" Title=\"Order\"><Control ControlID=\"4242:order\" Tag=\"form\" Value=\"\" /><Control ControlID=\"4242:name\" Tag=\"input\" Value=\"Bob\" />"
                + "<Control ControlID=\"4242:count\" Tag=\"input\" Value=\"2\" /><Control ControlID=\"4242:search\" Tag=\"form\" Value=\"\" /><Control ControlID=\"4242:query\" Tag=\"input\" Value=\"\" /></Window>", stream.Text);
            // The command line comes back rewritten to NoOp with the old command moved into the
            // argument field, the same form that UpdateControlCommand produces.
            Assert.Equal("4242:name\tNoOp\tSetText\tSTRING", configuration.Text);
        }

        [Fact]
        public void ControlHtml_OfTheControlAskedFor_NothingForAnotherWindowOrAnEmptyAnswer()
        {
            ComStream stream = new ComStream();

            // All three calls share one stream, and only this one writes to it, so the final text
            // holds a single element.
            Assert.Equal(0, browser.Module.WriteControlHTML(window, stream.Handle, "4242:count"));
            // An id whose window prefix differs from the window handle returns 0 without writing
            // anything.
            Assert.Equal(0, browser.Module.WriteControlHTML(window, stream.Handle, "999:count"));
            // An element the page lacks yields ERROR_TIMEOUT and writes nothing.
            Assert.Equal(WebSocketRequest<ExtractHTMLRequestResponse>.ERROR_TIMEOUT, browser.Module.WriteControlHTML(window, stream.Handle, "4242:missing"));

            // The control comes back as serialised XHTML, including its namespace attribute.
            Assert.Equal("<input id=\"count\" name=\"count\" value=\"2\" xmlns=\"http://www.w3.org/1999/xhtml\" />", stream.Text);
        }

        [Fact]
        public void LoadTestRecording_EachCallReachesTheBrowser_CallbacksReachTheIpc()
        {
            StringWriter ipcOutput = new StringWriter();
            TextWriter console = Console.Out;
            // IPC callbacks are written to standard output, so the console is redirected into a
            // synchronized writer, because callbacks come from other threads.
            Console.SetOut(TextWriter.Synchronized(ipcOutput));
            try
            {
                Assert.Equal(0, browser.Module.StartLoadTestRecord());
                // Callbacks can arrive after Start returns, so the test polls for the post-data
                // line.
                BrowserFixture.WaitFor(() => ipcOutput.ToString().Contains("LoadTestPostDataCallback order name="));
            }
            finally
            {
                // Restored in finally, so a failed wait does not leave later tests writing into
                // this buffer.
                Console.SetOut(console);
            }
            Assert.Contains("LoadTestActivityCallback <Activity Url=\"Order\" />", ipcOutput.ToString());
            Assert.Equal(0, browser.Module.SuspendLoadTestRecord());
            Assert.Equal(0, browser.Module.ResumeLoadTestRecord());
            Assert.Equal(0, browser.Module.StopLoadTestRecord());

            BrowserFixture.WaitFor(() => { lock (browser.BrowserOutput) return browser.BrowserOutput.Contains("recording Stop"); });
            lock (browser.BrowserOutput)
            {
                Assert.Equal(new[] { "recording Start", "recording Suspend", "recording Resume", "recording Stop" }, browser.BrowserOutput.Where(line => line != null && line.StartsWith("recording")));
            }
        }

        [Fact]
        public void Stop_EndsARequestThatWaitsForABrowserThatDoesNotAnswer()
        {
            // A separate server with a scripted client that never replies, so the request can end
            // only by cancellation.
            using (MagnetoServer<FirefoxCaptureModuleConnection> server = BrowserFixture.StartServer(out int port))
            using (ScriptedBrowser silent = new ScriptedBrowser(port, request => null))
            {
                BrowserFixture.WaitFor(() => server.Connections.Count == 1);
                // Built directly on this server rather than through the fixture's module.
                FirefoxCaptureModule module = new FirefoxCaptureModule(BrowserFixture.Bin, server);
                int result = 0;
                // StartLoadTestRecord blocks while it waits for an answer, so it runs on its own
                // thread.
                Thread request = new Thread(() => result = module.StartLoadTestRecord());
                request.Start();
                // Waiting until the client has received the request ensures the stop signal
                // reaches a request that is still in flight.
                BrowserFixture.WaitFor(() => silent.Requests == 1);

                // A static call, not tied to this module or server.
                FirefoxCaptureServer.SignalStopProcessingEvent();

                request.Join();
                Assert.Equal(LoadTestRecordRequest.ERROR_CANCELLED, result);
            }
        }

        [Fact]
        public void Requests_TimeOutPerConnectionAndInAll_AndTakeOnlyAnswersToTheirAction()
        {
            using (MagnetoServer<FirefoxCaptureModuleConnection> server = BrowserFixture.StartServer(out int port))
            {
                ManualResetEvent never = new ManualResetEvent(false);
                // With no connection, the request fails with ERROR_NOT_CONNECTED instead of
                // waiting for an answer.
                Assert.Equal(LoadTestRecordRequest.ERROR_NOT_CONNECTED, LoadTestRecordRequest.Send(server, never, LoadTestMessage.Start));

                // Five clients answer with the wrong action; the client at index 5 answers with
                // the right action and error 7. Each lambda captures its own index i.
                ScriptedBrowser[] browsers = Enumerable.Range(0, 6).Select(i => new ScriptedBrowser(port, request => i == 5 ? "{\"action\":\"LoadTestRecord\",\"errorCode\":7}" : "{\"action\":\"Snapshot\",\"errorCode\":0}")).ToArray();
                BrowserFixture.WaitFor(() => server.Connections.Count == 6);

                // The counts checked below show that the first five clients each got the request
                // and the sixth got none before the overall time-out. Answers naming another
                // action do not end a wait.
                Assert.Equal(LoadTestRecordRequest.ERROR_TIMEOUT, LoadTestRecordRequest.Send(server, never, LoadTestMessage.Start));

                Assert.Equal(new[] { 1, 1, 1, 1, 1, 0 }, browsers.Select(b => b.Requests));
                browsers[0].Dispose();
                BrowserFixture.WaitFor(() => server.Connections.Count == 5);
                // With the first client gone, the correct answer is reached within the limit, and
                // its errorCode 7 becomes the result.
                Assert.Equal(7, LoadTestRecordRequest.Send(server, never, LoadTestMessage.Stop));
                foreach (ScriptedBrowser b in browsers.Skip(1)) b.Dispose();
            }
        }
    }
}
