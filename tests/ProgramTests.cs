using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using FirefoxCapture;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Through a key that is closed at once: Mono writes the registry out only then.
        /// </summary>
        static void SetValue(string name, object value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Alrelia Software\QA Wizard Pro"))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Runs FirefoxCapture.exe with the arguments ({0}: a process that stands for the main
        /// application) and the environment; it starts, serves the requests, then stops and exits 0
        /// once that process ends.
        /// </summary>
        static void RunUntilTheMainApplicationEnds(string arguments, Dictionary<string, string> environment, Action<Process> requests)
        {
            // A sleep process stands in for the main application; its id goes into the arguments,
            // and killing it must make the server stop.
            Process mainApplication = Process.Start("sleep", "60");
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(BrowserFixture.Bin, "FirefoxCapture.exe") + " " + string.Format(arguments, mainApplication.Id))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // The variables are set on the start info, so only the child sees them and this
            // process's environment stays unchanged.
            foreach (KeyValuePair<string, string> variable in environment)
            {
                start.EnvironmentVariables[variable.Key] = variable.Value;
            }
            try
            {
                using (Process server = Process.Start(start))
                {
                    // The server prints a startup line first; reading it waits until the server is
                    // ready before any requests are sent.
                    Assert.Equal("started 3", server.StandardOutput.ReadLine());
                    requests(server);

                    // Ending the main application is the only shutdown trigger the test uses. The
                    // server must then print stopped and exit with code 0 within 10 seconds.
                    mainApplication.Kill();

                    Assert.Equal("stopped", server.StandardOutput.ReadLine());
                    Assert.True(server.WaitForExit(10000));
                    Assert.Equal(0, server.ExitCode);
                }
            }
            finally
            {
                // The registry key is removed even when an assertion fails.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Alrelia Software");
            }
        }

        [Fact]
        public void ServerMode_ListensOnTheRegistryPort_AnswersARequest_ExitsWhenTheMainApplicationEnds()
        {
            int port = BrowserFixture.FreePort();
            SetValue("FirefoxPort", port);
            // In ServerStarted mode, a WebSocket client connecting on the snapshot path must open,
            // and a line command on standard input gets a one-line answer.
            RunUntilTheMainApplicationEnds("{0} ServerStarted", new Dictionary<string, string>(), server =>
            {
                using (WebSocketSharp.WebSocket socket = new WebSocketSharp.WebSocket("ws://localhost:" + port + FirefoxConstants.SNAPSHOT_WEBSOCKET_PATH))
                {
                    socket.Connect();
                    Assert.Equal(WebSocketSharp.WebSocketState.Open, socket.ReadyState);
                }
                // Each command is a method name and a window handle on one line; the answer
                // repeats the name followed by the result.
                server.StandardInput.WriteLine("IsNETControl 1");
                Assert.Equal("IsNETControl False", server.StandardOutput.ReadLine());
            });
        }

        [Fact]
        public void CoreTester_LaunchesTheBrowserWithAccessibility_HandsTheModuleOver_ExitsWhenTheMainApplicationEnds()
        {
            int port = BrowserFixture.FreePort();
            SetValue("FirefoxPort", port);
            // A per-run local app data folder that holds a fake browser executable at the path the
            // server is expected to launch, an empty window table, and a log of the browser's
            // output.
            string local = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string chrome = Path.Combine(local, "Google", "Chrome", "Application", "chrome.exe");
            string table = Path.Combine(local, "windows");
            string browserOutput = Path.Combine(local, "browser.log");
            Directory.CreateDirectory(Path.GetDirectoryName(chrome));
            File.WriteAllText(table, string.Empty);
            File.WriteAllText(chrome, "#!/bin/sh\necho \"$@\" > " + browserOutput + "\nexec mono " + Path.Combine(BrowserFixture.Bin, "FirefoxExtension.exe") + " " + port + " "
                + Path.Combine(BrowserFixture.Bin, "page.xhtml") + " " + BrowserFixture.Window + " \"$@\" >> " + browserOutput + " 2>&1\n");
            Process.Start("chmod", "+x " + chrome).WaitForExit();
            try
            {
                // LOCALAPPDATA points the server at the fake browser and WIN32_WINDOWS points it
                // at the table, both only in the child's environment.
                RunUntilTheMainApplicationEnds("coreTester {0}", new Dictionary<string, string> { { "LOCALAPPDATA", local }, { "WIN32_WINDOWS", table } }, server =>
                {
                    BrowserFixture.WaitFor(() => File.Exists(browserOutput) && File.ReadAllText(browserOutput).Contains("connected"));
                    Assert.Equal("--force-renderer-accessibility", File.ReadAllLines(browserOutput)[0]);
                    server.StandardInput.WriteLine("IsNETControl " + BrowserFixture.Window);
                    Assert.Equal("IsNETControl True", server.StandardOutput.ReadLine());
                });
            }
            finally
            {
                foreach (string window in File.ReadAllLines(table))
                {
                    Process.GetProcessById(int.Parse(window.Split(' ')[1])).Kill();
                }
            }
        }

        [Fact]
        public void PortAndSslFlag_FromTheRegistry_DefaultsWhenAbsentOrNotAnInteger()
        {
            // Constructed but never started; GetWebSocketPort is private, so it is reached by
            // reflection.
            FirefoxCaptureServer server = new FirefoxCaptureServer(1);
            MethodInfo port = typeof(FirefoxCaptureServer).GetMethod("GetWebSocketPort", BindingFlags.NonPublic | BindingFlags.Instance);
            // With no registry values, the port falls back to 8182 and SSL is off.
            Assert.Equal(8182, port.Invoke(server, null));
            Assert.False(server.UseSSL);
            try
            {
                SetValue("FirefoxPort", 9000);
                SetValue("FirefoxSSL", 1);
                Assert.Equal(9000, port.Invoke(server, null));
                Assert.True(server.UseSSL);

                // Values stored as strings are ignored: the port returns to the default and SSL
                // turns off, so only integer values take effect.
                SetValue("FirefoxPort", "9000");
                SetValue("FirefoxSSL", "1");
                Assert.Equal(8182, port.Invoke(server, null));
                Assert.False(server.UseSSL);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Alrelia Software");
            }
        }

        [Fact]
        public void ServerStart_ReportsATakenPortAs1331()
        {
            TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            // The registry port is one this test already holds open.
            SetValue("FirefoxPort", ((IPEndPoint)taken.LocalEndpoint).Port);
            try
            {
                // Start reports the taken port by returning -1331.
                Assert.Equal(-1331, new FirefoxCaptureServer(Process.GetCurrentProcess().Id).Start());
            }
            finally
            {
                taken.Stop();
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Alrelia Software");
            }
        }

        [Fact]
        public void DebugForm_SendRequestWithNoBrowserConnected_PutsTheErrorCodeIntoTheConsole()
        {
            using (FirefoxCaptureForm form = new FirefoxCaptureForm())
            {
                form.Show();
                // The console text box is a private field read through reflection. It is filled
                // first so the final assertion shows the earlier text is replaced, not appended
                // to.
                System.Windows.Forms.TextBox console = (System.Windows.Forms.TextBox)typeof(FirefoxCaptureForm).GetField("textBoxConsole", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                console.Text = "earlier output";

                typeof(FirefoxCaptureForm).GetMethod("buttonSendRequest_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });

                // Pending form messages are pumped on each poll, so text posted back to the UI
                // thread can appear.
                BrowserFixture.WaitFor(() => { System.Windows.Forms.Application.DoEvents(); return console.Text.Length > 0; });
                Assert.Equal("Error " + WebSocketRequest<SnapshotRequestResponse>.ERROR_NOT_CONNECTED, console.Text);
            }
        }
    }
}
