/*
 * Turns a JSON-RPC request string into a serialized response string, on the calling thread through
 * Process or in a task through ProcessAsync. Both go through ProcessInternal, which parses the
 * text, records the sender in a per-thread field, hands the request to Handler.DefaultHandler and
 * addresses the reply back. A subclass instance, when constructed, binds itself to the default
 * session and installs an error handler that logs the error data.
 */
using System;
using System.Collections.Concurrent;
using NLog;
using Newtonsoft.Json;
using MilaLin.JsonRpc;

namespace MilaLin.JsonRpc {
    abstract class Service {
        protected Service() {
            ServiceBinder.BindService(Handler.DefaultSessionId(), this);
            Config.SetErrorHandler(this.SetErrorHandler);
        }
        private JsonRpcException SetErrorHandler(JsonRequest r, JsonRpcException ex) {
            Service.logger.Error(ex.data);
            return ex;
        }


        private static string ProcessInternal(string jsonRpc, Object jsonRpcContext = null) {
            var handler = Handler.DefaultHandler;
            JsonRequest jsonRpcRequest = null;

            try {
                // Input that parses to null, such as the text null, throws on reading From and so
                // also ends in the parse error reply.
                jsonRpcRequest = JsonConvert.DeserializeObject<JsonRequest>(jsonRpc);
                requestFrom = jsonRpcRequest.From;
            } catch (Exception ex) {
                // Code -32700 is the JSON-RPC parse error; no request was read, so this reply's id
                // is null.
                return JsonConvert.SerializeObject(new JsonResponse() {
                    Error = handler.ProcessParseException(jsonRpc,
                       new JsonRpcException(-32700, "Parse error", ex))
                });
            }
            var resp = handler.Handle(jsonRpcRequest, jsonRpcContext);
            resp.Id = jsonRpcRequest.Id;
            // Swaps to and from so the reply is addressed back to the sender.
            resp.From = jsonRpcRequest.To;
            resp.To = jsonRpcRequest.From;
            if (resp.Result is null && resp.Error is null) {
                // A JValue holding null is itself a non-null object, so it gets past the
                // ignore-null rule on result and the reply carries result: null.
                resp.Result = new Newtonsoft.Json.Linq.JValue((object)null);
            }
            return JsonConvert.SerializeObject(resp);
        }

        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One per thread: the from value of the request that this thread is handling, read by the
        /// handler that runs on the same thread.
        /// </summary>
        [ThreadStatic]
        protected static string requestFrom;

        public static System.Threading.Tasks.Task<string> ProcessAsync(string jsonRpc, Object jsonRpcContext = null) {
            return System.Threading.Tasks.Task<string>.Factory.StartNew(
               (tupleObj) => {
                   var tuple = (Tuple<string, Object>)tupleObj;
                   return ProcessInternal(tuple.Item1, tuple.Item2);
               }, new Tuple<string, Object>(jsonRpc, jsonRpcContext));
        }

        public static string Process(string jsonRpc, Object jsonRpcContext = null) {
            return ProcessInternal(jsonRpc, jsonRpcContext);
        }
    }
}
