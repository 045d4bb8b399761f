using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvleLia.BillValidators;
using MilaLin.JsonRpc;
using Newtonsoft.Json;
using NLog;

namespace MilaLin
{
    /// <summary>
    /// Запускается браузером как native messaging host: каждое сообщение - 4 байта длины
    /// (little-endian) и JSON в UTF-8, в обе стороны.
    /// </summary>
    static class Program
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();
        static readonly object m_stdoutLock = new object();
        static readonly object m_balanceLock = new object();
        static double m_balance = 0;
        static Stream m_stdout;
        // Текущий купюроприемник; его создает и заменяет ServiceBillValidator
        public static CBillValidator m_billValidator;

        [STAThread]
        static void Main(string[] args)
        {
            StartServices();
            m_stdout = Console.OpenStandardOutput();

            // Stdin читается, когда цикл сообщений уже идет: выход во время запуска Windows Forms роняет Mono
            Application.Idle += StartReader;
            // Главный поток держит цикл сообщений Windows Forms для окон программы
            Application.Run();
        }

        static void StartReader(object sender, EventArgs e)
        {
            Application.Idle -= StartReader;
            var reader = new Thread(ReadStdin) { IsBackground = true };
            reader.Start();
        }

        //*************************************************
        // Каждая служба привязывает себя в конструкторе
        internal static void StartServices()
        {
            new ServiceMain();
            new ServiceBillValidator();
        }

        //*************************************************
        // Чтение запросов до закрытия stdin, затем выход
        static void ReadStdin()
        {
            var tasks = new List<Task>();
            try
            {
                Stream stdin = Console.OpenStandardInput();
                byte[] header = new byte[4];

                while (ReadExactly(stdin, header))
                {
                    byte[] message = new byte[BitConverter.ToInt32(header, 0)];
                    if (!ReadExactly(stdin, message))
                        break;

                    tasks.Add(Service.ProcessAsync(Encoding.UTF8.GetString(message))
                        .ContinueWith(t => WriteMessage(t.Result)));
                }
                Task.WaitAll(tasks.ToArray());
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            LogManager.Shutdown();
            Environment.Exit(0);
        }

        static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                    return false;
                offset += read;
            }
            return true;
        }

        //*************************************************
        // Сообщение пишется целиком под одной блокировкой
        static void WriteMessage(string json)
        {
            byte[] message = Encoding.UTF8.GetBytes(json);
            lock (m_stdoutLock)
            {
                m_stdout.Write(BitConverter.GetBytes(message.Length), 0, 4);
                m_stdout.Write(message, 0, message.Length);
                m_stdout.Flush();
            }
        }

        public static void SendToStdout(JsonRequest request)
        {
            WriteMessage(JsonConvert.SerializeObject(request));
        }

        public static double GetBalance()
        {
            lock (m_balanceLock) return m_balance;
        }

        public static void AddBalance(double value)
        {
            lock (m_balanceLock) m_balance += value;
        }

        public static void ClearBalance()
        {
            lock (m_balanceLock) m_balance = 0;
        }
    }
}
