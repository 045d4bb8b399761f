/*
 * Holds payment-terminal connection settings for several acquirers as a JSON object with
 * snake_case keys. Newtonsoft.Json builds it through the empty constructor, and code can build it
 * through the full one. Clone gives a separate copy so one set can be edited without touching
 * another.
 */
using System;
using Newtonsoft.Json;

namespace MilaLin.JsonRpc {
    [JsonObject(MemberSerialization.OptIn)]
    class POSSettings : System.ICloneable {
        public POSSettings() {
        }

        /// <summary>
        /// Sets every property, so the true default of UcsSlipOnKass applies only through the empty
        /// constructor, which deserialization uses; there a missing ucs_slip_on_kass key leaves it
        /// true.
        /// </summary>
        public POSSettings(
                        string acquirer,
                        bool ucsSlipOnKass,
                        string ucsConnectType,
                        string ucsIPAddress,
                        string ucsIPPort,
                        string ucsComPort,
                        string mtsComPort,
                        string mtsVerifoneComPort,
                        string tcbVerifoneComPort,
                        string psbDir,
                        string gcsConfigPath,
                        string sberDir) {
            this.Acquirer = acquirer;
            this.UcsSlipOnKass = ucsSlipOnKass;
            this.UcsConnectType = ucsConnectType;
            this.UcsIPAddress = ucsIPAddress;
            this.UcsIPPort = ucsIPPort;
            this.UcsComPort = ucsComPort;
            this.MtsComPort = mtsComPort;
            this.MtsVerifoneComPort = mtsVerifoneComPort;
            this.TcbVerifoneComPort = tcbVerifoneComPort;
            this.PsbDir = psbDir;
            this.GcsConfigPath = gcsConfigPath;
            this.SberDir = sberDir;
        }

        /// <summary>
        /// A shallow copy is enough here because every property is a string or a bool, and strings
        /// cannot be changed in place, so edits to the clone never show in the source.
        /// </summary>
        public object Clone() {
            return MemberwiseClone();
        }

        [JsonProperty("acquirer")]
        public string Acquirer { get; set; }
        [JsonProperty("ucs_slip_on_kass")]
        public bool UcsSlipOnKass { get; set; } = true;
        [JsonProperty("ucs_connect_type")]
        public string UcsConnectType { get; set; }
        [JsonProperty("ucs_ip_address")]
        public string UcsIPAddress { get; set; }
        [JsonProperty("ucs_ip_port")]
        public string UcsIPPort { get; set; }
        [JsonProperty("ucs_com_port")]
        public string UcsComPort { get; set; }
        [JsonProperty("mts_com_port")]
        public string MtsComPort { get; set; }
        [JsonProperty("mtsverifone_com_port")]
        public string MtsVerifoneComPort { get; set; }
        [JsonProperty("tcbverifone_com_port")]
        public string TcbVerifoneComPort { get; set; }
        [JsonProperty("psb_dir")]
        public string PsbDir { get; set; }
        [JsonProperty("gcs_config_path")]
        public string GcsConfigPath { get; set; }
        [JsonProperty("sber_dir")]
        public string SberDir { get; set; }



    }
}
