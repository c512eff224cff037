/*
 * Wraps the Win32 serial-port API in a class that can open, configure, read, write, purge and
 * close one COM device, running on both desktop Windows and Windows CE. Each native function is
 * imported twice, once from coredll.dll and once from kernel32.dll. A private wrapper of the same
 * name picks one of the two on each call, using the static UsingWinCE flag. The only state shared
 * between members is the handle hComm, which stays -1 while the port is closed. Properties such as
 * PortName and BaudRate are only stored until Open reads them and applies them with
 * GetCommState/SetCommState and SetCommTimeouts. Reads never ask the driver for more bytes than
 * ClearCommError reports as already queued.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;

namespace SelreFen.Comm.Core
{
    /// <summary>
    /// iSerialPort
    /// </summary>
    public class iSerialPort : IDisposable
    {
        #region CE Win32的API
        /// <summary>
        /// Infinite Timeout
        /// </summary>
        public const int InfiniteTimeout = -1;
        /// <summary>
        /// 使用 CE 平台的 Dll
        /// </summary>
        private const string Coredll = "coredll.dll";
        /// <summary>
        /// 使用 CE 平台的 Dll
        /// </summary>
        [DllImport(Coredll, EntryPoint = "CreateFile")]
        private static extern int CreateFileCE(
                                string lpFileName,
                                uint dwDesiredAccess,
                                int dwShareMode,
                                int lpSecurityAttributes,
                                int dwCreationDisposition,
                                int dwFlagsAndAttributes,
                                int hTemplateFile);
        /// <summary>
        /// Kernel32
        /// </summary>
        private const string Kernel32 = "kernel32.dll";
        /// <summary>
        /// 建立或開啟一個 檔案 / 資料串流 / 輸出端裝置
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "CreateFile")]
        private static extern int CreateFileWin(
                                string lpFileName,
                                uint dwDesiredAccess,
                                int dwShareMode,
                                int lpSecurityAttributes,
                                int dwCreationDisposition,
                                int dwFlagsAndAttributes,
                                int hTemplateFile);
        /// <summary>
        /// 取得裝置狀態
        /// </summary>
        [DllImport(Coredll, EntryPoint = "GetCommState")]
        private static extern bool GetCommStateCE(int hFile, ref DCB lpDCB);
        /// <summary>
        /// 取得裝置狀態
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "GetCommState")]
        private static extern bool GetCommStateWin(int hFile, ref DCB lpDCB);
        /// <summary>
        /// Build CommDCB
        /// </summary>
        [DllImport(Coredll, EntryPoint = "BuildCommDCB")]
        private static extern bool BuildCommDCBCE(string lpDef, ref DCB lpDCB);
        /// <summary>
        /// Build CommDCB
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "BuildCommDCB")]
        private static extern bool BuildCommDCBWin(string lpDef, ref DCB lpDCB);
        /// <summary>
        /// 設定裝置狀態
        /// </summary>
        [DllImport(Coredll, EntryPoint = "SetCommState")]
        private static extern bool SetCommStateCE(int hFile, ref DCB lpDCB);
        /// <summary>
        /// 設定裝置狀態
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "SetCommState")]
        private static extern bool SetCommStateWin(int hFile, ref DCB lpDCB);
        /// <summary>
        /// 取得裝置的 Timeout
        /// </summary>
        [DllImport(Coredll, EntryPoint = "GetCommTimeouts")]
        private static extern bool GetCommTimeoutsCE(int hFile, ref COMMTIMEOUTS lpCommTimeouts);
        /// <summary>
        /// 取得裝置的 Timeout
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "GetCommTimeouts")]
        private static extern bool GetCommTimeoutsWin(int hFile, ref COMMTIMEOUTS lpCommTimeouts);
        /// <summary>
        /// 設定裝置的 Timeout
        /// </summary>
        [DllImport(Coredll, EntryPoint = "SetCommTimeouts")]
        private static extern bool SetCommTimeoutsCE(int hFile, ref COMMTIMEOUTS lpCommTimeouts);
        /// <summary>
        /// 設定裝置的 Timeout
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "SetCommTimeouts")]
        private static extern bool SetCommTimeoutsWin(int hFile, ref COMMTIMEOUTS lpCommTimeouts);
        /// <summary>
        /// 清除錯誤
        /// </summary>
        [DllImport(Coredll, EntryPoint = "ClearCommError")]
        private static extern bool ClearCommErrorCE(IntPtr hFile, ref uint lpErrors, ref COMSTAT lpStat);
        /// <summary>
        /// 清除錯誤
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "ClearCommError")]
        private static extern bool ClearCommErrorWin(IntPtr hFile, ref uint lpErrors, ref COMSTAT lpStat);
        /// <summary>
        /// 讀資料
        /// </summary>
        [DllImport(Coredll, EntryPoint = "ReadFile")]
        private static extern bool ReadFileCE(int hFile, byte[] lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, int lpOverlapped);
        /// <summary>
        /// 讀資料
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "ReadFile")]
        private static extern bool ReadFileWin(int hFile, byte[] lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, int lpOverlapped);
        /// <summary>
        /// 讀資料
        /// </summary>
        [DllImport(Coredll, EntryPoint = "ReadFile")]
        private unsafe static extern bool ReadFileCE(int hFile, byte* lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, int lpOverlapped);
        /// <summary>
        /// 讀資料
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "ReadFile")]
        private unsafe static extern bool ReadFileWin(int hFile, byte* lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, int lpOverlapped);
        /// <summary>
        /// 寫資料
        /// </summary>
        [DllImport(Coredll, EntryPoint = "WriteFile")]
        private static extern bool WriteFileCE(int hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, int lpOverlapped);
        /// <summary>
        /// 寫資料
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "WriteFile")]
        private static extern bool WriteFileWin(int hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, int lpOverlapped);
        /// <summary>
        /// 強制資料到檔案(Buffer)
        /// </summary>
        [DllImport(Coredll, EntryPoint = "FlushFileBuffers", SetLastError = true)]
        private static extern bool FlushFileBuffersCE(int hFile);
        /// <summary>
        /// 強制資料到檔案(Buffer)
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "FlushFileBuffers", SetLastError = true)]
        private static extern bool FlushFileBuffersWin(int hFile);
        /// <summary>
        /// 刷新裝置的 I/O Buffer
        /// </summary>
        [DllImport(Coredll, EntryPoint = "PurgeComm", SetLastError = true)]
        static extern bool PurgeCommCE(int hFile, uint dwFlags);
        /// <summary>
        /// 刷新裝置的 I/O Buffer
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "PurgeComm", SetLastError = true)]
        static extern bool PurgeCommWin(int hFile, uint dwFlags);
        /// <summary>
        /// 關閉 Handle
        /// </summary>
        [DllImport(Coredll, EntryPoint = "CloseHandle")]
        private static extern bool CloseHandleCE(int hObject);
        /// <summary>
        /// 關閉 Handle
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "CloseHandle")]
        private static extern bool CloseHandleWin(int hObject);
        /// <summary>
        /// Windows CE binding of GetLastError. The wrapper GetLastError further down chooses
        /// between this one and the kernel32.dll binding below.
        /// </summary>
        [DllImport(Coredll, EntryPoint = "GetLastError")]
        private static extern uint GetLastErrorCE();
        /// <summary>
        /// kernel32.dll
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "GetLastError")]
        private static extern uint GetLastErrorWin();


        /// <summary>
        /// DCB 結構
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DCB
        {
            /// <summary>
            /// The fields follow the Win32 DCB layout in order, so the struct can be passed by ref
            /// straight to GetCommState, SetCommState and BuildCommDCB.
            /// </summary>
            public int DCBlength;
            public int BaudRate;
            /// <summary>
            /// Holds all of the DCB's one- and two-bit options packed into one word. DCBFlags lists
            /// their masks, and SetDcbFlag edits them by bit position.
            /// </summary>
            public uint flags;
            public ushort wReserved;
            public ushort XonLim;
            public ushort XoffLim;
            /// <summary>
            /// Open writes only these three byte fields and BaudRate. Every other field keeps the
            /// value GetCommState read from the device.
            /// </summary>
            public byte ByteSize;
            public byte Parity;
            public byte StopBits;
            public byte XonChar;
            public byte XoffChar;
            public byte ErrorChar;
            public byte EofChar;
            public byte EvtChar;
            public ushort wReserved1;
        }
        /// <summary>
        /// DCB
        /// </summary>
        private enum DCBFlags
        {
            /// <summary>
            /// Masks within DCB.flags. fDtrControl (0x30, bits 4–5) and fRtsControl (0x3000, bits
            /// 12–13) are two bits wide, which matches the two-bit cases at positions 4 and 12 in
            /// SetDcbFlag.
            /// </summary>
            fBinary = 1,
            fParity = 2,
            fOutxCtsFlow = 4,
            fOutxDsrFlow = 8,
            fDtrControl = 0x30,
            fDsrSensitivity = 0x40,
            fTXContinueOnXoff = 0x80,
            fOutX = 0x100,
            fInX = 0x200,
            fErrorChar = 0x400,
            fNull = 0x800,
            fRtsControl = 0x3000,
            fAbortOnError = 0x4000,
            fDummy2 = -32768,
        }
        /// <summary>
        /// COMMTIMEOUTS
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct COMMTIMEOUTS
        {
            /// <summary>
            /// Win32 computes a read's total limit as ReadTotalTimeoutMultiplier × bytes requested
            /// + ReadTotalTimeoutConstant, in milliseconds. The write fields work the same way for
            /// bytes written.
            /// </summary>
            public Int32 ReadIntervalTimeout;
            public Int32 ReadTotalTimeoutMultiplier;
            public Int32 ReadTotalTimeoutConstant;
            public Int32 WriteTotalTimeoutMultiplier;
            public Int32 WriteTotalTimeoutConstant;
        }
        /// <summary>
        /// Open combines both access rights so that one handle can both read and write.
        /// </summary>
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// With OPEN_EXISTING, CreateFile fails instead of creating anything when the device name
        /// does not exist.
        /// </summary>
        private const int OPEN_EXISTING = 3;
        private const int INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// PurgeComm flags: the ABORT flags end pending reads or writes, and the CLEAR flags empty
        /// the input or output buffer. DiscardInBuffer and DiscardOutBuffer each send a pair of
        /// them.
        /// </summary>
        const int PURGE_RXABORT = 0x0002;
        const int PURGE_RXCLEAR = 0x0008;
        const int PURGE_TXABORT = 0x0001;
        const int PURGE_TXCLEAR = 0x0004;


        //表示通訊裝置的狀態,詳細說明請參考 MSDN
        [StructLayout(LayoutKind.Sequential)]
        unsafe private struct COMSTAT
        {
            /// <summary>
            /// Bit masks for testing COMSTAT.Flags.
            /// </summary>
            internal const uint fCtsHold = 0x1;
            internal const uint fDsrHold = 0x2;
            internal const uint fRlsdHold = 0x4;
            internal const uint fXoffHold = 0x8;
            internal const uint fXoffSent = 0x10;
            internal const uint fEof = 0x20;
            internal const uint fTxim = 0x40;

            internal uint Flags;
            /// <summary>
            /// cbInQue is the number of received bytes that have not been read yet. BytesToRead
            /// returns it, and Read uses it as an upper limit.
            /// </summary>
            public uint cbInQue;
            public uint cbOutQue;
        }

        //OVERLAPPED 結構
        [StructLayout(LayoutKind.Sequential)]
        unsafe private struct OVERLAPPED
        {
            /// <summary>
            /// Calls in this class pass 0 as the overlapped argument, and CreateFile is given no
            /// flags, so all I/O here is synchronous.
            /// </summary>
            public int Internal;
            public int InternalHigh;
            public int Offset;
            public int OffsetHigh;
            public int hEvent;
        }

        #region API Wrapper For Window & WinCE
        /// <summary>
        /// 可以是 Windows 作業系統（包含 Windows CE
        /// </summary>
        public static readonly bool UsingWinCE = SelreFen.OS.Utility.IsRunTime;
        /// <summary>
        /// 建立或開啟一個 檔案 / 資料串流 / 輸出端裝置
        /// </summary>
        /// <param name="lpFileName">串列埠名稱</param>
        /// <param name="dwDesiredAccess">
        /// 存取模式
        /// Read-only: GENERIC_READ
        /// Write-only: GENERIC_WRITE
        /// Read-Write: GENERIC_READ | GENERIC_WRITE
        /// </param>
        /// <param name="dwShareMode">
        /// 共享模式
        /// Read-only: FILE_SHARE_READ
        /// Write-only: FILE_SHARE_WRITE
        /// Read-Write: FILE_SHARE_READ | FILE_SHARE_WRITE
        /// </param>
        /// <param name="lpSecurityAttributes"></param>
        /// <param name="dwCreationDisposition"></param>
        /// <param name="dwFlagsAndAttributes"></param>
        /// <param name="hTemplateFile"></param>
        /// <returns></returns>
        static private int CreateFile(
                                string lpFileName,
                                uint dwDesiredAccess,
                                int dwShareMode,
                                int lpSecurityAttributes,
                                int dwCreationDisposition,
                                int dwFlagsAndAttributes,
                                int hTemplateFile)
        {
            // Every wrapper in this region follows this pattern: UsingWinCE is read on each call,
            // true sends the call to the coredll.dll binding and false to the kernel32.dll one,
            // and the arguments and result pass through unchanged.
            if (UsingWinCE)
                return CreateFileCE(lpFileName,
                                    dwDesiredAccess,
                                    dwShareMode,
                                    lpSecurityAttributes,
                                    dwCreationDisposition,
                                    dwFlagsAndAttributes,
                                    hTemplateFile);
            else
                return CreateFileWin(lpFileName,
                                    dwDesiredAccess,
                                    dwShareMode,
                                    lpSecurityAttributes,
                                    dwCreationDisposition,
                                    dwFlagsAndAttributes,
                                    hTemplateFile);
        }
        /// <summary>
        /// 取得裝置狀態
        /// </summary>
        /// <param name="hFile">CreateFile() 開啟後取得的 Handle</param>
        /// <param name="lpDCB">DCB 參數結構</param>
        /// <returns></returns>
        static private bool GetCommState(int hFile, ref DCB lpDCB)
        {
            // Fills lpDCB with the device's current settings. Open needs this before SetCommState
            // so that the fields it does not set keep working values.
            if (UsingWinCE)
                return GetCommStateCE(hFile, ref lpDCB);
            else
                return GetCommStateWin(hFile, ref lpDCB);
        }
        /// <summary>
        /// Build CommDCB
        /// </summary>
        static private bool BuildCommDCB(string lpDef, ref DCB lpDCB)
        {
            if (UsingWinCE)
                return BuildCommDCBCE(lpDef, ref lpDCB);
            else
                return BuildCommDCBWin(lpDef, ref lpDCB);
        }
        /// <summary>
        /// 設定裝置狀態
        /// </summary>
        /// <param name="hFile">CreateFile() 開啟後取得的 Handle</param>
        /// <param name="lpDCB">DCB 參數結構</param>
        /// <returns></returns>
        static private bool SetCommState(int hFile, ref DCB lpDCB)
        {
            if (UsingWinCE)
                return SetCommStateCE(hFile, ref lpDCB);
            else
                return SetCommStateWin(hFile, ref lpDCB);
        }
        /// <summary>
        /// 取得裝置的 Timeout
        /// </summary>
        /// <param name="hFile">CreateFile() 開啟後取得的 Handle</param>
        /// <param name="lpCommTimeouts"></param>
        /// <returns></returns>
        static private bool GetCommTimeouts(int hFile, ref COMMTIMEOUTS lpCommTimeouts)
        {
            if (UsingWinCE)
                return GetCommTimeoutsCE(hFile, ref lpCommTimeouts);
            else
                return GetCommTimeoutsWin(hFile, ref lpCommTimeouts);
        }
        /// <summary>
        /// 設定裝置的 Timeout
        /// </summary>
        /// <param name="hFile">CreateFile() 開啟後取得的 Handle</param>
        /// <param name="lpCommTimeouts"></param>
        /// <returns></returns>
        static private bool SetCommTimeouts(int hFile, ref COMMTIMEOUTS lpCommTimeouts)
        {
            if (UsingWinCE)
                return SetCommTimeoutsCE(hFile, ref lpCommTimeouts);
            else
                return SetCommTimeoutsWin(hFile, ref lpCommTimeouts);
        }
        /// <summary>
        /// 清除錯誤
        /// </summary>
        /// <param name="hFile">CreateFile() 開啟後取得的 Handle</param>
        /// <param name="lpErrors"></param>
        /// <param name="lpStat"></param>
        /// <returns></returns>
        static private bool ClearCommError(IntPtr hFile, ref uint lpErrors, ref COMSTAT lpStat)
        {
            // Only this API takes the handle as IntPtr, so callers cast the int hComm. When it
            // succeeds, lpErrors holds the error bits that were cleared and lpStat holds the
            // current queue counts.
            if (UsingWinCE)
                return ClearCommErrorCE(hFile, ref lpErrors, ref lpStat);
            else
                return ClearCommErrorWin(hFile, ref lpErrors, ref lpStat);
        }
        /// <summary>
        /// 讀資料
        /// </summary>
        /// <param name="hFile">CreateFile() 開啟後取得的 Handle</param>
        /// <param name="lpBuffer"></param>
        /// <param name="nNumberOfBytesToRead"></param>
        /// <param name="lpNumberOfBytesRead"></param>
        /// <param name="lpOverlapped"></param>
        /// <returns></returns>
        static private bool ReadFile(int hFile, byte[] lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, int lpOverlapped)
        {
            // lpNumberOfBytesRead receives the count actually read. That count can be smaller than
            // the number requested, and Read copies only that many bytes.
            if (UsingWinCE)
                return ReadFileCE(hFile, lpBuffer, nNumberOfBytesToRead, ref lpNumberOfBytesRead, lpOverlapped);
            else
                return ReadFileWin(hFile, lpBuffer, nNumberOfBytesToRead, ref lpNumberOfBytesRead, lpOverlapped);
        }
        /// <summary>
        /// 讀資料
        /// </summary>
        /// <param name="hFile">CreateFile() 開啟後取得的 Handle</param>
        /// <param name="lpBuffer"></param>
        /// <param name="nNumberOfBytesToRead"></param>
        /// <param name="lpNumberOfBytesRead"></param>
        /// <param name="lpOverlapped"></param>
        /// <returns></returns>
        unsafe static private bool ReadFile(int hFile, byte* lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, int lpOverlapped)
        {
            // Same as the array overload, but the bytes go to unmanaged or pinned memory. The
            // caller must keep the pointer valid for nNumberOfBytesToRead bytes.
            if (UsingWinCE)
                return ReadFileCE(hFile, lpBuffer, nNumberOfBytesToRead, ref lpNumberOfBytesRead, lpOverlapped);
            else
                return ReadFileWin(hFile, lpBuffer, nNumberOfBytesToRead, ref lpNumberOfBytesRead, lpOverlapped);
        }
        /// <summary>
        /// 寫資料
        /// </summary>
        /// <param name="hFile">CreateFile() 開啟後取得的 Handle</param>
        /// <param name="lpBuffer"></param>
        /// <param name="nNumberOfBytesToWrite"></param>
        /// <param name="lpNumberOfBytesWritten"></param>
        /// <param name="lpOverlapped"></param>
        /// <returns></returns>
        static private bool WriteFile(int hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, int lpOverlapped)
        {
            if (UsingWinCE)
                return WriteFileCE(hFile, lpBuffer, nNumberOfBytesToWrite, ref lpNumberOfBytesWritten, lpOverlapped);
            else
                return WriteFileWin(hFile, lpBuffer, nNumberOfBytesToWrite, ref lpNumberOfBytesWritten, lpOverlapped);
        }
        /// <summary>
        /// 強制資料到檔案(Buffer)
        /// </summary>
        /// <param name="hFile">CreateFile() 開啟後取得的 Handle</param>
        /// <returns></returns>
        static private bool FlushFileBuffers(int hFile)
        {
            if (UsingWinCE)
                return FlushFileBuffersCE(hFile);
            else
                return FlushFileBuffersWin(hFile);
        }
        /// <summary>
        /// 刷新裝置的 I/O Buffer
        /// </summary>
        /// <param name="hFile">CreateFile() 開啟後取得的 Handle</param>
        /// <param name="dwFlags"></param>
        /// <returns></returns>
        static private bool PurgeComm(int hFile, uint dwFlags)
        {
            // dwFlags is an OR of the PURGE_* constants declared above.
            if (UsingWinCE)
                return PurgeCommCE(hFile, dwFlags);
            else
                return PurgeCommWin(hFile, dwFlags);
        }
        /// <summary>
        /// 關閉 Handle
        /// </summary>
        /// <param name="hObject"></param>
        /// <returns></returns>
        static private bool CloseHandle(int hObject)
        {
            // The callers Close and Dispose set hComm back to -1 right after this call, so the
            // same handle value is never closed twice.
            if (UsingWinCE)
                return CloseHandleCE(hObject);
            else
                return CloseHandleWin(hObject);
        }
        /// <summary>
        /// Returns the error code of the calling thread's most recent failing API call on the
        /// selected platform.
        /// </summary>
        static private uint GetLastError()
        {
            if (UsingWinCE)
                return GetLastErrorCE();
            else
                return GetLastErrorWin();
        }
        #endregion

        /// <summary>
        /// 釋放
        /// </summary>
        public void Dispose()
        {
            // Closes the handle now. The finalizer then has nothing left to do, so it is
            // suppressed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~iSerialPort()
        {
            // From the finalizer, disposing is false. The native handle is still closed, because
            // it is not a managed object.
            Dispose(false);
        }
        /// <summary>
        /// 是否已釋放
        /// </summary>
        private bool disposed = false; // to detect redundant calls
        /// <summary>
        /// 釋放
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose, whether from the finalizer or a repeated call, returns here
            // without touching the handle.
            if (disposed) return;

            // A handle that Close already released is -1 and is skipped. Dispose therefore works
            // the same whether or not the port was ever opened.
            if (hComm != INVALID_HANDLE_VALUE)
            {
                CloseHandle(hComm);
                hComm = INVALID_HANDLE_VALUE;
            }
            disposed = true;
        }

        #endregion

        #region 私有欄位與屬性

        /// <summary>
        /// 硬體 COM 裝置的名稱，ex: COM1,COM2
        /// </summary>
        string portName = "COM1:";
        /// <summary>
        /// 裝置名稱
        /// </summary>
        public string PortName
        {
            get { return portName; }
            // The value is only stored here. A port that is already open keeps its old setting
            // until the next Open applies the new one.
            set { portName = value; }
        }
        /// <summary>
        /// 鮑率，設定通訊速率
        /// </summary>
        int baudRate = 9600;
        /// <summary>
        /// 通訊速率
        /// </summary>
        public int BaudRate
        {
            get { return baudRate; }
            // Like the other settings, this is applied to the device only by Open, through
            // DCB.BaudRate.
            set { baudRate = value; }
        }
        /// <summary>
        /// 資料位元，可設 5,6,7,8
        /// </summary>
        int dataBits = 8;
        /// <summary>
        /// 資料位元數
        /// </summary>
        public int DataBits
        {
            get { return dataBits; }
            // Open casts this to a byte for DCB.ByteSize. The comment in Open gives the accepted
            // range as 5–8.
            set { dataBits = value; }
        }
        /// <summary>
        /// 停止位元
        /// </summary>
        StopBits stopBits = StopBits.One;
        /// <summary>
        /// 停止位元
        /// </summary>
        public StopBits StopBits
        {
            get { return stopBits; }
            // Open maps this to the DCB's numeric code. StopBits.None has no case of its own and
            // falls back to one stop bit.
            set { stopBits = value; }
        }
        /// <summary>
        /// 同位檢查位元
        /// </summary>
        Parity parity = Parity.None;
        /// <summary>
        /// 同位檢查位元
        /// </summary>
        public Parity Parity
        {
            get { return parity; }
            // Open casts this value directly to DCB.Parity. The System.IO.Ports order (None, Odd,
            // Even, Mark, Space = 0–4) is the same as the Win32 parity codes.
            set { parity = value; }
        }
        /// <summary>
        /// 判斷連線已開啟
        /// </summary>
        public bool isOpen = false;
        /// <summary>
        /// 裝置的Handle
        /// </summary>
        int hComm = INVALID_HANDLE_VALUE;

        /// <summary>
        /// 判斷連線已開啟
        /// </summary>
        public bool IsOpen
        {
            // Open state comes only from the handle: Open sets it, and Close or Dispose resets it
            // to -1.
            get { if (hComm != INVALID_HANDLE_VALUE) return true; else return false; }
        }
        /// <summary>
        /// This is a cached value. It starts as InfiniteTimeout and changes only when the
        /// ReadTimeout setter succeeds on an open port.
        /// </summary>
        int readTimeout = InfiniteTimeout;
        /// <summary>
        /// Read Timeout
        /// </summary>
        public int ReadTimeout
        {
            get { return readTimeout; }
            set
            {
                // Reads the current timeouts, replaces only the read constant and writes them
                // back, so the other four fields keep the values Open set. On a closed port, or if
                // either native call fails, the value is dropped and the cached one stays as it
                // was.
                COMMTIMEOUTS timeouts = new COMMTIMEOUTS();
                if (hComm != INVALID_HANDLE_VALUE && GetCommTimeouts(hComm, ref timeouts))
                {
                    // With the multiplier that Open sets to 0, a read's limit is exactly this
                    // value. For example, 1000 limits each read to 1000 ms whatever its size.
                    timeouts.ReadTotalTimeoutConstant = value;
                    if (SetCommTimeouts(hComm, ref timeouts))
                    {
                        readTimeout = value;
                    }
                }
            }
        }
        /// <summary>
        /// Cached in the same way as readTimeout. It starts as InfiniteTimeout.
        /// </summary>
        int writeTimeout = InfiniteTimeout;
        /// <summary>
        /// Write Timeout
        /// </summary>
        public int WriteTimeout
        {
            get { return writeTimeout; }
            set
            {
                // Works like the ReadTimeout setter but changes only WriteTotalTimeoutConstant. If
                // the port is closed or a native call fails, nothing changes.
                COMMTIMEOUTS timeouts = new COMMTIMEOUTS();
                if (hComm != INVALID_HANDLE_VALUE && GetCommTimeouts(hComm, ref timeouts))
                {
                    timeouts.WriteTotalTimeoutConstant = value;
                    if (SetCommTimeouts(hComm, ref timeouts))
                    {
                        writeTimeout = value;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// 開啟串列埠，不需設定參數
        /// </summary>
        public iSerialPort()
        {

        }
        /// <summary>
        /// 開啟串列埠
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudRate"></param>
        /// <param name="parity"></param>
        /// <param name="dataBits"></param>
        /// <param name="stopBits"></param>
        public iSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            // The constructor only stores the settings. Nothing is opened until Open is called.
            this.portName = portName;
            this.baudRate = baudRate;
            this.parity = parity;
            this.dataBits = dataBits;
            this.stopBits = stopBits;
        }

        #region 開啟與關閉串列埠

        /// <summary>
        /// 開啟連線
        /// </summary>
        /// <returns>true 連線成功</returns>
        public bool Open()
        {
            // Starts zeroed, then GetCommState overwrites it before any field is changed.
            DCB dcb = new DCB();
            COMMTIMEOUTS timeouts = new COMMTIMEOUTS();

            // A colon is added when none is present, for example "COM3" becomes "COM3:" while
            // "COM3:" stays as it is. The default portName already ends with one.
            string portString = portName;

            if (!string.IsNullOrEmpty(PortName) && portName.LastIndexOf(":") == -1)
            {
                portString += ":";
            }

            // A handle still held from an earlier Open is closed first, or it would stay open
            // and keep the port locked.
            Close();
            //開啟 COM 裝置, 取得 handle, 失敗則傳回 -1
            hComm = CreateFile(portString, GENERIC_READ | GENERIC_WRITE, 0, 0, OPEN_EXISTING, 0, 0);

            // Share mode 0 asks for exclusive access. CreateFile therefore returns -1 both when
            // the device is missing and when another handle already has it open.
            if (hComm == INVALID_HANDLE_VALUE)
            {
                throw new Exception("Invalid handle value");
            }

            //取得預設的 COM 狀態
            if (!GetCommState(hComm, ref dcb))
            {
                // Every failure after CreateFile closes the handle before throwing. A failed Open
                // therefore leaves hComm at -1 and IsOpen false.
                Close();
                throw new Exception("Get commstate error");
            }

            //設定 Baud rate
            dcb.BaudRate = baudRate;
            //設定 Byte size, 必須介於 5~8
            dcb.ByteSize = (byte)dataBits;

            //設定 Parity, 必須是 0~4
            dcb.Parity = (byte)parity;

            //設定 StopBits, 可以設定 0,1,2, 分別代表 1,1.5,2
            if (stopBits == StopBits.One)
                dcb.StopBits = 0;
            else if (stopBits == StopBits.OnePointFive)
                dcb.StopBits = 1;
            else if (stopBits == StopBits.Two)
                dcb.StopBits = 2;
            else
                dcb.StopBits = 0;

            //設定裝置的 狀態
            if (!SetCommState(hComm, ref dcb))
            {
                // SetCommState rejects settings the device cannot take, such as an unsupported
                // baud rate or byte size. The handle is released here before the exception leaves.
                Close();
                throw new Exception("Set commstate error");
            }

            //设置 Timeout
            timeouts.ReadIntervalTimeout = InfiniteTimeout;
            // With both multipliers at 0, each read or write is limited only by its constant. For
            // example, a 100-byte read is allowed 0 × 100 + 4000 = 4000 ms.
            timeouts.ReadTotalTimeoutMultiplier = 0;
            timeouts.ReadTotalTimeoutConstant = 4000;//4 second
            timeouts.WriteTotalTimeoutMultiplier = 0;
            // These fixed values replace whatever the device had. They do not update the
            // readTimeout or writeTimeout caches.
            timeouts.WriteTotalTimeoutConstant = 4000;//4 second
            if (!SetCommTimeouts(hComm, ref timeouts))
            {
                Close();
                throw new Exception("Set timeout error");
            }
            // Open either returns true or throws. There is no path that returns false.
            return true;
        }
        /// <summary>
        /// 關閉連線
        /// </summary>
        public void Close()
        {
            // Can be called more than once, and when nothing is open. Open calls it first for
            // exactly that reason.
            if (hComm != INVALID_HANDLE_VALUE)
            {
                CloseHandle(hComm);
                hComm = INVALID_HANDLE_VALUE;
            }
        }

        #endregion

        #region 串列埠讀取資料

        /// <summary>
        /// 緩衝區內已經讀取等待處理的 byte 數
        /// </summary>
        public int BytesToRead
        {
            get
            {
                // Queries the driver each time instead of keeping a count. Every call also clears
                // any pending line-error state.
                COMSTAT stat;
                UInt32 Errors;

                if (hComm != INVALID_HANDLE_VALUE)
                {
                    stat = new COMSTAT();
                    Errors = 0;
                    // When ClearCommError reports error bits, the output queue is purged and 0 is
                    // returned. When the call itself fails, stat stays zeroed, so cbInQue is 0 and
                    // the result is again 0.
                    if (ClearCommError((IntPtr)hComm, ref Errors, ref stat) && Errors != 0)
                    {
                        //fail
                        PurgeComm(hComm, PURGE_TXABORT | PURGE_TXCLEAR);
                        return 0;
                    }
                    return (int)stat.cbInQue;
                }
                else
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// 讀取串列埠資料
        /// </summary>
        /// <param name="buffer">儲存讀取的資料</param>
        /// <param name="NumBytes">讀取的長度</param>
        /// <returns>實際讀到的檔案長度，若傳回 0 表示讀取失敗</returns>
        public int Read(byte[] buffer, int NumBytes)
        {
            // Reads into the buffer starting at index 0.
            return Read(buffer, 0, NumBytes);
        }
        /// <summary>
        /// 讀取串列埠資料
        /// </summary>
        /// <param name="buffer">儲存讀取的資料</param>
        /// <param name="offset">偏移</param>
        /// <param name="NumBytes">讀取的長度</param>
        /// <returns>實際讀到的檔案長度，若傳回 0 表示讀取失敗</returns>
        public int Read(byte[] buffer, int offset, int NumBytes)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException();
            }
            // An empty buffer always fails this check, because 0 >= 0. ReadExistingBytes returns
            // early before it could pass one.
            if (offset >= buffer.Length)
            {
                throw new ArgumentOutOfRangeException();
            }
            // For example, a 10-byte buffer with offset 8 and NumBytes 3 needs 11 bytes, so it
            // throws instead of writing past the end.
            if (offset + NumBytes > buffer.Length)
            {
                throw new ArgumentOutOfRangeException();
            }
            // A closed port returns 0 without throwing, after the argument checks have passed.
            if (hComm != INVALID_HANDLE_VALUE)
            {
                int numBytesRead = 0;
                COMSTAT stat = new COMSTAT();
                UInt32 Errors = 0;
                // Takes the same error path as BytesToRead: error bits mean 0 is returned and the
                // output queue is purged.
                if (ClearCommError((IntPtr)hComm, ref Errors, ref stat) && Errors != 0)
                {
                    //fail
                    PurgeComm(hComm, PURGE_TXABORT | PURGE_TXCLEAR);
                    return 0;
                }

                // Asks only for bytes that are already queued. With 10 queued and NumBytes 4, 4
                // are read. With 2 queued, 2 are read. With none queued, a 0-byte read returns 0.
                int readNum = (stat.cbInQue > NumBytes) ? NumBytes : (int)stat.cbInQue;
                byte[] buf = new byte[readNum];
                // If the native read fails, numBytesRead is left at 0, so nothing is copied and 0
                // is returned.
                ReadFile(hComm, buf, readNum, ref numBytesRead, 0);
                // Reads into a temporary array because the array overload of ReadFile always fills
                // from index 0. Only the bytes actually read reach buffer at offset.
                Array.Copy(buf, 0, buffer, offset, numBytesRead);
                return numBytesRead;
            }
            else return 0;
        }
        /// <summary>
        /// 讀取串列埠的所有可用資料
        /// </summary>
        /// <returns>讀取到的byte，若沒有資料可用，傳回 new byte[0]</returns>
        public byte[] ReadExistingBytes()
        {
            // Sizes the array from the queue count. Read then checks the queue again, so more
            // bytes arriving in between are left for the next call.
            int Readlength = BytesToRead;

            // Returning here also keeps a zero-length buffer away from Read, which would throw on
            // it.
            if (Readlength == 0) return new byte[0];

            byte[] buffer = new byte[Readlength];
            if (Read(buffer, Readlength) != 0)
                return buffer;
            else
                return new byte[0];
        }
        /// <summary>
        /// 讀取串列埠的所有可用資料
        /// </summary>
        /// <returns>若沒有資料可用，傳回 string.Empty</returns>
        public string ReadExisting()
        {
            // The bytes are decoded as UTF-8 in a single call. Bytes received later are not part
            // of this string.
            byte[] buffer = ReadExistingBytes();
            if (buffer.Length > 0)
                return System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            else
                return string.Empty;
        }

        /// <summary>
        /// 讀取串列埠的單一個byte資料
        /// </summary>
        /// <returns>讀取到的byte，若沒有取到資料，傳回 0x00</returns>
        public byte ReadByte()
        {
            byte[] buffer = new byte[1];
            // Reads at most one byte. If nothing is queued, the port is closed or an error is
            // reported, the result is 0.
            if (Read(buffer, 1) != 0)
            {
                return buffer[0];
            }
            else
            {
                return 0;
            }
        }

        #endregion

        #region 串列埠寫入資料

        /// <summary>
        /// 寫入串列埠資料
        /// </summary>
        /// <param name="WriteBytes">寫入的 byte</param>
        /// <returns>實際寫入的值，若等於 0 表示寫入失敗</returns>
        public int Write(byte[] WriteBytes, int length)
        {
            // A null array or a closed port gives 0. length is cut to the array's size.
            if (hComm != INVALID_HANDLE_VALUE && WriteBytes != null)
            {
                // The length passed to WriteFile is the smaller of length and the array size. For
                // example, length 20 on a 5-byte array writes at most 5 bytes.
                int n = 0;
                WriteFile(hComm, WriteBytes, length < WriteBytes.Length ? length : WriteBytes.Length, ref n, 0);
                // Returns the count that WriteFile reported. If the write fails or times out under
                // Open's 4000 ms constant, this can be less than requested.
                return n;
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// 寫入串列埠資料
        /// </summary>
        /// <param name="WriteBytes">寫入的 byte</param>
        /// <param name="offset">寫入的偏移量</param>
        /// <param name="length">寫入的長度</param>
        /// <returns>實際寫入的值，若等於 0 表示寫入失敗</returns>
        public int Write(byte[] WriteBytes, int offset, int length)
        {
            // Rejects null, an offset outside the array and a length of zero or less, and returns
            // 0 without touching the port.
            if (WriteBytes == null || offset < 0 || offset >= WriteBytes.Length || length <= 0)
                return 0;

            if (hComm != INVALID_HANDLE_VALUE && WriteBytes != null)
            {
                int n = 0;
                // With offset 0 the caller's array is passed straight through, and length is cut to
                // the array's size. Any other offset copies the slice first, because the native
                // call starts at index 0.
                if (offset == 0)
                    WriteFile(hComm, WriteBytes, length < WriteBytes.Length ? length : WriteBytes.Length, ref n, 0);
                else
                {
                    // For example, a 10-byte array with offset 3 and length 20 leaves 10 − 3 = 7
                    // bytes. Since 7 < 20, indexes 3–9 are copied and written.
                    int writeLength = WriteBytes.Length - offset;
                    writeLength = writeLength < length ? writeLength : length;
                    byte[] buffer = new byte[writeLength];
                    Array.Copy(WriteBytes, offset, buffer, 0, writeLength);
                    WriteFile(hComm, buffer, writeLength, ref n, 0);
                }
                // The count comes from WriteFile, so it refers to the slice that was written, not
                // the caller's whole array.
                return n;
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// 寫入串列埠資料
        /// </summary>
        /// <param name="str">寫入的 string</param>
        /// <returns>實際寫入的值，若等於 0 表示寫入失敗</returns>
        /// <example>
        /// 寫入 AT 命令 :
        /// Write("AT\r")
        /// </example>
        public int Write(string str)
        {
            // Null and empty strings write nothing and return 0.
            if (string.IsNullOrEmpty(str))
                return 0;

            // The text is encoded as UTF-8. For example, "AT\r" becomes 3 bytes and the whole
            // array is written.
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(str);
            return Write(buffer, buffer.Length);
        }

        #endregion
        /// <summary>
        /// 清除 Read Buffer
        /// </summary>
        public void DiscardInBuffer()
        {
            if (hComm != INVALID_HANDLE_VALUE)
            {
                // Ends any pending read and drops the received bytes that have not been read yet.
                // Does nothing when the port is closed.
                PurgeComm(hComm, PURGE_RXCLEAR | PURGE_RXABORT);
            }
        }
        /// <summary>
        /// 清除 Write Buffer
        /// </summary>
        public void DiscardOutBuffer()
        {
            if (hComm != INVALID_HANDLE_VALUE)
            {
                // Ends any pending write and drops bytes not yet sent. Does nothing when the port
                // is closed.
                PurgeComm(hComm, PURGE_TXCLEAR | PURGE_TXABORT);
            }
        }

        #region 設定 DCB Flags
        /// <summary>
        /// 設定選項旗標
        /// </summary>
        /// <param name="whichFlag">選項的位元位置</param>
        /// <param name="setting">項目</param>
        /// <param name="dcb">要修改的 dcb 設定</param>
        internal void SetDcbFlag(int whichFlag, int setting, ref DCB dcb)
        {
            // whichFlag is a bit position, not a mask. setting is shifted there and OR'ed in
            // without masking, so it must fit the width of its field.
            setting = setting << whichFlag;

            uint mask;
            // Positions 4 and 12 have a two-bit field (DTR and RTS control). Position 15 uses its
            // own wider mask, and every other position has one bit.
            if (whichFlag == 4 || whichFlag == 12)
                mask = 3;
            else if (whichFlag == 15)
                mask = 131071;
            else
                mask = 1;

            // Clears the field first so that the OR sets it to setting, not to a mix with the old
            // bits. For example, at position 4 with setting 1, bits 0x30 are cleared and 0x10 is
            // set.
            dcb.flags = dcb.flags & ~(mask << whichFlag);
            dcb.flags = dcb.flags | (uint)setting;
        }
        #endregion
    }
}
