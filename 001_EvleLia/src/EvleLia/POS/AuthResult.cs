namespace EvleLia.POS
{

    using Newtonsoft.Json;

    /// <summary>
    /// The result to characterize the results of the operation on the POS device.
    /// Contains the basic information about the operation, as well as information about the operation (for example, RRN, PAN)
    /// </summary>
    [JsonObject]
    public class AuthResult : PrintResult
    {
        /// <summary>
        /// opertype is set by the connector to "Sale", "ReversalLast", "Reversal" or "Credit",
        /// naming the call that filled this result.
        /// </summary>
        public string opertype;
        public string merchantid;
        public string pan;
        public string datetime;
        public string urn;
        public string rrn;
        public string authcode;
        public string responsecode;
        public double summ;
        public bool pulloutcard;


        /// <summary>
        /// device_id is passed through to the base result unchanged.
        /// </summary>
        public AuthResult(string device_id) : base(device_id)
        { }

    }

}
