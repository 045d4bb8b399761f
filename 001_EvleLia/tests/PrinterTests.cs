/*
 * Runs the printer scenarios against printer.py stubs, one per pty. Each stub writes the receipts
 * it receives as numbered text files and images into its own temporary directory. The tests read
 * those files back to check text, font markers and image sizes, and count dark pixels to check
 * dithering and the QR icon. They also map the stub's status modes to the state numbers the
 * program reports. The search test relies on the stub's device link disappearing on SIGTERM.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MilaLin.Tests
{
    /// <summary>stubs/printer/printer.py on a pty of its own, stopped with SIGTERM so that it removes its links.</summary>
    sealed class PrinterStandIn : IDisposable
    {
        /// <summary>
        /// A fresh Guid per instance keeps the output directories of several stubs apart.
        /// </summary>
        public readonly string Out = Path.Combine(Path.GetTempPath(), "printers-" + Guid.NewGuid().ToString("N"));
        readonly Process process;

        public PrinterStandIn(string path, string state = "ok", string link = null)
        {
            // The link argument is appended only when one is given.
            string args = $"{MilaLinProcess.Root}/stubs/printer/printer.py {path} --out {Out} --state {state}" + (link != null ? " --link " + link : "");
            process = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Equal("ready", process.StandardOutput.ReadLine());
        }

        /// <summary>
        /// The ????.txt pattern matches four-character names. Because those names are fixed width,
        /// sorting them by name gives receipt order.
        /// </summary>
        public string[] Receipts() => Directory.GetFiles(Out, "????.txt").OrderBy(f => f).Select(File.ReadAllText).ToArray();

        /// <summary>
        /// Opens the first image of a receipt: receipt 6 opens 0006-1.png.
        /// </summary>
        public Bitmap Image(int receipt) => new Bitmap(Path.Combine(Out, $"{receipt:D4}-1.png"));

        public void Dispose()
        {
            // Process.Kill would send SIGKILL instead of SIGTERM. The wait is capped at 5 seconds
            // before the output directory is deleted.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(5000);
            Directory.Delete(Out, true);
        }

        public static JObject Settings(string port, string name = "Citizen CBM1000II") =>
            new JObject { ["name"] = name, ["com_port"] = port, ["com_speed"] = "9600" };

        public static string Png(int width, int height, Action<Graphics> draw)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                // The drawing is finished and its Graphics disposed before the bitmap is encoded
                // to PNG and then to base64.
                using (Graphics g = Graphics.FromImage(bitmap))
                    draw(g);
                bitmap.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }

    public class PrinterTests
    {
        /// <summary>
        /// Counts pixels with brightness under 0.5 inside the rectangle, with the right and bottom
        /// edges excluded. The mid-gray 128 fill has brightness of about 0.502, so it is counted
        /// only where it was printed as black dots.
        /// </summary>
        static int Black(Bitmap image, Rectangle area)
        {
            int count = 0;
            for (int y = area.Top; y < area.Bottom; y++)
                for (int x = area.Left; x < area.Right; x++)
                    if (image.GetPixel(x, y).GetBrightness() < 0.5) count++;
            return count;
        }

        [Fact]
        public void PrintsEachJobAsAReceiptOnTheStandIn()
        {
            // Left half black, right half mid-gray: a picture is dithered, not cut at a threshold
            string picture = PrinterStandIn.Png(40, 40, g => { g.Clear(Color.FromArgb(128, 128, 128)); g.FillRectangle(Brushes.Black, 0, 0, 20, 40); });
            string icon = PrinterStandIn.Png(16, 16, g => g.Clear(Color.Black));
            using (var printer = new PrinterStandIn("/tmp/ttyPRN1"))
            using (var program = MilaLinProcess.WithSerialLines())
            {
                JObject settings = PrinterStandIn.Settings("/tmp/ttyPRN1");
                // The bare 5 in the batch yields no receipt of its own, so from the third job on
                // each receipt index is one below its job index. Image files are numbered from 1
                // while receipt indices start at 0.
                var jobs = JArray.Parse(@"[
                    {""text"": ""Чек №1\nИтого: 100 руб\n"", ""qrcode"": ""https://example.org/1""},
                    {""text"": ""мелкий шрифт\n"", ""font"": 1},
                    5,
                    {""text"": ""обычный\n""},
                    {""type"": ""paymentorder"", ""paymentorder"": {""Плательщик"": ""Иванов"", ""Сумма"": ""100.00""}},
                    {""type"": ""pd4"", ""pd4"": {""Получатель"": ""ООО Ромашка""}}]");
                jobs.Add(new JObject { ["type"] = "image", ["image"] = picture });
                jobs.Add(new JObject { ["type"] = "qrcode", ["data"] = "hello", ["size"] = 300, ["icon"] = icon });
                JObject reply = (JObject)program.Call("PrinterPrintChecks", new JArray(settings, jobs))["result"];
                Assert.True((bool)reply["result"]);
                Assert.Equal(0, (int)reply["state"]);
                // This single job sent through PrinterPrintCheck becomes the eighth receipt, at
                // index 7.
                Assert.True((bool)program.Call("PrinterPrintCheck", new JArray(settings, new JObject { ["text"] = "один\n" }))["result"]["result"]);
                Assert.Equal("Update not implemented", (string)program.Call("PrinterUpdate", new JArray(settings, null))["error"]["message"]);
                // A form with a nested object ends the batch with an error, and the port is closed all the same
                Assert.NotNull(program.Call("PrinterPrintChecks", new JArray(settings, JArray.Parse(@"[{""type"": ""paymentorder"", ""paymentorder"": {""Сумма"": {""руб"": 1}}}]")))["error"]);
                // readlink -f resolves the pty link to its real device, and grep -c counts the
                // program's descriptors that point there. A count of 0 means the port was closed
                // after the failed batch.
                var fds = Process.Start(new ProcessStartInfo("sh", $"-c \"ls -l /proc/{program.Id}/fd | grep -c $(readlink -f /tmp/ttyPRN1)\"") { UseShellExecute = false, RedirectStandardOutput = true });
                Assert.Equal("0", fds.StandardOutput.ReadToEnd().Trim());

                string[] receipts = printer.Receipts();
                Assert.Equal(8, receipts.Length);
                // The first job's QR code is expected as image 0001, right after its text.
                Assert.Contains("Итого: 100 руб\n[image 0001-1.png", receipts[0]);
                Assert.Contains("[font 1]\nмелкий шрифт", receipts[1]);
                Assert.Contains("[font 0]\nобычный", receipts[2]);
                // Forms come back as 560-pixel-wide images, and the pd4 form is taller than the
                // payment order.
                Assert.Contains("[image 0004-1.png 560x912]", receipts[3]);
                Assert.Contains("[image 0005-1.png 560x1312]", receipts[4]);
                Assert.EndsWith("один\n", receipts[7]);
                using (Bitmap form = printer.Image(4))
                    Assert.InRange(Black(form, new Rectangle(0, 0, 556, 30)), 200, 8000);
                using (Bitmap image = printer.Image(6))
                {
                    // The left half stays fully black, 20 * 40 = 800 pixels. The gray right half
                    // should dither to roughly half of its 800 pixels, between 300 and 500.
                    Assert.Equal(20 * 40, Black(image, new Rectangle(0, 0, 20, 40)));
                    Assert.InRange(Black(image, new Rectangle(20, 0, 20, 40)), 300, 500);
                }
                using (Bitmap qr = printer.Image(7))
                {
                    Assert.InRange(qr.Height, 250, 300);
                    // The 4x4 block at the centre falls inside the all-black icon, so all 16
                    // pixels are dark. The height is used for both coordinates.
                    Assert.Equal(16, Black(qr, new Rectangle(qr.Height / 2 - 2, qr.Height / 2 - 2, 4, 4)));
                }
            }
        }

        [Fact]
        public void StateComesFromTheStatusBytesAndIsUndefinedWithoutThem()
        {
            using (var paper = new PrinterStandIn("/tmp/ttyPRN2", "paper"))
            using (var cover = new PrinterStandIn("/tmp/ttyPRN3", "cover"))
            using (var silent = new PrinterStandIn("/tmp/ttyPRN4", "silent"))
            using (var program = MilaLinProcess.WithSerialLines())
            {
                // This local helper sends the settings with a null second parameter and returns
                // only the result object.
                JToken State(string port, string name = "Citizen CBM1000II") =>
                    program.Call("PrinterGetState", new JArray(PrinterStandIn.Settings(port, name), null))["result"];
                Assert.Equal(2, (int)State("/tmp/ttyPRN2")["state"]);
                Assert.Equal(3, (int)State("/tmp/ttyPRN3")["state"]);
                // The silent stub sends no status bytes, which yields state 1. A missing port
                // gives result false.
                Assert.Equal(1, (int)State("/tmp/ttyPRN4")["state"]);
                Assert.False((bool)State("/tmp/ttyPRN-none")["result"]);

                // Printing on a printer without paper reports the state after the jobs
                JObject printed = (JObject)program.Call("PrinterPrintCheck", new JArray(PrinterStandIn.Settings("/tmp/ttyPRN2"), new JObject { ["text"] = "x" }))["result"];
                Assert.Equal(2, (int)printed["state"]);
                // No receipt file is written while paper is out, yet the reply still carries state
                // 2.
                Assert.Empty(paper.Receipts());
            }
        }

        [Fact]
        public void SearchPrinterFindsTheStandInOnAUsbPortAndNullWithoutOne()
        {
            using (var program = MilaLinProcess.WithSerialLines())
            {
                // The search finds the stub through its extra link on /dev/ttyUSB7, with name and
                // speed filled in.
                using (new PrinterStandIn("/tmp/ttyPRN5", "ok", "/dev/ttyUSB7"))
                {
                    JToken found = program.Call("SearchPrinter")["result"];
                    Assert.Equal("/dev/ttyUSB7", (string)found["com_port"]);
                    Assert.Equal("Citizen CBM1000II", (string)found["name"]);
                    Assert.Equal("9600", (string)found["com_speed"]);
                }
                // Once the stub has handled SIGTERM its link is gone, and the search returns JSON
                // null.
                Assert.Equal(JTokenType.Null, program.Call("SearchPrinter")["result"].Type);
            }
        }
    }
}
