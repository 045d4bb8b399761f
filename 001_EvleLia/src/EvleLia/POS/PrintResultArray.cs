namespace EvleLia.POS
{

    using Newtonsoft.Json;

    /// <summary>
    /// The result to characterize the results of the operation on the POS device.
    /// Contains an array of PrintResults records.
    /// </summary>
    [JsonObject]
    public class PrintResultArray : BaseResult
    {
        public PrintResult[] results;

        /// <summary>
        /// Creates a PrintResultArray instance with a specified number of PrintResult records inside
        /// </summary>
        /// <param name="count"></param>
        public PrintResultArray(int count) : base("")
        {
            // An array created with zero records starts as a success; any other count starts as a
            // failure until the caller decides otherwise.
            this.result = (count == 0);
            this.results = new PrintResult[count];
        }

    }

}
