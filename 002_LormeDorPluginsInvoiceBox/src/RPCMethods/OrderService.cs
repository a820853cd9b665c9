using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Exceptions;

namespace LormeDor.Plugins.Invoicebox.RPCMethods
{
    /// <summary>
    /// Retries payments queued while an order was in use. It skips the order currently open on an
    /// edit or payment screen.
    /// </summary>
    public class OrderService
    {
        private IOrder currentOrder;
        /// <summary>
        /// Shared with OrderChangeMethods. Each new instance replaces it with an empty cache, so
        /// entries held by the previous cache are no longer reached through this field.
        /// </summary>
        public static OrdersCache cache;

        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        public OrderService()
        {
            cache = new OrdersCache();

            subscriptions.Add(PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenChanged));
        }

        public void ProcessAllOrders()
        {
            var allOrders = cache.GetAllOrders();
            var ordersToRemove = new List<Guid>();

            try
            {
                if (allOrders.Count > 0)
                {
                    foreach (var ord in allOrders)
                    {
                        IOrder order = PluginContext.Operations.TryGetOrderById(ord.Key);
                        // Orders that can't be found stay queued. The order on screen is left
                        // alone until its screen changes.
                        if (order != null)
                            if(currentOrder == null || currentOrder.Id != order.Id)
                            if (ProcessOrder(order, ord.Value.Key, ord.Value.Value))
                                ordersToRemove.Add(ord.Key);
                    }
                    // Removal runs after the loop, because changing a collection while enumerating
                    // it throws.
                    foreach (var orderToDelete in ordersToRemove)
                    {
                        allOrders.Remove(orderToDelete);
                    }
                }
            }
            catch(Exception ex)
            {
                PluginContext.Log.Error("Got Error ProcessOrder", ex);
            }
        }

        /// <summary>
        /// Works in two passes. The first pass adds the payment item and returns false, so the
        /// entry stays queued. The next pass finds that item and pays the order. Returns true when
        /// the order is paid or already closed, which drops it from the queue.
        /// </summary>
        private bool ProcessOrder(IOrder order, Guid paymentType, decimal amount)
        {
            try
            {
                if (order.Status < OrderStatus.Closed)
                {
                    var cred = PluginContext.Operations.AuthenticateByPin(Properties.AppSettings.Default.InvoiceUserPin);
                    var session = PluginContext.Operations.CreateEditSession();
                    var payTypes = PluginContext.Operations.GetPaymentTypeById(paymentType);
                    if (order.Payments.FirstOrDefault(p => p.Type.Id == payTypes.Id) == null)
                    {
                        session.AddPaymentItem(amount, null, payTypes, order);
                        PluginContext.Operations.SubmitChanges(cred, session);
                        return false;
                    }
                    else
                    {
                        PluginContext.Operations.PayOrder(cred, order);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Got Error ProcessOrder", ex);
                return false;
            }
        }

        public void Dispose()
        {
            // Each subscription is disposed in its own try, so one failure doesn't stop the rest.
            foreach (var subscription in subscriptions)
            {
                try
                {
                    subscription.Dispose();
                }
                catch (Exception exception)
                {
                    PluginContext.Log.Error($"Got Error while disposing {subscription.GetType()}", exception);
                }
            }
        }

        public void OnScreenChanged(IScreen value)
        {
            try
            {
                // Only edit and payment screens hold an order. Any other screen clears it, so
                // queued payments for that order become eligible again.
                if (value is IOrderEditScreen || value is IOrderPayScreen)
                {
                    var screenWithOrder = value as IScreenWithOrder;
                    currentOrder = screenWithOrder.Order;
                }
                else
                    currentOrder = null;
            }
            catch (Exception ex)
            {
                if (ex is EntityAlreadyInUseException)
                    PluginContext.Log.WarnFormat("Got Error in ScreenChanged Subscriber: {0}", ex);
                else
                    PluginContext.Log.Error("Got Error in ScreenChanged Subscriber", ex);
            }
        }
    }
}
