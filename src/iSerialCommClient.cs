using System;
using System.IO.Ports;
using System.Threading;

using SelreFen.Comm.Core;
using System.Text;

namespace SelreFen.Comm
{
    /// <summary>
    /// <para>簡單的 iSerialPort 通訊類別</para>
    /// <para>實作 IComm 通訊統一介面</para>
    /// <para>依賴元件 :</para>
    /// <para>SelreFen.Comm.Core.iSerialPort</para>
    /// </summary>
    public class iSerialCommClient : IComm
    {

        #region 私有屬性
        /// <summary>
        /// 串列埠物件
        /// </summary>
        iSerialPort _Client = null;
        /// <summary>
        /// 串列埠物件
        /// </summary>
        public iSerialPort Client
        {
            // Created on first use, with a double check under Locker so concurrent first calls
            // share one instance.
            get
            {
                if (_Client == null)
                {
                    lock (Locker)
                    {
                        if (_Client == null)
                            _Client = new iSerialPort();
                    }
                }
                return _Client;
            }

        }
        /// <summary>
        /// Locke Object
        /// </summary>
        object _Locker = new object();
        /// <summary>
        /// Lock Object
        /// </summary>
        private object syncLocker = new object();
        #endregion

        /// <summary>
        /// 建構子傳入的串列埠參數設定
        /// </summary>
        /// <param name="portName">端口名稱</param>
        /// <param name="baudRate">資料傳輸速率</param>
        /// <param name="parity">同位檢查模式</param>
        /// <param name="dataBits">資料位元（5~8</param>
        /// <param name="stopBits">停止位元</param>
        public iSerialCommClient(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            // Field initializers have already run, so _Locker exists when this first Client access
            // takes the lock. Settings are only stored here; nothing opens until Connect.
            Client.PortName = portName;
            Client.BaudRate = baudRate;
            Client.Parity = parity;
            Client.DataBits = dataBits;
            Client.StopBits = stopBits;
        }
        #region IComm 成員
        /// <summary>
        /// Locker 物件（可以使用於外部的 Lock objects 的措施）
        /// </summary>
        public object Locker
        {
            get
            {
                return _Locker;
            }
        }
        /// <summary>
        /// 是否已連線
        /// </summary>
        public bool IsOpen
        {
            get { return Client.IsOpen; }
        }
        /// <summary>
        /// Read Buffer 內可用的資訊
        /// </summary>
        public int Available
        {
            get { return Client.BytesToRead; }
        }
        /// <summary>
        /// 開始連線
        /// </summary>
        /// <returns>連線是否成功</returns>
        public bool Connect()
        {
            // Closing first makes Connect reopen with the current settings. Any exception from
            // Open (bad handle, state or timeout setup) becomes false.
            try
            {
                if (Client.IsOpen)
                    Client.Close();
                return Client.Open();
            }
            catch { return false; }
        }
        /// <summary>
        /// 離線
        /// </summary>
        public void Close()
        {
            Client.Close();
        }
        /// <summary>
        /// 清除 Read Buffer
        /// </summary>
        public void DiscardInputBuffer()
        {
            Client.DiscardInBuffer();
        }
        /// <summary>
        /// 清除 Write Buffer
        /// </summary>
        public void DiscardOutputBuffer()
        {
            Client.DiscardOutBuffer();
        }
        /// <summary>
        /// 讀資料（依據可讀取的 byte 數
        /// </summary>
        /// <param name="buffer">read buffer</param>
        public int Read(byte[] buffer)
        {
            // Reads only what is queued at this moment. buffer must be at least that long, or Read
            // throws ArgumentOutOfRangeException.
            return Client.Read(buffer, 0, Client.BytesToRead);
        }
        /// <summary>
        /// 讀取回應第一個值
        /// </summary>
        /// <returns>回應的值</returns>
        public byte ReadByte()
        {
            // Returns 0 both when nothing was queued and when the byte read was 0.
            return Client.ReadByte();
        }
        /// <summary>
        /// 讀資料
        /// </summary>
        /// <param name="buffer">read buffer</param>
        /// <param name="size">要讀幾byte</param>
        public int Read(byte[] buffer, int size)
        {
            return Client.Read(buffer, 0, size);
        }
        /// <summary>
        /// 讀資料
        /// </summary>
        /// <param name="buffer">read buffer</param>
        /// <param name="offset">read start position</param>
        /// <param name="size">要讀幾byte</param>
        public int Read(byte[] buffer, int offset, int size)
        {
            return Client.Read(buffer, offset, size);
        }
        /// <summary>
        /// 寫資料
        /// </summary>
        /// <param name="buffer">write buffer</param>
        public void Write(byte[] buffer)
        {
            // The count returned by iSerialPort.Write is dropped, so a short or failed write is
            // not reported to the caller.
            Client.Write(buffer, 0, buffer.Length);
        }
        /// <summary>
        /// 寫資料
        /// </summary>
        /// <param name="buffer">write buffer</param>
        /// <param name="size">要寫幾byte</param>
        public void Write(byte[] buffer, int size)
        {
            Client.Write(buffer, 0, size);
        }
        /// <summary>
        /// 寫資料
        /// </summary>
        /// <param name="buffer">write buffer</param>
        /// <param name="offset">write start position</param>
        /// <param name="size">要寫幾byte</param>
        public void Write(byte[] buffer, int offset, int size)
        {
            Client.Write(buffer, offset, size);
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
        /// 註冊 OnDataReceived 接收資料中的事件程序（不支援）
        /// </summary>
        public event DataReceivedEventHandler OnDataReceived
        {
            // Subscribing and unsubscribing always throw NotSupportedException. Callers poll
            // Available and Read instead.
            add
            {
                throw new NotSupportedException();
            }
            remove
            {
                throw new NotSupportedException();
            }
        }
        #endregion

        #region 未使用方法:Listening()
        private void Listening()
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
