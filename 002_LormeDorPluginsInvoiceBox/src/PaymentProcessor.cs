/*
 * Registers Invoicebox as a point-of-sale payment type. Only adding a payment and paying do any
 * work, and the other callbacks are left empty. When a payment is added, OnPaymentAdded runs its
 * checks in a fixed order: main terminal, order type, the cashier's role, the configured manual
 * payment type, the payment's type, then a single payment. The first check that fails deletes the
 * payment, logs in English and shows a message in Russian. Pay and CheckAndCancelOrderInInvoicebox
 * use the order-to-invoice mapping in InvoiceboxDb, which Helpers.OrderSender writes. They cancel
 * the remote invoice unless Invoicebox reports it completed, then drop the mapping.
 */
using System;
using System.Linq;
using LormeDor.Front.UI;
using LormeDor.Plugins.Invoicebox.DB;
using LormeDor.Plugins.Invoicebox.DTOs;
using LormeDor.Plugins.Invoicebox.Extensions;
using LormeDor.Plugins.Invoicebox.Services;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;

namespace LormeDor.Plugins.Invoicebox
{
    public class PaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Name of the user role a cashier must hold to close an order with this payment. It is
        /// matched by exact string equality.
        /// </summary>
        public const string Role = "ADMINVOICE";

        public string PaymentSystemKey => "InvoiceboxPayment";

        public string PaymentSystemName => "InvoiceboxPayment";

        /// <summary>
        /// Silent payment is declined for every sum, order and payment type.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void Dispose()
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                var invoiceIikoUserCredentials = InvoiceboxPlugin.InvoiceIikoUserCredentials;
                // Looked up before the checks but only used by the role check below. It is null
                // when the cashier has no role with that exact name.
                var role = cashier.GetUserRoles().FirstOrDefault(x => x.Name == Role);

                // Closing is allowed only on the terminal marked as main. Elsewhere the added
                // payment is removed straight away.
                if (!InvoiceboxPlugin.IsMainTerminal)
                {
                    operationService.DeletePaymentItem(paymentItem, order, invoiceIikoUserCredentials);
                    PluginContext.Log.Error($"Order {order.Number} will not be closed. Closing an order with type {InvoiceboxPlugin.InvoiceBoxOrderType.Name} is only possible at the main checkout.");
                    operationService.AddErrorMessage($"Заказ {order.Number} не будет закрыт. Закрытие заказа с типом {InvoiceboxPlugin.InvoiceBoxOrderType.Name} возможно только на главной кассе.", InvoiceboxPlugin.Sender);
                    return;
                }

                // The order's type must have the same id as the configured Invoicebox order type.
                if (order?.OrderType == null || order.OrderType.Id != InvoiceboxPlugin.InvoiceBoxOrderType.Id)
                {
                    operationService.DeletePaymentItem(paymentItem, order, invoiceIikoUserCredentials);
                    PluginContext.Log.Error($"Invalid order type for order {order.Number} (id: {order.Id}). Select the order type {InvoiceboxPlugin.InvoiceBoxOrderType.Name} and create it once.");
                    operationService.AddErrorMessage($"Некорректный тип заказа для заказа {order.Number}. Выберите тип заказа {InvoiceboxPlugin.InvoiceBoxOrderType.Name} и попробуйте еще раз.", InvoiceboxPlugin.Sender);
                    return;
                }

                if (role == null)
                {
                    operationService.DeletePaymentItem(paymentItem, order, invoiceIikoUserCredentials);
                    PluginContext.Log.Error($"User {cashier.Name} does not have rights to close order {order.Number} with type {InvoiceboxPlugin.InvoiceBoxOrderType.Name}.");
                    operationService.AddErrorMessage($"У пользователя {cashier.Name} нет прав на закрытие заказа {order.Number} с типом {InvoiceboxPlugin.InvoiceBoxOrderType.Name}.", InvoiceboxPlugin.Sender);
                    return;
                }

                // A null ManualPaymentType means the configured payment type id did not resolve.
                // It is checked before its Id is read on the next check.
                if (InvoiceboxPlugin.ManualPaymentType == null)
                {
                    operationService.DeletePaymentItem(paymentItem, order, invoiceIikoUserCredentials);
                    PluginContext.Log.Error($"Order {order.Number} ({order.Id}). The configuration file contains an incorrect payment type Id for manually closing orders. Additional payment type has been removed from order.");
                    operationService.AddErrorMessage($"В конфигурационном файле указан некорректный Id типа оплаты для ручного закрытия заказов. \nДобалвенный тип оплаты был удален из заказа {order.Number}.", InvoiceboxPlugin.Sender);
                    return;
                }

