/*
 * Exposes card payment terminal operations as JSON-RPC methods. Each call builds a fresh CPOS
 * through CreatePos from the POSSettings it receives, reads its arguments from the posJob object,
 * runs one operation and disposes the device with a using block. Sale and Credit check the
 * connection first and throw CPOSException with the device's message if it fails. Sale, credit and
 * both reversal methods strip the address from the receipt when remove_addr is non-zero.
 * PosIncassAll runs settlement in parallel for every acquirer configured in the settings and
 * gathers one result per acquirer.
 */
using System;
using System.Threading.Tasks;
using EvleLia.POS;
using Newtonsoft.Json.Linq;

namespace MilaLin.JsonRpc
{
    /// <summary>
    /// Uses -32603, the JSON-RPC "internal error" code, for every terminal failure.
    /// </summary>
    public class CPOSException : JsonRpcException
    {
        public CPOSException(string message) : base(-32603, message, null)
        {
            
        }
    }

    class ServicePos : Service
    {
        /// <summary>
        /// One form is shared by every device created here; CreatePos points its `to` at the
        /// current requester.
        /// </summary>
        static PosForm m_posForm = new PosForm();

        /// <summary>
        /// Copies the settings into the device-creation object, and the Acquirer string selects
        /// which device CPOS.CreateDevice builds. It throws CPOSException when no device is
        /// returned.
        /// </summary>
        public static CPOS CreatePos(POSSettings posSettings)
        {
            CCreatePosSettings createPosSettings = new CCreatePosSettings
            {
                PosUcsSlipOnKass = posSettings.UcsSlipOnKass,
                PosUcsConnectType = posSettings.UcsConnectType,
                PosUcsIPAddress = posSettings.UcsIPAddress,
                PosUcsIPPort = posSettings.UcsIPPort,
                PosUcsComPort = posSettings.UcsComPort,
                PosMtsIngenicoComPort = posSettings.MtsComPort,
                PosMtsVerifoneComPort = posSettings.MtsVerifoneComPort,
                PosPsbDir = posSettings.PsbDir,
                PosGcsConfigPath = posSettings.GcsConfigPath,
                PosSberDir = posSettings.SberDir
            };

            m_posForm.to = requestFrom;
            
            CPOS pos = CPOS.CreateDevice(posSettings.Acquirer, m_posForm, createPosSettings);

            if (pos == null)
            {
                throw new CPOSException("Устройство не найдено");
            }

            return pos;
        }

        [JsonRpcMethod]
        public AuthResult PosSale(POSSettings posSettings, JObject posJob)
        {
            // With Newtonsoft's Value<T>, a missing key reads as 0, so an absent remove_addr
            // leaves the receipt as it is.
            byte posPaymentType = posJob.Value<byte>("pos_payment_type");
            double sum = posJob.Value<double>("summ");
            uint check = posJob.Value<uint>("check");
            byte removeAddress = posJob.Value<byte>("remove_addr");

            using (var pos = CreatePos(posSettings))
            {
                // The connection is checked before the sale, so an offline terminal surfaces as an
                // RPC error carrying the device's own message.
                var connectedResult = pos.IsConnected();
                if (!connectedResult.result)
                {
                    throw new CPOSException(connectedResult.message);
                }

                AuthResult authResult = pos.Sale(posPaymentType, sum, check);

                // Any non-zero remove_addr, not just 1, makes RemoveAddress replace the receipt
                // text.
                if (removeAddress != 0)
                {
                    authResult.receipt = pos.RemoveAddress(authResult.receipt);
                }

                return authResult;
            }
        }

        [JsonRpcMethod]
        public AuthResult PosCredit(POSSettings posSettings, JObject posJob)
        {
            byte posPaymentType = posJob.Value<byte>("pos_payment_type");
            double sum = posJob.Value<double>("summ");
            uint check = posJob.Value<uint>("check");
            string rrn = posJob.Value<string>("rrn");
            byte removeAddress = posJob.Value<byte>("remove_addr");

            using (var pos = CreatePos(posSettings))
            {
                var connectedResult = pos.IsConnected();
                if (!connectedResult.result)
                {
                    throw new CPOSException(connectedResult.message);
                }

                // Unlike Sale, the credit also passes the rrn string from the job to the device.
                AuthResult authResult = pos.Credit(posPaymentType, sum, check, rrn);
                
                if (removeAddress != 0)
                {
                    authResult.receipt = pos.RemoveAddress(authResult.receipt);
                }

                return authResult;
            }
        }

