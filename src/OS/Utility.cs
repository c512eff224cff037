using System;

namespace SelreFen.OS
{
    /// <summary>
    /// 作業系統相關的工具
    /// </summary>
    public static class Utility
    {
        #region 執行平台
        /// <summary>
        /// 是否執行於 Windows CE（決定 iSerialPort 呼叫 coredll.dll 或 kernel32.dll）
        /// </summary>
        public static bool IsRunTime
        {
            get { return Environment.OSVersion.Platform == PlatformID.WinCE; }
        }
        #endregion
    }
}
