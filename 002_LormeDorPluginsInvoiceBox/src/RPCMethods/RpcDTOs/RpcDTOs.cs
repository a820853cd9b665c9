/*
 * Data shapes serialized with Newtonsoft.Json for the JSON-RPC exchange. They cover a generic
 * request envelope whose params type varies per method, parameter bodies for the order update and
 * status calls, and the reply object the RPC handlers return. Each JsonProperty attribute fixes
 * the wire name, so renaming a C# property leaves the JSON unchanged.
 */
namespace LormeDor.Plugins.Invoicebox.RPCMethods.RpcDTOs
{
    using Newtonsoft.Json;

    internal class RpcMethodDto<T>
    {
        /// <summary>
        /// jsonrpc version
        /// </summary>
        [JsonProperty("jsonrpc")]
        public string Jsonrpc { get; set; }

        /// <summary>
        /// method id
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Invoicebox method name
        /// </summary>
        [JsonProperty("method")]
        public string Method { get; set; }

        /// <summary>
        /// Invoicebox method params
        /// </summary>
        [JsonProperty("params")]
        public T Params { get; set; }
    }

    internal class UpdateOrderMethodDto
    {
        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("merchantOrderId")]
        public string MerchantOrderId { get; set; }
    }

    public class ParamsGetStatus
    {
        [JsonProperty("logQuantity")]
        public int? LogQuantity { get; set; }
    }

    public class NotificationSuccess
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Code and message are left out of the JSON when null, so a plain success reply serializes
        /// as just the status field.
        /// </summary>
        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public string Code { get; set; }

        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message { get; set; }
    }
}
