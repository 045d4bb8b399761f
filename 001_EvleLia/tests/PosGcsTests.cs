/*
 * Exercises the library-backed acquirer, which reads terminal, merchant, journal path and decline
 * limit from a config file written here. It then checks that PosIncassAll runs this acquirer
 * alongside the ucs acquirer served by a stub. Operations are numbered in the journal in order:
 * sale 000001, declined sale 000002, credit 000003. The reversal checks rely on that numbering and
 * on the amount left after each step.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MilaLin.Tests
{
    public class PosGcsTests
    {
        [Fact]
        public void GcsLibraryServesCardJobsAndIncassRunsBesideUcs()
        {
            string dir = "/tmp/pos-gcs-test";
            // Deleting the directory first leaves the journal empty, so numbering starts again at
            // 000001.
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "/gcs.cfg", "terminal=55667788\nmerchant=990011223344\njournal=" + dir + "/journal.txt\ndecline_over=1000\n");

            using (new PosStandIn("ucs.py", "--port 4112"))
            using (var program = MilaLinProcess.WithSerialLines())
            {
                var settings = new JObject { ["acquirer"] = "gcs", ["gcs_config_path"] = dir + "/gcs.cfg" };
                // The lambda captures settings, so the keys added near the end apply to every
                // later call.
                Func<string, double, string, JToken> call = (method, summ, urn) =>
                    PosStandIn.Call(program, method, settings, new JObject { ["summ"] = summ, ["check"] = 3, ["urn"] = urn });

                JToken connected = call("PosIsConnected", 0, null);
                Assert.True((bool)connected["result"]);
                Assert.Equal("55667788", (string)connected["tid"]);

                JToken sale = call("PosSale", 150.5, null);
                Assert.True((bool)sale["result"]);
                Assert.Equal(new object[] { "000001,1", 150.5, "990011223344", "000000700001" },
                    new object[] { (string)sale["urn"], (double)sale["summ"], (string)sale["merchantid"], (string)sale["rrn"] });
                // The date here carries a two-digit year, unlike the four-digit year the
                // dual-connector acquirer returns.
                Assert.Matches(@"^\d\d-\d\d-\d\d \d\d:\d\d:\d\d$", (string)sale["datetime"]);
                Assert.Contains("Сумма: 150.50\nURN: 000001\n", (string)sale["receipt"].Single());

                // 1500 exceeds decline_over=1000, so the message starts with code 51.
                JToken declined = call("PosSale", 1500, null);
                Assert.False((bool)declined["result"]);
                Assert.StartsWith("51 ", (string)declined["message"]);
                Assert.True((bool)call("PosCredit", 7, null)["result"]);

                // Each call is a new instance of the library: the operations come back from its journal
                Assert.True((bool)call("PosCanReverse", 150.5, "000001,1")["canreverse"]);
                Assert.False((bool)call("PosCanReverse", 1500, "000002,1")["canreverse"]);
                // A partial reversal of 50.5 leaves 100 of the 150.5. After it, 150.5 is no longer
                // reversible but 100 still is.
                Assert.Equal(50.5, (double)call("PosReversal", 50.5, "000001,1")["summ"]);
                Assert.False((bool)call("PosCanReverse", 150.5, "000001,1")["canreverse"]);
                Assert.True((bool)call("PosCanReverse", 100, "000001,1")["canreverse"]);
                Assert.True((bool)call("PosReversalLast", 100, "000001,1")["result"]);
                // Once reversal-last has taken the remaining 100, the sale has nothing left to
                // reverse.
                Assert.False((bool)call("PosReversal", 1, "000001,1")["result"]);

                string report = (string)call("PosGetReportFull", 0, null)["receipt"][0];
                Assert.Contains(" 000003 ВОЗВРАТ 7.00 ", report);
                // The fully reversed sale 000001 drops out of the report.
                Assert.DoesNotContain(" 000001 ", report);

                settings["ucs_connect_type"] = "TCP/IP";
                settings["ucs_ip_address"] = "127.0.0.1";
                settings["ucs_ip_port"] = "4112";
                // With TCP settings for the stub present, both acquirers are settled, ucs first.
                JToken all = call("PosIncassAll", 0, null);
                Assert.Equal(new[] { "ucs", "gcs" }, all["results"].Select(r => (string)r["acquirer"]));
                Assert.All(all["results"], r => Assert.True((bool)r["result"]));
                // The credit of 7 shows as one return in this acquirer's totals.
                Assert.Contains("ВОЗВРАТ: 1 на 7.00", (string)all["results"][1]["receipt"][0]);

                settings["gcs_config_path"] = dir + "/none.cfg";
                // A missing config file is reported with code 10.
                JToken missing = call("PosIsConnected", 0, null);
                Assert.False((bool)missing["result"]);
                Assert.Equal("10 Экземпляр не инициализирован", (string)missing["message"]);
            }
        }
    }
}
