/*
 * Command-line entry point that picks a run mode from the arguments and returns the server's start
 * result as the exit code. With "coreTester" and a process id, it starts a FirefoxCaptureServer,
 * runs FirefoxCaptureForm.RunChrome, then blocks until the server shuts down. With a process id
 * and an event name, it starts the server and, only when Start returns 0, signals that named event
 * before blocking. A lone "stop" (any case) signals the stop event, no arguments opens the debug
 * form, and any other argument shape does nothing and exits with 0.
 */
using System;
using Capture.DNET2;

namespace FirefoxCapture
{
    public static class Program
    {
        [MTAThread]
        static int Main( string[] args )
        {
            int returnValue = 0;
            // This version runs the server in the main application process to help with debugging
            if( args.Length == 2 && args[ 0 ] == "coreTester" )
            {
                // int.Parse throws on a non-numeric process id, ending the process with an
                // unhandled exception.
                int mainAppProcessId = int.Parse( args[ 1 ] );
                FirefoxCaptureServer wscoreTester = new FirefoxCaptureServer( mainAppProcessId );
                returnValue = wscoreTester.Start();
                FirefoxCaptureForm.RunChrome();
                wscoreTester.WaitForServerToShutDown();
            }
            else if( args.Length == 2 )
            {
                int mainAppProcessId = int.Parse( args[ 0 ] );
                string createdWebSocketServerEvent = args[ 1 ];
                FirefoxCaptureServer captureFirefoxServer = new FirefoxCaptureServer( mainAppProcessId );
                returnValue = captureFirefoxServer.Start();
                // A nonzero Start result skips both the event and the wait, so the requester is
                // never signaled and the process exits with that code.
                if (returnValue == 0)
                {
                    // SYNCHRONIZE | EVENT_MODIFY_STATE
                    IntPtr createdWebSocketServerResponseHandle = NativeUtils.OpenEvent( 0x00100002u, false, createdWebSocketServerEvent );
                    // If the event cannot be opened, the server still runs and is waited on; only
                    // the start notification is lost.
                    if (createdWebSocketServerResponseHandle != IntPtr.Zero)
                    {
                        try
                        {
                            NativeUtils.SetEvent( createdWebSocketServerResponseHandle ); // Tell the requestor that the web sockets server has started successfully
                        }
                        finally
                        {
                            NativeUtils.CloseHandle( createdWebSocketServerResponseHandle );
                        }
                    }
                    captureFirefoxServer.WaitForServerToShutDown();
                }
            }
            else if (args.Length == 1 && !string.IsNullOrEmpty( args[ 0 ] ) && String.Compare( args[ 0 ], "stop", StringComparison.OrdinalIgnoreCase ) == 0)
            {
                FirefoxCaptureServer.SignalStopProcessingEvent();
            }
            else if( args.Length == 0 )
            {
                // The debug form
                System.Windows.Forms.Application.Run( new FirefoxCaptureForm() );
            }
            return returnValue;
        }
    }
}
