/*
 * Handles the "updateOrder" JSON-RPC call. Notifications whose status is not the Completed display
 * name are acknowledged without changes. For completed ones, the handler authenticates with a
 * configured PIN, finds the order by merchantOrderId, adds a payment item of the given amount,
 * submits the change and pays the order. Each exception type is mapped to a NotificationSuccess
 * reply, and any error code comes from NotificationErrorCode descriptions.
 */
using AustinHarris.JsonRpc;
using LormeDor.Plugins.Invoicebox.DTOs;
using LormeDor.Plugins.Invoicebox.Signature;
using LormeDor.Plugins.Invoicebox.Utils;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections.Generic;

namespace LormeDor.Plugins.Invoicebox.RPCMethods
{
    public class OrderChangeMethods : JsonRpcService, IRPCMethods
    {
        /// <summary>
        /// The payment type id is read from application settings when each service instance is
        /// created, and it is used both for paying and for the cached entry.
        /// </summary>
        private Guid paymentType = Properties.AppSettings.Default.PaymentType;

        [JsonRpcMethod("updateOrder")]
        public NotificationSuccess UpdateOrder(string id, string description, string currencyId, decimal amount, decimal vatAmount,
            List<BasketItemResponse> basketItems, string orderContainerId, string merchantId, string status, string subtype, string createdAt,
            string merchantOrderId, string merchantOrderIdVisible, string expirationDate, OrderSetting orderSetting = null, object[] fileIds = null, string additionalOrderId = null)
        {
            PluginContext.Log.Info($"onOrderStatusChange : Status - {status}");
            // Any other status ends the call here with "success" and leaves the order untouched.
            if (status != Status.Completed.DisplayName())
                return new NotificationSuccess { Status = "success" };
            try
            {
                var credentials = PluginContext.Operations.AuthenticateByPin(Properties.AppSettings.Default.InvoiceUserPin);
                // merchantOrderId must be a Guid string, and a parse failure falls through to the
                // general catch, which reports order_not_found.
                var order = PluginContext.Operations.TryGetOrderById(Guid.Parse(merchantOrderId));
                var session = PluginContext.Operations.CreateEditSession();
                var payTypes = PluginContext.Operations.GetPaymentTypeById(paymentType);
                session.AddPaymentItem(amount, null, payTypes, order);
                PluginContext.Operations.SubmitChanges(credentials, session);
                // PayOrder runs only after SubmitChanges returns, so a failed submit never reaches
                // payment.
                PluginContext.Operations.PayOrder(credentials, order);
                return new NotificationSuccess { Status = "success" };
            }
            catch (JsonRpcException ex)
            {
                // This JSON-RPC error is reported with the out_of_service code and the exception
                // message.
                PluginContext.Log.Error($"Error in PayOrder method {ex}");
                return new NotificationSuccess
                {
                    Status = "error",
                    Code = NotificationErrorCode.OutOfService.DisplayName(),
                    Message = ex.Message,
                };
            }
            catch (PaymentActionFailedException ex)
            {
                // A failed payment action is reported as order_wrong_amount.
                PluginContext.Log.Error($"Error in PayOrder method {ex}");
                return new NotificationSuccess
                {
                    Status = "error",
                    Code = NotificationErrorCode.OrderWrongAmount.DisplayName(),
                    Message = ex.Message,
                };
            }
            catch(EntityAlreadyInUseException)
            {
                // When the order is in use, the order id, payment type and amount are stored in
                // OrderService.cache, and the caller still gets "success" with no code.
                OrderService.cache.Add(Guid.Parse(merchantOrderId), paymentType, amount);
                return new NotificationSuccess
                {
                    Status = "success",
                };
            }
            catch (Exception ex)
            {
                // Any other exception, including a bad Guid, is reported as order_not_found.
                PluginContext.Log.Error($"Error in PayOrder method {ex}");
                return new NotificationSuccess
                {
                    Status = "error",
                    Code = NotificationErrorCode.OrderNotFound.DisplayName(),
                    Message = ex.Message,
                };
            }
        }
    }

    public class NotificationSuccess
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Code and Message are left out of the JSON when null, so a success reply contains only
        /// the status.
        /// </summary>
        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public string Code { get; set; }

        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message { get; set; }
    }
}
