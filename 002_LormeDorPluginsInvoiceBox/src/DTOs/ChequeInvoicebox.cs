using System.Collections.Generic;
using Newtonsoft.Json;

namespace LormeDor.Plugins.Invoicebox.DTOs
{
    /// <summary>
    /// Ответ на статус плагина: настройки мерчанта для пречека
    /// </summary>
    public class ChequeInvoicebox
    {
        /// <summary>
        /// Null if "data" is missing, as are Settings and its strings when absent, so read them
        /// with null checks.
        /// </summary>
        [JsonProperty("data")]
        public ChequeData DataInvoicebox { get; set; }
    }

    public class ChequeData
    {
        [JsonProperty("settings")]
        public ChequeSettings Settings { get; set; }
    }

    public class ChequeSettings
    {
        [JsonProperty("qrDescription")]
        public string QrDescription { get; set; }

        [JsonProperty("failedMessage")]
        public string FailedMessage { get; set; }
    }

    /// <summary>
    /// Содержимое ChequeContent.json: строки до и после QR кода
    /// </summary>
    public class ChequeDTO
    {
        public List<ChequeLine> ChequeLinesBefore { get; set; }

        public List<ChequeLine> ChequeLineAfter { get; set; }
    }

    public class ChequeLine
    {
        public string Text { get; set; }

        /// <summary>
        /// Left at 0 when the JSON omits it.
        /// </summary>
        public int FontSize { get; set; }
    }
}
