using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace MilaLin.Tests
{
    /// <summary>
    /// The started program, talked to as the browser does: framed JSON over stdin/stdout.
    /// </summary>
    public sealed class MilaLinProcess : IDisposable
    {
        readonly Process process;
        readonly BlockingCollection<JObject> messages = new BlockingCollection<JObject>();
        int nextId = 1;

        /// <summary>The project's root, where stubs/ is.</summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        /// <summary>The program's process id, for a look at what it holds open.</summary>
        public int Id => process.Id;

        /// <summary>Requests that the program sent to the page, in order.</summary>
        public readonly List<JObject> Requests = new List<JObject>();

        public MilaLinProcess(IDictionary<string, string> environment = null)
        {
            var info = new ProcessStartInfo("mono", "MilaLin.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            if (environment != null)
                foreach (var pair in environment)
                    info.EnvironmentVariables[pair.Key] = pair.Value;
            process = Process.Start(info);
            new Thread(ReadMessages) { IsBackground = true }.Start();
        }

        /// <summary>The program with the modem lines that a pty lacks (stubs/serial), for a device stand-in on a pty.</summary>
        public static MilaLinProcess WithSerialLines(IDictionary<string, string> environment = null)
        {
            var all = new Dictionary<string, string>(environment ?? new Dictionary<string, string>());
            all["LD_PRELOAD"] = Path.Combine(Root, "stubs/serial/libmodemlines.so");
            return new MilaLinProcess(all);
        }

        void ReadMessages()
        {
            Stream stdout = process.StandardOutput.BaseStream;
            var header = new byte[4];
            while (ReadExactly(stdout, header))
            {
                var body = new byte[BitConverter.ToInt32(header, 0)];
                if (!ReadExactly(stdout, body))
                    break;
                messages.Add(JObject.Parse(Encoding.UTF8.GetString(body)));
            }
            messages.CompleteAdding();
        }

        static bool ReadExactly(Stream stream, byte[] buffer)
        {
            for (int offset = 0, read; offset < buffer.Length; offset += read)
                if ((read = stream.Read(buffer, offset, buffer.Length - offset)) <= 0)
                    return false;
            return true;
        }

        public void SendRaw(string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            Stream stdin = process.StandardInput.BaseStream;
            stdin.Write(BitConverter.GetBytes(body.Length), 0, 4);
            stdin.Write(body, 0, body.Length);
            stdin.Flush();
        }

        /// <summary>Sends a request and returns its reply; the program's own requests met on the way go to Requests.</summary>
        public JObject Call(string method, JToken parameters = null, int timeoutSeconds = 60)
        {
            int id = Interlocked.Increment(ref nextId);
            SendRaw(new JObject
            {
                ["jsonrpc"] = "2.0", ["id"] = id, ["from"] = "page", ["to"] = "native",
                ["method"] = method, ["params"] = parameters ?? new JArray()
            }.ToString());
            for (;;)
            {
                JObject message = Next(timeoutSeconds);
                if (message["method"] != null)
                    Requests.Add(message);
                else if ((int?)message["id"] == id)
                    return message;
            }
        }

        /// <summary>The next message that the program writes, within the timeout.</summary>
        public JObject Next(int timeoutSeconds = 30)
        {
            if (!messages.TryTake(out JObject message, TimeSpan.FromSeconds(timeoutSeconds)))
                throw new TimeoutException("MilaLin не ответил");
            return message;
        }

        /// <summary>Waits for the program's request of that method.</summary>
        public JObject WaitRequest(string method, int timeoutSeconds = 30)
        {
            int index = Requests.FindIndex(r => (string)r["method"] == method);
            if (index >= 0)
            {
                JObject found = Requests[index];
                Requests.RemoveAt(index);
                return found;
            }
            for (;;)
            {
                JObject message = Next(timeoutSeconds);
                if ((string)message["method"] == method)
                    return message;
                Requests.Add(message);
            }
        }

        /// <summary>Closes stdin as the browser does and returns the exit code.</summary>
        public int Close()
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(30000))
                process.Kill();
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited)
                Close();
            process.Dispose();
        }
    }
}
