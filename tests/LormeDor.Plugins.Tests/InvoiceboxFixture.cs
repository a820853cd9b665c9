/*
 * Builds the shared state every test in the Invoicebox collection uses: a local InvoiceboxServer,
 * a FrontHost with fixed order types, payment types, users and products, and one loaded
 * InvoiceboxPlugin. The constructor first writes the server addresses and the user and
 * payment-type settings into AppSettings. It then registers and activates a cash desk against the
 * server and saves the answer to Auth.json. Only after that does it load the plug-in, so the
 * plug-in starts already activated. xUnit creates the fixture once for the collection and disposes
 * it after the last test, which unloads the plug-in before stopping the server.
 */
using System;
using System.IO;
using System.Linq;
using InvoiceboxApi;
using LormeDor.Plugins.Invoicebox;
using LormeDor.Plugins.Invoicebox.DTOs;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Order = Resto.Front.Api.Host.Order;
using Xunit;
using Settings = LormeDor.Plugins.Invoicebox.Properties.AppSettings;

namespace LormeDor.Plugins.Tests
{
    /// <summary>
    /// InvoiceboxPlugin keeps static state (its fields, InvoiceboxDb, the WebSocketClient singleton):
    /// one activated cash desk and one loaded plug-in for all Invoicebox tests.
    /// </summary>
    public class InvoiceboxFixture : IDisposable
    {
        public const string Email = "cafe@example.com";
        public readonly InvoiceboxServer Server = InvoiceboxServer.Start();
        public readonly FrontHost Host = Front.NewHost();
        public readonly OrderType Delivery = new OrderType { Name = "invoicebox", OrderServiceType = OrderServiceTypes.DeliveryByCourier };
        public readonly OrderType Hall = new OrderType { Name = "Зал", OrderServiceType = OrderServiceTypes.Common };
        /// <summary>
        /// Manual and OtherManual share the InvoiceboxPayment key, but only Manual's id becomes
        /// ManualPaymentId; the rules tests use this to check that a manual payment of the wrong
        /// type is refused.
        /// </summary>
        public readonly PaymentType External = new PaymentType { Name = "Invoicebox", CanBeExternalProcessed = true };
        public readonly PaymentType Manual = new PaymentType { Name = "Invoicebox вручную", PaymentSystemKey = "InvoiceboxPayment" };
        public readonly PaymentType OtherManual = new PaymentType { Name = "Сертификат", PaymentSystemKey = "InvoiceboxPayment" };
        public readonly PaymentType Cash = new PaymentType { Name = "Наличные" };
        /// <summary>
        /// Only the cashier has the ADMINVOICE role, and its pin is set as InvoiceUserPin; the
        /// waiter has no role and is expected to be refused manual payments.
        /// </summary>
        public readonly User Cashier = new User { Name = "Кассир", Pin = "4321", Roles = { new Role { Name = "ADMINVOICE" } } };
        public readonly User Waiter = new User { Name = "Официант", Pin = "1111" };
        /// <summary>
        /// Tea, Soup and Steak cover tax rates of 0, 10 and 20 percent; Bread sets none.
        /// </summary>
        public readonly Product Tea = new Product { Name = "Чай", Price = 100, TaxPercent = 0 };
        public readonly Product Soup = new Product { Name = "Суп", Price = 110, TaxPercent = 10 };
        public readonly Product Steak = new Product { Name = "Стейк", Price = 120, TaxPercent = 20 };
        public readonly Product Bread = new Product { Name = "Хлеб", Price = 50 };
        public readonly Product Sauce = new Product { Name = "Соус", Type = ProductType.Modifier, Price = 30, TaxPercent = 20 };
        public readonly InvoiceboxPlugin Plugin;
        public readonly Merchant Merchant;
        /// <summary>
        /// A snapshot of the messages shown while the plug-in started, taken at once so later
        /// messages do not change it.
        /// </summary>
        public readonly System.Collections.Generic.List<string> StartMessages;

        public InvoiceboxFixture()
        {
            Settings.Default.Url = Server.Url;
            Settings.Default.WS = Server.Gate;
            Settings.Default.InvoiceUserPin = Cashier.Pin;
            Settings.Default.ExternalPaymentId = External.Id;
            Settings.Default.ManualPaymentId = Manual.Id;
            Settings.Default.TimeWebSocketSecond = 2;
            Host.OrderTypes.AddRange(new[] { Delivery, Hall });
            Host.PaymentTypes.AddRange(new[] { External, Manual, OtherManual, Cash });
            Host.Users.AddRange(new[] { Cashier, Waiter });
            Host.Products.AddRange(new[] { Tea, Soup, Steak, Bread, Sauce });

            // What the registration and activation windows send; ActivationWpf writes the answer to Auth.json.
            ApiClient.Invite(new Registration { Identifier = Email, Type = "email", PartnerId = "iiko" });
            // Invites maps the identifier to the code the server issued. The activation answer is
            // written to the host's data directory before Load, so the plug-in finds it at start.
            var answer = ApiClient.Activation(new Activation { ActivationCode = Server.Invites[Email], PartnerId = "iiko" });
            File.WriteAllText(Path.Combine(Host.DataDirectory, "Auth.json"), answer.ToString());
            // Single throws unless activation left exactly one merchant on the server.
            Merchant = Server.Merchants.Single();

            Plugin = Host.Load<InvoiceboxPlugin>();
            StartMessages = Host.Snapshot(Host.Messages);
        }

        /// <summary>
        /// Each call makes a new order, so tests share the host but not orders; by default the
        /// order has the Delivery type.
        /// </summary>
        public Order NewOrder(OrderType type = null) =>
            Host.CreateOrder(type ?? Delivery, new OrderProductItem(Tea, 1), new OrderProductItem(Soup, 2));

        /// <summary>The bill with the payment link; the Invoicebox order it created.</summary>
        public InvoiceOrder Bill(Order order)
        {
            Host.PrintBill(order);
            // An order billed more than once can match several Invoicebox orders, so Last picks
            // the last matching one.
            return Server.Orders.Values.Last(o => o.MerchantOrderId == order.Id.ToString());
        }

        /// <summary>The bill's footer as printed when the settings check at the start failed (no ChequeInfo).</summary>
        public System.Xml.Linq.XElement BillWithoutStartSettings(Order order)
        {
            // ChequeInfo is static and shared by every test, so it is cleared only for this print
            // and restored in finally even if printing throws.
            var settings = InvoiceboxPlugin.ChequeInfo;
            InvoiceboxPlugin.ChequeInfo = null;
            try
            {
                return Host.PrintBill(order).Single().AfterFooter;
            }
            finally
            {
                InvoiceboxPlugin.ChequeInfo = settings;
            }
        }

        /// <summary>
        /// Searches every message the host has shown since the fixture started, so callers include
        /// the order number to avoid matching another test's message.
        /// </summary>
        public bool Said(string text) => Host.Messages.Has(Host, text);

        public void Dispose()
        {
            Host.Unload();
            Server.Dispose();
        }
    }

    /// <summary>
    /// Binds the fixture to the "Invoicebox" collection name, so every class marked with that
    /// collection shares one fixture instance.
    /// </summary>
    [CollectionDefinition("Invoicebox")]
    public class InvoiceboxCollection : ICollectionFixture<InvoiceboxFixture>
    {
    }
}
