/*
 * A small form that runs a WebSocket server and asks a browser window over it for a snapshot. Run
 * Chrome starts the form's server and launches Chrome from the user's local application data
 * folder, unless a process named chrome already exists. Send Request, when Take Snapshot is
 * selected, clears the console and starts a background RequestThread. That thread sends a
 * SnapshotRequest for the first top-level MozillaWindowClass window through the shared server. It
 * then appends the XML, or an error line, to the console, marshalling the update back to the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Capture.DNET2;
using MagnetoWebSockets;

namespace FirefoxCapture
    {
    public class FirefoxCaptureForm : Form
        {
        /// <summary>
        /// Shared by both button handlers: SSL is on, the port is the server's default 8182 and the
        /// path is /FirefoxCapture; the factory lambda wraps the action it is handed in a
        /// FirefoxCaptureModuleConnection.
        /// </summary>
        MagnetoServer<FirefoxCaptureModuleConnection> server = new MagnetoServer<FirefoxCaptureModuleConnection>(true, FirefoxCaptureServer.DEFAULTWEBSOCKETSERVERPORT, "/FirefoxCapture", (Action<FirefoxCaptureModuleConnection> action) => { return new FirefoxCaptureModuleConnection(action); });

        public FirefoxCaptureForm()
            {
            InitializeComponent();
            }

        private void buttonRunChrome_Click(object sender, EventArgs e)
            {
            server.Start();
            RunChrome();
            }


        public static void RunChrome()
            {
            // Any process named chrome on the machine makes this a no-op, so only the first launch
            // happens.
            if (!IsChromeAlreadyRunning())
                {
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                // Needs LOCALAPPDATA to be set; otherwise both paths are null and Path.Combine
                // throws ArgumentNullException before any process starts.
                processStartInfo.FileName = GetChromeExeFilePath();
                processStartInfo.WorkingDirectory = GetChromeExeDirPath();
                processStartInfo.Arguments = "--force-renderer-accessibility"; // To enable Chrome Accessibility
                // WaitForInputIdle blocks the calling UI thread until the new process is idle;
                // disposing the Process object only releases its resources and leaves Chrome
                // running.
                using (Process chromeProcess = Process.Start(processStartInfo))
                    {
                    chromeProcess.WaitForInputIdle();
                    }
                }
            }


        static bool IsChromeAlreadyRunning()
            {
            bool isChromeAlreadyRunning = false;
            Process[] chromeProcesses = Process.GetProcessesByName("chrome");
            if (chromeProcesses != null)
                {
                try
                    {
                    isChromeAlreadyRunning = (chromeProcesses.Length > 0);
                    }
                finally
                    {
                    foreach (Process chromeProcess in chromeProcesses)
                        {
                        chromeProcess.Dispose();
                        }
                    }
                }
            return isChromeAlreadyRunning;
            }


        static string GetChromeExeFilePath()
            {
            // With LOCALAPPDATA set to D:\Local the result is
            // D:\Local\Google\Chrome\Application\chrome.exe.
            string chromeExeFilePath = GetChromeExeDirPath();
            chromeExeFilePath = Path.Combine(chromeExeFilePath, @"chrome.exe");
            return chromeExeFilePath;
            }


        static string GetChromeExeDirPath()
            {
            string chromeExeDirPath = null;
            string localAppDataDirPath = Environment.GetEnvironmentVariable(@"LOCALAPPDATA");
            if (!String.IsNullOrEmpty(localAppDataDirPath))
                {
                chromeExeDirPath = Path.Combine(localAppDataDirPath, @"Google\Chrome\Application");
                }

            return chromeExeDirPath;
            }


        private void buttonSendRequest_Click(object sender, EventArgs e)
            {
            // The custom request option and the request text box are not read here, so with that
            // option selected the click does nothing.
            if (radioButtonSnapshot.Checked == true)
                {
                textBoxConsole.Text = string.Empty;

                // A new RequestThread is built per click, so quick repeated clicks can run
                // snapshots concurrently, each appending to the same console.
                RequestThread requestThread = new RequestThread(server, textBoxConsole);
                requestThread.Start();
                }
            }

        /// <summary>
        /// Carries the server and console into a background thread; Start creates and starts a
        /// thread only while its field is still null.
        /// </summary>
        class RequestThread
            {
            MagnetoServer<FirefoxCaptureModuleConnection> wsServer;
            TextBox console;

            public RequestThread(MagnetoServer<FirefoxCaptureModuleConnection> wsServer, TextBox console)
                {
                this.wsServer = wsServer;
                this.console = console;
                }

            Thread requestThread = null;
            public void Start()
                {
                Thread requestThreadTemp = null;
                lock (this)
                    {
                    requestThreadTemp = this.requestThread;
                    }

                if (requestThreadTemp == null)
                    {
                    lock (this)
                        {
                        this.requestThread = new Thread(Run);
                        this.requestThread.IsBackground = true;
                        this.requestThread.Start();
                        }
                    }
                }

            /// <summary>
            /// Takes a snapshot of the browser window, the first top-level MozillaWindowClass
            /// window, and puts its XML, or the error code, into the console.
            /// </summary>
            private void Run()
                {
                IntPtr browserWindow = WindowHandleInfo.FindFirstChildWithWindowClass(IntPtr.Zero, "MozillaWindowClass");
                string snapshotXML;
                // Passed by ref, so SnapshotRequest may replace this empty config; the value is
                // not used afterwards.
                string serializedCapConfig = string.Empty;
                int flashCode;
                // Nothing in this method sets the event; it is disposed once Send has returned.
                using (ManualResetEvent masterTimeoutEvent = new ManualResetEvent(false))
                    {
                    int result = SnapshotRequest.Send(this.wsServer, masterTimeoutEvent, browserWindow, out snapshotXML, ref serializedCapConfig, out flashCode, new List<WindowHandleInfo>());
                    // Shows the XML on ERROR_SUCCESS, otherwise a line such as "Error 5" built
                    // from the numeric result.
                    AddTextLine(this.console, result == NativeMethods.ERROR_SUCCESS ? snapshotXML : "Error " + result);
                    }
                }

            private void AddTextLine(TextBox textBox, string textLine)
                {
                // On the UI thread the lines are copied, one is appended and the whole array is
                // reassigned; from a worker thread Invoke re-enters this method on the UI thread
                // and blocks until it has run.
                if (textBox.InvokeRequired == false)
                    {
                    lock (textBox)
                        {
                        List<string> lines = new List<string>(textBox.Lines);
                        lines.Add(textLine);
                        textBox.Lines = lines.ToArray();
                        }
                    }
                else
                    {
                    AddTextLineDelegate d = new AddTextLineDelegate(
                        delegate (TextBox textBoxArg, string textArg)
                            {
                            this.AddTextLine(textBoxArg, textArg);
                            }
                        );
                    textBox.Invoke(d, new object[] { textBox, textLine });
                    }
                }

            private delegate void AddTextLineDelegate(TextBox textBox, string textLine);
            }

        private static ManualResetEvent openEvent = new ManualResetEvent(false);

        private static AutoResetEvent firstMessage = new AutoResetEvent(false);

        /// <summary>
        /// Appends text with no separator and touches the TextBox directly, so it must run on the
        /// UI thread.
        /// </summary>
        private void onResponse(string message, int connectionId)
            {
            this.textBoxConsole.Text = this.textBoxConsole.Text + message;
            }

        protected override void Dispose(bool disposing)
            {
            if (disposing && (components != null))
                {
                components.Dispose();
                }
            base.Dispose(disposing);
            }

        /// <summary>
        /// Builds the layout between SuspendLayout and ResumeLayout; both radio buttons share the
        /// form as container, so checking one clears the other, and Take Snapshot starts checked.
        /// </summary>
        private void InitializeComponent()
            {
            this.buttonRunChrome = new System.Windows.Forms.Button();
            this.buttonSendRequest = new System.Windows.Forms.Button();
            this.textBoxConsole = new System.Windows.Forms.TextBox();
            this.textBoxRequest = new System.Windows.Forms.TextBox();
            this.labelRequest = new System.Windows.Forms.Label();
            this.radioButtonSnapshot = new System.Windows.Forms.RadioButton();
            this.radioCustomRequest = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();

            this.buttonRunChrome.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonRunChrome.Location = new System.Drawing.Point(12, 12);
            this.buttonRunChrome.Name = "buttonRunChrome";
            this.buttonRunChrome.Size = new System.Drawing.Size(658, 23);
            this.buttonRunChrome.TabIndex = 0;
            this.buttonRunChrome.Text = "Run Chrome";
            this.buttonRunChrome.UseVisualStyleBackColor = true;
            this.buttonRunChrome.Click += new System.EventHandler(this.buttonRunChrome_Click);

            this.buttonSendRequest.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonSendRequest.Location = new System.Drawing.Point(13, 126);
            this.buttonSendRequest.Name = "buttonSendRequest";
            this.buttonSendRequest.Size = new System.Drawing.Size(658, 23);
            this.buttonSendRequest.TabIndex = 4;
            this.buttonSendRequest.Text = "Send Request";
            this.buttonSendRequest.UseVisualStyleBackColor = true;
            this.buttonSendRequest.Click += new System.EventHandler(this.buttonSendRequest_Click);

            this.textBoxConsole.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxConsole.Location = new System.Drawing.Point(12, 155);
            this.textBoxConsole.Multiline = true;
            this.textBoxConsole.Name = "textBoxConsole";
            this.textBoxConsole.ReadOnly = true;
            this.textBoxConsole.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxConsole.Size = new System.Drawing.Size(659, 327);
            this.textBoxConsole.TabIndex = 6;

            this.textBoxRequest.Location = new System.Drawing.Point(88, 100);
            this.textBoxRequest.Name = "textBoxRequest";
            this.textBoxRequest.Size = new System.Drawing.Size(582, 20);
            this.textBoxRequest.TabIndex = 9;
            this.textBoxRequest.Text = "{action : \\\"Snapshot\\\", tabID : 1, params: {}};";

            this.labelRequest.AutoSize = true;
            this.labelRequest.Location = new System.Drawing.Point(32, 103);
            this.labelRequest.Name = "labelRequest";
            this.labelRequest.Size = new System.Drawing.Size(50, 13);
            this.labelRequest.TabIndex = 10;
            this.labelRequest.Text = "Request:";

            this.radioButtonSnapshot.AutoSize = true;
            this.radioButtonSnapshot.Checked = true;
            this.radioButtonSnapshot.Location = new System.Drawing.Point(12, 80);
            this.radioButtonSnapshot.Name = "radioButtonSnapshot";
            this.radioButtonSnapshot.Size = new System.Drawing.Size(98, 17);
            this.radioButtonSnapshot.TabIndex = 11;
            this.radioButtonSnapshot.TabStop = true;
            this.radioButtonSnapshot.Text = "Take Snapshot";
            this.radioButtonSnapshot.UseVisualStyleBackColor = true;

            this.radioCustomRequest.AutoSize = true;
            this.radioCustomRequest.Location = new System.Drawing.Point(12, 103);
            this.radioCustomRequest.Name = "radioCustomRequest";
            this.radioCustomRequest.Size = new System.Drawing.Size(14, 13);
            this.radioCustomRequest.TabIndex = 12;
            this.radioCustomRequest.TabStop = true;
            this.radioCustomRequest.UseVisualStyleBackColor = true;

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(683, 494);
            this.Controls.Add(this.radioCustomRequest);
            this.Controls.Add(this.radioButtonSnapshot);
            this.Controls.Add(this.labelRequest);
            this.Controls.Add(this.textBoxRequest);
            this.Controls.Add(this.textBoxConsole);
            this.Controls.Add(this.buttonSendRequest);
            this.Controls.Add(this.buttonRunChrome);
            this.Name = "FirefoxCaptureForm";
            this.Text = "FirefoxCaptureForm";
            this.ResumeLayout(false);
            this.PerformLayout();
            }

        private System.ComponentModel.IContainer components;

        private Button buttonRunChrome;
        private Button buttonSendRequest;
        private TextBox textBoxConsole;
        private TextBox textBoxRequest;
        private Label labelRequest;
        private RadioButton radioButtonSnapshot;
        private RadioButton radioCustomRequest;
        }
    }
