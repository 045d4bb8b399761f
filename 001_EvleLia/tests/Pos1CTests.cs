using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MilaLin.Tests
{
    public class Pos1CTests
    {
        static readonly string Journal = Path.Combine(Path.GetTempPath(), "pos1c-" + Guid.NewGuid().ToString("N"));

        /// <summary>The UCS terminal at 127.0.0.1:4001, as ServicePos1C always connects, and the payment server.</summary>
        sealed class StandIns : IDisposable
        {
            readonly PosStandIn ucs, payments;

            public StandIns(string declineOver = "5000")
            {
                if (Directory.Exists(Journal))
                    Directory.Delete(Journal, true);
                Directory.CreateDirectory(Journal);
                ucs = new PosStandIn("ucs.py", $"--port 4001 --decline-over {declineOver} --journal {Journal}/ucs.jsonl");
                payments = new PosStandIn("../payments/payments.py", $"--port 4201 --arm-id 7 --password pw --fee-rate 1.5 --journal {Journal}/payments.jsonl");
            }

            public void Dispose()
            {
                ucs.Dispose();
                payments.Dispose();
            }
        }

        static MilaLinProcess Program()
        {
            return MilaLinProcess.WithSerialLines(new Dictionary<string, string> { ["MILALIN_PAYMENTS_URL"] = "http://127.0.0.1:4201/api/payment/v1/" });
        }

        static JObject Settings(string password = "pw")
        {
            return new JObject
            {
                ["pos_armid"] = "7", ["pos_armpassword"] = password, ["pos_acquirer"] = "ucs",
                ["pos_connect_type"] = "TCP/IP", ["pos_ip_address"] = "127.0.0.1",
                ["printer_model"] = "Citizen CBM1000II", ["printer_com_port"] = "/tmp/ttyPRN-1c", ["printer_com_speed"] = 9600
            };
        }

        static string[] Lines(string name)
        {
            string path = Path.Combine(Journal, name);
            // A journal that was never written counts as empty, which the wrong-credentials test
            // relies on.
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        [Fact]
        public void CardOperationsGoThroughThePaymentServerAndTheTerminal()
        {
            using (new StandIns())
            using (var printer = new PrinterStandIn("/tmp/ttyPRN-1c"))
            using (var program = Program())
            {
                Assert.True((bool)program.Call("Pos1CIsConnected", new JArray(Settings()))["result"]["result"]);

                JToken sale = program.Call("Pos1CSale", new JObject { ["posSettings"] = Settings(), ["Amount"] = 100 })["result"];
                Assert.Equal(101.5, (double)sale["summ"]);
                Assert.EndsWith("Результат терминала: Одобрено", (string)sale["receipt"][0]);

                // Credit and reversal take positional params: settings, an empty string, the
                // amount 50, another empty string, and the sale's rrn and authcode. For the
                // reversal, the fourth slot gets the sale's urn.
                var operation = new JArray(Settings(), "", 50, "", (string)sale["rrn"], (string)sale["authcode"]);
                Assert.True((bool)program.Call("Pos1CCredit", operation)["result"]["result"]);
                operation[3] = (string)sale["urn"];
                Assert.True((bool)program.Call("Pos1CReversal", operation)["result"]["result"]);
                Assert.True((bool)program.Call("Pos1CEmergencyReversal", new JArray(Settings()))["result"]["result"]);
                Assert.True((bool)program.Call("Pos1CIncass", new JArray(Settings()))["result"]["result"]);
                // Only the last payment-server journal line is checked, so incassation must be the
                // last call that reaches that server.
                Assert.Contains("extposincass", Lines("payments.jsonl").Last());

                string report = (string)program.Call("Pos1CGetReportFull", new JArray(Settings()))["result"]["receipt"][0];
                for (int i = 0; i < 50 && printer.Receipts().Length == 0; i++)
                    Thread.Sleep(100);
                Assert.Contains("ПОЛНЫЙ ОТЧЕТ", printer.Receipts().Last());
                Assert.Contains("ПОЛНЫЙ ОТЧЕТ", report);
            }
            string ucs = string.Join("\n", Lines("ucs.jsonl"));
            Assert.Contains("10150", ucs);
            Assert.Contains("5075", ucs);
        }

        [Fact]
        public void WrongCredentialsStopTheSaleBeforeTheCard()
        {
            using (new StandIns())
            using (var program = Program())
            {
                JToken error = program.Call("Pos1CSale", new JObject { ["posSettings"] = Settings("wrong"), ["Amount"] = 100 })["error"];
                Assert.Equal(401, (int)error["code"]);
                Assert.Equal("Неверный идентификатор АРМ или пароль", (string)error["message"]);
            }
            // An empty terminal journal shows that the 401 from the payment server stopped the
            // sale before the terminal was contacted.
            Assert.Empty(Lines("ucs.jsonl"));
        }

        static bool WindowShown()
        {
            // Finds the status window by its title; xwininfo reports IsViewable only while the
            // window is mapped.
            var info = new ProcessStartInfo("xwininfo", "-name POS-терминал") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
                return process.StandardOutput.ReadToEnd().Contains("IsViewable");
        }

        [Fact]
        public void StatusWindowShowsTheOperationWhileItRuns()
        {
            using (new StandIns(declineOver: "10"))
            using (var program = Program())
            {
                // Sent raw rather than through Call, so the test can watch the window while the
                // sale is still running.
                program.SendRaw(new JObject
                {
                    ["jsonrpc"] = "2.0", ["id"] = 1, ["from"] = "page", ["to"] = "native", ["method"] = "Pos1CSale",
                    ["params"] = new JObject { ["posSettings"] = Settings(), ["Amount"] = 100 }
                }.ToString());
                bool shown = false;
                // Checks every 100 ms for about 4 s. With --decline-over 10, the sale of 100 is
                // expected to fail, and the window must be hidden within half a second afterwards.
                for (int i = 0; i < 40 && !shown; i++, Thread.Sleep(100))
                    shown = WindowShown();
                Assert.True(shown);
                Assert.False((bool)program.Next()["result"]["result"]);
                Thread.Sleep(500);
                Assert.False(WindowShown());
            }
        }
    }
}
