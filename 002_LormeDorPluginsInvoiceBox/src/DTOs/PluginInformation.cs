/*
 * State of the plug-in, sent to the Invoicebox server as camelCase JSON: its version, type,
 * merchant id, trigger note, external payment settings and log lines. The constructor stores the
 * trigger note as the string that the DisplayName extension gives for the TriggerNote value, not
 * as the value itself. ExternalSettings keeps only the id and the name of a payment type.
 */
using System;
using System.Collections.Generic;
using LormeDor.Plugins.Invoicebox.Extensions;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Payments;

namespace LormeDor.Plugins.Invoicebox.DTOs
{
    /// <summary>
    /// Состояние плагина для сервера Invoicebox
    /// </summary>
    public class PluginInformation
    {
        public PluginInformation(string version, string type, string merchantId, TriggerNote triggerNote,
            ExternalSettings externalSettings, List<string> logs)
        {
            Version = version;
            Type = type;
            MerchantId = merchantId;
            // The JSON gets this display string, so a change to the display name changes what the
            // server receives.
            TriggerNote = triggerNote.DisplayName();
            ExternalSettings = externalSettings;
            // The caller's list is kept by reference, so lines added to it before serialization
            // are sent too.
            Logs = logs;
        }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("merchantId")]
        public string MerchantId { get; set; }

        [JsonProperty("triggerNote")]
        public string TriggerNote { get; set; }

        [JsonProperty("externalSettings")]
        public ExternalSettings ExternalSettings { get; set; }

        [JsonProperty("logs")]
        public List<string> Logs { get; set; }
    }

    /// <summary>
    /// Настройки внешнего типа оплаты и текст пречека
    /// </summary>
    public class ExternalSettings
    {
        public ExternalSettings(IPaymentType paymentType, string textAfterFooter)
        {
            // A null payment type leaves both the id and the name null, and they serialize as JSON
            // null.
            PaymentTypeId = paymentType?.Id;
            PaymentTypeName = paymentType?.Name;
            TextAfterFooter = textAfterFooter;
        }

        [JsonProperty("paymentTypeId")]
        public Guid? PaymentTypeId { get; set; }

        [JsonProperty("paymentTypeName")]
        public string PaymentTypeName { get; set; }

        [JsonProperty("textAfterFooter")]
        public string TextAfterFooter { get; set; }
    }
}
