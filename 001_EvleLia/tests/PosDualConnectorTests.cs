/*
 * Drives the dual-connector acquirer end to end: a Python stub serves a pty as the card terminal
 * and a TCP port as the bank host. One program instance then runs connect, sale, decline, credit,
 * reversals, report and incass in sequence. The later steps depend on the earlier ones, because
 * the reversal answers, the report line and the incass totals all follow from the amounts of the
 * sale and credit made before them.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MilaLin.Tests
{
    public class PosDualConnectorTests
    {
        [Fact]
        public void MtsVerifoneTerminalServesCardJobsThroughTheBankLink()
        {
            // The stub declines any amount over 1000. It is started before the program and
            // outlives it, since the inner using is disposed first.
            using (new PosStandIn("dualconnector.py", "--pty /tmp/ttyPOS-t2 --host-port 4121 --decline-over 1000"))
            using (var program = MilaLinProcess.WithSerialLines())
            {
                var settings = new JObject { ["acquirer"] = "mtsverifone", ["mtsverifone_com_port"] = "/tmp/ttyPOS-t2" };
                Func<string, double, string, JToken> call = (method, summ, urn) =>
                    PosStandIn.Call(program, method, settings, new JObject { ["summ"] = summ, ["check"] = 1, ["urn"] = urn });

                JToken connected = call("PosIsConnected", 0, null);
                Assert.Equal(new object[] { true, "OK", "10293847" },
                    new object[] { (bool)connected["result"], (string)connected["message"], (string)connected["tid"] });

                JToken sale = call("PosSale", 100.5, null);
                Assert.True((bool)sale["result"]);
                Assert.Equal(new[] { "00", "000000123456" }, new[] { (string)sale["responsecode"], (string)sale["merchantid"] });
                Assert.Matches(@"^\*+\d{4}$", (string)sale["pan"]);
                // For this acquirer the reversal key urn equals the rrn, and the reversal and
                // report steps below rely on that.
                Assert.Equal((string)sale["rrn"], (string)sale["urn"]);
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", (string)sale["datetime"]);
                // The amount is printed with two decimals, so 100.5 becomes 100.50.
                Assert.Equal("ОПЛАТА\nТерминал 10293847\nКарта: " + sale["pan"] + "\nСумма: 100.50\nКод авторизации: " + sale["authcode"] +
                    "\nRRN: " + sale["rrn"] + "\nОДОБРЕНО", (string)sale["receipt"].Single());
                // The card's request went to the bank's host through the program
                Assert.Contains(program.Requests, r => (string)r["params"].FirstOrDefault() == "Соединение с 127.0.0.1:4121");

                // 1500 exceeds the stub's limit of 1000, which gives response code 51.
                JToken declined = call("PosSale", 1500, null);
                Assert.False((bool)declined["result"]);
                Assert.Equal(new[] { "51", "ОТКАЗАНО" }, new[] { (string)declined["responsecode"], (string)declined["message"] });

                JToken credit = call("PosCredit", 7, null);
                Assert.True((bool)credit["result"]);
                Assert.Equal(2, credit["receipt"].Count());

                // Partial reversal: 100.5 less 50.5 leaves 50.00 on the sale, the figure the
                // report and incass expect later.
                JToken reversal = call("PosReversal", 50.5, (string)sale["urn"]);
                Assert.True((bool)reversal["result"]);
                Assert.Contains("Сумма: 50.50", (string)reversal["receipt"][0]);
                // Reversal-last picks the most recent operation, which is the credit of 7 rather
                // than the sale.
                Assert.Contains("Сумма: 7.00", (string)call("PosReversalLast", 0, null)["receipt"][0]);
                JToken unknown = call("PosReversal", 1, "000000999999");
                Assert.Equal(new object[] { false, "Операция не найдена" }, new object[] { (bool)unknown["result"], (string)unknown["message"] });

                JToken canReverse = call("PosCanReverse", 50, (string)sale["urn"]);
                // The call itself succeeds while reporting canreverse false and needcard true for
                // this amount.
                Assert.Equal(new[] { true, false, true }, new[] { (bool)canReverse["result"], (bool)canReverse["canreverse"], (bool)canReverse["needcard"] });

                Assert.Contains("1 ОПЛАТА " + sale["rrn"] + " 50.00\n", (string)call("PosGetReportFull", 0, null)["receipt"][0]);
                JToken incass = call("PosIncass", 0, null);
                Assert.Equal("Сверка итогов завершена", (string)incass["message"]);
                // Totals count the sale at its remaining 50.00 and no returns, because the credit
                // of 7 was reversed.
                Assert.Contains("ОПЛАТА: 1 на 50.00\nВОЗВРАТ: 0 на 0.00", (string)incass["receipt"][0]);
            }
        }
    }
}
