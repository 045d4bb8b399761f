/*
 * Runs the host. The main thread creates the services and the status window, then only runs the
 * Windows Forms message loop. A background thread reads framed requests from stdin and hands each
 * one to Service.ProcessAsync. Replies and the program's own requests are written to stdout under
 * one lock. Input ending, a read error or the updater's signal all end the process with exit code
 * 0. The status window and the cash balance are static state open to any thread: the window only
 * through BeginInvoke, the balance only under its lock.
 */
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
        static Form m_window2;
        static Label m_window2Text;
        static System.Windows.Forms.Timer m_window2Timer;
        // Текущий купюроприемник; его создает и заменяет ServiceBillValidator
        public static CBillValidator m_billValidator;

        [STAThread]
        static void Main(string[] args)
        {
            // Services are bound before stdin is read, so no request can arrive for a method that
            // is not registered yet.
            StartServices();
            CreateWindow2();
            m_stdout = Console.OpenStandardOutput();

            // Stdin читается, когда цикл сообщений уже идет: выход во время запуска Windows Forms роняет Mono
            Application.Idle += StartReader;
            new Thread(CloseOnUpdaterSignal) { IsBackground = true }.Start();
            // Главный поток держит цикл сообщений Windows Forms для окон программы
            Application.Run();
        }

        static void StartReader(object sender, EventArgs e)
        {
            // Idle fires repeatedly, so unsubscribing at once ensures only one reader thread is
            // ever started.
            Application.Idle -= StartReader;
            var reader = new Thread(ReadStdin) { IsBackground = true };
            reader.Start();
        }

        //*************************************************
        // Каждая служба привязывает себя в конструкторе
        internal static void StartServices()
        {
            new ServiceMain();
            new ServicePrinter();
            new ServicePos();
            new ServicePos1C();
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
                    // BitConverter decodes the header in the machine's byte order; on a
                    // little-endian machine, bytes 10 00 00 00 give a 16-byte message. A negative
                    // length makes the allocation throw, which ends reading through the catch.
                    byte[] message = new byte[BitConverter.ToInt32(header, 0)];
                    if (!ReadExactly(stdin, message))
                        break;

                    // Requests run concurrently, and each reply is written when its own task
                    // finishes, so replies may leave in a different order than the requests
                    // arrived.
                    tasks.Add(Service.ProcessAsync(Encoding.UTF8.GetString(message))
                        .ContinueWith(t => WriteMessage(t.Result)));
                }
                // After stdin closes, pending replies are still awaited; a continuation that threw
                // surfaces here and is only logged.
                Task.WaitAll(tasks.ToArray());
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            LogManager.Shutdown();
            // The exit code is 0 whether input ended normally or reading failed, and the tests'
            // Close expects this 0.
            Environment.Exit(0);
        }

        static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                // Zero means end of stream, and a message cut off part way is treated the same as
                // no message at all.
                if (read <= 0)
                    return false;
                offset += read;
            }
            return true;
        }

        //*************************************************
        // Updater держит именованный мьютекс две секунды как сигнал закрыться,
        // чтобы файлы программы можно было заменить
        internal static void WaitUpdaterSignal()
        {
            for (;;)
            {
                try
                {
                    // Only the mutex's existence matters, so the handle is closed right away.
                    // Polling every 500 ms sees a two-second hold several times over.
                    if (Mutex.TryOpenExisting("Global\\CyteraPrinterMutex", out Mutex mutex))
                    {
                        mutex.Close();
                        return;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    return; // мьютекс есть, но создан под другим пользователем
                }
                Thread.Sleep(500);
            }
        }

        static void CloseOnUpdaterSignal()
        {
            WaitUpdaterSignal();
            logger.Info("Сигнал Updater: программа закрывается для обновления");
            LogManager.Shutdown();
            Environment.Exit(0);
        }

        //*************************************************
        // Сообщение пишется целиком под одной блокировкой
        static void WriteMessage(string json)
        {
            byte[] message = Encoding.UTF8.GetBytes(json);
            // Without the lock, a reply from a ProcessAsync continuation and a PosForm request
            // from another thread could interleave their header and body bytes.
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

        //*************************************************
        // Окно состояния создается в главном потоке и меняется из любого через BeginInvoke
        static void CreateWindow2()
        {
            m_window2 = new Form
            {
                Width = 480,
                Height = 200,
                StartPosition = FormStartPosition.CenterScreen,
                TopMost = true,
                ShowInTaskbar = false
            };
            m_window2Text = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            m_window2Text.Font = new System.Drawing.Font(m_window2Text.Font.FontFamily, 14);
            m_window2.Controls.Add(m_window2Text);
            // A user's close only hides the form, so the single instance survives for later calls.
            m_window2.FormClosing += (sender, e) => { e.Cancel = true; m_window2.Hide(); };
            m_window2Timer = new System.Windows.Forms.Timer();
            m_window2Timer.Tick += (sender, e) => CloseWindow2();
            // Reading Handle forces the window handle to exist now, on the main thread. Without
            // it, BeginInvoke from ShowWindow2, ChangeMessage2 or CloseWindow2 would fail until
            // the form was first shown.
            IntPtr handle = m_window2.Handle;
        }

        public static void ShowWindow2(string caption, string text, int seconds, bool closable)
        {
            m_window2.BeginInvoke((MethodInvoker)delegate
            {
                m_window2.Text = caption;
                m_window2Text.Text = text;
                m_window2.ControlBox = closable;
                m_window2Timer.Stop();
                // Stopping and restarting makes each call's countdown start over. Seconds must be
                // at least 1, since Interval rejects values below 1. For example, 5 gives 5000 ms,
                // after which Tick hides the window through CloseWindow2.
                m_window2Timer.Interval = seconds * 1000;
                m_window2Timer.Start();
                m_window2.Show();
            });
        }

        public static void ChangeMessage2(string text)
        {
            m_window2.BeginInvoke((MethodInvoker)delegate { m_window2Text.Text = text; });
        }

        public static void CloseWindow2()
        {
            m_window2.BeginInvoke((MethodInvoker)delegate
            {
                m_window2Timer.Stop();
                m_window2.Hide();
            });
        }

        public static double GetBalance()
        {
            lock (m_balanceLock) return m_balance;
        }

        public static void AddBalance(double value)
        {
            // The lock turns the read-add-write of a double into one step across threads.
            lock (m_balanceLock) m_balance += value;
        }

        public static void ClearBalance()
        {
            lock (m_balanceLock) m_balance = 0;
        }
    }
}
