/*
 * Tests iTcpClient through IComm against a loopback listener that each test instance starts on a
 * port the OS picks. The tests cover blocking and timed connects, refused or endpoint-less
 * connects, and a timed connect hanging on a full backlog. They also cover the shared exchange
 * script, end of stream, and the background thread that raises OnDataReceived. That thread is
 * reached through reflection to check it ends when the peer closes or the client does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

using SelreFen.Comm;
using Xunit;

namespace SelreFen.Comm.Tests
{
    /// <summary>
    /// TCP jobs through IComm against a loopback listener.
    /// </summary>
    public class TcpTests : IDisposable
    {
        #region 測試環境
        /// <summary>
        /// 對端的 listener（port 0）
        /// </summary>
        private TcpListener _Listener;

        public TcpTests()
        {
            // Port 0 lets the OS pick a free port; EndPoint reads back the real one.
            _Listener = new TcpListener(IPAddress.Loopback, 0);
            _Listener.Start();
        }

        public void Dispose()
        {
            _Listener.Stop();
        }

        /// <summary>
        /// listener 的端點
        /// </summary>
        private IPEndPoint EndPoint
        {
            get { return (IPEndPoint)_Listener.LocalEndpoint; }
        }

        /// <summary>
        /// 由對端收到剛好 count 個 byte
        /// </summary>
        private static byte[] Receive(Socket peer, int count)
        {
            byte[] buffer = new byte[count];
            int got = 0;
            // A stalled peer makes Receive throw after five seconds instead of hanging the test.
            peer.ReceiveTimeout = 5000;
            while (got < count)
            {
                got += peer.Receive(buffer, got, count - got, SocketFlags.None);
            }
            return buffer;
        }

        #endregion

        #region 連線
        [Theory]
        [InlineData(0)]
        [InlineData(3000)]
        public void ConnectsBlockingAndWithTimeout(int timeout)
        {
            // 0 exercises the connect path without a timeout, and 3000 the timed path; both must
            // open.
            IComm comm = new iTcpClient(IPAddress.Loopback, EndPoint.Port, timeout);
            Assert.True(comm.Connect());
            Assert.True(comm.IsOpen);
            comm.Close();
        }

        [Fact]
        public void ConnectFailsWhenRefusedOrWithoutEndpoint()
        {
            int port = EndPoint.Port;
            // Stopping the listener frees the port, so both connect paths below are refused and
            // must return false. A client with no endpoint must also fail.
            _Listener.Stop();
            Assert.False(new iTcpClient(IPAddress.Loopback, port).Connect());
            Assert.False(new iTcpClient(IPAddress.Loopback, port, 3000).Connect());
            Assert.False(new iTcpClient().Connect());
            Assert.False(new iTcpClient { ConnectTimeout = 3000 }.Connect());
        }

        [Fact]
        public void ConnectTimesOutAloneAndConnectsAgain()
        {
            // A listener that never accepts: once its backlog is full, further connects hang.
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            listener.Listen(0);
            List<Socket> fillers = new List<Socket>();
            try
            {
                for (int i = 0; i < 8; i++)
                {
                    Socket filler = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    fillers.Add(filler);
                    // Connects until one does not complete within 300 ms, which means the backlog
                    // is full; at most eight fillers are made.
                    if (!filler.BeginConnect(listener.LocalEndPoint, null, null).AsyncWaitHandle.WaitOne(300))
                        break;
                }
                iTcpClient client = new iTcpClient((IPEndPoint)listener.LocalEndPoint, 1000);
                bool connected = true;
                // connected starts as true, so the final false can only come from Connect itself
                // returning false after its 1000 ms timeout.
                Thread waiting = new Thread(delegate () { connected = client.Connect(); });
                waiting.Start();
                // Another connect that succeeds meanwhile must not end this one's wait.
                Thread.Sleep(200);
                iTcpClient other = new iTcpClient(EndPoint, 3000);
                Assert.True(other.Connect());
                other.Close();
                waiting.Join();
                // The other client's success on a different listener must not wake or satisfy this
                // client's wait.
                Assert.False(connected);

                // Neither a timeout nor Close keeps the client from connecting again.
                client.IPEndPoint = EndPoint;
                // The same client object, now pointed at the working listener, must connect after
                // its earlier timeout and again after Close.
                Assert.True(client.Connect());
                client.Close();
                Assert.True(client.Connect());
                client.Close();
            }
            finally
            {
                foreach (Socket filler in fillers)
                    filler.Close();
                listener.Close();
            }
        }
        #endregion

        #region 資料交換
        [Fact]
        public void ExchangesBytesAndText()
        {
            IComm comm = new iTcpClient(EndPoint);
            Assert.True(comm.Connect());
            // The client's connection is already queued, so AcceptSocket returns it at once.
            using (Socket peer = _Listener.AcceptSocket())
            {
                CommExchange.Run(comm, delegate (byte[] data) { peer.Send(data); }, delegate (int count) { return Receive(peer, count); });
                peer.Shutdown(SocketShutdown.Send);
                // After the peer stops sending and the queue is drained, ReadByte throws
                // EndOfStreamException instead of returning a value.
                Assert.Throws<EndOfStreamException>(delegate () { comm.ReadByte(); });
                byte[] buffer = new byte[1];
                comm.Close();
                Assert.False(comm.IsOpen);
                // A zero-byte receive on the peer shows the client's Close actually closed its
                // side of the connection.
                Assert.Equal(0, peer.Receive(buffer));
            }
        }
        #endregion

        #region OnDataReceived
        /// <summary>
        /// iTcpClient 的接收執行緒
        /// </summary>
        private static Thread ListeningThread(iTcpClient client)
        {
            // Reads the private field holding the receive thread, so tests can join it.
            FieldInfo field = typeof(iTcpClient).GetField("_DataReceivedThread", BindingFlags.NonPublic | BindingFlags.Instance);
            return (Thread)field.GetValue(client);
        }

        [Fact]
        public void OnDataReceivedRaisesEachChunkUntilThePeerCloses()
        {
            iTcpClient client = new iTcpClient(EndPoint);
            IComm comm = client;
            Assert.True(comm.Connect());
            List<string> chunks = new List<string>();
            using (Socket peer = _Listener.AcceptSocket())
            {
                DataReceivedEventHandler handler = delegate (object sender, byte[] data)
                {
                    Assert.Same(client, sender);
                    // The handler runs on the client's receive thread while the test thread reads
                    // Count, so the list is locked.
                    lock (chunks)
                    {
                        chunks.Add(Encoding.UTF8.GetString(data));
                    }
                };
                foreach (string text in new string[] { "hello", "world" })
                {
                    int before = chunks.Count;
                    peer.Send(Encoding.UTF8.GetBytes(text));
                    // The first text is already queued when the handler comes.
                    if (before == 0)
                    {
                        CommExchange.WaitAvailable(comm, text.Length);
                        // Subscribing only after "hello" is already queued checks that queued data
                        // is still delivered as the first chunk.
                        comm.OnDataReceived += handler;
                    }
                    DateTime end = DateTime.UtcNow.AddSeconds(5);
                    while (chunks.Count == before && DateTime.UtcNow < end)
                        Thread.Sleep(10);
                }
                // Closing the connection must end the receive thread; Join below allows five
                // seconds.
                peer.Shutdown(SocketShutdown.Both);
            }
            Assert.True(ListeningThread(client).Join(5000));
            // Each send is awaited before the next, so the chunks are expected separately and in
            // order.
            Assert.Equal(new string[] { "hello", "world" }, chunks);
            comm.Close();
        }

        [Fact]
        public void CloseEndsTheListeningThread()
        {
            iTcpClient client = new iTcpClient(EndPoint);
            Assert.True(client.Connect());
            using (Socket peer = _Listener.AcceptSocket())
            {
                client.OnDataReceived += delegate (object sender, byte[] data) { };
                // Gives the receive thread started by the subscription time to run, so Close is
                // tested against a thread that is already running and blocked on a peer that never
                // sends.
                Thread.Sleep(100);
                client.Close();
                Assert.True(ListeningThread(client).Join(5000));
            }
        }
        #endregion
    }
}
