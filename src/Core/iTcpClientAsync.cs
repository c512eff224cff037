using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SelreFen.Comm.Core
{
    /// <summary>
    /// Connect with a time limit, built from BeginConnect plus a wait handle. The outcome passes
    /// from the callback back to the caller through the fields of an instance made for each call.
    /// </summary>
    internal class iTcpClientAsync
    {
        #region 私有欄位


        /// <summary>
        /// 判斷網路連線是否成功
        /// </summary>
        bool _IsConnected = false;
        /// <summary>
        /// 事件狀態
        /// </summary>
        ManualResetEvent _Event = new ManualResetEvent(false);
        /// <summary>
        /// Socket 的錯誤（集中處理錯誤訊息
        /// </summary>
        private Exception _SocketException;

        #endregion

        /// <summary>
        /// USE ASync Socket Connect
        /// </summary>
        /// <param name="client">Socket Client</param>
        /// <param name="ipEndPoint">client IP Info</param>
        /// <param name="timeoutMilliseconds">Timeout Milliseconds</param>
        /// <returns>Socket</returns>
        public static Socket Connect(Socket client, IPEndPoint ipEndPoint, int timeoutMilliseconds)
        {
            // Each call has its own state, so neither another call nor the late callback of one
            // that timed out can wake this wait or give it their result.
            iTcpClientAsync state = new iTcpClientAsync();
            client.BeginConnect(ipEndPoint, new AsyncCallback(state.CallBackMethod), client);
            // 等待非同步執行的交易完成，但不超過逾時時間 [timeoutMilliseconds]
            if (state._Event.WaitOne(timeoutMilliseconds, false))
            {
                if (state._IsConnected)
                {
                    return client;
                }
                else
                {
                    // Reached only when EndConnect threw. Rethrowing the stored exception replaces
                    // its stack trace.
                    throw state._SocketException;
                }
            }
            else
            {
                // Closing the socket on timeout ends the pending connect. The callback can still
                // run afterwards and set this call's event.
                client.Close();
                throw new TimeoutException("Timeout Exception");
            }
        }
        /// <summary>
        ///  非同步 Socket Client 交易後的動作
        /// </summary>
        /// <param name="asyncresult">非同步執行緒</param>
        private void CallBackMethod(IAsyncResult asyncresult)
        {
            try
            {
                _IsConnected = false;
                Socket socket = asyncresult.AsyncState as Socket;
                if (socket != null)
                {
                    // 連線沒有發生錯誤，會繼續執行 socket.EndConnect
                    // 有發生錯誤則會跳到 catch 執行
                    socket.EndConnect(asyncresult);
                    _IsConnected = true;
                }
            }
            catch (Exception socketException)
            {
                _IsConnected = false;
                _SocketException = socketException;
            }
            finally
            {
                // Set runs in finally, so the waiting thread wakes on success and on failure
                // alike. Only a timeout leaves the wait unsignalled.
                _Event.Set();
            }
        }
    }
}
