/*
 * Constants for the Firefox capture code; SNAPSHOT_WEBSOCKET_PATH equals the /FirefoxCapture path
 * that the form and the server pass to MagnetoServer as a literal.
 */
namespace FirefoxCapture
    {
    public class FirefoxConstants
        {
        // WebSocket Constants
        public const int WebSocketSingleConnectionTimeout = 2000;
        public const int WebSocketAllConnectionsTimeout = 10000;
        public const string WINDOWCLASS_SUNAWTDIALOG = "SunAwtDialog";
        public const string NEW_TAB_URL = @"about:newtab";

        public const string SNAPSHOT_WEBSOCKET_PATH = "/FirefoxCapture";
        }
    }
