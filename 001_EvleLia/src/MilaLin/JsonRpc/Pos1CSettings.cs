/*
 * Settings read from JSON, mostly under pos_ prefixed keys, covering ArmId and ArmPassword, a
 * callback URL, the terminal connection and a printer.
 */
using System;
using Newtonsoft.Json;

namespace MilaLin.JsonRpc {
    [JsonObject(MemberSerialization.OptIn)]
    class Pos1CSettings : System.ICloneable {
        /// <summary>
        /// Shallow copy; all properties are strings or an int, so the copy shares nothing that can
        /// change.
        /// </summary>
        public object Clone() {
            return MemberwiseClone();
        }
        
        [JsonProperty("pos_armid")]
        public string ArmId { get; set; }
        [JsonProperty("pos_armpassword")]
        public string ArmPassword { get; set; }
        [JsonProperty("pos_callbackurl")]
        public string CallbackUrl { get; set; }
        [JsonProperty("pos_acquirer")]
        public string PosAcquirer { get; set; }
        [JsonProperty("pos_connect_type")]
        public string PosConnectType { get; set; }
        [JsonProperty("pos_com_port")]
        public string PosComPort { get; set; }
        [JsonProperty("pos_ip_address")]
        public string PosIpAddress { get; set; }
        [JsonProperty("printer_model")]
        public string PrinterModel { get; set; }
        [JsonProperty("printer_com_port")]
        public string PrinterComPort { get; set; }
        /// <summary>
        /// Stays 0 when printer_com_speed is absent from the JSON.
        /// </summary>
        [JsonProperty("printer_com_speed")]
        public int PrinterComSpeed { get; set; }

    }
}
