/*
 * Exposes receipt-printer functions over JSON-RPC: listing installed system printers, detecting a
 * printer, launching an external updater, reading printer state and printing batches of jobs. Each
 * call builds a printer from the caller's PrinterSettings. The state and print calls hold a lock
 * on the service instance while the port is open, and PrinterUpdate, being synchronized, locks the
 * same instance. PrinterPrintCheck feeds a single job into the batch path, so both share one job
 * format and result shape. The only state kept between calls is the handle of the last updater
 * started.
 */
using EvleLia.Printers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MilaLin.JsonRpc
{
    class ServicePrinter : Service
    {
        /// <summary>
        /// Stays set after the process exits; PrinterUpdate checks it so a still-running updater is
        /// not started a second time.
        /// </summary>
        static Process m_updater = null;

        private static CPrinter CreatePrinter(PrinterSettings printerSettings)
        {
            return CPrinter.CreatePrinter(
                printerSettings.Name,
                printerSettings.ComPort,
                printerSettings.ComSpeed,
                printerSettings.SystemPrinterName,
                null);
        }

        [JsonRpcMethod("")]
        public System.Drawing.Printing.PrinterSettings.StringCollection GetSystemPrinters()
        {
            // Names of the printers installed in the operating system's print system.
            return System.Drawing.Printing.PrinterSettings.InstalledPrinters;
        }

        [JsonRpcMethod("")]
        public PrinterSettings SearchPrinter()
        {
            // Returns null when no printer is found; otherwise the detected speed is turned into
            // text to fit PrinterSettings.
            if (CPrinter.SearchPrinter(out var name, out var port, out var speed, out var sysName))
            {
                return new PrinterSettings(name, port, speed.ToString(), sysName);
            }
            return null;
        }

        /// <summary>
        /// Starts Updater.exe at most once at a time, one call after another, and waits up to 2
        /// seconds. It reports success while the process is still running or once it exits with
        /// code 0. Both arguments are unused.
        /// </summary>
        [JsonRpcMethod("")]
        [MethodImpl(MethodImplOptions.Synchronized)]
        public JObject PrinterUpdate(PrinterSettings printerSettings, JToken printJob)
        {
            JObject jobject = new JObject();
            jobject["result"] = false;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // A running updater is reused: no new process starts and the result reflects that
                // process.
                if (m_updater == null || m_updater.HasExited)
                {
                    m_updater = System.Diagnostics.Process.Start(new ProcessStartInfo()
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        FileName = "Updater.exe",
                        Arguments = "--silent"
                    });
                    // Returns after 2000 ms even if the updater is still running; HasExited below
                    // then decides the result.
                    m_updater.WaitForExit(2000);
                }

                // ExitCode is read only once HasExited is true, since .NET does not provide an
                // exit code for a running process.
                jobject["result"] = m_updater != null && (!m_updater.HasExited || m_updater.ExitCode == 0);
            }
            else
            {
                // Other platforms get an exception instead of a false result.
                throw new NotImplementedException("Update not implemented");
            }
            return jobject;
        }

        [JsonRpcMethod("")]
        public JObject PrinterGetState(PrinterSettings printerSettings, JToken printJob)
        {
            // The name is echoed even when the port fails to open; "state" appears only when it
            // opened, as the enum value cast to int.
            JObject jobject = new JObject();
            jobject["result"] = false;
            jobject["name"] = printerSettings.Name;
            lock (this)
            {
                CPrinter printer = CreatePrinter(printerSettings);
                if (printer.OpenPort())
                {
                    jobject["result"] = true;
                    jobject["state"] = (int)printer.GetState();
                    printer.ClosePort();
                }
            }
            return jobject;
        }

        /// <summary>
        /// Runs every job in order on one open port; a job that throws ends the batch, and the
        /// printer is disposed, its port closed, all the same. Tokens that are not objects are
        /// skipped.
        /// "result" turns true once any job is sent to the printer, even if later jobs do nothing.
        /// </summary>
        [JsonRpcMethod("")]
        public JObject PrinterPrintChecks(PrinterSettings printerSettings, JArray printJobs)
        {
            // Each branch sets this to true just before its print call, so false means no job
            // reached the printer.
            JObject jobject = new JObject();
            jobject["result"] = false;
            lock (this)
            {
                using CPrinter printer = CreatePrinter(printerSettings);
                if (printer.OpenPort())
                {
                    foreach (var printJobJToken in printJobs)
                    {
                        // Null, string, number or array tokens in the batch are ignored.
                        if (printJobJToken.Type == JTokenType.Object)
                        {
                            {
                                // A missing "type" yields null and falls through to the final text
                                // branch, as does any unknown type.
                                string type = (string)printJobJToken["type"];
                                if (type == "paymentorder")
                                {
                                    if (printJobJToken["paymentorder"] != null)
                                    {
                                        if (printJobJToken["paymentorder"] is JObject paymentOrderJObject)
                                        {
                                            // Each property becomes a name/value pair through the
                                            // string cast, so a number 5 becomes "5". A missing or
                                            // non-object "paymentorder" skips the job without
                                            // touching result.
                                            NameValueCollection nameValues = new NameValueCollection();
                                            foreach (var v in paymentOrderJObject.Properties())
                                            {
                                                nameValues[v.Name] = (string)v.Value;
                                            }
                                            jobject["result"] = true;
                                            printer.PrintPaymentOrder(nameValues);
                                        }
                                    }
                                }
                                else if (type == "pd4")
                                {
                                    if (printJobJToken["pd4"] != null)
                                    {
                                        // Same conversion as for payment orders, but printed with
                                        // PrintPD4.
                                        if (printJobJToken["pd4"] is JObject paymentOrderJObject)
                                        {
                                            NameValueCollection nameValues = new NameValueCollection();
                                            foreach (var v in paymentOrderJObject.Properties())
                                            {
                                                nameValues[v.Name] = (string)v.Value;
                                            }
                                            jobject["result"] = true;
                                            printer.PrintPD4(nameValues);
                                        }
                                    }
                                }
                                else if (type == "image")
                                {
                                    if (printJobJToken["image"] != null)
                                    {
                                        string base64picture = (string)printJobJToken["image"];
                                        // A bad base64 string, an unreadable image or a failed
                                        // print only skips this job; "result" stays as it was.
                                        try
                                        {
                                            byte[] content = Convert.FromBase64String(base64picture);
                                            using MemoryStream memoryStream = new MemoryStream(content);
                                            using Bitmap bitmap = new Bitmap(memoryStream);
                                            printer.PrintImage(bitmap);
                                            jobject["result"] = true;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                else if (type == "qrcode")
                                {
                                    string data = (string)printJobJToken["data"];
                                    // Missing options take defaults:
                                    // {"type":"qrcode","data":"abc"} prints at size 500 with no
                                    // icon, an icon size of 20 percent and a border of 0 percent.
                                    int size = printJobJToken["size"] != null ? (int)printJobJToken["size"] : 500; // по-умолчанию 500
                                    string iconImg = (string)printJobJToken["icon"];
                                    int iconSizePercent = printJobJToken["icon_size_percent"] != null ? (int)printJobJToken["icon_size_percent"] : 20; // по-умолчанию 20
                                    int iconBorderPercent = printJobJToken["icon_border_percent"] != null ? (int)printJobJToken["icon_border_percent"] : 0; // по-умолчанию 0
                                    jobject["result"] = true;
                                    printer.PrintQrCode(data, size, iconImg, iconSizePercent, iconBorderPercent);
                                }
                                else
                                {
                                    string line = (string)printJobJToken["text"];
                                    string qrcode = (string)printJobJToken["qrcode"];
                                    var fontToken = printJobJToken["font"];
                                    int font = 0;
                                    // A font sent as a string, such as "1", is not an Integer
                                    // token and leaves the font at 0.
                                    if (fontToken != null && fontToken.Type == JTokenType.Integer)
                                    {
                                        font = (int)printJobJToken["font"];
                                    }
                                    jobject["result"] = true;
                                    printer.PrintCheck(line, qrcode, font);
                                }
                            }
                        }
                    }
                    // State is read once, after the last job, and only when the port opened; a
                    // port that fails to open returns just result false.
                    jobject["state"] = (int)printer.GetState();
                    printer.ClosePort();
                }
            }
            return jobject;
        }

        [JsonRpcMethod("")]
        public JObject PrinterPrintCheck(PrinterSettings printerSettings, JObject printJob)
        {
            // Wraps the single job in a one-item array so it takes the batch path and returns the
            // same result and state fields.
            JArray printJobs = new JArray(printJob);
            return PrinterPrintChecks(printerSettings, printJobs);
        }
    }
}
