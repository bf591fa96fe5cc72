using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Capture.DNET2;
using FirefoxCapture;
using MagnetoWebSockets;
using WebSocketSharp;

namespace Tests
{
    /// <summary>
    /// The capture module as FirefoxCaptureServer joins it (DNETCaptureModule over
    /// FirefoxCaptureModuleWrapper and a MagnetoServer on a loopback port), with the browser
    /// stand-in serving stubs/FirefoxExtension/page.xhtml in window 4242.
    /// </summary>
    public class BrowserFixture : IDisposable
    {
        public const int Window = 4242;
        public static readonly string Bin = Path.GetDirectoryName(typeof(BrowserFixture).Assembly.Location);
        /// <summary>
        /// Temp file handed to the capture code through WIN32_WINDOWS; tests append window rows to
        /// it.
        /// </summary>
        public readonly string Table = Path.GetTempFileName();
        public readonly MagnetoServer<FirefoxCaptureModuleConnection> Server;
        public readonly DNETCaptureModule Module = new DNETCaptureModule();
        public readonly Process Browser;
        public readonly List<string> BrowserOutput = new List<string>();

        public BrowserFixture()
        {
            // Set before the module and the browser start, so both see the table path; the child
            // process inherits the variable from this process.
            Environment.SetEnvironmentVariable("WIN32_WINDOWS", Table);
            Server = StartServer(out int port);
            // Replaces the module's wrapper list with a single wrapper bound to this server, so
            // capture calls go to the browser connected here.
            Module.SetOverrideCaptureModuleWrappers(new ArrayList { new FirefoxCaptureModuleWrapper(Bin, Server) });
            Module.SetDllPath(Bin);
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", Path.Combine(Bin, "FirefoxExtension.exe"), port, Path.Combine(Bin, "page.xhtml"), Window))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            Browser = Process.Start(start);
            // Output lines arrive on another thread, so additions take a lock on the list, and
            // readers in the tests take the same lock. e.Data is null when the stream closes,
            // which is why readers filter out nulls.
            Browser.OutputDataReceived += (sender, e) => { lock (BrowserOutput) BrowserOutput.Add(e.Data); };
            Browser.BeginOutputReadLine();
            // The constructor does not return until the browser has connected, so each test starts
            // with one live connection; after about 15 seconds the WaitFor assertion fails.
            WaitFor(() => Server.Connections.Count == 1);
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port, which is then released; the port
        /// is known to be free only at the moment of the check.
        /// </summary>
        public static int FreePort()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        public static MagnetoServer<FirefoxCaptureModuleConnection> StartServer(out int port)
        {
            port = FreePort();
            MagnetoServer<FirefoxCaptureModuleConnection> server = new MagnetoServer<FirefoxCaptureModuleConnection>(false, port, FirefoxConstants.SNAPSHOT_WEBSOCKET_PATH, action => new FirefoxCaptureModuleConnection(action));
            server.Start();
            return server;
        }

        /// <summary>
        /// Polls up to 150 times at 100 ms intervals (about 15 seconds) and stops early once the
        /// condition holds. The condition is evaluated once more for the assertion, so a condition
        /// that becomes true just after the last poll still passes.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Xunit.Assert.True(condition());
        }

        public void Dispose()
        {
            Browser.Kill();
            Server.Dispose();
            // Cleared so tests that run after this fixture do not see its table path.
            Environment.SetEnvironmentVariable("WIN32_WINDOWS", null);
        }
    }

    /// <summary>
    /// A browser connection that answers each request with what reply gives (nothing for null) and
    /// counts the requests.
    /// </summary>
    public class ScriptedBrowser : IDisposable
    {
        readonly WebSocket socket;
        /// <summary>
        /// Incremented with Interlocked because OnMessage runs on the socket's receive thread while
        /// tests read the count from their own thread.
        /// </summary>
        public int Requests;

        public ScriptedBrowser(int port, Func<string, string> reply)
        {
            socket = new WebSocket("ws://localhost:" + port + FirefoxConstants.SNAPSHOT_WEBSOCKET_PATH + "?processId=1");
            socket.OnMessage += (sender, e) =>
            {
                Interlocked.Increment(ref Requests);
                string answer = reply(e.Data);
                if (answer != null)
                {
                    socket.Send(answer);
                }
            };
            // The handler is attached before Connect, so no message arrives unhandled.
            socket.Connect();
        }

        public void Dispose()
        {
            socket.Close();
        }
    }
}
