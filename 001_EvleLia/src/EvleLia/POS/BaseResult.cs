namespace EvleLia.POS
{

    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// The result of an operation on the POS device: success, the device's message, its terminal
    /// id and the acquirer that did it.
    /// </summary>
    [JsonObject]
    public class BaseResult
    {
        public bool result;
        public string message;
        public string tid;
        public string acquirer;

        public BaseResult(string device_id)
        {
            acquirer = device_id;
        }
    }

    /// <summary>
    /// The result of an operation that prints: the receipts the device gave, one text each.
    /// </summary>
    [JsonObject]
    public class PrintResult : BaseResult
    {
        public List<string> receipt = new List<string>();

        public PrintResult(string device_id) : base(device_id)
        { }
    }

    /// <summary>
    /// The result of a connection check; needincass is set when the device asks for settlement.
    /// </summary>
    [JsonObject]
    public class ConnectedResult : BaseResult
    {
        public bool needincass;

        public ConnectedResult() : base("")
        { }

        public ConnectedResult(string device_id) : base(device_id)
        { }
    }

    /// <summary>
    /// Whether an operation can be reversed, and whether the card is needed for it.
    /// </summary>
    [JsonObject]
    public class CanReverseResult : BaseResult
    {
        public bool canreverse;
        public bool needcard;

        public CanReverseResult(string device_id) : base(device_id)
        { }
    }

}