                // Only the configured manual payment type may be added through this processor.
                if (paymentItem.Type.Id != InvoiceboxPlugin.ManualPaymentType.Id)
                {
                    operationService.DeletePaymentItem(paymentItem, order, invoiceIikoUserCredentials);
                    PluginContext.Log.Error($"Order {order.Number} does not have payment type {InvoiceboxPlugin.ManualPaymentType.Name}.");
                    operationService.AddErrorMessage($"В заказе {order.Number} отсутвует тип оплаты {InvoiceboxPlugin.ManualPaymentType.Name}.", InvoiceboxPlugin.Sender);
                    return;
                }

                // The order may hold no more than one payment. Otherwise the payment added just
                // now is deleted.
                if (order.Payments.Count > 1)
                {
                    operationService.DeletePaymentItem(paymentItem, order, invoiceIikoUserCredentials);
                    PluginContext.Log.Error("For order type " + InvoiceboxPlugin.InvoiceBoxOrderType.Name + ", the order must have only one payment type - " + InvoiceboxPlugin.ManualPaymentType.Name + ". Remove any extra payments and try closing the order again.");
                    operationService.AddErrorMessage("Для типа закзаа " + InvoiceboxPlugin.InvoiceBoxOrderType.Name + " в заказе должен быть только один тип оплаты - " + InvoiceboxPlugin.ManualPaymentType.Name + ".", InvoiceboxPlugin.Sender);
                    return;
                }

                // All checks have passed by this point. A status other than Completed only shows a
                // warning and keeps the payment, because any cancellation happens later in Pay.
                if (InvoiceboxDb.Contains(order.Id))
                {
                    var status = InvoiceBoxService.GetInvoiceOrderStatus(InvoiceboxDb.GetInvoiceboxOrderId(order.Id));
                    if (status != Status.Completed.DisplayName())
                    {
                        operationService.AddErrorMessage($"ВНИМАНИЕ! Статус заказа {order.Number} на сервер Invoicebox '{status}'. Убедитесь, что оплата прошла и статус на сайте сменился на корректный. Иначе заказ будет отменен после оплаты.", InvoiceboxPlugin.Sender);
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error added payment:", e);
            }
        }

        /// <summary>
        /// Declines preliminary payment editing in every case.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Orders with no stored Invoicebox id are paid with no remote call. Otherwise the
            // mapping is removed after the status check, whatever that check decides.
            if (InvoiceboxDb.Contains(order.Id))
            {
                CheckAndCancelOrderInInvoicebox(order);
                InvoiceboxDb.Remove(order.Id);
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Reads the remote order afresh with the stored id and token, and judges only the last
        /// entry in Data. Empty Data makes Last() throw.
        /// </summary>
        private void CheckAndCancelOrderInInvoicebox(IOrder order)
        {
            var invoiceOrder = JsonConvert.DeserializeObject<MultiOrderResponse>(ApiClient.GetOrderById(InvoiceboxDb.GetInvoiceboxOrderId(order.Id), InvoiceBoxService.ActivationResponse.Data.Token).ToString());
            var status = invoiceOrder.Data.Last().Status;

            // A completed invoice is left as it is and only the local mapping is dropped.
            if (status == Status.Completed.DisplayName())
            {
                PluginContext.Log.Info($"Order status {order.Number} (identifier: {order.Id}) in Invoicebox: '{status}'. No order cancellation required.");
                InvoiceboxDb.Remove(order.Id);
            }
            else
            {
                PluginContext.Log.Warn($"Order status iiko {order.Number} (id: {order.Id}) on the Invoicebox server: '{invoiceOrder.Data.Last().Status}'. Make sure the payment has gone through or contact Invoicebox technical support.");
                PluginContext.Operations.AddErrorMessage($"ВНИМАНИЕ! Статус заказа {order.Number} на сервере Invoicebox '{invoiceOrder.Data.Last().Status}'. Заказ будет отменен в Invoicebox.", InvoiceboxPlugin.Sender);
                // Any status other than Completed cancels the invoice in Invoicebox, and the
                // cashier is warned first.
                InvoiceBoxService.CancelOrder(order);
            }
        }
    }
}
