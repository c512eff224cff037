using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using SelreFen.Comm.Core;

namespace SelreFen.Comm
{
    /// <summary>
    /// <para>簡單的 Socket 功能類別</para>
    /// <para>實作 IComm 通訊統一介面</para>
    /// <para>依賴元件 :</para>
    /// <para>SelreFen.Comm.Core.iTcpClientAsync</para>
    /// </summary>
    public class iTcpClient : IComm
    {
        #region 欄位
        /// <summary>
        /// IPEndPoint
        /// </summary>
        private IPEndPoint _IPEndPoint;
        /// <summary>
        /// 數據接收線程
        /// </summary>
        private Thread _DataReceivedThread;
        /// <summary>
        /// 數據接收回調函數
        /// </summary>
        private DataReceivedEventHandler _dataReceivedEventHandler;
        #endregion

        #region 屬性
        /// <summary>
        /// 綁定 Lock Object
        /// </summary>
        public object Locker
        {
            get
            {
                return _Locker;
            }
        }
        /// <summary>
        /// 目的端 IPEndPoint 資訊
        /// </summary>
        public IPEndPoint IPEndPoint
        {
            get { return _IPEndPoint; }
            set { _IPEndPoint = value; }
        }
        /// <summary>
        /// 連線時效
        /// </summary>
        public int ConnectTimeout
        {
            get { return _ConnectTimeout; }
            set { _ConnectTimeout = value; }
        }
        /// <summary>
        /// 內部綁定的連線物件 Socket
        /// </summary>
        public Socket Client
        {
            get
            {
                // Created on first use as an IPv4 TCP socket, double-checked under _Locker so
                // concurrent callers get one instance.
                if (_Client == null)
                {
                    lock (_Locker)
                    {
                        if (_Client == null)
                        {
                            _Client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        }

                    }
                }
                return _Client;
            }
        }
        /// <summary>
        /// Lock
        /// </summary>
        private object _Locker = new object();
        /// <summary>
        /// 連線時效
        /// </summary>
        private int _ConnectTimeout = Timeout.Infinite;
        /// <summary>
        /// 內部連線 Socket
        /// </summary>
        private Socket _Client = null;
        #endregion
        #region 建構式

