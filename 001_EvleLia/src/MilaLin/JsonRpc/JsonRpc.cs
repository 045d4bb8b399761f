/*
 * Defines the JSON-RPC 2.0 message shapes that Newtonsoft.Json reads and writes: a request, an
 * untyped and a generic response, and an exception that doubles as the error object. Every class
 * opts in to serialization, so only members marked JsonProperty reach the JSON text. Requests
 * carry from and to routing fields next to id, method and params, and responses carry the same
 * pair back. Responses drop null fields except id, while requests write every field, nulls
 * included.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;

namespace MilaLin.JsonRpc {
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonRequest {
        public JsonRequest() { }
        public JsonRequest(string method, object pars, object id, string from, string to) {
            this.Method = method;
            this.Params = pars;
            this.Id = id;
            this.From = from;
            this.To = to;
        }
        /// <summary>
        /// Kept as object so that either a number or a string id can be carried through to the
        /// response.
        /// </summary>
        [JsonProperty("id")]
        public object Id { get; set; }
        [JsonProperty("from")]
        public string From { get; set; }
        [JsonProperty("to")]
        public string To { get; set; }
        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; } = "2.0";
        [JsonProperty("method")]
        public string Method { get; set; }
        [JsonProperty("params")]
        public object Params { get; set; }
    }
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonResponse {
        public JsonResponse() { }

        /// <summary>
        /// Unlike the fields below it has no null handling, so a reply always contains an id key,
        /// written as null when none was set.
        /// </summary>
        [JsonProperty("id")]
        public object Id { get; set; }
        [JsonProperty("from", NullValueHandling = NullValueHandling.Ignore)]
        public string From { get; set; }
        [JsonProperty("to", NullValueHandling = NullValueHandling.Ignore)]
        public string To { get; set; }
        [JsonProperty("jsonrpc", NullValueHandling = NullValueHandling.Ignore)]
        public string JsonRpc { get; set; } = "2.0";
        [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)]
        public object Result { get; set; }
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public JsonRpcException Error { get; set; }
    }
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonResponse<T> {
        public JsonResponse() { }

        [JsonProperty("id")]
        public object Id { get; set; }
        [JsonProperty("from", NullValueHandling = NullValueHandling.Ignore)]
        public string From { get; set; }
        [JsonProperty("to", NullValueHandling = NullValueHandling.Ignore)]
        public string To { get; set; }
        [JsonProperty("jsonrpc", NullValueHandling = NullValueHandling.Ignore)]
        public string JsonRpc { get; set; } = "2.0";
        [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)]
        public T Result { get; set; }
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public JsonRpcException Error { get; set; }
    }
    /// <summary>
    /// Opt-in serialization keeps the base Exception members out of the JSON, so only code, message
    /// and data form the error object.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable()]
    public class JsonRpcException : ApplicationException {
        [JsonProperty]
        public int code { get; set; }
        [JsonProperty]
        public string message { get; set; }
        [JsonProperty]
        public object data { get; set; }
        /// <summary>
        /// The message goes both to the base exception and to the serialized field, so logs and the
        /// JSON reply show the same text.
        /// </summary>
        public JsonRpcException(int code, string message, object data) : base(message) {
            this.code = code;
            this.message = message;
            this.data = data;
        }
    }
}
