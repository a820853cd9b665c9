// Stand-in for the AustinHarris.JsonRpc library (not served by NuGet here): only the members the Invoicebox plug-in calls.
using System;

namespace AustinHarris.JsonRpc
{
    /// <summary>Thrown by an RPC method to answer with a specific JSON-RPC error code and message.</summary>
    public class JsonRpcException : Exception
    {
        public JsonRpcException(int code, string message, object data)
            : base(message)
        {
            this.code = code;
            this.data = data;
        }

        public int code { get; }

        public object data { get; }
    }
}
