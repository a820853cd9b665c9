/*
 * Tests the Invoicebox payment plugin end to end through a shared fixture that holds a fake front
 * host, a fake Invoicebox server, a merchant and an external payment type. Tests cover start-up
 * registration, invite and activation codes, bills with a payment QR code and a VAT basket, lost
 * and restored gate connections, payment of invoices through server RPC calls, and status log
 * requests. State lives in the fixture and in static members such as `OrderService.Cache`,
 * `InvoiceboxDb` and the `WebSocketClient` instance. A test that breaks the connection waits for
 * it to come back, so the next test starts connected.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LormeDor.Plugins.Invoicebox;
using LormeDor.Plugins.Invoicebox.DB;
using LormeDor.Plugins.Invoicebox.DTOs;
using LormeDor.Plugins.Invoicebox.Services;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Xunit;

namespace LormeDor.Plugins.Tests
{
    /// <summary>
    /// Every test in this collection gets the same fixture instance, so orders, status reports and
    /// connection state left by one test are visible to the next.
    /// </summary>
    [Collection("Invoicebox")]
    public class InvoiceboxTests
    {
        private readonly InvoiceboxFixture _f;

        public InvoiceboxTests(InvoiceboxFixture fixture) => _f = fixture;

        [Fact]
        public void StartRegistersPaymentSystemAndButtonsConnectsAndSendsStatus()
        {
            Assert.NotNull(_f.Plugin);
            // Exactly one payment processor must be registered, and its key is the one the plugin
            // uses for its payment system.
            Assert.Equal("InvoiceboxPayment", Assert.Single(_f.Host.PaymentProcessors).PaymentSystemKey);
            Assert.Contains("Инвойсбокс: Регистрация в системе", _f.Host.Buttons);
            Assert.Contains("Инвойсбокс: Активация кассы", _f.Host.Buttons);
            Assert.True(_f.Server.IsGateConnected(_f.Merchant.MerchantId));
            // The first status report is the one sent at start-up, so its trigger is
            // "cashRegister" and not an error.
            var status = _f.Server.StatusReports.First();
            Assert.Equal("cashRegister", status.TriggerNote);
            Assert.Equal(_f.External.Id.ToString(), status.ExternalSettings.PaymentTypeId);
            Assert.Contains(status.Logs, l => l.Contains("WebSocketClient instance constructed"));
            Assert.Equal(_f.Merchant.QrDescription, InvoiceboxPlugin.ChequeInfo.DataInvoicebox.Settings.QrDescription);
            // The list must hold this single notification and nothing else, so any extra start-up
            // message fails the test.
            Assert.Equal(new[] { "[notification] Invoicebox: Invoicebox плагин успешно запущен!" }, _f.StartMessages);
        }

        [Fact]
        public void ActivationGivesTokenForIssuedCodeOnlyAndInviteReachesServer()
        {
            ApiClient.Invite(new Registration { Identifier = "second@example.com", Type = "email", PartnerId = "iiko" });
            // The fake server stores each issued code under the identifier it was sent to, which
            // gives the test a code that is known to be valid.
            var code = _f.Server.Invites["second@example.com"];

            var answer = ApiClient.Activation(new Activation { ActivationCode = code, PartnerId = "iiko" });
            // An unissued code gives a null answer rather than an error object.
            var wrong = ApiClient.Activation(new Activation { ActivationCode = "000000-wrong", PartnerId = "iiko" });

            var auth = JsonConvert.DeserializeObject<ActivationResponse>(answer.ToString());
            // The token returned on activation must match the one the server holds for the
            // merchant named in the answer.
            Assert.Equal(_f.Server.FindMerchant(auth.Data.MerchantId).Token, auth.Data.Token);
            Assert.Null(wrong);
        }

        [Fact]
        public void BillOfInvoiceboxOrderCarriesQrWithPaymentLinkAndBasketWithVat()
        {
            // A delivery order worth 520 before discount: tea 100, two soups at 110, steak 120
            // with a 30 sauce modifier, and bread 50.
            var order = _f.Host.CreateOrder(_f.Delivery, new OrderProductItem(_f.Tea, 1), new OrderProductItem(_f.Soup, 2),
                new OrderProductItem(_f.Steak, 1, new OrderModifierItem(_f.Sauce, 1)), new OrderProductItem(_f.Bread, 1));
            order.Discount = 52; // 10 % of 520

            var footer = _f.Host.PrintBill(order).Single().AfterFooter;

            // The invoice is found on the server by `MerchantOrderId`, which is the front order id
            // as a string.
            var invoice = _f.Server.Orders.Values.Single(o => o.MerchantOrderId == order.Id.ToString());
            Assert.Equal(invoice.PaymentUrl, footer.Element("qrcode").Value);
            Assert.Contains("Отсканируйте qr код для оплаты", footer.Value);
            Assert.Contains(_f.Merchant.QrDescription, footer.Value);
            Assert.Equal(468m, invoice.Amount);
            // `Amount` is the unit price after the 10 % discount, while `TotalVatAmount` covers
            // the whole line. Soup is 110 × 0.9 = 99 per unit, or 90 net plus 9 VAT, giving 18 VAT
            // for two units.
            var basket = invoice.BasketItems.Select(b => $"{b.Name} {b.Amount:0.##} {b.AmountWoVat:0.##} {b.TotalVatAmount:0.##} {b.VatCode}");
            Assert.Equal(new[]
            {
                "Чай 90 90 0 RUS_VAT0", "Суп 99 90 18 RUS_VAT10", "Стейк 108 90 18 RUS_VAT20", "Соус 27 22.5 4.5 RUS_VAT20", "Хлеб 45 45 0 VATNONE"
            }, basket);
            // Line totals are 90 + 198 + 108 + 27 + 45 = 468, the discounted order sum. VAT is 18
            // + 18 + 4.5 = 40.5.
            Assert.Equal(invoice.Amount, invoice.BasketItems.Sum(b => b.TotalAmount));
            Assert.Equal(40.5m, invoice.VatAmount);
            // The local database links the front order id to the Invoicebox invoice id.
            Assert.Equal(invoice.Id, InvoiceboxDb.GetInvoiceboxOrderId(order.Id));

            // The settings check at the start failed: the link is printed all the same.
            Assert.NotNull(_f.BillWithoutStartSettings(_f.NewOrder()).Element("qrcode"));
        }

        [Fact]
        public void BillOfOrderOfAnotherTypeIsLeftEmpty()
        {
            // A hall order is not the delivery type, so printing its bill must neither add a
            // footer nor store an invoice.
            var order = _f.NewOrder(_f.Hall);

            var cheque = _f.Host.PrintBill(order).Single();

            Assert.Null(cheque.AfterFooter);
            Assert.False(InvoiceboxDb.Contains(order.Id));
        }

        [Fact]
        public void WithoutTheGateBillCarriesFailedMessageAndConnectionComesBack()
        {
            // The current log length is recorded so that only lines written after this point are
            // searched.
            var from = _f.Host.Log.Lines.Count;
            _f.Server.GateOpen = false;
            Front.WaitFor(() => _f.Host.Log.Lines.Skip(from).Any(l => l.Contains("WS connection failed!")));
            var order = _f.NewOrder();

            var footer = _f.Host.PrintBill(order).Single().AfterFooter;

            // With the gate down, the merchant's failure text takes the place of the QR code, and
            // an "apiConnectionError" status is reported.
            Assert.Null(footer.Element("qrcode"));
            Assert.Contains(_f.Merchant.FailedMessage, footer.Value);
            Assert.Equal("apiConnectionError", _f.Server.StatusReports.Last().TriggerNote);

            // The settings check at the start failed: the bill is printed, with no order error sent.
            Assert.NotNull(_f.BillWithoutStartSettings(_f.NewOrder()));
            // The last report is unchanged, so the bill printed after the failed start-up check
            // sent no new report.
            Assert.Equal("apiConnectionError", _f.Server.StatusReports.Last().TriggerNote);
            // Reopening the gate and waiting for "Connection restored!" leaves the connection up
            // for later tests.
            _f.Server.GateOpen = true;
            Front.WaitFor(() => _f.Host.Log.Lines.Skip(from).Any(l => l.Contains("Connection restored!")));
        }

        [Fact]
        public async Task PaidLinkClosesOrderWithExternalPayment()
        {
            var order = _f.NewOrder();
            var invoice = _f.Bill(order);
            // A "canceled" update is accepted with "success" but must add no payment.
            var notPaid = new { amount = order.ResultSum, status = "canceled", merchantOrderId = order.Id.ToString() };
            Assert.Contains("\"status\":\"success\"", await _f.Server.SendRpcAsync(_f.Merchant.MerchantId, "updateOrder", notPaid));
            Assert.Empty(order.Payments);

            // Paying the invoice closes the order with one payment of the external type for the
            // full `ResultSum`.
            var answer = await _f.Server.PayAsync(invoice.Id);

            Assert.Contains("\"status\":\"success\"", answer);
            Assert.Equal(OrderStatus.Closed, order.Status);
            var payment = Assert.Single(order.Payments);
            Assert.Equal(_f.External.Id, payment.Type.Id);
            Assert.Equal(order.ResultSum, payment.Sum);
        }

        [Fact]
        public async Task PaymentForOrderOnEditScreenWaitsForTheTimer()
        {
            var order = _f.NewOrder();
            var invoice = _f.Bill(order);
            // With the order open on the edit screen, the payment is accepted but kept in
            // `OrderService.Cache` rather than applied at once.
            _f.Host.OpenOrder(order);

            Assert.Contains("\"status\":\"success\"", await _f.Server.PayAsync(invoice.Id));
            Assert.True(OrderService.Cache.Contains(order.Id));
            Assert.Empty(order.Payments);

            _f.Host.CloseScreen();

            // After the screen closes, a timer applies the cached payment, closes the order and
            // then removes it from the cache.
            Front.WaitFor(() => order.Status == OrderStatus.Closed);
            Assert.Equal(_f.External.Id, Assert.Single(order.Payments).Type.Id);
            Front.WaitFor(() => !OrderService.Cache.Contains(order.Id));
        }

        [Fact]
        public async Task PaymentForDeletedOrderAnswersOrderNotFound()
        {
            var order = _f.NewOrder();
            var invoice = _f.Bill(order);
            _f.Host.DeleteOrder(order);

            // Paying for an invoice whose order was deleted gets an "order_not_found" answer.
            Assert.Contains("order_not_found", await _f.Server.PayAsync(invoice.Id));
        }

        [Fact]
        public async Task GetStatusSendsRequestedNumberOfLogLines()
        {
            var answer = await _f.Server.SendRpcAsync(_f.Merchant.MerchantId, "getStatus", new { logQuantity = 5 });

            Assert.Contains("\"status\":\"success\"", answer);
            // The status report holds exactly as many log lines as `logQuantity` asks for.
            Assert.Equal(5, _f.Server.StatusReports.Last().Logs.Count);
        }

        [Fact]
        public void DisconnectedGateStaysClosedUntilTheNextStart()
        {
            // An explicit `Disconnect` turns off automatic reconnection, so the gate stays closed
            // through the periodic checks until `StartWs` runs again.
            WebSocketClient.GetInstance().Disconnect();
            Front.WaitFor(() => !_f.Server.IsGateConnected(_f.Merchant.MerchantId));
            System.Threading.Thread.Sleep(4000); // two connection checks (TimeWebSocketSecond = 2)
            Assert.False(_f.Server.IsGateConnected(_f.Merchant.MerchantId));

            InvoiceboxPlugin.StartWs();

            Front.WaitFor(() => _f.Server.IsGateConnected(_f.Merchant.MerchantId));
        }

        [Fact]
        public async Task ConnectionCheckReconnectsAfterServerRestart()
        {
            var from = _f.Host.Log.Lines.Count;

            // After a server restart the periodic check must reconnect by itself, so this wait is
            // given the longer limit of 15. A paid invoice then proves the new link carries RPC
            // calls.
            _f.Server.Restart();

            Front.WaitFor(() => _f.Host.Log.Lines.Skip(from).Any(l => l.Contains("Connection restored!")), 15);
            Assert.True(_f.Server.IsGateConnected(_f.Merchant.MerchantId));
            var order = _f.NewOrder();
            Assert.Contains("success", await _f.Server.PayAsync(_f.Bill(order).Id));
        }
    }
}
