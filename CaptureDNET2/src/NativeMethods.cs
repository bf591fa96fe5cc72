/*
 * Shared success code for the integer results of capture calls.
 */
namespace Capture.DNET2
{
    public static class NativeMethods
    {
        public const int ERROR_SUCCESS = 0;
    }
}
