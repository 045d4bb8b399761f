/*
 * Dispatches JSON-RPC requests to registered delegates. Each Handler is kept per session id in a
 * static map and owns an SMD table that maps a method name to its parameter types, defaults and
 * delegate. Handle looks the method up, BindParams turns a positional array or a named object into
 * arguments in Parameters key order, and DynamicInvoke calls the delegate. Unknown methods, bad
 * parameters and exceptions from the method all become the response's Error. Before that,
 * ProcessException unwraps them and passes them through the one process-wide error handler set in
 * Config.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace MilaLin.JsonRpc
{
    /// <summary>
    /// Помечает метод, вызываемый по JSON-RPC; пустое имя означает имя самого метода.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class JsonRpcMethodAttribute : Attribute
    {
        public JsonRpcMethodAttribute(string jsonMethodName = "")
        {
            JsonMethodName = jsonMethodName;
        }

        public string JsonMethodName { get; }
    }

    /// <summary>
    /// Имя параметра в JSON-RPC, если оно отличается от имени параметра метода.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class JsonRpcParamAttribute : Attribute
    {
        public JsonRpcParamAttribute(string jsonParamName = "")
        {
            JsonParamName = jsonParamName;
        }

        public string JsonParamName { get; }
    }

    public static class Config
    {
        /// <summary>
        /// Static and shared by every Handler and session. When it is null, errors go out
        /// unchanged, and each SetErrorHandler call replaces the previous handler.
        /// </summary>
        internal static Func<JsonRequest, JsonRpcException, JsonRpcException> errorHandler;

        /// <summary>
        /// Обработчик, через который проходит каждая ошибка перед отправкой.
        /// </summary>
        public static void SetErrorHandler(Func<JsonRequest, JsonRpcException, JsonRpcException> handler)
        {
            errorHandler = handler;
        }
    }

    /// <summary>
    /// Описание одной функции: типы параметров по именам (последний - "returns") и значения по
    /// умолчанию.
    /// </summary>
    public class SMDService
    {
        public Dictionary<string, Type> Parameters;
        public Dictionary<string, object> Defaults;
        public Delegate Function;
    }

    public class SMD
    {
        public readonly ConcurrentDictionary<string, SMDService> Services = new ConcurrentDictionary<string, SMDService>();

        public void AddService(string method, Dictionary<string, Type> parameters, Dictionary<string, object> defaults, Delegate function)
        {
            Services[method] = new SMDService { Parameters = parameters, Defaults = defaults, Function = function };
        }
    }

    public class Handler
    {
        static readonly ConcurrentDictionary<string, Handler> sessionHandlers = new ConcurrentDictionary<string, Handler>();

        public SMD MetaData { get; } = new SMD();

        public static string DefaultSessionId()
        {
            return "";
        }

        public static Handler GetSessionHandler(string sessionId)
        {
            // GetOrAdd creates a Handler the first time a session id is seen and returns that same
            // instance afterwards.
            return sessionHandlers.GetOrAdd(sessionId, id => new Handler());
        }

        public static Handler DefaultHandler
        {
            get { return GetSessionHandler(DefaultSessionId()); }
        }

        //*************************************************
        // Вызов функции по запросу
        public JsonResponse Handle(JsonRequest request, object context)
        {
            var response = new JsonResponse();
            try
            {
                // The null check comes first because the dictionary lookup throws on a null key;
                // both cases become error -32601 through the catch below.
                if (request.Method == null || !MetaData.Services.TryGetValue(request.Method, out SMDService service))
                {
                    throw new JsonRpcException(-32601, "Method not found", request.Method);
                }
                // Params that is not a JToken becomes null, which BindParams treats as no
                // parameters at all. DynamicInvoke wraps anything the method throws in a
                // TargetInvocationException, which ProcessException strips.
                response.Result = service.Function.DynamicInvoke(BindParams(service, request.Params as JToken));
            }
            catch (Exception ex)
            {
                response.Error = ProcessException(request, ex);
            }
            return response;
        }

        public JsonRpcException ProcessParseException(string json, JsonRpcException ex)
        {
            return PassErrorHandler(null, ex);
        }

        // Каждая ошибка проходит через обработчик Config.SetErrorHandler, если он задан
        static JsonRpcException PassErrorHandler(JsonRequest request, JsonRpcException error)
        {
            return Config.errorHandler == null ? error : Config.errorHandler(request, error);
        }

        //*************************************************
        // Параметры приходят массивом (по порядку) или объектом (по именам)
        static object[] BindParams(SMDService service, JToken pars)
        {
            // Every key except the last is an argument, because the last describes the return
            // value. Argument order is the dictionary's enumeration order, which has to match the
            // delegate's parameter order for both positional binding and DynamicInvoke.
            var names = service.Parameters.Keys.Take(service.Parameters.Count - 1).ToArray();
            var args = new object[names.Length];

            for (int i = 0; i < names.Length; i++)
            {
                JToken token = null;
                // A positional array shorter than the parameter list leaves the trailing tokens
                // null, so those parameters fall back to their defaults. Any other params shape,
                // null included, also gives null tokens.
                if (pars is JArray array && i < array.Count)
                    token = array[i];
                else if (pars is JObject obj)
                    token = obj[names[i]];

                // With Join(text, count = 2) from the tests, ["c"] leaves count absent and
                // {"count": null} gives a null token; both take the default 2. An explicit null
                // with no default skips this block, and ToObject decides whether null fits the
                // type.
                if (token == null || token.Type == JTokenType.Null)
                {
                    if (service.Defaults.TryGetValue(names[i], out object defaultValue))
                    {
                        args[i] = defaultValue;
                        continue;
                    }
                    if (token == null)
                        throw new JsonRpcException(-32602, "Invalid params", "Не задан параметр " + names[i]);
                }
                try
                {
                    // A conversion failure, such as "x" for an int, is rethrown as -32602 carrying
                    // the parameter name and the converter's message.
                    args[i] = token.ToObject(service.Parameters[names[i]]);
                }
                catch (Exception ex)
                {
                    throw new JsonRpcException(-32602, "Invalid params", "Параметр " + names[i] + ": " + ex.Message);
                }
            }
            return args;
        }

        //*************************************************
        // Исключение метода (в том числе обернутое) превращается в ошибку JSON-RPC
        static JsonRpcException ProcessException(JsonRequest request, Exception ex)
        {
            // Peels nested wrappers, e.g. a TargetInvocationException around the
            // AggregateException from Task.Wait around the real exception. It stops at the first
            // exception that is neither kind or has no inner one.
            while ((ex is TargetInvocationException || ex is AggregateException) && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            // A JsonRpcException thrown by the method keeps its own code and message. Anything
            // else becomes -32603 with its message and the exception itself as data.
            return PassErrorHandler(request, ex as JsonRpcException ?? new JsonRpcException(-32603, ex.Message, ex));
        }
    }
}
