/*
 * Holds account and callback settings for SBP as a JSON object whose lowercase keys run words
 * together, built either by deserialization or by the full constructor.
 */
using Newtonsoft.Json;

namespace MilaLin.JsonRpc {
    [JsonObject(MemberSerialization.OptIn)]
    public class SbpSettings {
        public SbpSettings() {
        }

        /// <summary>
        /// Assigns every property straight from its argument with no checks, so null strings pass
        /// through as null.
        /// </summary>
        public SbpSettings(
                        bool isTestMode,
                        string login,
                        string passwd,
                        uint orgid,
                        string callbackUrl,
                        string terminalid) {
            this.IsTestMode = isTestMode;
            this.Login = login;
            this.Passwd = passwd;
            this.OrgId = orgid;
            this.CallbackUrl = callbackUrl;
            this.TerminalId = terminalid;


        }

        [JsonProperty("istestmode")]
        public bool IsTestMode { get; set; }
        [JsonProperty("login")]
        public string Login { get; set; }
        [JsonProperty("passwd")]
        public string Passwd { get; set; }
        /// <summary>
        /// Unsigned, so a negative orgid in the JSON makes deserialization fail instead of being
        /// stored.
        /// </summary>
        [JsonProperty("orgid")]
        public uint OrgId { get; set; }
        [JsonProperty("callbackurl")]
        public string CallbackUrl { get; set; }
        [JsonProperty("terminalid")]
        public string TerminalId { get; set; }
    }
}
