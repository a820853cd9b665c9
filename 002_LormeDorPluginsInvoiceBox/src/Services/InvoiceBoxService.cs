/*
 * Wraps the Invoicebox web API calls the plugin makes on its own: fetching the status reply,
 * creating and canceling an order there, and reading an order's latest status. Each public method
 * hands off to a private worker inside a catch-all that logs and returns null, so callers must
 * treat null as failure. The workers take the API token and merchant id from the
 * ActivationResponse property. They also keep InvoiceboxDb, which links terminal order ids to
 * Invoicebox order ids, in step with cancel and create.
 */
namespace LormeDor.Plugins.Invoicebox.Services
{
    using System;
    using System.Linq;

    using LormeDor.Plugins.Invoicebox.DTOs;
    using LormeDor.Plugins.Invoicebox.DB;
    using LormeDor.Plugins.Invoicebox.Extensions;

    using Newtonsoft.Json;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Orders;
    using System.IO;

    /// <summary>
    /// Класс взаимодействия с сервисом InvoiceBox.
    /// </summary>
    public class InvoiceBoxService
    {
        /// <summary>
        /// Оболочка ответа на первичную активацию плагина.
        /// </summary>
        public static ActivationResponse ActivationResponse
        {
            // Reads and deserializes Auth.json from the data storage directory on every access, so
            // a line that uses ActivationResponse twice reads the file twice; a missing file
            // throws, and the public wrappers turn that into null.
            get
            {
                ActivationResponse response;
                var file = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Auth.json");
                using (var sr = new StreamReader(file))
                {
                    response = JsonConvert.DeserializeObject<ActivationResponse>(sr.ReadToEnd());
                }

                return response;
            }
        }

        /// <summary>
        /// Метод получения статуса от сервиса InvoiceBox.
        /// </summary>
        public static ChequeInvoicebox GetStatusInvoice(TriggerNote triggerNote = TriggerNote.CashRegister, bool isNeedLogging = true)
        {
            try
            {
                return GetStatus(triggerNote, isNeedLogging);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error in GetStatusInvoice.", ex);
                return null;
            }
        }

        /// <summary>
        /// Метод создания заказа.
        /// </summary>
        public static OrderResponse CreateOrder(Order order, IOrder orderIiko)
        {
            try
            {
                return CreateOrderOnInvoice(order, orderIiko);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error in CreateOrder.", ex);
                return null;
            }
        }

        /// <summary>
        /// Метод отмены заказа.
        /// </summary>
        public static OrderResponse CancelOrder(IOrder order)
        {
            try
            {
                return CancelOrderOnInvoice(order);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error in CancelOrder.", ex);
                return null;
            }
        }

        /// <summary>
        /// Метод получения статуса заказа с Веб-Приложения InvoiceBox
        /// </summary>
        public static string GetInvoiceOrderStatus(string invoiceOrderId)
        {
            try
            {
                return GetStatusOrderFromInvoice(invoiceOrderId);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error in GetInvoiceOrderStatus.", ex);
                return null;
            }
        }

        private static OrderResponse CancelOrderOnInvoice(IOrder order)
        {
            // An order that was never linked in InvoiceboxDb is not sent to the service; the
            // caller gets null, the same as for a failure.
            if (!InvoiceboxDb.Contains(order.Id))
            {
                return null;
            }

            // Sends the cancel under the stored Invoicebox order id for this terminal order and
            // parses the reply into an OrderResponse.
            var response = JsonConvert.DeserializeObject<OrderResponse>(ApiClient.CancelInvoiceboxOrder(ActivationResponse.Data.Token, InvoiceboxDb.GetInvoiceboxOrderId(order.Id)).ToString());

            // The outcome is judged by the returned status: anything but canceled shows the
            // cashier an error, while canceled shows a warning-level confirmation.
            if (response.Data.Status != Status.Canceled.DisplayName())
            {
                PluginContext.Log.Info(string.Format("Failed to cancel the order {0} (id:{1}) on the InvoiceBox side.", order.Number, order.Id));
                PluginContext.Operations.AddErrorMessage("Не удалось отменить заказ на стороне Invoicebox. Обртитесь в техническую поддержку Invoicebox.", InvoiceboxPlugin.Sender);
            }
            else
            {
                PluginContext.Log.Info(string.Format("Order {0} (Id: {1}) was successfully canceled to the Invoicebox server.", order.Number, order.Id));
                PluginContext.Operations.AddWarningMessage(string.Format("Заказ {0} успешно отменен на стороне Invoicebox.", order.Number), InvoiceboxPlugin.Sender);
            }

            // The link is removed whether or not the cancel succeeded, so a later cancel for the
            // same order returns null without contacting the service.
            InvoiceboxDb.Remove(order.Id);
            return response;
        }

