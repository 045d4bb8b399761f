/*
 * Checks printing end to end on the system PDF printer: the cups stub is started, the program is
 * driven through JSON calls to list printers, query state and print five jobs, and the PDFs
 * written by cups-pdf are then inspected with pdfinfo, pdftotext and pdfimages. Run is the shared
 * process helper, and its null result on a failed exit also serves as NewPdfs' test for whether a
 * PDF is finished.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MilaLin.Tests
{
    public class SystemPrinterTests
    {
        /// <summary>
        /// Earlier runs leave PDFs here too, so the test compares listings taken before and after
        /// printing.
        /// </summary>
        const string Pdfs = "/tmp/printers-pdf";

        /// <summary>
        /// Reads all of stdout before waiting, so a full pipe cannot stall the child; a nonzero
        /// exit code turns into null.
        /// </summary>
        static string Run(string command, string arguments)
        {
            var info = new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0 ? output : null;
            }
        }

        /// <summary>The PDFs that cups-pdf writes after the call, in job order, once each is whole.</summary>
        static string[] NewPdfs(string[] before, int count)
        {
            // At most 600 passes with 100 ms between them, about a minute; the sleep runs only
            // after a pass that did not return.
            for (int i = 0; i < 600; i++, Thread.Sleep(100))
            {
                // Sorting by the number after "job_" keeps job order numerically, e.g. job_9
                // before job_10, which string order would reverse; a new PDF without that pattern
                // makes int.Parse throw.
                string[] pdfs = Directory.GetFiles(Pdfs, "*.pdf").Except(before)
                    .OrderBy(f => int.Parse(Regex.Match(f, @"job_(\d+)").Groups[1].Value)).ToArray();
                // pdfinfo fails on a half-written file, so the loop keeps waiting until every new
                // file parses; it can return more than count files.
                if (pdfs.Length >= count && pdfs.All(f => Run("pdfinfo", f) != null))
                    return pdfs;
            }
            throw new TimeoutException("cups-pdf не записал PDF");
        }

        [Fact]
        public void PrintsEachJobAsAPdfOnTheInstalledPrinter()
        {
            // Run returns null unless start.sh exits 0.
            Assert.NotNull(Run("bash", MilaLinProcess.Root + "/stubs/cups/start.sh"));
            string[] before = Directory.GetFiles(Pdfs, "*.pdf");
            string picture = PrinterStandIn.Png(60, 40, g => g.Clear(Color.Black));
            using (var program = new MilaLinProcess())
            {
                Assert.Contains("PDF", program.Call("GetSystemPrinters")["result"].Values<string>());
                // An empty name with system_printer_name selects the printer by its system name.
                var settings = new JObject { ["name"] = "", ["system_printer_name"] = "PDF" };
                JToken state = program.Call("PrinterGetState", new JArray(settings, null))["result"];
                Assert.True((bool)state["result"]);
                Assert.Equal(0, (int)state["state"]);
                var missing = new JObject { ["name"] = "", ["system_printer_name"] = "Нет такого" };
                // An unknown printer gives a false flag in the reply rather than a failed call.
                Assert.False((bool)program.Call("PrinterGetState", new JArray(missing, null))["result"]["result"]);

                // 90 lines do not fit on one page: the rest and the QR code under them go to page 2
                string text = "Итого: 100 руб\n" + string.Concat(Enumerable.Range(1, 90).Select(n => $"строка {n}\n"));
                // The jobs become separate PDFs in this order, which the indexes pdfs[0] to
                // pdfs[4] below depend on.
                var jobs = new JArray(
                    new JObject { ["text"] = text, ["qrcode"] = "https://example.org/1" },
                    new JObject { ["type"] = "image", ["image"] = picture },
                    new JObject { ["type"] = "qrcode", ["data"] = "hello", ["size"] = 300 },
                    JObject.Parse(@"{""type"": ""paymentorder"", ""paymentorder"": {""Плательщик"": ""Иванов""}}"),
                    JObject.Parse(@"{""type"": ""pd4"", ""pd4"": {""Получатель"": ""ООО Ромашка""}}"));
                Assert.True((bool)program.Call("PrinterPrintChecks", new JArray(settings, jobs))["result"]["result"]);
            }

            string[] pdfs = NewPdfs(before, 5);
            // NewPdfs can return extra files, so the exact count is pinned here.
            Assert.Equal(5, pdfs.Length);
            Assert.Contains("Pages:           2", Run("pdfinfo", pdfs[0]));
            string check = Run("pdftotext", pdfs[0] + " -");
            Assert.Contains("Итого: 100 руб", check);
            Assert.Contains("строка 90", check);
            // pdfimages -list: a line per image, its page first
            string[] Images(string pdf) => Run("pdfimages", "-list " + pdf).Split('\n').Skip(2).Where(l => l.Trim() != "").ToArray();
            // The text job's only image is its QR code, and it has to be on page 2.
            Assert.StartsWith("2 ", Images(pdfs[0]).Single().Trim());
            // The width and height columns match the 60 by 40 picture.
            Assert.Contains(" 60    40 ", Images(pdfs[1]).Single());
            Assert.Single(Images(pdfs[2]));
            Assert.Contains("Иванов", Run("pdftotext", pdfs[3] + " -"));
            Assert.Contains("ООО Ромашка", Run("pdftotext", pdfs[4] + " -"));
        }
    }
}
