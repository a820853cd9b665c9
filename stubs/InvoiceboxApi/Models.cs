// Stand-in of the Invoicebox payment service (which cannot be had here) for the Invoicebox iikoFront plug-in.
// State kept by the stand-in: merchants, orders, status reports and JSON-RPC answers.

using System;
using System.Collections.Generic;

namespace InvoiceboxApi
{
    public sealed class Merchant
    {
        public string MerchantId { get; set; }

        public string Token { get; set; }

        public string Email { get; set; }

        public string QrDescription { get; set; } = "Отсканируйте QR-код, чтобы оплатить заказ";

        public string FailedMessage { get; set; } = "Оплата по ссылке временно недоступна";
    }

    public sealed class BasketItem
    {
        public string Sku { get; set; }

        public string Name { get; set; }

        public decimal Quantity { get; set; }

        public decimal Amount { get; set; }

        public string Measure { get; set; }

        public string MeasureCode { get; set; }

        public decimal AmountWoVat { get; set; }

        public decimal TotalAmount { get; set; }

        public decimal TotalVatAmount { get; set; }

        public string VatCode { get; set; }

        public string Type { get; set; }

        public string PaymentType { get; set; }
    }

    public sealed class InvoiceOrder
    {
        public string Id { get; set; }

        public string MerchantId { get; set; }

        public string MerchantOrderId { get; set; }

        public string MerchantOrderIdVisible { get; set; }

        public decimal Amount { get; set; }

        public decimal VatAmount { get; set; }

        public string CurrencyId { get; set; }

        public string LanguageId { get; set; }

        public string ExpirationDate { get; set; }

        public string Description { get; set; }

        public List<BasketItem> BasketItems { get; set; } = new List<BasketItem>();

        /// <summary>created, completed, expired or canceled (settable by tests).</summary>
        public string Status { get; set; }

        public string PaymentUrl { get; set; }

        public string RawJson { get; set; }
    }

    public sealed class ExternalSettings
    {
        public string PaymentTypeId { get; set; }

        public string PaymentTypeName { get; set; }

        public string TextAfterFooter { get; set; }
    }

    public sealed class StatusReport
    {
        /// <summary>merchantId written in the body.</summary>
        public string MerchantId { get; set; }

        /// <summary>merchantId of the bearer token.</summary>
        public string TokenMerchantId { get; set; }

        public string Version { get; set; }

        public string Type { get; set; }

        public string TriggerNote { get; set; }

        public ExternalSettings ExternalSettings { get; set; }

        public List<string> Logs { get; set; } = new List<string>();

        public string RawJson { get; set; }

        public DateTime ReceivedAt { get; set; }
    }

    public sealed class RpcAnswer
    {
        public string MerchantId { get; set; }

        /// <summary>id of the answer ("id" of the JSON-RPC message), null when absent.</summary>
        public string Id { get; set; }

        /// <summary>Method of the matching request, null when no request of ours matched.</summary>
        public string Method { get; set; }

        /// <summary>The request sent, null when no request of ours matched.</summary>
        public string Request { get; set; }

        public string Answer { get; set; }

        public bool Binary { get; set; }

        public DateTime ReceivedAt { get; set; }
    }

    /// <summary>Failure of an in-process call (PayAsync, SendRpcAsync); StatusCode is the HTTP code /pay answers with.</summary>
    public sealed class InvoiceboxException : Exception
    {
        public InvoiceboxException(int statusCode, string code, string message)
            : base(message)
        {
            StatusCode = statusCode;
            Code = code;
        }

        public int StatusCode { get; }

        public string Code { get; }
    }
}
