/*
 * Holds the shared helper that launches Python POS stubs and calls the program with posSettings
 * and posJob. It also holds the tests for the terminal acquirer reached over TCP or a serial pty.
 * The theory runs one long scenario once per transport, and each step's expected totals and
 * reversal answers follow from the amounts of the steps before it. The remaining facts cover a
 * command the stub leaves unanswered, kopeck rounding, and receipt address trimming and device
 * creation by acquirer key, called directly on CPOS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EvleLia.POS;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MilaLin.Tests
{
    /// <summary>A stand-in from stubs/pos, started until it prints "ready".</summary>
    sealed class PosStandIn : IDisposable
    {
        readonly Process process;

        /// <summary>
        /// Builds the python3 command line from the script path under MilaLinProcess.Root plus the
        /// raw argument string. The ReadLine below holds the test until the stub's first output
        /// line arrives.
        /// </summary>
        public PosStandIn(string script, string arguments)
        {
            var info = new ProcessStartInfo("python3", Path.Combine(MilaLinProcess.Root, "stubs/pos", script) + " " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            process = Process.Start(info);
            Assert.Equal("ready", process.StandardOutput.ReadLine());
        }

        public static JToken Call(MilaLinProcess program, string method, JObject settings, JObject job = null)
        {
            // A missing job becomes an empty object. A reply without result falls back to its
            // error, so callers read fields such as message or code from whichever came back.
            JObject reply = program.Call(method, new JObject { ["posSettings"] = settings, ["posJob"] = job ?? new JObject() });
            return reply["result"] ?? reply["error"];
        }

        public void Dispose()
        {
            // Waiting for exit after the kill means the process has ended before its handle is
            // released.
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }

    public class PosTests
    {
        /// <summary>
        /// Every job uses check 7, and removeAddr 1 asks for the receipt without the address lines.
        /// </summary>
        static JObject Job(double summ, string urn = null, int removeAddr = 0)
        {
            return new JObject { ["summ"] = summ, ["check"] = 7, ["urn"] = urn, ["remove_addr"] = removeAddr };
        }

        [Theory]
        [InlineData("TCP/IP")]
        [InlineData("COM")]
        public void UcsTerminalServesEveryCardJob(string connectType)
        {
            // The stub listens on TCP port 4111 and on a pty at once, so both theory cases share
            // the same stub arguments. Amounts over 1000 are declined.
            using (new PosStandIn("ucs.py", "--port 4111 --pty /tmp/ttyPOS-t1 --decline-over 1000"))
            using (var program = MilaLinProcess.WithSerialLines())
            {
                var ucs = new JObject
                {
                    ["acquirer"] = "ucs", ["ucs_connect_type"] = connectType, ["ucs_ip_address"] = "127.0.0.1",
                    ["ucs_ip_port"] = "4111", ["ucs_com_port"] = "/tmp/ttyPOS-t1"
                };
                Func<string, JObject, JToken> call = (method, job) => PosStandIn.Call(program, method, ucs, job);

                Assert.True((bool)call("PosIsConfigured", null)["result"]);
                Assert.False((bool)PosStandIn.Call(program, "PosIsConfigured", new JObject())["result"]);
                JToken connected = call("PosIsConnected", null);
                Assert.Equal(new object[] { true, "OK", "12345678", "ucs" },
                    new object[] { (bool)connected["result"], (string)connected["message"], (string)connected["tid"], (string)connected["acquirer"] });

                JToken sale = call("PosSale", Job(100.5));
                Assert.True((bool)sale["result"]);
                Assert.Equal(100.5, (double)sale["summ"]);
                Assert.Single(sale["receipt"]);
                Assert.Contains("ул. Примерная", (string)sale["receipt"][0]);
                // During a sale the program sends form requests back to the page in order: start
                // with the operation name and amount, then a status text, then hide.
                Assert.Equal(new JArray("ПОКУПКА", 100.5), program.WaitRequest("PosFormStartOperation")["params"]);
                Assert.Equal("native", (string)program.WaitRequest("PosFormSetStatusText")["from"]);
                Assert.Equal("page", (string)program.WaitRequest("PosFormHide")["to"]);
                string urn = (string)sale["urn"];
                Assert.Matches(@"^\d{12}$", urn);

                // remove_addr 1 drops the address lines between the company line and the terminal
                // line.
                string bare = (string)call("PosSale", Job(30, null, 1))["receipt"][0];
                Assert.DoesNotContain("ул. Примерная", bare);
                Assert.StartsWith("ООО \"ТЕСТ-КИОСК\"\nТЕРМИНАЛ T 12345678\n", bare);

                JToken declined = call("PosSale", Job(1500));
                Assert.False((bool)declined["result"]);
                Assert.Equal("51", (string)declined["message"]);
                // A decline also reaches the page as error text carrying the response code.
                Assert.Equal("51", (string)program.WaitRequest("PosFormSetErrorText")["params"][0]);

                JToken credit = call("PosCredit", Job(5));
                Assert.Equal("Credit", (string)credit["opertype"]);
                Assert.True((bool)credit["result"]);

                Assert.True((bool)call("PosCanReverse", Job(100.5, urn))["canreverse"]);
                // An unknown urn is not an error: result stays true and canreverse is false.
                JToken unknown = call("PosCanReverse", Job(1, "999999999999"));
                Assert.True((bool)unknown["result"]);
                Assert.False((bool)unknown["canreverse"]);

                JToken partial = call("PosReversal", Job(40.5, urn));
                Assert.True((bool)partial["result"]);
                Assert.Equal(40.5, (double)partial["summ"]);
                Assert.Equal(new JArray(false), program.WaitRequest("PosFormUpdateable")["params"]);
                // 100.5 less 40.5 leaves exactly 60, so this reversal empties the sale and the
                // next check refuses 60.
                Assert.True((bool)call("PosReversal", Job(60, urn))["result"]);
                Assert.False((bool)call("PosCanReverse", Job(60, urn))["canreverse"]);

                // The last operation in the full report is the credit of 5
                JToken last = call("PosReversalLast", new JObject());
                Assert.True((bool)last["result"]);
                Assert.Equal(5.0, (double)last["summ"]);
                // A second reversal-last is refused with an already-cancelled message.
                Assert.Equal("Операция по карте уже отменена", (string)call("PosReversalLast", new JObject())["message"]);

                string report = (string)call("PosGetReportFull", null)["receipt"][0];
                // The regex takes the two-digit code that follows number, type and amount on each
                // report line. One line is expected per operation, with the codes in this order.
                Assert.Equal(new[] { "00", "01", "51", "00" },
                    Regex.Matches(report, @"^\d{6} \S+ \S+ (\d\d)", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value));

                // Only the 30 sale is still counted, because the 100.5 sale and the credit of 5
                // were both reversed in full.
                Assert.Contains("ОПЛАТА: 1 на 30.00", (string)call("PosIncass", Job(0))["receipt"][0]);
                ucs["mts_com_port"] = "/tmp/ttyPOS-none";
                // The pty given for the second acquirer does not exist, so its result reports no
                // device. The first acquirer still settles, now with zero totals right after the
                // incass just run.
                JToken all = call("PosIncassAll", new JObject { ["summs"] = new JObject { ["ucs"] = 10 } });
                Assert.Equal(new[] { "ucs", "mts" }, all["results"].Select(r => (string)r["acquirer"]));
                Assert.Equal("Инкассация успешна", (string)all["results"][0]["message"]);
                Assert.Contains("ОПЛАТА: 0 на 0.00", (string)all["results"][0]["receipt"][0]);
                Assert.Equal("Устройство не найдено", (string)all["results"][1]["message"]);

                ucs["acquirer"] = "nosuch";
                JToken error = call("PosSale", Job(1));
                // An unknown acquirer key surfaces as JSON-RPC internal error -32603.
                Assert.Equal(-32603, (int)error["code"]);
                Assert.Equal("Устройство не найдено", (string)error["message"]);
                Assert.Equal(0, program.Close());
            }
        }

        [Fact]
        public void UcsCommandThatTheTerminalLeavesUnansweredFails()
        {
            using (new PosStandIn("ucs.py", "--port 4112 --hang-up 21"))
            using (var program = new MilaLinProcess())
            {
                var ucs = new JObject { ["acquirer"] = "ucs", ["ucs_connect_type"] = "TCP/IP", ["ucs_ip_address"] = "127.0.0.1", ["ucs_ip_port"] = "4112" };
                // The login before the incass is answered, the incass itself is not
                JToken incass = PosStandIn.Call(program, "PosIncass", ucs, Job(0));
                // The failed incass returns result false with an empty receipt list.
                Assert.False((bool)incass["result"]);
                Assert.Empty(incass["receipt"]);
                Assert.Equal(0, program.Close());
            }
        }

        [Fact]
        public void KopecksAreRoundedNotCut()
        {
            // In double arithmetic 0.29 * 100 comes out slightly under 29, and 11.5 - 0.0000001
            // gives about 1149.99999. Truncation would lose a kopeck in both cases, where rounding
            // gives 29 and 1150.
            Assert.Equal(29, CPOS.RubToKop(0.29));
            Assert.Equal(100001, CPOS.RubToKop(1000.01));
            Assert.Equal(1150, CPOS.RubToKop(11.5 - 0.0000001));
        }

        [Fact]
        public void OnlyUcsCutsTheAddressAndUnknownAcquirersHaveNoDevice()
        {
            var settings = new CCreatePosSettings { PosUcsConnectType = "COM", PosUcsComPort = "/tmp/ttyPOS-none" };
            var receipt = new List<string> { "ООО\nадрес 1\nадрес 2\nТЕРМИНАЛ T 12345678\nСУММА\n", "без терминала\nстрока\n" };
            // The two address lines between the first line and the terminal line are dropped. A
            // receipt with no terminal line is kept as it is.
            using (CPOS ucs = CPOS.CreateDevice("ucs", null, settings))
                Assert.Equal(new[] { "ООО\nТЕРМИНАЛ T 12345678\nСУММА\n", "без терминала\nстрока\n" }, ucs.RemoveAddress(receipt));
            using (CPOS verifone = CPOS.CreateDevice("mtsverifone", null, settings))
                Assert.Same(receipt, verifone.RemoveAddress(receipt));
            // A key with no device, and a null key, both give null instead of throwing.
            Assert.Null(CPOS.CreateDevice("mts", null, settings));
            Assert.Null(CPOS.CreateDevice(null, null, settings));
        }
    }
}