        [JsonRpcMethod]
        public ConnectedResult PosIsConfigured(POSSettings posSettings, JObject posJob) 
        {
            // No device is created here; the terminal counts as configured exactly when Acquirer
            // is neither null nor empty.
            return new ConnectedResult() 
            {
                result = posSettings.Acquirer != null && posSettings.Acquirer != string.Empty
            };
        }

        [JsonRpcMethod]
        public ConnectedResult PosIsConnected(POSSettings posSettings, JObject posJob) 
        {
            // The connection result is returned as data rather than thrown, though CreatePos can
            // still throw when no device is found.
            using (var pos = CreatePos(posSettings))
            {
                return pos.IsConnected();
            }
        }

        [JsonRpcMethod]
        public PrintResult PosIncass(POSSettings posSettings, JObject posJob)
        {
            double sum = posJob.Value<double>("summ");
            uint check = posJob.Value<uint>("check");
            uint silent = posJob.Value<uint>("silent");

            using (var pos = CreatePos(posSettings))
            {
                // silent is read as an unsigned number and passed on as true for any non-zero
                // value.
                return pos.Incass(sum, check, silent != 0);
            }
        }

        /// <summary>
        /// Runs one acquirer's settlement on a thread-pool task. The sum comes from summs[acquirer]
        /// only when that value is a JSON number and otherwise stays 0; for example, {"ucs": 1500,
        /// "mts": "x"} gives ucs 1500 and mts 0. Any exception, including device not found, becomes
        /// a failed PrintResult tagged with the acquirer, so one bad terminal cannot fault the
        /// whole batch.
        /// </summary>
        private Task<PrintResult> PosIncassInternalAsync(POSSettings posSettings, string acquirer, JObject summs, uint check,
            uint silent)
        {
            return Task<PrintResult>.Factory.StartNew(() =>
            {
                try
                {
                    double sum = 0;
                    
                    // берем индивидуальные суммы
                    var summToken = summs[acquirer];
                    if (summToken != null)
                    {
                        if (summToken.Type == JTokenType.Integer || summToken.Type == JTokenType.Float)
                        {
                            sum = summToken.Value<double>();
                        }
                    }

                    // Each task works on its own clone because the Acquirer is overwritten, and
                    // the tasks run in parallel from the same settings object.
                    POSSettings posSettings2 = (POSSettings)posSettings.Clone();
                    posSettings2.Acquirer = acquirer;

                    using (var pos = CreatePos(posSettings2))
                    {
                        return pos.Incass(sum, check, silent != 0);
                    }
                }
                catch (Exception e)
                {
                    return new PrintResult(acquirer)
                    {
                        result = false,
                        message = e.Message
                    };
                }
            });
        }

