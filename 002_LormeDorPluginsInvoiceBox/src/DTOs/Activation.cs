using Newtonsoft.Json;

namespace LormeDor.Plugins.Invoicebox.DTOs
{
    /// <summary>
    /// Запрос активации кассы по коду из письма
    /// </summary>
    public class Activation
    {
        [JsonProperty("activationCode")]
        public string ActivationCode { get; set; }

        [JsonProperty("partnerId")]
        public string PartnerId { get; set; }
    }

    /// <summary>
    /// Запрос приглашения (регистрации) по адресу электронной почты
    /// </summary>
    public class Registration
    {
        /// <summary>
        /// How Identifier is interpreted depends on Type.
        /// </summary>
        [JsonProperty("identifier")]
        public string Identifier { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("partnerId")]
        public string PartnerId { get; set; }
    }

    /// <summary>
    /// Ответ на активацию: токен и идентификатор мерчанта (Auth.json)
    /// </summary>
    public class ActivationResponse
    {
        /// <summary>
        /// Null when the response has no "data" key; check it before reading Token or MerchantId.
        /// </summary>
        [JsonProperty("data")]
        public ActivationData Data { get; set; }
    }

    public class ActivationData
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("merchantId")]
        public string MerchantId { get; set; }
    }
}