        public iTcpClient() { }
        /// <summary>
        /// 建構式
        /// </summary>
        /// <param name="remoteIpAddress">目的端 IPAddress</param>
        /// <param name="port">目的端 Port 號碼</param>
        public iTcpClient(IPAddress remoteIpAddress, int port)
            : this(new IPEndPoint(remoteIpAddress, port), Timeout.Infinite)
        { }
        /// <summary>
        /// 建構式
        /// </summary>
        /// <param name="remoteIpEndPoint">目的端 IPEndPoint</param>
        public iTcpClient(IPEndPoint remoteIpEndPoint)
            : this(remoteIpEndPoint, Timeout.Infinite)
        { }
        /// <summary>
        /// 建構式
        /// </summary>
        /// <param name="remoteIpAddress">目的端 IPAddress</param>
        /// <param name="port">目的端 Port 號碼</param>
        /// <param name="connectTimeout">連線時效設定</param>
        public iTcpClient(IPAddress remoteIpAddress, int port, int connectTimeout)
            : this(new IPEndPoint(remoteIpAddress, port), connectTimeout)
        { }
        /// <summary>
        /// 建構式
        /// </summary>
        /// <param name="remoteIpEndPoint">目的端 IPEndPoint</param>
        /// <param name="connectTimeout">連線時效設定</param>
        public iTcpClient(IPEndPoint remoteIpEndPoint, int connectTimeout)
        {
            _IPEndPoint = remoteIpEndPoint;
            _ConnectTimeout = connectTimeout;
        }
        #endregion
        #region IComm 成員
        /// <summary>
        /// 是否已連線
        /// </summary>
        public bool IsOpen
        {
            // Socket.Connected reports the state as of the last send, receive or connect. It does
            // not probe whether the peer is still there.
            get { return Client.Connected; }
        }
        /// <summary>
        /// Read Buffer 內可用的資訊
        /// </summary>
        public int Available
        {
            get { return Client.Available; }
        }
        /// <summary>
        /// 開始連線
        /// </summary>
        /// <returns>連線是否成功</returns>
        public bool Connect()
        {
            try
            {
                // Only a positive timeout takes the asynchronous path. 0 and Timeout.Infinite (-1)
                // use a blocking Connect with no limit.
                if (ConnectTimeout > 0)
                {
                    iTcpClientAsync.Connect(Client, IPEndPoint, ConnectTimeout);
                }
                else
                {
                    Client.Connect(IPEndPoint);
                }
                // Any exception turns into false: a timeout, a refused connection, or a null
                // IPEndPoint left by the parameterless constructor.
                return true;
            }
            // iTcpClientAsync closes the socket when the time runs out; Close drops it so the
            // next Connect gets a new one.
            catch (TimeoutException) { Close(); return false; }
            catch { return false; }
        }
        /// <summary>
        /// 離線
        /// </summary>
        public void Close()
        {
            Client.Close();
            // A closed socket cannot connect again, so the getter makes a new one on next use.
            _Client = null;
        }
        /// <summary>
        /// 清除 Read Buffer
        /// </summary>
        public void DiscardInputBuffer()
        {
            // Drains only what has already arrived; bytes arriving later stay queued. Available is
            // read a second time to size the buffer, so a full Receive does not wait.
            if (Available > 0)
            {
                byte[] buffer = new byte[Available];
                Read(buffer);
            }
        }
        /// <summary>
        /// 清除 Write Buffer
        /// </summary>
        public void DiscardOutputBuffer()
        {
        }
        /// <summary>
        /// 讀回應第一個值
        /// </summary>
        /// <returns>回應的值</returns>
        /// <exception cref="EndOfStreamException">對端已離線</exception>
        public byte ReadByte()
        {
            byte[] receiveBytes = new byte[1];
            // Blocks until at least one byte arrives. If the peer closes, Receive returns 0 and
            // there is no byte to return.
            if (Client.Receive(receiveBytes) == 0)
            {
                throw new EndOfStreamException();
            }
            return receiveBytes[0];
        }
        /// <summary>
        /// 讀資料（依據 buffer length
        /// </summary>
        /// <param name="buffer">read buffer</param>
        public int Read(byte[] buffer)
        {
            // May return fewer bytes than buffer.Length. A return of 0 means the peer closed the
            // connection.
            return Client.Receive(buffer);
        }
        /// <summary>
        /// 讀資料
        /// </summary>
        /// <param name="buffer">read buffer</param>
        /// <param name="size">要讀幾byte</param>
        public int Read(byte[] buffer, int size)
        {
            return Client.Receive(buffer, size, SocketFlags.None);
        }
        /// <summary>
        /// 讀資料
        /// </summary>
        /// <param name="buffer">read buffer</param>
        /// <param name="offset">read start position</param>
        /// <param name="size">要讀幾byte</param>
        public int Read(byte[] buffer, int offset, int size)
        {
            return Client.Receive(buffer, offset, size, SocketFlags.None);
        }
        /// <summary>
        /// 寫資料
        /// </summary>
        /// <param name="buffer">write buffer</param>
        public void Write(byte[] buffer)
        {
            // The byte count from Send is not passed back to the caller.
            Client.Send(buffer);
        }
        /// <summary>
        /// 寫資料
        /// </summary>
        /// <param name="buffer">write buffer</param>
        /// <param name="size">要寫幾byte</param>
        public void Write(byte[] buffer, int size)
        {
            Client.Send(buffer, size, SocketFlags.None);
        }
        /// <summary>
        /// 寫資料
        /// </summary>
        /// <param name="buffer">write buffer</param>
        /// <param name="offset">write start position</param>
        /// <param name="size">要寫幾byte</param>
        public void Write(byte[] buffer, int offset, int size)
        {
            Client.Send(buffer, offset, size, SocketFlags.None);
        }
        /// <summary>
        /// 寫入字串內容
        /// </summary>
        /// <param name="str">字串內容</param>
        public void Write(string str)
        {
            // Null or empty text sends nothing; otherwise it goes out as UTF-8.
            if (!string.IsNullOrEmpty(str))
            {
                byte[] buffer = Encoding.UTF8.GetBytes(str);
                Write(buffer);
            }
        }
        /// <summary>
        /// OnDataReceived 事件
        /// </summary>
        public event DataReceivedEventHandler OnDataReceived
        {
            add
            {
                // Only the first subscriber starts the receive thread. Later subscribers are only
                // added to the handler.
                lock (syncLocker)
                {
                    // 如果是第一次進行訂閱
                    if (_dataReceivedEventHandler == null)
                    {
                        // Added before the thread starts, so data already queued is raised too.
                        _dataReceivedEventHandler += value;
                        _DataReceivedThread = new Thread(Listening);
                        // A background thread does not keep the process alive when the foreground
                        // threads end.
                        _DataReceivedThread.IsBackground = true; //設定為背景執行緒
                        _DataReceivedThread.Start();
                    }
                    else
                    {
                        _dataReceivedEventHandler += value;
                    }
                }
            }
            remove
            {
                _dataReceivedEventHandler -= value;
            }
        }
        #endregion

        //宣告一個 Lock Object
        private object syncLocker = new object();
        #region 數據接收線程:Listening()
        /// <summary>
        /// 接收資料，每收到一段就觸發 OnDataReceived，直到對端離線或 Close
        /// </summary>
        private void Listening()
        {
            try
            {
                // Held once: Close drops Client, and the getter would then hand this thread a new
                // socket instead of ending it with the one it was started for.
                Socket socket = Client;
                byte[] buffer = new byte[socket.ReceiveBufferSize];
                int count;
                // Receive returns 0 once the peer has closed the connection.
                while ((count = socket.Receive(buffer)) > 0)
                {
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    DataReceivedEventHandler handler = _dataReceivedEventHandler;
                    if (handler != null)
                        handler(this, data);
                }
            }
            // Close disposes the socket under a pending Receive; that ends the thread quietly.
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }
        #endregion
    }
}
