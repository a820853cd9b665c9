/*
 * Holds payments that could not be applied to locked orders and applies them later, and reacts to
 * order changes that affect the Invoicebox link. The constructor replaces the static cache shared
 * with the RPC handler and subscribes to screen changes, which record the order open on an edit or
 * pay screen. ProcessAllOrders skips that order, works through the rest, and drops each one
 * ProcessOrder reports as finished. The static handlers cancel the Invoicebox order when an
 * order's type moves away from the Invoicebox type or when a linked order changes, and warn the
 * cashier when a foreign payment is added.
 */
namespace LormeDor.Plugins.Invoicebox.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using LormeDor.Plugins.Invoicebox.Extensions;
    using LormeDor.Plugins.Invoicebox.DB;
    using LormeDor.Plugins.Invoicebox.DTOs;

    using Resto.Front.Api;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Data.Screens;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.UI;
    using System.Reactive.Disposables;

    using Resto.Front.Api.Editors;
    using Resto.Front.Api.OperationContexts;
    /// <summary>
    /// OrderService
    /// </summary>
    public class OrderService
    {
        /// <summary>
        /// The order shown on an open edit or pay screen, or null; only OnScreenChanged sets it.
        /// </summary>
        private IOrder _currentOrder = null;

        /// <summary>
        /// Shared with RpcMethods.UpdateOrder, which adds entries here; each new OrderService
        /// replaces it with an empty cache.
        /// </summary>
        public static OrdersCache Cache;

        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        public OrderService()
        {
            Cache = new OrdersCache();

            _subscriptions.Add(PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenChanged));
        }

        public void ProcessAllOrders()
        {
            var ordersToPay = Cache.GetAllOrders();

                var ordersToRemove = new List<Guid>();
            try
            {
                if (ordersToPay.Count > 0)
                {
                    foreach (var orderToPay in ordersToPay)
                    {
                        var currentOrder = PluginContext.Operations.TryGetOrderById(orderToPay.Key);
                        if (currentOrder != null)
                        {
                            // The order the cashier has open on screen is not touched in this pass
                            // and stays in the cache for a later one.
                            if (_currentOrder == null || _currentOrder.Id != currentOrder.Id)
                            {
                                if (ProcessOrder(currentOrder, orderToPay.Value.Key, orderToPay.Value.Value))
                                {
                                    ordersToRemove.Add(orderToPay.Key);
                                }
                            }
                        }
                    }

                    // Entries are removed after the loop, not inside it, so the collection being
                    // enumerated is not changed mid-loop.
                    foreach (var guid in ordersToRemove)
                    {
                        ordersToPay.Remove(guid);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Got Error ProcessOrder", ex);
            }
        }

        /// <summary>
        /// Returns true when the cache entry is finished with: the order is already at or past
        /// Closed, or it has been paid. On the first pass the order has no payment of the cached
        /// type, so one is added for the amount and false keeps the entry. On the next pass that
        /// payment is found, PayOrder runs, and true lets it be removed. An exception also returns
        /// false, so the entry is tried again.
        /// </summary>
        private bool ProcessOrder(IOrder order, Guid paymentType, decimal amount)
        {
            try
            {
                // OrderStatus values below Closed are still open; any other status needs no
                // payment, and the entry is dropped.
                if (order.Status < OrderStatus.Closed)
                {
                    var iikoCredentials = InvoiceboxPlugin.InvoiceIikoUserCredentials;
                    var editSession = PluginContext.Operations.CreateEditSession();
                    var payTypes = PluginContext.Operations.GetPaymentTypeById(paymentType);
                    var payItem = order.Payments.FirstOrDefault(p => p.Type.Id == payTypes.Id);

                    if (payItem == null)
                    {
                        editSession.AddPaymentItem(amount, null, payTypes, order);
                        PluginContext.Operations.SubmitChanges(iikoCredentials, editSession);
                        return false;
                    }
                    else
                    {
                        PluginContext.Operations.PayOrder(iikoCredentials, order, null);
                    }

                    return true;
                }

                return true;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Got Error ProcessOrder", ex);
            }

            return false;
        }

        /// <summary>
        /// Отмена заказа при смене типа заказа.
        /// </summary>
        public static void OrderTypeChanged(IOrder order)
        {
            // Only linked orders whose type name differs from the Invoicebox order type are
            // canceled; the types are compared by name, not by id.
            if (InvoiceboxDb.Contains(order.Id) && order.OrderType.Name != InvoiceboxPlugin.InvoiceBoxOrderType.Name)
            {
                PluginContext.Operations.AddErrorMessage(string.Format("ВНИМАНИЕ! Тип заказа был изменен на {0} в заказе {1}. Отправляем отмену заказ в Invoicebox.", order.OrderType.Name, order.Number), InvoiceboxPlugin.Sender);
                InvoiceBoxService.CancelOrder(order);
            }
        }

        /// <summary>
        /// Проверка внесения оплаты.
        /// </summary>
        public static void CheckPayments((PaymentScreenUpdatedContext Context, IViewManager ViewManager) tuple)
        {
            var currentOrder = PluginContext.Operations.GetOrderById(tuple.Context.OrderId);

            // && binds tighter than ||, so this is true when an external Invoicebox payment is
            // present, or when a manual payment type is configured and a payment of that type is
            // present.
            var isIncludePayItem = tuple.Context.Payments.FirstOrDefault(p => p.Type.Id == InvoiceboxPlugin.ExternalPayType.Id) != null
                                   || InvoiceboxPlugin.ManualPaymentType != null
                                   && tuple.Context.Payments.FirstOrDefault(p => p.Type.Id == InvoiceboxPlugin.ManualPaymentType.Id) != null;

            // The warning fires only for Invoicebox-type orders that have at least one payment and
            // none of the accepted types; it informs the cashier but blocks nothing.
            if (currentOrder.OrderType.Id == InvoiceboxPlugin.InvoiceBoxOrderType.Id
                  && tuple.Context.Payments.Count > 0 && !isIncludePayItem)
            {
                PluginContext.Log.Error(string.Format("An incorrect payment type has been added to order {0} (id: {1}) with type {2}.", currentOrder.Number, currentOrder.Id, currentOrder.OrderType.Name));
                PluginContext.Operations.AddErrorMessage(string.Format("ВНИМАНИЕ! В заказ {0} с типом {1} добавлен некорректный тип оплаты. В случае проведения такой оплаты, заказ на стороне Invoicebox будет отменен.", currentOrder.Number, currentOrder.OrderType.Name), InvoiceboxPlugin.Sender);
                tuple.ViewManager.ShowOkPopup(InvoiceboxPlugin.Sender, string.Format("ВНИМАНИЕ! В заказ {0} с типом {1} добавлен некорректный тип оплаты. В случае проведения такой оплаты, заказ на стороне Invoicebox будет отменен.", currentOrder.Number, currentOrder.OrderType.Name));
            }
        }

        internal static void CancelOrderOnInvoice(EntityChangedEventArgs<IOrder> args)
        {
            // Acts only when the changed order is linked in InvoiceboxDb; the cashier message and
            // log entry follow whatever the cancel returns.
            if (InvoiceboxDb.Contains(args.Entity.Id))
            {
                InvoiceBoxService.CancelOrder(args.Entity);
                PluginContext.Operations.AddErrorMessage(string.Format("ВНИМАНИЕ! Заказ {0} был отменен на стороне Invoicebox так как в кассовой системе его закрыли на некорректный тип оплаты.", args.Entity.Number), InvoiceboxPlugin.Sender);
                PluginContext.Log.Error(string.Format("The order {0} (id: {1}) was canceled on the Invoicebox side because it was closed in the cash register system for an incorrect payment type.", args.Entity.Number, args.Entity.Id));
            }
        }

        public void Dispose()
        {
            // Each subscription is disposed in its own try, so one failure is logged and the rest
            // are still released.
            foreach (var subscription in _subscriptions)
            {
                try
                {
                    subscription.Dispose();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(string.Format("Got Error while disposing {0}", subscription.GetType()), ex);
                }
            }
        }

        private void OnScreenChanged(IScreen value)
        {
            try
            { 
                // Only order edit and pay screens set the current order; any other screen clears
                // it, which lets ProcessAllOrders reach that order again.
                if (value is IOrderEditScreen || value is IOrderPayScreen)
                {
                    var valueWithOrder = value as IScreenWithOrder;
                    _currentOrder = valueWithOrder.Order;
                }
                else
                {
                    _currentOrder = null;
                }
            }
            catch (Exception ex)
            {
                // An entity-in-use error is logged as a warning and all others as errors; in both
                // cases the current order keeps its previous value.
                if (ex is EntityAlreadyInUseException)
                {
                    PluginContext.Log.WarnFormat("Got Error in ScreenChanged Subscriber: {0}", ex);
                }
                else
                {
                    PluginContext.Log.Error("Got Error in ScreenChanged Subscriber", ex);
                }
            }
        }
    }
}
