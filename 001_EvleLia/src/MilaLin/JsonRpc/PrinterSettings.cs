/*
 * Describes a printer as a JSON object: a name, a COM port and speed, and a system printer name.
 */
using Newtonsoft.Json;

namespace MilaLin.JsonRpc {
    [JsonObject(MemberSerialization.OptIn)]
    public class PrinterSettings {
        public PrinterSettings() {
        }
    
        public PrinterSettings(
                        string name,
                        string comPort,
                        string comSpeed,
                        string systemPrinterName)
        {
            this.Name = name;
            this.ComPort = comPort;
            this.ComSpeed = comSpeed;
            this.SystemPrinterName = systemPrinterName;
        }

        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("com_port")]
        public string ComPort { get; set; }
        /// <summary>
        /// Held as a string here, unlike the integer printer speed fields in the other settings
        /// classes.
        /// </summary>
        [JsonProperty("com_speed")]
        public string ComSpeed { get; set; }
        /// <summary>
        /// Starts non-null, so a JSON object without this key still yields a usable string.
        /// </summary>
        [JsonProperty("system_printer_name")]
        public string SystemPrinterName { get; set; } = "";
    }
}
