/*
 * Runs a command-line round trip through IComm. It builds either a TCP client or a 9600 8N1 serial
 * client from the arguments, connects, and writes the text. It then polls Available every 50 ms
 * for up to AnswerTimeout, reads what has arrived and prints it as UTF-8. Exit codes are 2 for bad
 * usage, 1 for a failed connect or no answer, and 0 on success.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Text;
using System.Threading;

using SelreFen.Comm;

namespace SelreFen.Comm.Example
{
    /// <summary>
    /// <para>範例：連線、送出 TEXT，印出對端的回應</para>
    /// <para>Example tcp HOST PORT TEXT</para>
    /// <para>Example serial PORT TEXT（9600 8N1）</para>
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// 等待回應的時限（毫秒）
        /// </summary>
        private const int AnswerTimeout = 5000;

        private static int Main(string[] args)
        {
            IComm comm;
            string text;
            if (args.Length == 4 && args[0] == "tcp")
            {
                comm = new iTcpClient(IPAddress.Parse(args[1]), int.Parse(args[2]));
                text = args[3];
            }
            else if (args.Length == 3 && args[0] == "serial")
            {
                comm = new iSerialCommClient(args[1], 9600, Parity.None, 8, StopBits.One);
                text = args[2];
            }
            else
            {
                Console.Error.WriteLine("usage: tcp HOST PORT TEXT | serial PORT TEXT");
                return 2;
            }

            if (!comm.Connect())
            {
                // Joins every argument except the command word and the text: "tcp HOST PORT TEXT"
                // prints "HOST PORT", and "serial PORT TEXT" prints "PORT".
                Console.Error.WriteLine("cannot connect to " + string.Join(" ", args, 1, args.Length - 2));
                return 1;
            }
            comm.Write(text);
            DateTime end = DateTime.UtcNow.AddMilliseconds(AnswerTimeout);
            while (comm.Available == 0 && DateTime.UtcNow < end)
            {
                Thread.Sleep(50);
            }
            int available = comm.Available;
            if (available == 0)
            {
                Console.Error.WriteLine("no answer");
                comm.Close();
                return 1;
            }
            // The buffer is sized to what was queued at this moment, so only the first arrival is
            // printed; bytes that come in after this count are never read.
            byte[] buffer = new byte[available];
            int count = comm.Read(buffer);
            Console.WriteLine(Encoding.UTF8.GetString(buffer, 0, count));
            comm.Close();
            return 0;
        }
    }
}
