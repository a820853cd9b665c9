/*
 * Runs the GalnoZo plug-in inside a FrontHost against a local GalnoZoApiServer. It checks what the
 * plug-in does at start, on the menu button, on closed, deleted and cafe-session events, and what
 * its API client returns. Results are read from the server's recorded sessions, menu and photos
 * and from the plug-in's JSON cache files. The static constructor starts one server and points the
 * shared Settings.Default at it before any test runs. Each test instance then gets a fresh host
 * with its own data directory and the same products, payment type and user. The server is shared,
 * so state such as its current session carries from one test to the next; Front disables parallel
 * runs, so tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using GalnoZoApi;
using LormeDor.Front.Plugins.GalnoZo;
using LormeDor.Front.Plugins.GalnoZo.Cache;
using LormeDor.Front.Plugins.GalnoZo.Properties;
using LormeDor.Front.Plugins.GalnoZo.WebApiClient;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Xunit;

namespace LormeDor.Plugins.Tests
{
    public class GalnoZoTests
    {
        // GalnoZoApiClient reads its settings once: one server for all GalnoZo tests.
        private static readonly GalnoZoApiServer Server;

        /// <summary>
        /// xUnit builds this class once per test, and NewHost gives each instance a new temporary
        /// data directory, so the JSON cache files written in one test never reach another.
        /// </summary>
        private readonly FrontHost _host = Front.NewHost();
        /// <summary>
        /// The cheese and sauce modifiers are registered as products on their own and also attached
        /// to the soup by the constructor. That is why the menu test expects each of them twice:
        /// once under the soup and once standalone.
        /// </summary>
        private readonly Product _cheese = new Product { Name = "Сыр", Type = ProductType.Modifier, Price = 30 };
        private readonly Product _sauce = new Product { Name = "Соус", Type = ProductType.Modifier, Price = 20 };
        private readonly Product _soup = new Product { Name = "Суп", Type = ProductType.Goods, Price = 200 };
        private readonly Product _tea = new Product { Name = "Чай", Type = ProductType.Goods, Price = 50 };
        /// <summary>
        /// The Dish and Service products are in the host but absent from every expected menu, so
        /// the upload is expected to leave those types out.
        /// </summary>
        private readonly Product _dish = new Product { Name = "Блюдо-заготовка", Type = ProductType.Dish, Price = 10 };
        private readonly Product _delivery = new Product { Name = "Доставка", Type = ProductType.Service, Price = 100 };
        private readonly OrderType _hall = new OrderType { Name = "Зал", OrderServiceType = OrderServiceTypes.Common };
        private readonly PaymentType _cash = new PaymentType { Name = "Наличные" };
        private readonly User _cashier = new User { Name = "Кассир", Pin = "1111" };

        /// <summary>
        /// Runs once before any GalnoZo test and copies the server's Url and Token into
        /// Settings.Default, so the client, which reads its settings only once, talks to this
        /// server.
        /// </summary>
        static GalnoZoTests()
        {
            Server = GalnoZoApiServer.Start(0, "galnozo-test-token");
            Settings.Default.ApiEndpoint = Server.Url;
            Settings.Default.ApiToken = Server.Token;
        }

        public GalnoZoTests()
        {
            _soup.SimpleModifiers.Add(_cheese);
            _soup.GroupModifiers.Add(new List<Product> { _sauce });
            _host.Products.AddRange(new[] { _cheese, _sauce, _soup, _tea, _dish, _delivery });
            _host.PaymentTypes.Add(_cash);
            _host.Users.Add(_cashier);
        }

        /// <summary>
        /// Opens a session directly on the server, not through the plug-in, to create the stale
        /// session the start test expects to be closed. The token goes into the Authorization
        /// header as is, with no scheme, hence TryAddWithoutValidation. Result and
        /// EnsureSuccessStatusCode fail the test at once if the server refuses.
        /// </summary>
        private static void OpenSessionOnServer()
        {
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", Server.Token);
                http.PostAsync(Server.Url + "api/v4/session/open", new StringContent("{}")).Result.EnsureSuccessStatusCode();
            }
        }

        private void Load()
        {
            // The start goes up to the WPF overlay (GalnoZoOverlay → UiDispatcher), which does not run here.
            Assert.Null(_host.Load<GalnoZoPlugin>());
            // The start test calls Load twice, so this only checks that some log line names
            // WindowsBase, not that the second load added a new one.
            Assert.Contains(_host.Log.Lines, l => l.Contains("WindowsBase"));
        }

        /// <summary>
        /// Pays the whole ResultSum in cash with the cashier and then closes the order; this is the
        /// close path whose effects the closed-order test checks.
        /// </summary>
        private void CloseOrder(Order order)
        {
            _host.AddPayment(order, _cash, order.ResultSum, _cashier);
            _host.Pay(order, _cashier);
        }

        [Fact]
        public void StartClosesTheStaleSessionAndAddsTheMenuButton()
        {
            OpenSessionOnServer();
            // Value throws if the server has no current session, so the test fails here if
            // OpenSessionOnServer did not register one.
            var stale = Server.CurrentSessionId.Value;

            Load();

            // Both checks are needed: the session must no longer be current, and it must also be
            // marked closed on the server rather than just dropped.
            Assert.Null(Server.CurrentSessionId);
            Assert.False(Server.GetSession(stale).IsOpen);
            Assert.Contains("GalnoZo: Выгрузка меню", _host.Buttons);

            // A restart finds no open session: the failed lookup is logged.
            Load();
            Assert.Contains(_host.Log.Lines, l => l.Contains("Got error while checking the open GalnoZo session"));
        }

        [Fact]
        public void MenuButtonUploadsGoodsWithTheirModifiersAndStandaloneModifiers()
        {
            Load();

            _host.PressButton("GalnoZo: Выгрузка меню");

            // Each uploaded item is flattened to Name|IsModifier|ParentId, and both lists are
            // sorted, so upload order does not matter. For example, cheese under the soup gives
            // "Сыр|True|<soup id>", while standalone cheese gives "Сыр|True|" with an empty
            // parent.
            var menu = Server.Menu.Select(i => $"{i.Name}|{i.IsModifier}|{i.ParentId}").OrderBy(s => s);
            var expected = new[]
            {
                $"Суп|False|", $"Сыр|True|{_soup.Id}", $"Соус|True|{_soup.Id}", "Чай|False|", "Сыр|True|", "Соус|True|"
            };
            Assert.Equal(expected.OrderBy(s => s), menu);
        }

        [Fact]
        public void GetCurrentMenuReturnsTheUploadedMenu()
        {
            Load();
            // The menu is posted straight through the client, and Single below requires the server
            // to return only the tea afterwards, with nothing left from the load.
            GalnoZoApiClient.PostCurrentMenu(new List<IProduct> { _tea });

            var menu = GalnoZoApiClient.GetCurrentMenu();

            Assert.True(menu.Success);
            Assert.Equal(_tea.Id, Assert.Single(menu.Data).Id);
        }

        [Fact]
        public void ClosedOrderConfirmsItsItemsAndClosesItsSession()
        {
            Load();
            // The soup (quantity 2) carries cheese as its own modifier. Sauce is added as a
            // separate order-level modifier item, so it is expected to be confirmed with no
            // parent.
            var order = _host.CreateOrder(_hall, new OrderProductItem(_soup, 2, new OrderModifierItem(_cheese, 1)), new OrderProductItem(_tea, 1),
                new OrderModifierItem(_sauce, 1));
            // Creating the order is expected to open a session on the server; its id is read now
            // to look the session up again after the order is closed.
            var sessionId = Server.CurrentSessionId.Value;
            // In confirmed items the cheese's ParentId is the id of this soup order item, unlike
            // the menu, where it is the soup product's id.
            var soupItem = (OrderProductItem)order.Items[0];

            CloseOrder(order);

            var session = Server.GetSession(sessionId);
            Assert.False(session.IsOpen);
            // Quantity is formatted with no decimals, so a quantity of 2 prints as "2" whatever
            // its numeric type.
            var confirmed = session.ConfirmedItems.Select(i => $"{i.Name}|{i.Quantity:0}|{i.IsModifier}|{i.ParentId}");
            Assert.Equal(new[] { "Суп|2|False|", $"Сыр|1|True|{soupItem.Id}", "Чай|1|False|", "Соус|1|True|" }, confirmed);
            var purchases = Path.Combine(_host.DataDirectory, "PurchaseCache.json");
            // The cache files change on the plug-in's own threads, so they are polled with
            // WaitFor: the order id must appear in PurchaseCache and then leave CheckinCache.
            Front.WaitFor(() => File.Exists(purchases) && File.ReadAllText(purchases).Contains(order.Id.ToString()));
            var checkins = Path.Combine(_host.DataDirectory, "CheckinCache.json");
            Front.WaitFor(() => !File.ReadAllText(checkins).Contains(order.Id.ToString()));
        }

        [Fact]
        public void DeletedOrderClosesItsSession()
        {
            Load();
            var order = _host.CreateOrder(_hall, new OrderProductItem(_tea, 1));
            var sessionId = Server.CurrentSessionId.Value;

            // Deleting the order, rather than paying it, must also close its session.
            _host.DeleteOrder(order);

            Assert.False(Server.GetSession(sessionId).IsOpen);
        }

        [Fact]
        public void CafeSessionOpeningDropsCheckinsOfOrdersThatNoLongerExist()
        {
            // The kept order exists on the host before the plug-in loads; the gone id belongs to
            // no order at all.
            var kept = _host.CreateOrder(_hall, new OrderProductItem(_tea, 1));
            var gone = Guid.NewGuid();
            var file = Path.Combine(_host.DataDirectory, "CheckinCache.json");
            // The checkin cache is written before Load so the plug-in finds both entries at start.
            // It is a JSON object keyed by order id, with a SessionId per entry; doubled braces in
            // the interpolated string are literal braces.
            File.WriteAllText(file, $"{{\"{kept.Id}\":{{\"SessionId\":\"{Guid.NewGuid()}\"}},\"{gone}\":{{\"SessionId\":\"{Guid.NewGuid()}\"}}}}");
            Load();

            // Opening the cafe session is expected to do two things checked below: prune checkins
            // whose order is gone, and upload the menu with a progress message.
            _host.OpenCafeSession();

            Front.WaitFor(() => !File.ReadAllText(file).Contains(gone.ToString()));
            Assert.Contains(kept.Id.ToString(), File.ReadAllText(file));
            Assert.Contains(Server.Menu, i => i.Id == _tea.Id);
            Assert.True(_host.ProgressMessages.Has(_host, "GalnoZo: Выгружаем меню"));
        }

        [Fact]
        public void CheckinCacheLoadsBackFromItsFileAfterARestart()
        {
            Load();
            var orderId = Guid.NewGuid();
            var sessionId = Guid.NewGuid();
            // The first cache is disposed before the second is built, modelling a restart; the
            // second must then find the entry both by session id and by order id.
            using (var cache = new OrderCheckinCache("RestartCache"))
            {
                cache.Add(orderId, new OrderCheckin { SessionId = sessionId, PredictPhoto = "photo" });
                // A second Add for an existing order id throws ArgumentException instead of
                // overwriting; Delete of an unknown id throws the same.
                Assert.Throws<ArgumentException>(() => cache.Add(orderId, new OrderCheckin()));
            }

            using (var cache = new OrderCheckinCache("RestartCache"))
            {
                Assert.True(cache.TryGetOrderIdBySessionId(sessionId, out var found));
                Assert.Equal(orderId, found);
                Assert.Equal("photo", cache.GetById(orderId).PredictPhoto);
                Assert.Throws<ArgumentException>(() => cache.Delete(Guid.NewGuid()));
            }
        }

        [Fact]
        public void ServerCameraPhotoAndUploadedPhotosReachThePrediction()
        {
            Load();
            GalnoZoApiClient.PostCurrentMenu(new List<IProduct> { _soup, _tea });
            var sessionId = GalnoZoApiClient.OpenSession().Data.Id;

            // TakePhoto has the server produce the session photo. The prediction must carry that
            // photo as base64 and list the posted menu products in order, soup then tea.
            Assert.True(GalnoZoApiClient.TakePhoto(sessionId).Success);
            var predict = GalnoZoApiClient.PostPredict(sessionId);

            Assert.Equal(Convert.ToBase64String(Server.GetSession(sessionId).Photo), predict.Data.ImageBase64);
            Assert.Equal(new[] { _soup.Id, _tea.Id }, predict.Data.Predictions.Select(p => p.Id));

            var camera = new byte[] { 1, 2, 3, 4 };
            // With an explicit photo, the prediction echoes those bytes, not the server's camera
            // photo.
            var withPhoto = GalnoZoApiClient.PostPredictWithPhoto(sessionId, camera);
            Assert.Equal(Convert.ToBase64String(camera), withPhoto.Data.ImageBase64);

            var last = new byte[] { 9, 8, 7 };
            // PostPhoto replaces the photo stored for the session, so the server then holds the
            // last bytes sent.
            Assert.True(GalnoZoApiClient.PostPhoto(sessionId, last).IsSuccessStatusCode);
            Assert.Equal(last, Server.GetSession(sessionId).Photo);
        }
    }
}
