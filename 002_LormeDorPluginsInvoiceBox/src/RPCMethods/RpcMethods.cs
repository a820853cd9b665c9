/*
 * Exposes two JSON-RPC handlers that the Invoicebox side calls. updateOrder turns a completed
 * payment notification into an external payment on the matching order, closes the order, and maps
 * each kind of failure to an error code in the reply; when the order is locked it instead queues
 * the payment in OrderService's shared cache for a later retry. getStatus reads stored activation
 * data from Auth.json and sends plugin version, settings and recent log lines to the service. Both
 * handlers catch exceptions and answer with a NotificationSuccess instead of letting them reach
 * the RPC layer.
 */
namespace LormeDor.Plugins.Invoicebox.RPCMethods
{
    using System;

    using System.IO;
    using System.Linq;

    using Resto.Front.Api;
    using Resto.Front.Api.Editors;
    using LormeDor.Plugins.Invoicebox.Extensions;
    using LormeDor.Plugins.Invoicebox.DB;
    using LormeDor.Plugins.Invoicebox.Services;
    using DTOs;
    using AustinHarris.JsonRpc;
    using Resto.Front.Api.Exceptions;

    using LormeDor.Plugins.Invoicebox.RPCMethods.RpcDTOs;

    using Newtonsoft.Json;

    public class RpcMethods : JsonRpcService
    {
        /// <summary>
        /// Метод оплаты заказа 
        /// </summary>
        [JsonRpcMethod("updateOrder")]
        public NotificationSuccess UpdateOrder(decimal amount, string status, string merchantOrderId)
        {
            PluginContext.Log.Info("OnOrderStatusChange : Status - " + status);
            // Any status other than completed is acknowledged as success without touching the
            // order.
            if (status != Status.Completed.DisplayName())
            {
                return new NotificationSuccess()
                {
                    Status = "success"
                };
            }

            try
            {
                // merchantOrderId must be the order's GUID text; a malformed value makes
                // Guid.Parse throw, which ends in the general catch with the order-not-found code.
                var order = PluginContext.Operations.TryGetOrderById(System.Guid.Parse(merchantOrderId));

                var editSession = PluginContext.Operations.CreateEditSession();

                // Stages the paid amount as an external payment item of the plugin's payment type;
                // nothing reaches the order until SubmitChanges applies the session.
                editSession.AddExternalPaymentItem(amount, true, null, null, InvoiceboxPlugin.ExternalPayType, order);

                PluginContext.Operations.SubmitChanges(InvoiceboxPlugin.InvoiceIikoUserCredentials, editSession);

                // Re-reads the order after the submit, so PayOrder receives it as it stands with
                // the new payment item instead of the copy taken before the edit.
                PluginContext.Operations.PayOrder(InvoiceboxPlugin.InvoiceIikoUserCredentials, PluginContext.Operations.GetOrderById(order.Id), null);
                return new NotificationSuccess()
                {
                    Status = "success"
                };
            }
            catch (JsonRpcException jre)
            {
                PluginContext.Log.Error(string.Format("Error in PayOrder method {0}", jre));
                return new NotificationSuccess()
                {
                    Status = "error",
                    Code = NotificationErrorCode.OutOfService.DisplayName(),
                    Message = jre.Message
                };
            }
            catch (PaymentActionFailedException paymentEx)
            {
                PluginContext.Log.Error(string.Format("Error in PayOrder method {0}", paymentEx));
                // Payment failures raised by the terminal are answered with the wrong-amount code.
                return new NotificationSuccess()
                {
                    Status = "error",
                    Code = NotificationErrorCode.OrderWrongAmount.DisplayName(),
                    Message = paymentEx.Message
                };
            }
            catch(EntityAlreadyInUseException alreadyInUseException)
            {
                PluginContext.Log.Error(string.Format("Error in PayOrder method {0}", alreadyInUseException));
                // When the order is locked by another user, the payment is stored in the shared
                // cache under the order id with its payment type and amount, and the reply is
                // still success; OrderService.ProcessAllOrders later adds the payment and closes
                // the order.
                Services.OrderService.Cache.Add(Guid.Parse(merchantOrderId), InvoiceboxPlugin.ExternalPayType.Id, amount);
                return new NotificationSuccess()
                {
                    Status = "success"
                };
            }
            catch (Exception ex)
            {
                // Any other exception is answered with the order-not-found code, whatever its
                // cause.
                PluginContext.Log.Error(string.Format("Error in PayOrder method {0}", ex));
                return new NotificationSuccess()
                {
                    Status = "error",
                    Code = NotificationErrorCode.OrderNotFound.DisplayName(),
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Метод отправки состояния плагина на сервер
        /// </summary>
        [JsonRpcMethod("getStatus")]
        public NotificationSuccess GetStatus(int logQuantity = 40)
        {
            try
            {
                PluginContext.Log.Info("GetStatus request received.");
                var externalSettings = new ExternalSettings(PluginContext.Operations.GetPaymentTypeById(InvoiceboxPlugin.ExternalPayType.Id), InvoiceboxPlugin.TextAfterFooter);
                ActivationResponse response;
                var merchantId = string.Empty;
                // logQuantity defaults to 40 when the caller omits it; that many of the most
                // recent non-empty log lines go into the report.
                var logs = new System.Collections.Generic.List<string>(LogService.GetLogs(logQuantity));

                PluginInformation pluginInformation;

                var settings = new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.Indented
                };

                // Auth.json in the plugin's data storage directory holds the activation response,
                // whose merchant id and token identify this plugin to the service; a missing or
                // unreadable file ends in the catch.
                var file = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Auth.json");

                using (var sr = new StreamReader(file))
                {
                    response = JsonConvert.DeserializeObject<ActivationResponse>(sr.ReadToEnd());
                }

                merchantId = response.Data.MerchantId;

                pluginInformation = new PluginInformation(InvoiceboxPlugin.VersionPlugin, InvoiceboxPlugin.TypePlugin,
                    merchantId, TriggerNote.CashRegister, externalSettings, logs);

                PluginContext.Log.Info("RequestBody:\n" + JsonConvert.SerializeObject(pluginInformation, settings));

                // The report is sent with the stored token; the reply is only logged, and the
                // caller gets success whenever no exception occurred.
                var statusResponse = ApiClient.Status(pluginInformation, response.Data.Token);
                var respondFromInvoicebox = JsonConvert.DeserializeObject<DTOs.ChequeInvoicebox>(statusResponse.ToString());

                PluginContext.Log.Info("Response from Invoicebox:\n" + JsonConvert.SerializeObject(statusResponse, settings));

                return new NotificationSuccess()
                {
                    Status = "success"
                };
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(string.Format("Error in GetStatus method {0}", ex));

                // Every failure here, such as a missing Auth.json or a failed call, is answered
                // with the signature-error code.
                return new NotificationSuccess()
                {
                    Status = "error",
                    Code = NotificationErrorCode.SignatureError.DisplayName(),
                    Message = ex.Message
                };
            }
        }
    }
}
