/*
 * Starts the program once and walks through its general RPC methods: version, log files, ports,
 * disk and memory load, balance, JSON-RPC error codes, update and reboot. Disk and memory load are
 * compared, within a tolerance, with figures parsed from df and free at nearly the same moment.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MilaLin.Tests
{
    public class ProgramTests
    {
        /// <summary>Percent in use as df and free count it: 100 less the share that is available.</summary>
        static int LoadFrom(string command, string arguments, string pattern)
        {
            var info = new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                Match m = Regex.Match(process.StandardOutput.ReadToEnd(), pattern);
                // The cast truncates. For example, total 1000 and avail 333 give 33.3, which is
                // cut to 33, so the load is 67.
                return 100 - (int)(100 * double.Parse(m.Groups["avail"].Value) / double.Parse(m.Groups["total"].Value));
            }
        }

        [Fact]
        public void ServiceMainAnswersThroughTheStartedProgram()
        {
            using (var program = new MilaLinProcess())
            {
                JObject reply = program.Call("GetVersion");
                Assert.Equal("native", (string)reply["from"]);
                Assert.Equal("page", (string)reply["to"]);
                Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", (string)reply["result"]);

                string logPath = (string)program.Call("GetLogFilePath")["result"];
                Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"), Path.GetDirectoryName(logPath));
                // The log directory may not exist yet, so it is created before a file is placed
                // there to be read back.
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(logPath), "plain.txt"), "строка");
                Assert.Equal("строка", (string)program.Call("GetLogFilePlain", new JArray("plain.txt"))["result"]);
                // A name that leads out of the log directory is refused.
                Assert.Equal("Доступ запрещен", (string)program.Call("GetLogFilePlain", new JArray("../x"))["error"]["message"]);

                Assert.IsType<JArray>(program.Call("GetComPorts")["result"]);

                // The regex takes the first pair of numbers after the header line: the root file
                // system's size and available space in kilobytes.
                int disk = LoadFrom("df", "-k --output=size,avail /", @"(?<total>\d+)\s+(?<avail>\d+)");
                Assert.InRange((int)program.Call("GetDiskLoad")["result"], disk - 2, disk + 2);
                // On the Mem line, available is the sixth column, after total and four others.
                int memory = LoadFrom("free", "-k", @"Mem:\s+(?<total>\d+)(\s+\d+){4}\s+(?<avail>\d+)");
                Assert.InRange((int)program.Call("GetMemoryLoad")["result"], memory - 5, memory + 5);

                // Clearing first makes the balance start at 0 whatever earlier calls left, so one
                // decrease of 10.5 reads -10.5.
                program.Call("ClearBalance");
                program.Call("DecreaseBalance", new JObject { ["value"] = 10.5 });
                Assert.Equal(-10.5, (double)program.Call("GetBalance")["result"]);
                program.Call("ClearBalance");
                Assert.Equal(0.0, (double)program.Call("GetBalance")["result"]);

                // These are standard JSON-RPC codes: -32601 for an unknown method, -32602 for
                // invalid params with no value given, and -32700 for a parse error. The parse
                // error reply has a null id because no request id could be read.
                Assert.Equal(-32601, (int)program.Call("NoSuchMethod")["error"]["code"]);
                Assert.Equal(-32602, (int)program.Call("DecreaseBalance")["error"]["code"]);
                program.SendRaw("not json");
                JObject parseError = program.Next();
                Assert.Equal(-32700, (int)parseError["error"]["code"]);
                Assert.Equal(JTokenType.Null, parseError["id"].Type);

                Assert.Equal("Update not implemented", (string)program.Call("Update")["error"]["message"]);
                // Reboot is called only when no PATH directory holds shutdown.exe, and then it
                // must answer without an error.
                if (Environment.GetEnvironmentVariable("PATH").Split(':').All(dir => !File.Exists(Path.Combine(dir, "shutdown.exe"))))
                    Assert.Null(program.Call("Reboot")["error"]);

                Assert.Equal(0, program.Close());
            }
        }
    }
}