        [JsonRpcMethod]
        public PrintResultArray PosIncassAll(POSSettings posSettings, JObject posJob)
        {
            // summs - объект с индивидуальными суммами эквайринга
            JObject summs = new JObject();
            
            // если summs объект, то используем его
            if (posJob["summs"] != null && posJob["summs"].Type == JTokenType.Object)
            {
                // Any non-object summs value is ignored, so every acquirer then settles with a sum
                // of 0.
                summs = (JObject) posJob["summs"];
            }
            
            uint check = posJob.Value<uint>("check");
            uint silent = posJob.Value<uint>("silent");

            // UCS counts only when its connect type has a matching endpoint: a COM port for "COM",
            // or an IP address for "TCP/IP".
            bool isUcs = posSettings.UcsConnectType != null && (
                (posSettings.UcsConnectType == "COM" && posSettings.UcsComPort != null && posSettings.UcsComPort != string.Empty) ||
                (posSettings.UcsConnectType == "TCP/IP" && posSettings.UcsIPAddress != null && posSettings.UcsIPAddress != string.Empty));

            bool isMts = posSettings.MtsComPort != null && posSettings.MtsComPort != string.Empty;

            bool isMtsVerifone = false;

            bool isPsb = posSettings.PsbDir != null && posSettings.PsbDir != string.Empty;

            bool isGcs = posSettings.GcsConfigPath != null && posSettings.GcsConfigPath != string.Empty;

            bool isSber = posSettings.SberDir != null && posSettings.SberDir != string.Empty;

            // len sizes both arrays; for example, UCS over TCP/IP plus a Sber directory gives len
            // 2.
            int len = 0;
            if (isUcs) len++;
            if (isMts) len++;
            if (isMtsVerifone) len++;
            if (isPsb) len++;
            if (isGcs) len++;
            if (isSber) len++;

            PrintResultArray printResultArray = new PrintResultArray(len);

            // The overall flag starts true and is never lowered here; failures appear only in the
            // individual entries.
            printResultArray.result = true;

            if (len > 0)
            {
                int curIndex = 0;
                // curIndex fills the tasks in the same fixed order as the checks above, so
                // tasks[i] and results[i] refer to the same acquirer.
                Task<PrintResult>[] tasks = new Task<PrintResult>[len];

                if (isUcs)
                {
                    tasks[curIndex++] = PosIncassInternalAsync(posSettings, "ucs", summs, check, silent);
                }

                if (isMts)
                {
                    tasks[curIndex++] = PosIncassInternalAsync(posSettings, "mts", summs, check, silent);
                }

                if (isMtsVerifone)
                {
                    tasks[curIndex++] = PosIncassInternalAsync(posSettings, "mtsverifone", summs, check, silent);
                }

                if (isPsb)
                {
                    tasks[curIndex++] = PosIncassInternalAsync(posSettings, "psb", summs, check, silent);
                }

                if (isGcs)
                {
                    tasks[curIndex++] = PosIncassInternalAsync(posSettings, "gcs", summs, check, silent);
                }

                if (isSber)
                {
                    tasks[curIndex++] = PosIncassInternalAsync(posSettings, "sber", summs, check, silent);
                }

                // Results keep the fixed order ucs, mts, psb, gcs, sber among those present. After
                // 5 minutes the method returns with the finished ones, and entries still
                // unfinished are left empty.
                Task.WaitAll(tasks, 5 * 60 * 1000);
                for (int i = 0; i < tasks.Length; i++)
                {
                    if (tasks[i].IsCompleted)
                        printResultArray.results[i] = tasks[i].Result;
                }
            }

            return printResultArray;
        }

        [JsonRpcMethod]
        public CanReverseResult PosCanReverse(POSSettings posSettings, JObject posJob)
        {
            // Asks the terminal whether the transaction identified by terminal id, urn and sum can
            // still be reversed.
            string posTerminalId = posJob.Value<string>("pos_terminal_id");
            string urn = posJob.Value<string>("urn");
            double sum = posJob.Value<double>("summ");

            using (var pos = CreatePos(posSettings))
            {
                return pos.CanReverse(posTerminalId, urn, sum);
            }
        }

        [JsonRpcMethod]
        public AuthResult PosReversal(POSSettings posSettings, JObject posJob)
        {
            string posTerminalId = posJob.Value<string>("pos_terminal_id");
            string urn = posJob.Value<string>("urn");
            double sum = posJob.Value<double>("summ");
            byte removeAddress = posJob.Value<byte>("remove_addr");

            using (var pos = CreatePos(posSettings))
            {
                // Unlike Sale and Credit, no connection check runs before the reversal.
                AuthResult authResult = pos.Reversal(posTerminalId, urn, sum);

                if (removeAddress != 0)
                {
                    authResult.receipt = pos.RemoveAddress(authResult.receipt);
                }

                return authResult;
            }
        }

        [JsonRpcMethod]
        public AuthResult PosReversalLast(POSSettings posSettings, JObject posJob)
        {
            string posTerminalId = posJob.Value<string>("pos_terminal_id");
            string urn = posJob.Value<string>("urn");
            double sum = posJob.Value<double>("summ");
            byte removeAddress = posJob.Value<byte>("remove_addr");

            using (var pos = CreatePos(posSettings))
            {
                // Takes the same three identifying arguments as PosReversal, but calls the
                // terminal's ReversalLast operation.
                AuthResult authResult = pos.ReversalLast(posTerminalId, urn, sum);
                
                if (removeAddress != 0)
                {
                    authResult.receipt = pos.RemoveAddress(authResult.receipt);
                }

                return authResult;
            }
        }

        [JsonRpcMethod]
        public PrintResult PosGetReportFull(POSSettings posSettings, JObject posJob)
        {
            // The full report is fetched on a fresh device instance, like every other call.
            using (var pos = CreatePos(posSettings))
            {
                return pos.GetReportFull();
            }
        }
    }
}
