using Newtonsoft.Json;

namespace MilaLin.JsonRpc {
    [JsonObject(MemberSerialization.OptIn)]
    public class BillValidatorSettings {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("com_port")]
        public string ComPort { get; set; }
        // Speed is a string, as CBillValidator.CreateBillValidator takes it: a speed that is not a
        // number selects the emulator.
        [JsonProperty("com_speed")]
        public string ComSpeed { get; set; }

        /// <summary>
        /// Equal by value: BillValidatorInitialize keeps the running device when the settings are equal.
        /// </summary>
        public override bool Equals(object obj) {
            return obj is BillValidatorSettings other &&
                   Name == other.Name && ComPort == other.ComPort && ComSpeed == other.ComSpeed;
        }

        public override int GetHashCode() {
            return (Name + "\n" + ComPort + "\n" + ComSpeed).GetHashCode();
        }
    }
}
