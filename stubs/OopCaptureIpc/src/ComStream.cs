// Part of the stand-in for the main application (see MainApplication.cs).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace OopCaptureIpc
{
    /// <summary>
    /// A COM IStream over memory, handed to the capture code as an IUnknown pointer as the main
    /// application hands its streams.
    /// </summary>
    public class ComStream : IStream
    {
        readonly MemoryStream memory = new MemoryStream();

        public IntPtr Handle => Marshal.GetIUnknownForObject(this);

        public string Text => Encoding.UTF8.GetString(memory.ToArray());

        public void Write(byte[] pv, int cb, IntPtr pcbWritten) { memory.Write(pv, 0, cb); }
        public void Read(byte[] pv, int cb, IntPtr pcbRead) { throw new NotSupportedException(); }
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { throw new NotSupportedException(); }
        public void SetSize(long libNewSize) { throw new NotSupportedException(); }
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void Commit(int grfCommitFlags) { }
        public void Revert() { throw new NotSupportedException(); }
        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) { throw new NotSupportedException(); }
        public void Clone(out IStream ppstm) { throw new NotSupportedException(); }
    }
}
