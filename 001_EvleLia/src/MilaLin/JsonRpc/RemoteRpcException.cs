/*
 * Carries a JSON-RPC error code, message and data unchanged into the base exception type.
 */
namespace MilaLin.JsonRpc
{
    class RemoteRpcException: JsonRpcException
    {
        public RemoteRpcException(int code, string message, object data) : base(code, message, data)
        {
        }
    }
}
