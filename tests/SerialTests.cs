/*
 * Tests iSerialCommClient and iSerialPort against a fresh pseudo-terminal for each test, which
 * Dispose closes afterwards. The tests check the line settings the kernel reports through stty,
 * refused opens, and the by-reference DCB update through reflection. They also run the shared
 * CommExchange script, check which reads return without waiting, check argument validation, and
 * check that timeouts only change while the port is open.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;

using SelreFen.Comm;
using SelreFen.Comm.Core;
using Xunit;

namespace SelreFen.Comm.Tests
{
    /// <summary>
    /// Serial jobs through iSerialCommClient as IComm (and iSerialPort for what only it has),
    /// on a pseudo-terminal through the kernel32.dll stand-in in stubs/.
    /// </summary>
    public class SerialTests : IDisposable
    {
        #region 測試環境
        /// <summary>
        /// 串列裝置的替身
        /// </summary>
        private Pty _Pty = new Pty();

        public void Dispose()
        {
            _Pty.Dispose();
        }

        /// <summary>
        /// 以 stty 讀出裝置目前的設定
        /// </summary>
        private static string Stty(string path)
        {
            Process stty = Process.Start(new ProcessStartInfo("stty", "-a -F " + path) { RedirectStandardOutput = true });
            string output = stty.StandardOutput.ReadToEnd();
            stty.WaitForExit();
            // Pads the output with spaces and turns semicolons and newlines into spaces, so a flag
            // can be matched as a whole word; " cstopb " does not match " -cstopb ".
            return " " + output.Replace(";", " ").Replace("\n", " ") + " ";
        }
        #endregion

        #region 開啟
        [Fact]
        public void ConnectAppliesTheSettingsAndReopens()
        {
            IComm comm = new iSerialCommClient(_Pty.Path, 19200, Parity.None, 8, StopBits.Two);
            Assert.True(comm.Connect());
            Assert.True(comm.IsOpen);
            string settings = Stty(_Pty.Path);
            // 19200 baud, eight data bits, two stop bits (cstopb) and no parity (-parenb), as
            // passed to the constructor.
            foreach (string flag in new string[] { " speed 19200 baud ", " cs8 ", " cstopb ", " -parenb " })
                Assert.Contains(flag, settings);

            // Connecting while already open must still report success and leave the port usable.
            // The second Close below must be harmless.
            Assert.True(comm.Connect());
            comm.Write("ok");
            Assert.Equal("ok", Encoding.UTF8.GetString(_Pty.Receive(2)));
            comm.Close();
            comm.Close();
            Assert.False(comm.IsOpen);
        }

        [Fact]
        public void ConnectFailsForAMissingDeviceOrARefusedSetting()
        {
            Assert.False(new iSerialCommClient(_Pty.Path + "-missing", 9600, Parity.None, 8, StopBits.One).Connect());
            // One and a half stop bits is a setting the test expects the open to reject, leaving
            // the port closed.
            IComm refused = new iSerialCommClient(_Pty.Path, 9600, Parity.None, 8, StopBits.OnePointFive);
            Assert.False(refused.Connect());
            Assert.False(refused.IsOpen);
        }

        [Fact]
        public void SetDcbFlagChangesTheCallersDcb()
        {
            MethodInfo setDcbFlag = typeof(iSerialPort).GetMethod("SetDcbFlag", BindingFlags.NonPublic | BindingFlags.Instance);
            object[] args = new object[] { 4, 3, new iSerialPort.DCB() };
            // Reflection writes the by-ref DCB back into args[2], so the second call starts from
            // the first call's result. The 0x20 check shows the later value replaced the earlier
            // one in the caller's DCB.
            setDcbFlag.Invoke(new iSerialPort(), args);
            args[1] = 2;
            setDcbFlag.Invoke(new iSerialPort(), args);
            Assert.Equal(0x20u, ((iSerialPort.DCB)args[2]).flags);
        }
        #endregion

        #region 資料交換
        [Fact]
        public void ExchangesBytesAndText()
        {
            iSerialCommClient client = new iSerialCommClient(_Pty.Path, 9600, Parity.None, 8, StopBits.One);
            IComm comm = client;
            Assert.True(comm.Connect());

            CommExchange.Run(comm, _Pty.Send, _Pty.Receive);
            byte[] buffer = new byte[8];
            // Only what is queued is read, and nothing is waited for.
            _Pty.Send(new byte[] { 6, 7 });
            CommExchange.WaitAvailable(comm, 2);
            Assert.Equal(2, comm.Read(buffer));
            Assert.Equal(0, comm.Read(buffer, 0, 8));
            // With nothing queued, ReadByte returns 0 instead of waiting; over TCP the same call
            // at end of stream throws.
            Assert.Equal(0, comm.ReadByte());

            _Pty.Send(Encoding.UTF8.GetBytes("AT"));
            CommExchange.WaitAvailable(comm, 2);
            Assert.Equal("AT", client.Client.ReadExisting());
            _Pty.Send(new byte[] { 9 });
            CommExchange.WaitAvailable(comm, 1);
            Assert.Equal(new byte[] { 9 }, client.Client.ReadExistingBytes());
            // ReadExistingBytes gives an empty array, not null, when nothing is queued.
            Assert.Equal(new byte[0], client.Client.ReadExistingBytes());

            // Serial does not support the receive event; subscribing must throw.
            Assert.Throws<NotSupportedException>(delegate () { comm.OnDataReceived += delegate (object sender, byte[] data) { }; });
            comm.Close();
        }

        [Fact]
        public void ReadChecksItsArguments()
        {
            IComm comm = new iSerialCommClient(_Pty.Path, 9600, Parity.None, 8, StopBits.One);
            Assert.True(comm.Connect());
            Assert.Throws<ArgumentNullException>(delegate () { comm.Read(null, 0, 1); });
            Assert.Throws<ArgumentOutOfRangeException>(delegate () { comm.Read(new byte[0], 0, 0); });
            Assert.Throws<ArgumentOutOfRangeException>(delegate () { comm.Read(new byte[4], 2, 3); });
            _Pty.Send(new byte[] { 1, 2, 3 });
            CommExchange.WaitAvailable(comm, 3);
            // Three bytes are queued, but the two-byte buffer cannot hold them, so the test
            // expects a range error instead of a partial read.
            Assert.Throws<ArgumentOutOfRangeException>(delegate () { comm.Read(new byte[2]); });
            comm.Close();
        }
        #endregion

        #region Timeout 與釋放
        [Fact]
        public void TimeoutsChangeOnlyWhileOpen()
        {
            iSerialPort port = new iSerialPort(_Pty.Path, 9600, Parity.None, 8, StopBits.One);
            port.ReadTimeout = 100;
            port.WriteTimeout = 100;
            // Values set before Open are not kept; both timeouts stay infinite.
            Assert.Equal(iSerialPort.InfiniteTimeout, port.ReadTimeout);
            Assert.Equal(iSerialPort.InfiniteTimeout, port.WriteTimeout);
            Assert.True(port.Open());
            port.ReadTimeout = 100;
            port.WriteTimeout = 200;
            Assert.Equal(100, port.ReadTimeout);
            Assert.Equal(200, port.WriteTimeout);
            port.Close();
            port.ReadTimeout = 300;
            // After Close the setter is ignored and the value from the open period remains;
            // Dispose may then run twice.
            Assert.Equal(100, port.ReadTimeout);
            port.Dispose();
            port.Dispose();
            Assert.False(port.IsOpen);
        }
        #endregion
    }
}
