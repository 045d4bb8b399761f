/*
 * Exercises Handler directly, without a process. The Calls methods are bound under their own
 * session id, and each test sends a method name with a JSON params string, checking binding, error
 * codes and how thrown exceptions are unwrapped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MilaLin.JsonRpc;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MilaLin.Tests
{
    public class HandlerTests
    {
        class Calls
        {
            [JsonRpcMethod]
            public string Join(string text, int count = 2) { return text + ":" + count; }

            [JsonRpcMethod("Renamed")]
            public int Named([JsonRpcParam("n")] int number) { return number * 2; }

            [JsonRpcMethod]
            public void Fails(string kind)
            {
                if (kind == "rpc") throw new RemoteRpcException(7, "удаленная", "x");
                if (kind == "task") Task.Run(() => throw new InvalidOperationException("в задаче")).Wait();
                throw new InvalidOperationException("просто");
            }
        }

        static readonly Handler handler = Bound();
        static readonly List<string> logged = new List<string>();

        static Handler Bound()
        {
            ServiceBinder.BindService("handler-tests", new Calls());
            // The error handler is process-wide, so it is set once here. It records each message
            // under a lock and returns the error unchanged.
            Config.SetErrorHandler((request, ex) => { lock (logged) logged.Add(ex.message); return ex; });
            return Handler.GetSessionHandler("handler-tests");
        }

        static JsonResponse Call(string method, string parameters)
        {
            return handler.Handle(new JsonRequest(method, JToken.Parse(parameters), 1, "page", "native"), null);
        }

        [Fact]
        public void BindsParamsByPositionOrNameWithDefaults()
        {
            // Positional params and named params in any order bind alike. A missing or null count
            // takes the default 2, and the JSON name n feeds number, so 5 gives 10.
            Assert.Equal("a:3", Call("Join", "[\"a\", 3]").Result);
            Assert.Equal("b:4", Call("Join", "{\"count\": 4, \"text\": \"b\"}").Result);
            Assert.Equal("c:2", Call("Join", "[\"c\"]").Result);
            Assert.Equal("d:2", Call("Join", "{\"text\": \"d\", \"count\": null}").Result);
            Assert.Equal(10, Call("Renamed", "{\"n\": 5}").Result);
        }

        [Fact]
        public void ReportsMissingUnknownAndWrongParams()
        {
            // Named is registered only under Renamed, so its own name is not found. A missing text
            // with no default, and "x" for an int, are both -32602.
            Assert.Equal(-32601, Call("Named", "[5]").Error.code);
            Assert.Equal(-32602, Call("Join", "{\"count\": 1}").Error.code);
            Assert.Equal(-32602, Call("Renamed", "[\"x\"]").Error.code);
        }

        [Fact]
        public void MethodExceptionsBecomeErrorsThroughTheErrorHandler()
        {
            JsonRpcException remote = Call("Fails", "[\"rpc\"]").Error;
            Assert.Equal(7, remote.code);
            Assert.Equal("удаленная", remote.message);

            // Task.Wait throws an AggregateException inside the TargetInvocationException. Both
            // are peeled off, leaving the InvalidOperationException as data under -32603.
            JsonRpcException wrapped = Call("Fails", "[\"task\"]").Error;
            Assert.Equal(-32603, wrapped.code);
            Assert.Equal("в задаче", wrapped.message);
            Assert.IsType<InvalidOperationException>(wrapped.data);

            Assert.Equal("просто", Call("Fails", "[\"plain\"]").Error.message);
            lock (logged) Assert.Contains("в задаче", logged);
        }
    }
}
