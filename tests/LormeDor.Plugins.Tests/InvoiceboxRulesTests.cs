/*
 * Drives the shared fixture's host through front actions: cancelling a bill, paying with other
 * types, changing the order type, adding manual payments and closing the cafe session. It then
 * checks the Invoicebox order status on the server, the plug-in's local records and the messages
 * and popups it shows. Each test makes its own orders with NewOrder, so tests share the host,
 * plug-in and server but never an order. Messages are matched by text through Said and Has, which
 * search everything shown since the fixture started. Each expected text therefore carries the
 * order number.
 */
using System.Linq;
using System.Threading.Tasks;
using LormeDor.Plugins.Invoicebox;
using LormeDor.Plugins.Invoicebox.DB;
using LormeDor.Plugins.Invoicebox.Services;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace LormeDor.Plugins.Tests
{
    /// <summary>What happens to the Invoicebox order when the front does something else with the iiko order.</summary>
    [Collection("Invoicebox")]
    public class InvoiceboxRulesTests
    {
        private readonly InvoiceboxFixture _f;

        public InvoiceboxRulesTests(InvoiceboxFixture fixture) => _f = fixture;

        [Fact]
        public void CancelledBillCancelsInvoiceboxOrder()
        {
            var order = _f.NewOrder();
            // Printing the bill creates the Invoicebox order; its id is kept to read the status
            // back from the server after the action.
            var invoice = _f.Bill(order);

            _f.Host.CancelBill(order);

            Assert.Equal("canceled", _f.Server.GetOrder(invoice.Id).Status);
            // A false Contains shows that the plug-in also dropped its local record of the order,
            // not only the remote one.
            Assert.False(InvoiceboxDb.Contains(order.Id));
            Assert.True(_f.Said($"[warning] Invoicebox: Заказ {order.Number} успешно отменен на стороне Invoicebox."));
        }

        [Fact]
        public async Task PaymentScreenWarnsOfWrongPaymentTypeOnly()
        {
            var wrong = _f.NewOrder();
            var right = _f.NewOrder();
            var warning = "добавлен некорректный тип оплаты";

            // Both orders have the Delivery type; only the one given a Cash payment must warn.
            // Both the message list and the popups are checked so that neither warns about the
            // right order.
            _f.Host.ShowPaymentScreen(right);
            _f.Host.AddPayment(right, _f.External, right.ResultSum, _f.Cashier);
            _f.Host.ShowPaymentScreen(wrong);
            _f.Host.AddPayment(wrong, _f.Cash, wrong.ResultSum, _f.Cashier);
            _f.Host.CloseScreen();

            Assert.True(_f.Said($"[error] Invoicebox: ВНИМАНИЕ! В заказ {wrong.Number} с типом invoicebox {warning}"));
            Assert.True(_f.Host.Popups.Has(_f.Host, $"Invoicebox: ВНИМАНИЕ! В заказ {wrong.Number} с типом invoicebox {warning}"));
            Assert.False(_f.Said($"В заказ {right.Number} с типом"));
            Assert.False(_f.Host.Popups.Has(_f.Host, $"В заказ {right.Number} с типом"));
        }

        [Fact]
        public async Task OrderClosedWithAnotherPaymentCancelsInvoiceboxOrder()
        {
            var order = _f.NewOrder();
            var invoice = _f.Bill(order);

            // Paying in cash after the bill is expected to cancel the Invoicebox order that the
            // bill created.
            _f.Host.AddPayment(order, _f.Cash, order.ResultSum, _f.Cashier);
            _f.Host.Pay(order, _f.Cashier);

            Assert.Equal("canceled", _f.Server.GetOrder(invoice.Id).Status);
            Assert.True(_f.Said($"ВНИМАНИЕ! Заказ {order.Number} был отменен на стороне Invoicebox"));
        }

        [Fact]
        public void ChangedOrderTypeCancelsInvoiceboxOrder()
        {
            var order = _f.NewOrder();
            var invoice = _f.Bill(order);

            // Moving the billed order from Delivery to the Hall type is expected to cancel its
            // Invoicebox order.
            _f.Host.ChangeOrderType(order, _f.Hall);

            Assert.Equal("canceled", _f.Server.GetOrder(invoice.Id).Status);
            Assert.True(_f.Said($"Тип заказа был изменен на Зал в заказе {order.Number}"));
        }

        [Fact]
        public async Task ManualPaymentIsDeletedWhenARuleFails()
        {
            // Five orders each break one rule for a manual payment: a hall order, a user without
            // the role, a payment type with the key that is not the configured one, a manual
            // payment beside an External one, and no ManualPaymentType configured.
            var hall = _f.NewOrder(_f.Hall);
            _f.Host.AddPayment(hall, _f.Manual, hall.ResultSum, _f.Cashier);
            var noRole = _f.NewOrder();
            _f.Host.AddPayment(noRole, _f.Manual, noRole.ResultSum, _f.Waiter);
            var otherType = _f.NewOrder();
            _f.Host.AddPayment(otherType, _f.OtherManual, otherType.ResultSum, _f.Cashier);
            var twoPayments = _f.NewOrder();
            _f.Host.AddPayment(twoPayments, _f.External, 10, _f.Cashier);
            _f.Host.AddPayment(twoPayments, _f.Manual, twoPayments.ResultSum - 10, _f.Cashier);
            // ManualPaymentType is static and shared, so it is cleared only for the one AddPayment
            // that needs it and restored before any assert runs.
            var manual = InvoiceboxPlugin.ManualPaymentType;
            InvoiceboxPlugin.ManualPaymentType = null;
            var notConfigured = _f.NewOrder();
            _f.Host.AddPayment(notConfigured, _f.Manual, notConfigured.ResultSum, _f.Cashier);
            InvoiceboxPlugin.ManualPaymentType = manual;

            // Each broken rule removes the manual payment and names the reason with the order
            // number. For the order with two payments, only the manual one goes and the External
            // payment stays.
            Assert.Empty(hall.Payments);
            Assert.True(_f.Said($"Некорректный тип заказа для заказа {hall.Number}"));
            Assert.Empty(noRole.Payments);
            Assert.True(_f.Said($"У пользователя Официант нет прав на закрытие заказа {noRole.Number}"));
            Assert.Empty(otherType.Payments);
            Assert.True(_f.Said($"В заказе {otherType.Number} отсутвует тип оплаты Invoicebox вручную"));
            Assert.Equal(_f.External.Id, Assert.Single(twoPayments.Payments).Type.Id);
            Assert.Empty(notConfigured.Payments);
            Assert.True(_f.Said("указан некорректный Id типа оплаты"));
        }

        [Fact]
        public async Task ManualPaymentIsKeptAndWarnsWhileInvoiceboxOrderIsNotCompleted()
        {
            var order = _f.NewOrder();
            _f.Bill(order);

            // While the Invoicebox order is still 'created', the manual payment is kept but a
            // warning names that status.
            _f.Host.AddPayment(order, _f.Manual, order.ResultSum, _f.Cashier);

            Assert.Single(order.Payments);
            Assert.True(_f.Said($"ВНИМАНИЕ! Статус заказа {order.Number} на сервер Invoicebox 'created'"));
        }

        [Fact]
        public async Task PayWithManualPaymentCancelsOnlyAnUncompletedInvoiceboxOrder()
        {
            var paid = _f.NewOrder();
            var paidInvoice = _f.Bill(paid);
            // Setting the status to completed directly on the server is what separates the two
            // orders; the loop then pays each in full with the manual type.
            _f.Server.GetOrder(paidInvoice.Id).Status = "completed";
            var unpaid = _f.NewOrder();
            var unpaidInvoice = _f.Bill(unpaid);

            foreach (var order in new[] { paid, unpaid })
            {
                _f.Host.AddPayment(order, _f.Manual, order.ResultSum, _f.Cashier);
                _f.Host.Pay(order, _f.Cashier);
            }

            // Both orders leave the local records, but only the uncompleted one is cancelled on
            // the server.
            Assert.Equal(OrderStatus.Closed, paid.Status);
            Assert.Equal("completed", _f.Server.GetOrder(paidInvoice.Id).Status);
            Assert.False(InvoiceboxDb.Contains(paid.Id));
            Assert.Equal("canceled", _f.Server.GetOrder(unpaidInvoice.Id).Status);
            Assert.False(InvoiceboxDb.Contains(unpaid.Id));
            Assert.True(_f.Said($"ВНИМАНИЕ! Статус заказа {unpaid.Number} на сервере Invoicebox 'created'. Заказ будет отменен в Invoicebox."));
        }

        [Fact]
        public async Task ClosingCafeSessionDropsWaitingPayments()
        {
            var order = _f.NewOrder();
            var invoice = _f.Bill(order);
            _f.Host.OpenOrder(order);
            // The order is open on screen when the Invoicebox order is paid on the server, so the
            // payment is expected to wait in OrderService.Cache instead of being added at once.
            await _f.Server.PayAsync(invoice.Id);
            Assert.True(OrderService.Cache.Contains(order.Id));

            // Closing the cafe session must drop the waiting entry, so no payment is added after
            // the screen closes.
            _f.Host.CloseCafeSession();
            _f.Host.CloseScreen();

            Assert.False(OrderService.Cache.Contains(order.Id));
            // Waits 2.5 s so that a payment still added from the plug-in's own threads would show
            // up before the empty check.
            await Task.Delay(2500);
            Assert.Empty(order.Payments);
        }
    }
}
