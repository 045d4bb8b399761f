/*
 * Exposes card-terminal operations over JSON-RPC and pairs each payment with a remote payments
 * API. Sale, reversal and credit first send an "extposcheck" request, whose "requiredfee" is added
 * to the amount. They then run the operation on a terminal built from the caller's settings and
 * report the terminal's result through "extposauth"; an emergency reversal follows the same path
 * with no fee. Encashment reports through "extposincass", and the full report prints its first
 * receipt on the receipt printer. All HTTP traffic goes through SendRpc on one shared client, and
 * every terminal gets the same static status form, which forwards messages to the program's
 * secondary window.
 */
using EvleLia.Printers;
using EvleLia.POS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace MilaLin.JsonRpc
{
    class ServicePos1C : Service
    {
        /// <summary>
        /// Status sink handed to each terminal device; it routes the terminal's status and error
        /// text to the program's secondary window.
        /// </summary>
        private class LocalPosForm : IPosStatusForm
        {
            protected bool updatable;

            public void Hide()
            {
                Program.CloseWindow2();
            }

            public void SetErrorText(string text)
            {
                Program.ChangeMessage2(text);
            }

            public void SetStatusText(string text)
            {
                Program.ChangeMessage2(text);
            }

            public void StartOperation(string oper, double summ)
            {
                this.updatable = true;
                // summ is formatted by double.ToString() with the current culture, so 1500.5 can
                // appear as "1500,5" on a culture that uses a decimal comma.
                Program.ShowWindow2("POS-терминал", "Операция: " + oper + "\n Сумма: " + summ.ToString() + " руб.", 299, false);
            }

            public void Updateable(bool upd)
            {
                this.updatable = upd;
            }
        }

        /// <summary>
        /// The MILALIN_PAYMENTS_URL environment variable wins over the built-in default. Method
        /// names are appended to it directly, so the value must end with a slash.
        /// </summary>
        private static readonly string baseUrl = Environment.GetEnvironmentVariable("MILALIN_PAYMENTS_URL") ?? "https://api.payments.example/api/payment/v1/";

        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One form instance is shared by every terminal the service creates.
        /// </summary>
        private static LocalPosForm m_posForm = new LocalPosForm();
        /// <summary>
        /// Shared by all requests; a call that takes longer than 30 seconds makes SendAsync throw.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient
        {
            Timeout = new TimeSpan(0, 0, 30)
        };

        /// <summary>
        /// The single COM port from the settings is copied into each vendor-specific port field, so
        /// whichever driver CreateDevice picks for the acquirer reads the same port. A null device
        /// becomes a CPOSException, so callers never receive null.
        /// </summary>
        private static CPOS CreatePos(Pos1CSettings posSettings)
        {
            CCreatePosSettings settings = new CCreatePosSettings();

            settings.PosUcsSlipOnKass = true;
            settings.PosUcsConnectType = posSettings.PosConnectType;
            settings.PosUcsIPAddress = posSettings.PosIpAddress;
            settings.PosUcsIPPort = "4001";
            settings.PosUcsComPort = posSettings.PosComPort;
            settings.PosMtsIngenicoComPort = posSettings.PosComPort;
            settings.PosMtsVerifoneComPort = posSettings.PosComPort;
            settings.PosTcbVerifoneComPort = posSettings.PosComPort;

            var obj = CPOS.CreateDevice(posSettings.PosAcquirer, m_posForm, settings);
            if (obj == null)
            {
                throw new CPOSException("Устройство не найдено");
            }
            return obj;
        }

        private static CPrinter CreatePrinter(Pos1CSettings posSettings)
        {
            return CPrinter.CreatePrinter(
                posSettings.PrinterModel,
                posSettings.PrinterComPort,
                posSettings.PrinterComSpeed.ToString(),
                string.Empty,
                null);
        }

        /// <summary>
        /// The HTTP status code is only logged: any body that parses as JSON is handled the same
        /// way whatever the status. A "result" object goes to onSuccess, and an "error" object
        /// becomes a RemoteRpcException with its code and message. Anything else becomes a
        /// JsonRpcException with the JSON-RPC internal error code -32603, and a body that is not a
        /// JSON object makes JObject.Parse throw.
        /// </summary>
        async Task SendRpc(Pos1CSettings posSettings, string url, JObject request, Action<JObject> onSuccess)
        {
            string requestString = JsonConvert.SerializeObject(request);
            logger.Info("Request " + url);
            logger.Info(requestString);

            using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, baseUrl + url))
            {
                HttpContent requestContent = new StringContent(requestString, Encoding.UTF8);
                requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                requestMessage.Content = requestContent;

                // Basic credentials are "id:password" in UTF-8, then Base64; for id "a" and
                // password "b" the header value is "Basic YTpi".
                byte[] authByteArray = Encoding.UTF8.GetBytes($"{posSettings.ArmId}:{posSettings.ArmPassword}");
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authByteArray));
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var response = await httpClient.SendAsync(requestMessage);
                logger.Info("Response status code: " + ((int)response.StatusCode).ToString());

                var responseString = await response.Content.ReadAsStringAsync();
                logger.Info(responseString);
                var responseJson = JObject.Parse(responseString);
                if (responseJson["result"] != null && responseJson["result"].Type == JTokenType.Object)
                {
                    onSuccess((JObject)responseJson["result"]);
                }
                else if (responseJson["error"] != null && responseJson["error"].Type == JTokenType.Object)
                {
                    throw new RemoteRpcException((int)responseJson["error"]["code"], (string)responseJson["error"]["message"], null);
                }
                else
                {
                    throw new JsonRpcException(-32603, "JSON RPC Protocol error", null);
                }
            }
        }

        /// <summary>
        /// Callers read "requiredfee" from the result object passed to onSuccess; fields the caller
        /// does not know are sent as empty strings.
        /// </summary>
        async Task apiExtPosCheck(Pos1CSettings posSettings, string opertype, string CardNumber, double Amount, string ReceiptNumber, string RRNCode, string AuthorizationCode, Action<JObject> onSuccess)
        {
            JObject request = new JObject();
            request["opertype"] = opertype;
            request["card_number"] = CardNumber;
            request["amount"] = Amount;
            request["receipt_number"] = ReceiptNumber;
            request["rrn_code"] = RRNCode;
            request["authorization_code"] = AuthorizationCode;
            await SendRpc(posSettings, "extposcheck", request, onSuccess);
        }

        /// <summary>
        /// Sends the same fields as the check plus the fee, and embeds the whole AuthResult,
        /// serialized with Json.NET, as the "pos_result" object.
        /// </summary>
        async Task apiExtPosAuth(Pos1CSettings posSettings, string opertype, string CardNumber, double Amount, string ReceiptNumber, string RRNCode, string AuthorizationCode, double fee, AuthResult authResult, Action<JObject> onSuccess)
        {
            JObject request = new JObject();
            request["opertype"] = opertype;
            request["card_number"] = CardNumber;
            request["amount"] = Amount;
            request["receipt_number"] = ReceiptNumber;
            request["rrn_code"] = RRNCode;
            request["authorization_code"] = AuthorizationCode;
            request["fee"] = fee;
            request["pos_result"] = JObject.Parse(JsonConvert.SerializeObject(authResult));
            await SendRpc(posSettings, "extposauth", request, onSuccess);
        }

        /// <summary>
        /// The server's result object is discarded; errors still surface as exceptions.
        /// </summary>
        async Task apiExtPosIncass(Pos1CSettings posSettings, PrintResult printResult)
        {
            JObject request = new JObject();
            request["pos_result"] = JObject.Parse(JsonConvert.SerializeObject(printResult));
            await SendRpc(posSettings, "extposincass", request, (JObject rpcResult) => {});
        }

        /// <summary>
        /// Prints only the first receipt text. A result with no receipts, or a printer whose port
        /// will not open, prints nothing and raises no error, and the printer is disposed either
        /// way.
        /// </summary>
        private static void printPrintResult(Pos1CSettings posSettings, PrintResult printResult)
        {
            if (printResult.receipt.Count > 0)
            {
                using (var printer = CreatePrinter(posSettings))
                {
                    if (printer.OpenPort())
                    {
                        printer.PrintCheck(printResult.receipt[0], null, 0);
                        printer.ClosePort();
                    }
                }
            }
        }

        private static void printCheck(Pos1CSettings posSettings, string text)
        {
            if (text != null && text != string.Empty)
            {
                using (var printer = CreatePrinter(posSettings))
                {
                    if (printer.OpenPort())
                    {
                        printer.PrintCheck(text, null, 0);
                        printer.ClosePort();
                    }
                }
            }
        }

        /// <summary>
        /// The terminal is disposed before the report is returned, and only its first receipt is
        /// printed.
        /// </summary>
        [JsonRpcMethod("")]
        public PrintResult Pos1CGetReportFull(Pos1CSettings posSettings)
        {
            using (var pos = CreatePos(posSettings))
            {
                var result = pos.GetReportFull();
                printPrintResult(posSettings, result);
                return result;
            }
        }

        [JsonRpcMethod("")]
        public PrintResult Pos1CIncass(Pos1CSettings posSettings)
        {
            using (var pos = CreatePos(posSettings))
            {
                // Any failure of the server report is ignored, so the terminal's encashment result
                // is returned regardless.
                var result = pos.Incass(0, 0, false);
                try
                {
                    apiExtPosIncass(posSettings, result).Wait();
                }
                catch
                {
                }
                return result;
            }
        }

        [JsonRpcMethod("")]
        public ConnectedResult Pos1CIsConnected(Pos1CSettings posSettings)
        {
            using (var pos = CreatePos(posSettings))
            {
                return pos.IsConnected();
            }
        }

        static AuthResult mockResult(string opertype)
        {
            return new AuthResult("")
            {
                result = true,
                opertype = opertype,
                acquirer = "ucs",
                rrn = "123456789012",
                urn = "123456789012",
                authcode = "123456",
                pan = "************1234",
                tid = "77123456",
                datetime = "2021-01-01 00:00:00",
                merchantid = "4991234567"
            };
        }

        /// <summary>
        /// A failing check throws out of Wait, wrapped in an AggregateException, before the
        /// terminal is touched. This covers an HTTP failure, an error object or a missing
        /// "requiredfee". A failing report is ignored and the terminal result is still returned.
        /// Example: Amount 1000 with requiredfee 15.5 charges 1015.5, while the report carries
        /// amount 1000 and fee 15.5 separately.
        /// </summary>
        [JsonRpcMethod("")]
        public AuthResult Pos1CSale(Pos1CSettings posSettings, double Amount)
        {
            string CardNumber = "";
            string ReceiptNumber = "";
            string RRNCode = "";
            string AuthorizationCode = "";
            AuthResult result = new AuthResult("");
            double fee = 0;
            apiExtPosCheck(posSettings, "Sale", CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, (JObject rpcResult) =>
            {
                // The callback runs inside SendRpc before Wait returns, so fee is set by the time
                // the terminal is called.
                fee = (double)rpcResult["requiredfee"];
            }).Wait();
            using (var pos = CreatePos(posSettings))
            {
                // Rounded to two places because adding two doubles can leave binary residue; 0.1 +
                // 0.2 gives 0.30000000000000004.
                result = pos.Sale(0, Math.Round(Amount + fee, 2), 0);
            }
            try {
                apiExtPosAuth(posSettings, "Sale", CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, fee, result, (JObject rpcResult) =>
                {
                    // Server text is appended to the first receipt after a blank line, only when
                    // both exist; the returned result then carries the extended receipt.
                    string printcheck = (string)rpcResult["printcheck"];
                    if (printcheck != null && printcheck != string.Empty && result.receipt.Count > 0)
                    {
                        result.receipt[0] += "\n\n" + printcheck;
                    }
                }).Wait();
            }
            catch
            {
            }
            return result;
        }

        [JsonRpcMethod("")]
        public AuthResult Pos1CReversal(Pos1CSettings posSettings, string CardNumber, double Amount, string ReceiptNumber, string RRNCode, string AuthorizationCode)
        {
            AuthResult result = new AuthResult("");
            double fee = 0;
            apiExtPosCheck(posSettings, "Reversal", CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, (JObject rpcResult) =>
            {
                fee = (double)rpcResult["requiredfee"];
            }).Wait();
            using (var pos = CreatePos(posSettings))
            {
                // Passes the receipt number and the fee-inclusive amount, with null as the first
                // argument.
                result = pos.Reversal(null, ReceiptNumber, Math.Round(Amount + fee, 2));
            }
            try {
                apiExtPosAuth(posSettings, "Reversal", CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, fee, result, (JObject rpcResult) =>
                {
                }).Wait();
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Cancels the terminal's last operation without caller input. The check goes out with
        /// amount 0 and its result is ignored, but an error from it still stops the call. The
        /// report then uses the amount the terminal returned in summ and a fee of 0.
        /// </summary>
        [JsonRpcMethod("")]
        public AuthResult Pos1CEmergencyReversal(Pos1CSettings posSettings)
        {
            string CardNumber = "";
            string ReceiptNumber = "";
            string RRNCode = "";
            string AuthorizationCode = "";
            AuthResult result = new AuthResult("");
            apiExtPosCheck(posSettings, "EmergencyReversal", CardNumber, 0, ReceiptNumber, RRNCode, AuthorizationCode, (JObject rpcResult) =>
            {
            }).Wait();
            using (var pos = CreatePos(posSettings))
            {
                result = pos.ReversalLast(null, null, 0);
            }
            try {
                apiExtPosAuth(posSettings, "EmergencyReversal", CardNumber, result.summ, ReceiptNumber, RRNCode, AuthorizationCode, 0, result, (JObject rpcResult) =>
                {
                }).Wait();
            }
            catch
            {
            }
            return result;
        }

        [JsonRpcMethod("")]
        public AuthResult Pos1CCredit(Pos1CSettings posSettings, string CardNumber, double Amount, string ReceiptNumber, string RRNCode, string AuthorizationCode)
        {
            AuthResult result = new AuthResult("");
            double fee = 0;
            apiExtPosCheck(posSettings, "Credit", CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, (JObject rpcResult) =>
            {
                fee = (double)rpcResult["requiredfee"];
            }).Wait();
            using (var pos = CreatePos(posSettings))
            {
                // Credit also hands RRNCode to the terminal along with the fee-inclusive amount.
                result = pos.Credit(0, Math.Round(Amount + fee, 2), 0, RRNCode);
            }
            try {
                apiExtPosAuth(posSettings, "Credit", CardNumber, Amount, ReceiptNumber, RRNCode, AuthorizationCode, fee, result, (JObject rpcResult) =>
                {
                }).Wait();
            }
            catch
            {
            }
            return result;
        }
    }
}
