/*
 * Drives the same write, read and discard sequence through any IComm. The send and receive
 * delegates act for the far end, so serial and TCP tests share one script and one set of expected
 * bytes. WaitAvailable is the polling step between a peer send and each local read.
 */
using System;
using System.Text;
using System.Threading;

using SelreFen.Comm;
using Xunit;

namespace SelreFen.Comm.Tests
{
    /// <summary>
    /// The exchange a caller runs through IComm, the same for either transport.
    /// </summary>
    internal static class CommExchange
    {
        /// <summary>
        /// 寫入與讀取，對端以 send / receive 表示
        /// </summary>
        public static void Run(IComm comm, Action<byte[]> send, Func<int, byte[]> receive)
        {
            lock (comm.Locker)
            {
                comm.Write(new byte[] { 1, 2, 3 });
                comm.Write(new byte[] { 4, 5, 6 }, 2);
                comm.Write(new byte[] { 7, 8, 9, 10 }, 1, 2);
                comm.Write("é!");
                comm.Write((string)null);
                comm.Write("");
            }
            // The peer expects these ten bytes in order: 1,2,3; the first two of 4,5,6; two bytes
            // starting at offset 1 of 7..10 (8,9); and "é!" as UTF-8 C3 A9 21.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 8, 9, 0xC3, 0xA9, (byte)'!' }, receive(10));

            send(Encoding.UTF8.GetBytes("héllo"));
            WaitAvailable(comm, 6);
            Assert.Equal((byte)'h', comm.ReadByte());
            byte[] buffer = new byte[8];
            Assert.Equal(2, comm.Read(buffer, 2));
            // "héllo" is six UTF-8 bytes. After ReadByte takes 'h', the next read puts C3 A9 at
            // 0..1 and this one puts "llo" at 2..4, giving "éllo".
            Assert.Equal(3, comm.Read(buffer, 2, 3));
            Assert.Equal("éllo", Encoding.UTF8.GetString(buffer, 0, 5));

            send(new byte[] { 1, 2, 3 });
            WaitAvailable(comm, 3);
            comm.DiscardInputBuffer();
            comm.DiscardOutputBuffer();
            Assert.Equal(0, comm.Available);
            send(new byte[] { 4 });
            WaitAvailable(comm, 1);
            Assert.Equal(1, comm.Read(buffer));
            Assert.Equal(4, buffer[0]);
        }

        /// <summary>
        /// 等待 Available 達到 count（最多 5 秒）
        /// </summary>
        public static void WaitAvailable(IComm comm, int count)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(5);
            while (comm.Available < count && DateTime.UtcNow < end)
            {
                Thread.Sleep(10);
            }
            // Exact equality: more bytes than count arriving also fails the test, not only too
            // few.
            Assert.Equal(count, comm.Available);
        }
    }
}
