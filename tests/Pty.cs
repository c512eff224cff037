using System;
using System.Runtime.InteropServices;
using System.Threading;

using Xunit;

namespace SelreFen.Comm.Tests
{
    /// <summary>
    /// A Linux pseudo-terminal pair standing in for a serial device: the library opens Path, the
    /// test reads and writes the master end.
    /// </summary>
    internal sealed class Pty : IDisposable
    {
        #region libc
        [DllImport("libc")]
        private static extern int posix_openpt(int flags);
        [DllImport("libc")]
        private static extern int grantpt(int fd);
        [DllImport("libc")]
        private static extern int unlockpt(int fd);
        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);
        [DllImport("libc")]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        private static extern int close(int fd);
        /// <summary>
        /// O_RDWR | O_NOCTTY | O_NONBLOCK
        /// </summary>
        private const int OpenFlags = 0x2 | 0x100 | 0x800;
        #endregion

        /// <summary>
        /// master 端
        /// </summary>
        private int _Master;
        /// <summary>
        /// slave 端的裝置路徑
        /// </summary>
        private string _Path;

        public Pty()
        {
            _Master = posix_openpt(OpenFlags);
            if (_Master < 0 || grantpt(_Master) != 0 || unlockpt(_Master) != 0)
                throw new InvalidOperationException("no pseudo-terminal");
            _Path = Marshal.PtrToStringAnsi(ptsname(_Master));
        }

        /// <summary>
        /// slave 端的裝置路徑
        /// </summary>
        public string Path
        {
            get { return _Path; }
        }

        /// <summary>
        /// 由 master 端送出
        /// </summary>
        public void Send(byte[] data)
        {
            Assert.Equal(data.Length, (int)write(_Master, data, (IntPtr)data.Length));
        }

        /// <summary>
        /// 由 master 端收到剛好 count 個 byte（最多等 5 秒）
        /// </summary>
        public byte[] Receive(int count)
        {
            byte[] result = new byte[count];
            byte[] buffer = new byte[count];
            int got = 0;
            DateTime end = DateTime.UtcNow.AddSeconds(5);
            while (got < count && DateTime.UtcNow < end)
            {
                int n = (int)read(_Master, buffer, (IntPtr)(count - got));
                if (n > 0)
                {
                    Array.Copy(buffer, 0, result, got, n);
                    got += n;
                }
                else
                    Thread.Sleep(10);
            }
            Assert.Equal(count, got);
            return result;
        }

        public void Dispose()
        {
            close(_Master);
        }
    }
}
