/*
 * Settings for where a QR code is output, read from JSON: a device selector plus connection
 * details for a client screen and for a printer.
 */
using Newtonsoft.Json;

namespace MilaLin.JsonRpc {
    [JsonObject(MemberSerialization.OptIn)]
    public class QrcodeOutputSettings {
        public QrcodeOutputSettings() {
        }

        /// <summary>
        /// An integer selector; with the key missing it stays 0.
        /// </summary>
        [JsonProperty("qrcode_output_device")]
        public int QrcodeOutputDevice { get; set; }

        [JsonProperty("clientscreen_name")]
        public string ClientScreenName { get; set; }

        [JsonProperty("clientscreen_com_port")]
        public string ClientScreenComPort { get; set; }

        /// <summary>
        /// Like the printer speed, 0 when the key is absent.
        /// </summary>
        [JsonProperty("clientscreen_com_speed")]
        public int ClientScreenComSpeed { get; set; }

        [JsonProperty("printer_model")]
        public string PrinterModel { get; set; }

        [JsonProperty("printer_com_port")]
        public string PrinterComPort { get; set; }

        [JsonProperty("printer_com_speed")]
        public int PrinterComSpeed { get; set; }
    }
}
