// The host's part, as iikoFront would do it: sets up a small terminal in the stand-in front host, points the
// plug-in at the stand-in servers on this machine, loads the plug-in named on the command line and prints what it did.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using GalnoZoApi;
using InvoiceboxApi;
using LormeDor.Front.Plugins.GalnoZo;
using LormeDor.Plugins.Invoicebox;
using LormeDor.Plugins.Invoicebox.DTOs;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using GalnoZoSettings = LormeDor.Front.Plugins.GalnoZo.Properties.Settings;
using InvoiceboxSettings = LormeDor.Plugins.Invoicebox.Properties.AppSettings;

namespace LormeDor.Plugins.Example
{
    public static class Program
    {
        /// <summary>
        /// Every order this example creates uses this order type.
        /// </summary>
        private static readonly OrderType Invoicebox = new OrderType { Name = "invoicebox", OrderServiceType = OrderServiceTypes.DeliveryByCourier };
        /// <summary>
        /// The Id of this type is passed to the plug-in as ExternalPaymentId, and the Id of Manual
        /// as ManualPaymentId.
        /// </summary>
        private static readonly PaymentType External = new PaymentType { Name = "Invoicebox", CanBeExternalProcessed = true };
        private static readonly PaymentType Manual = new PaymentType { Name = "Invoicebox вручную", PaymentSystemKey = "InvoiceboxPayment" };
        /// <summary>
        /// This PIN becomes InvoiceUserPin in the Invoicebox settings.
        /// </summary>
        private static readonly User Cashier = new User { Name = "Кассир", Pin = "4321", Roles = { new Role { Name = "ADMINVOICE" } } };
        /// <summary>
        /// Cheese is a modifier, and Soup lists it as a simple modifier. Order 501 uses it on the
        /// soup.
        /// </summary>
        private static readonly Product Cheese = new Product { Name = "Сыр", Type = ProductType.Modifier, Price = 30, TaxPercent = 20 };
        private static readonly Product Soup = new Product { Name = "Суп", Type = ProductType.Goods, Price = 250, TaxPercent = 10, SimpleModifiers = { Cheese } };
        private static readonly Product Tea = new Product { Name = "Чай", Type = ProductType.Goods, Price = 90, TaxPercent = 20 };

        public static int Main(string[] args)
        {
            // A new GUID folder per run means no Auth.json from an earlier run is present, so the
            // first Invoicebox load always starts with the cash desk not yet activated.
            var host = new FrontHost(Path.Combine(Path.GetTempPath(), "lormedor-example", Guid.NewGuid().ToString()));
            host.OrderTypes.Add(Invoicebox);
            host.PaymentTypes.AddRange(new[] { External, Manual });
            host.Users.Add(Cashier);
            host.Products.AddRange(new[] { Cheese, Soup, Tea });
            Console.WriteLine($"Terminal data folder: {host.DataDirectory}");

            // With no arguments FirstOrDefault gives null, which falls to the usage text and exit
            // code 1.
            switch (args.FirstOrDefault())
            {
                case "galnozo":
                    RunGalnoZo(host);
                    return 0;
                case "invoicebox":
                    RunInvoicebox(host);
                    return 0;
                default:
                    Console.WriteLine("usage: dotnet run --project examples/LormeDor.Plugins.Example -- galnozo|invoicebox");
                    return 1;
            }
        }

        private static void RunGalnoZo(FrontHost host)
        {
            // Port 0 lets the server pick a free port. Every request must send "example-token" as
            // its Authorization header.
            using (var server = GalnoZoApiServer.Start(0, "example-token"))
            {
                // These settings are written before Load, so they are in place when the plug-in
                // starts.
                GalnoZoSettings.Default.ApiEndpoint = server.Url;
                GalnoZoSettings.Default.ApiToken = server.Token;
                using (var http = new HttpClient())
                {
                    // A session left open on the server, as after a crash of the front.
                    http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", server.Token);
                    // The server ignores this body. A wrong token gives 401, and
                    // EnsureSuccessStatusCode then throws.
                    http.PostAsync(server.Url + "api/v4/session/open", new StringContent("{}")).Result.EnsureSuccessStatusCode();
                }
                // CurrentSessionId is the last session still open, and one was just opened, so
                // .Value does not throw here.
                var stale = server.CurrentSessionId.Value;
                Console.WriteLine($"GalnoZo server {server.Url}: stale open session {stale}");

                var plugin = host.Load<GalnoZoPlugin>();

                // GetSession returns a copy, so this shows the session's state at this moment.
                Console.WriteLine($"Stale session open after the start: {server.GetSession(stale).IsOpen}");
                Console.WriteLine($"Buttons: {string.Join(", ", host.Buttons)}");
                // Only the first line of each matching entry is printed, so multi-line entries
                // show as one line.
                Print("Log", host.Log.Lines.Where(l => l.Contains("OrderCheckinCache") || l.Contains("Observer") || l.Contains("not loaded"))
                    .Select(l => l.Split('\n')[0]));
                // Load can give null, and this message tells that case apart.
                Console.WriteLine(plugin == null
                    ? "The start stopped at the WPF overlay (GalnoZoOverlay → UiDispatcher): WPF does not run on this machine."
                    : "GalnoZo plug-in started.");

                host.PressButton("GalnoZo: Выгрузка меню");
                // An item with a ParentId is printed as a modifier of that parent.
                Print("Menu on the server after the button", server.Menu.Select(i => $"{i.Name}{(i.ParentId == null ? "" : " (модификатор " + i.ParentId + ")")}"));
            }
        }

