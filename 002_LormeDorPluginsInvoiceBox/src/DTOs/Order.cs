/*
 * Data shapes for Invoicebox orders. Order carries the merchant, money totals, currency, language,
 * expiry, a description, a rounding setting and a basket of BasketItem lines. OrderResponse holds
 * one OrderData and MultiOrderResponse a list of them, each with an id, a status and a payment
 * link. Newtonsoft.Json maps every property to the camelCase name in its JsonProperty attribute,
 * so a C# rename keeps the wire format, but editing an attribute string changes it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LormeDor.Plugins.Invoicebox.DTOs
{
    /// <summary>
    /// Заказ в Invoicebox
    /// </summary>
    public class Order
    {
        [JsonProperty("merchantId")]
        public string MerchantId { get; set; }

        /// <summary>
        /// The example program finds the Invoicebox order of a front order by comparing this field
        /// with that order's Id as a string.
        /// </summary>
        [JsonProperty("merchantOrderId")]
        public string MerchantOrderId { get; set; }

        [JsonProperty("merchantOrderIdVisible")]
        public string MerchantOrderIdVisible { get; set; }

        /// <summary>
        /// Sums and quantities here are double, not decimal, so they are binary floating-point
        /// values.
        /// </summary>
        [JsonProperty("amount")]
        public double Amount { get; set; }

        [JsonProperty("vatAmount")]
        public double VatAmount { get; set; }

        [JsonProperty("currencyId")]
        public string CurrencyId { get; set; }

        [JsonProperty("languageId")]
        public string LanguageId { get; set; }

        /// <summary>
        /// Newtonsoft writes this in ISO 8601 by default, and the DateTimeKind decides the suffix:
        /// "Z" for Utc, an offset for Local, none for Unspecified.
        /// </summary>
        [JsonProperty("expirationDate")]
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        /// A null list is written as JSON null, not as an empty array, under Newtonsoft's default
        /// null handling.
        /// </summary>
        [JsonProperty("basketItems")]
        public List<BasketItem> BasketItems { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("orderSetting")]
        public OrderSetting OrderSetting { get; set; }
    }

    public class OrderSetting
    {
        [JsonProperty("roundPolicy")]
        public string RoundPolicy { get; set; }
    }

    /// <summary>
    /// Позиция корзины заказа
    /// </summary>
    public class BasketItem
    {
        [JsonProperty("sku")]
        public string Sku { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("quantity")]
        public double Quantity { get; set; }

        [JsonProperty("amount")]
        public double Amount { get; set; }

        [JsonProperty("measure")]
        public string Measure { get; set; }

        [JsonProperty("measureCode")]
        public string MeasureCode { get; set; }

        [JsonProperty("amountWoVat")]
        public double AmountWoVat { get; set; }

        [JsonProperty("totalAmount")]
        public double TotalAmount { get; set; }

        /// <summary>
        /// The example program prints this value as the VAT of each basket line.
        /// </summary>
        [JsonProperty("totalVatAmount")]
        public double TotalVatAmount { get; set; }

        [JsonProperty("vatCode")]
        public string VatCode { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("paymentType")]
        public string PaymentType { get; set; }
    }

    /// <summary>
    /// Ответ на создание или отмену заказа
    /// </summary>
    public class OrderResponse
    {
        [JsonProperty("data")]
        public OrderData Data { get; set; }
    }

    /// <summary>
    /// Ответ на поиск заказов
    /// </summary>
    public class MultiOrderResponse
    {
        [JsonProperty("data")]
        public List<OrderData> Data { get; set; }
    }

    public class OrderData
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("paymentUrl")]
        public string PaymentUrl { get; set; }
    }
}