        private static OrderResponse CreateOrderOnInvoice(Order order, IOrder orderIiko)
        {
            // A link left from an earlier attempt is dropped before creating, so the order is no
            // longer seen as linked if this creation fails.
            if (InvoiceboxDb.Contains(orderIiko.Id))
            {
                InvoiceboxDb.Remove(orderIiko.Id);
            }

            var response = JsonConvert.DeserializeObject<OrderResponse>(ApiClient.CreateOrderInvoiceBox(order, ActivationResponse.Data.Token).ToString());

            // Only the created status counts as success; otherwise the cashier sees an error, and
            // the response is still returned for the caller to inspect.
            if (response.Data.Status != Status.Created.DisplayName())
            {
                PluginContext.Log.Info(string.Format("Failed to create the order {0} (id:{1}) on the InvoiceBox side.", orderIiko.Number, orderIiko.Id));
                PluginContext.Operations.AddErrorMessage(string.Format("Не удалось создать заказ {0} на стороне Invoicebox. Попробуйте еще раз.", orderIiko.Number), InvoiceboxPlugin.Sender);
                return response;
            }

            PluginContext.Log.Info(string.Format("Order {0} (Id: {1}) was successfully created to the Invoicebox server.", orderIiko.Number, orderIiko.Id));
            PluginContext.Operations.AddNotificationMessage(string.Format("Заказ {0} успешно создан на стороне Invoicebox.", orderIiko.Number), InvoiceboxPlugin.Sender);

            return response;
        }

        private static ChequeInvoicebox GetStatus(TriggerNote triggerNote, bool isNeedLogging)
        {
            PluginContext.Log.Warn("Get in GetStatus method. Trigger: " + triggerNote.ToString());
            var externalSettings = new ExternalSettings(InvoiceboxPlugin.ExternalPayType, InvoiceboxPlugin.TextAfterFooter);
            // This status report always carries the last 40 log lines, unlike the RPC handler,
            // where the count is a parameter.
            var logs = new System.Collections.Generic.List<string>(LogService.GetLogs(40));

            var respond = ApiClient.Status(new PluginInformation(InvoiceboxPlugin.VersionPlugin, InvoiceboxPlugin.TypePlugin,
                ActivationResponse.Data.MerchantId, triggerNote, externalSettings, logs), ActivationResponse.Data.Token);

            var chequeInvoicebox = JsonConvert.DeserializeObject<ChequeInvoicebox>(respond.ToString());

            // isNeedLogging only controls the indented dump of the reply; the parsed result is
            // returned either way.
            if (isNeedLogging)
            {
                PluginContext.Log.Info("Response from Invoicebox:\n" + JsonConvert.SerializeObject(respond, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented }));
            }

            return chequeInvoicebox;
        }

        private static string GetStatusOrderFromInvoice(string invoiceOrderId)
        {
            var response = ApiClient.GetOrderById(invoiceOrderId, ActivationResponse.Data.Token);
            var multiOrderResponse = JsonConvert.DeserializeObject<MultiOrderResponse>(response.ToString());
            // Data may hold several entries, and the status of the last one is returned; an empty
            // list makes Last throw, which GetInvoiceOrderStatus turns into null.
            return multiOrderResponse.Data.Last().Status;
        }
    }
}