        private static void RunInvoicebox(FrontHost host)
        {
            using (var server = InvoiceboxServer.Start())
            {
                InvoiceboxSettings.Default.Url = server.Url;
                InvoiceboxSettings.Default.WS = server.Gate;
                InvoiceboxSettings.Default.InvoiceUserPin = Cashier.Pin;
                InvoiceboxSettings.Default.ExternalPaymentId = External.Id;
                InvoiceboxSettings.Default.ManualPaymentId = Manual.Id;
                Console.WriteLine($"Invoicebox server: REST {server.Url}, gate {server.Gate}");

                Console.WriteLine("-- Start before the cash desk is activated");
                // This first load runs without Auth.json, so its errors and buttons show the
                // unactivated state.
                var plugin = host.Load<InvoiceboxPlugin>();
                Print("Log errors", host.Log.Lines.Where(l => l.Contains("[ERROR]")).Select(l => l.Split('\n')[0]));
                Console.WriteLine($"Buttons: {string.Join(", ", host.Buttons)}");

                Console.WriteLine("-- Registration and activation (what the buttons' windows send)");
                ApiClient.Invite(new Registration { Identifier = "cafe@example.com", Type = "email", PartnerId = "iiko" });
                var code = server.Invites["cafe@example.com"];
                var response = ApiClient.Activation(new Activation { ActivationCode = code, PartnerId = "iiko" });
                // The activation response becomes Auth.json in the terminal's data folder, which
                // is what the reload at 498 starts with.
                File.WriteAllText(Path.Combine(host.DataDirectory, "Auth.json"), response.ToString());
                Console.WriteLine($"Activation code {code} → Auth.json {response}");

                Console.WriteLine("-- Restart of the front with the cash desk activated (takes ~10 s)");
                // Unload then Load stands for a restart of the front, so the plug-in starts again
                // with Auth.json present.
                host.Unload();
                plugin = host.Load<InvoiceboxPlugin>();
                Print("Messages", host.Snapshot(host.Messages));

                var order = host.CreateOrder(Invoicebox, new OrderProductItem(Soup, 2, new OrderModifierItem(Cheese, 1)), new OrderProductItem(Tea, 1));
                // Single throws unless printing the bill gave exactly one document.
                var bill = host.PrintBill(order).Single();
                Console.WriteLine($"-- Bill of order {order.Number} ({order.ResultSum} ₽), after the footer:");
                Console.WriteLine(bill.AfterFooter);
                // Single also fails unless exactly one Invoicebox order carries this front order's
                // Id.
                var invoiceOrder = server.Orders.Values.Single(o => o.MerchantOrderId == order.Id.ToString());
                Print($"Invoicebox order {invoiceOrder.Id}: {invoiceOrder.Status}, basket",
                    invoiceOrder.BasketItems.Select(b => $"{b.Name} x{b.Quantity:0.##} {b.Amount:0.##} ₽, {b.VatCode}, НДС {b.TotalVatAmount:0.##}"));

                Console.WriteLine("-- The customer pays the link");
                // .Result blocks until the server's simulated payment returns, so the order's
                // status and payments below come after it.
                Console.WriteLine($"Gate answer: {server.PayAsync(invoiceOrder.Id).Result}");
                Console.WriteLine($"Order {order.Number}: {order.Status}, payments: " +
                                  string.Join(", ", order.Payments.Select(p => $"{p.Type.Name} {p.Sum} ₽")));

                Console.WriteLine("-- The bill of another order is cancelled");
                var cancelled = host.CreateOrder(Invoicebox, new OrderProductItem(Tea, 2));
                host.PrintBill(cancelled);
                host.CancelBill(cancelled);
                // The cancelled bill's Invoicebox order is found the same way as at 505, so that
                // its status can be printed after the cancellation.
                var cancelledInvoice = server.Orders.Values.Single(o => o.MerchantOrderId == cancelled.Id.ToString());
                Console.WriteLine($"Invoicebox order {cancelledInvoice.Id}: {cancelledInvoice.Status}");
                Print("Messages", host.Snapshot(host.Messages).Skip(1));
                // The plug-in is unloaded inside the using block, so it stops while the server is
                // still running.
                host.Unload();
            }
        }

        /// <summary>
        /// Prints the title, then each line indented by two spaces. An empty sequence prints only
        /// the title.
        /// </summary>
        private static void Print(string title, System.Collections.Generic.IEnumerable<string> lines)
        {
            Console.WriteLine($"{title}:");
            foreach (var line in lines)
                Console.WriteLine($"  {line}");
        }
    }
}
