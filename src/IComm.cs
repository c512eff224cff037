namespace SelreFen.Comm
{
    /// <summary>
    /// 接收資料的事件程序
    /// </summary>
    /// <param name="sender">送出事件的通訊物件</param>
    /// <param name="data">收到的資料</param>
    public delegate void DataReceivedEventHandler(object sender, byte[] data);

    /// <summary>
    /// <para>通訊統一介面</para>
    /// <para>iTcpClient 與 iSerialCommClient 皆實作此介面</para>
    /// </summary>
    public interface IComm
    {
        #region IComm 成員
        /// <summary>
        /// Locker 物件（可以使用於外部的 Lock objects 的措施）
        /// </summary>
        object Locker { get; }
        /// <summary>
        /// 是否已連線
        /// </summary>
        bool IsOpen { get; }
        /// <summary>
        /// Read Buffer 內可用的資訊
        /// </summary>
        int Available { get; }
        /// <summary>
        /// 開始連線
        /// </summary>
        /// <returns>連線是否成功</returns>
        bool Connect();
        /// <summary>
        /// 離線
        /// </summary>
        void Close();
        /// <summary>
        /// 清除 Read Buffer
        /// </summary>
        void DiscardInputBuffer();
        /// <summary>
        /// 清除 Write Buffer
        /// </summary>
        void DiscardOutputBuffer();
        /// <summary>
        /// 讀取回應第一個值
        /// </summary>
        /// <returns>回應的值</returns>
        byte ReadByte();
        /// <summary>
        /// 讀資料
        /// </summary>
        /// <param name="buffer">read buffer</param>
        int Read(byte[] buffer);
        /// <summary>
        /// 讀資料
        /// </summary>
        /// <param name="buffer">read buffer</param>
        /// <param name="size">要讀幾byte</param>
        int Read(byte[] buffer, int size);
        /// <summary>
        /// 讀資料
        /// </summary>
        /// <param name="buffer">read buffer</param>
        /// <param name="offset">read start position</param>
        /// <param name="size">要讀幾byte</param>
        int Read(byte[] buffer, int offset, int size);
        /// <summary>
        /// 寫資料
        /// </summary>
        /// <param name="buffer">write buffer</param>
        void Write(byte[] buffer);
        /// <summary>
        /// 寫資料
        /// </summary>
        /// <param name="buffer">write buffer</param>
        /// <param name="size">要寫幾byte</param>
        void Write(byte[] buffer, int size);
        /// <summary>
        /// 寫資料
        /// </summary>
        /// <param name="buffer">write buffer</param>
        /// <param name="offset">write start position</param>
        /// <param name="size">要寫幾byte</param>
        void Write(byte[] buffer, int offset, int size);
        /// <summary>
        /// 寫入字串內容
        /// </summary>
        /// <param name="str">字串內容</param>
        void Write(string str);
        /// <summary>
        /// 接收資料中的事件
        /// </summary>
        event DataReceivedEventHandler OnDataReceived;
        #endregion
    }
}
