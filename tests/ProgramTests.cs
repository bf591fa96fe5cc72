using System;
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

        [Fact]
        public void ServerMode_ListensOnTheRegistryPort_AnswersARequest_ExitsWhenTheMainApplicationEnds()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            SetValue("FirefoxPort", port);
            Process mainApplication = Process.Start("sleep", "60");
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(BrowserFixture.Bin, "FirefoxCapture.exe") + " " + mainApplication.Id + " ServerStarted")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            try
            {
                using (Process server = Process.Start(start))
                {
                    Assert.Equal("started 3", server.StandardOutput.ReadLine());
                    using (WebSocketSharp.WebSocket socket = new WebSocketSharp.WebSocket("ws://localhost:" + port + FirefoxConstants.SNAPSHOT_WEBSOCKET_PATH))
                    {
                        socket.Connect();
                        Assert.Equal(WebSocketSharp.WebSocketState.Open, socket.ReadyState);
                    }
                    server.StandardInput.WriteLine("IsNETControl 1");
                    Assert.Equal("IsNETControl False", server.StandardOutput.ReadLine());

                    mainApplication.Kill();

                    Assert.Equal("stopped", server.StandardOutput.ReadLine());
                    Assert.True(server.WaitForExit(10000));
                    Assert.Equal(0, server.ExitCode);
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Alrelia Software");
            }
        }

        [Fact]
        public void PortAndSslFlag_FromTheRegistry_DefaultsWhenAbsentOrNotAnInteger()
        {
            FirefoxCaptureServer server = new FirefoxCaptureServer(1);
            MethodInfo port = typeof(FirefoxCaptureServer).GetMethod("GetWebSocketPort", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(8182, port.Invoke(server, null));
            Assert.False(server.UseSSL);
            try
            {
                SetValue("FirefoxPort", 9000);
                SetValue("FirefoxSSL", 1);
                Assert.Equal(9000, port.Invoke(server, null));
                Assert.True(server.UseSSL);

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
        public void DebugForm_SendRequestWithNoBrowserConnected_PutsTheErrorCodeIntoTheConsole()
        {
            using (FirefoxCaptureForm form = new FirefoxCaptureForm())
            {
                form.Show();
                System.Windows.Forms.TextBox console = (System.Windows.Forms.TextBox)typeof(FirefoxCaptureForm).GetField("textBoxConsole", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                console.Text = "earlier output";

                typeof(FirefoxCaptureForm).GetMethod("buttonSendRequest_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });

                BrowserFixture.WaitFor(() => { System.Windows.Forms.Application.DoEvents(); return console.Text.Length > 0; });
                Assert.Equal("Error " + WebSocketRequest<SnapshotRequestResponse>.ERROR_NOT_CONNECTED, console.Text);
            }
        }
    }
}
