// Stand-in of the Invoicebox payment service (which cannot be had here) for the Invoicebox iikoFront plug-in.
// REST on http://127.0.0.1:<httpPort>/v3/..., JSON-RPC gate on wss://127.0.0.1:<httpsPort>/v3/gate/rpc?token=...

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace InvoiceboxApi
{
    /// <summary>
    /// Hosts Kestrel on loopback, with REST over HTTP and a JSON-RPC WebSocket gate over HTTPS
    /// using a self-signed certificate. An invite issues a six-digit code, and activation trades
    /// that code for a merchant with a random bearer token. That token then authorizes status
    /// reports and creating, filtering and cancelling orders. A plug-in opens the gate with the
    /// token; SendRpcAsync, also used by PayAsync, writes a request and waits until ReceiveLoop
    /// matches its id or RpcTimeout passes. State sits under _sync, each gate's pending calls sit
    /// under their own lock, and created orders turn expired lazily when touched.
    /// </summary>
    public sealed class InvoiceboxServer : IDisposable
    {
        private static readonly JsonSerializerSettings OutSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        private static readonly JsonSerializerSettings InSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Decimal
        };

        private readonly object _sync = new object();
        private readonly Dictionary<string, string> _invites = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _openCodes = new Dictionary<string, string>();
        private readonly List<Merchant> _merchants = new List<Merchant>();
        private readonly Dictionary<string, InvoiceOrder> _orders = new Dictionary<string, InvoiceOrder>();
        private readonly List<StatusReport> _statusReports = new List<StatusReport>();
        private readonly List<RpcAnswer> _rpcAnswers = new List<RpcAnswer>();
        private readonly Dictionary<string, GateConnection> _gates = new Dictionary<string, GateConnection>();
        private WebApplication _app;
        private int _rpcId;
        private volatile bool _gateOpen = true;

        private InvoiceboxServer(int httpPort, int httpsPort)
        {
            HttpPort = httpPort;
            HttpsPort = httpsPort;
            Certificate = CreateCertificate();
        }

        /// <summary>Human readable event lines (activation codes, orders, payments...).</summary>
        public event Action<string> Log;

        public int HttpPort { get; private set; }

        public int HttpsPort { get; private set; }

        /// <summary>http://127.0.0.1:&lt;httpPort&gt; — the plug-in's Url setting.</summary>
        public string Url => "http://127.0.0.1:" + HttpPort;

        /// <summary>127.0.0.1:&lt;httpsPort&gt; — the plug-in's WS setting.</summary>
        public string Gate => "127.0.0.1:" + HttpsPort;

        /// <summary>Self-signed certificate of the gate (SAN 127.0.0.1, localhost).</summary>
        public X509Certificate2 Certificate { get; }

        public bool IsRunning => _app != null;

        /// <summary>False: the gate is down (sockets dropped, upgrades refused) while REST goes on.</summary>
        public bool GateOpen
        {
            get => _gateOpen;
            set
            {
                _gateOpen = value;
                if (!value)
                {
                    DropGates();
                }
            }
        }

        /// <summary>How long PayAsync / SendRpcAsync wait for the plug-in's answer.</summary>
        public TimeSpan RpcTimeout { get; set; } = TimeSpan.FromSeconds(15);

        /// <summary>E-mail → last activation code issued for it.</summary>
        public IReadOnlyDictionary<string, string> Invites
        {
            get { lock (_sync) return new Dictionary<string, string>(_invites); }
        }

        public IReadOnlyList<Merchant> Merchants
        {
            get { lock (_sync) return _merchants.ToList(); }
        }

        /// <summary>Invoicebox order id → order.</summary>
        public IReadOnlyDictionary<string, InvoiceOrder> Orders
        {
            get
            {
                lock (_sync)
                {
                    foreach (var order in _orders.Values)
                    {
                        Refresh(order);
                    }
                    return new Dictionary<string, InvoiceOrder>(_orders);
                }
            }
        }

        public IReadOnlyList<StatusReport> StatusReports
        {
            get { lock (_sync) return _statusReports.ToList(); }
        }

        public IReadOnlyList<RpcAnswer> RpcAnswers
        {
            get { lock (_sync) return _rpcAnswers.ToList(); }
        }

        public static InvoiceboxServer Start(int httpPort = 0, int httpsPort = 0)
        {
            var server = new InvoiceboxServer(httpPort, httpsPort);
            server.StartHost();
            return server;
        }

        public Merchant FindMerchant(string merchantId)
        {
            lock (_sync) return _merchants.FirstOrDefault(m => m.MerchantId == merchantId);
        }

        public InvoiceOrder GetOrder(string orderId)
        {
            lock (_sync)
            {
                if (orderId == null || !_orders.TryGetValue(orderId, out var order))
                {
                    return null;
                }
                Refresh(order);
                return order;
            }
        }

        public bool IsGateConnected(string merchantId)
        {
            lock (_sync) return merchantId != null && _gates.ContainsKey(merchantId);
        }

        /// <summary>
        /// The customer pays the order: it becomes completed, updateOrder is sent over the gate
        /// and the plug-in's answer is returned. Throws InvoiceboxException (404, 409, 503, 504).
        /// </summary>
        public async Task<string> PayAsync(string orderId)
        {
            InvoiceOrder order;
            lock (_sync)
            {
                if (orderId == null || !_orders.TryGetValue(orderId, out order))
                {
                    throw new InvoiceboxException(404, "order_not_found", "Order " + orderId + " not found");
                }
                Refresh(order);
                if (order.Status != "created" && order.Status != "completed")
                {
                    throw new InvoiceboxException(409, "order_not_payable", "Order " + orderId + " is " + order.Status);
                }
                order.Status = "completed";
            }
            Write("order " + order.Id + " paid (" + order.Amount.ToString(CultureInfo.InvariantCulture) + ")");
            var parameters = new JObject
            {
                ["amount"] = order.Amount,
                ["status"] = "completed",
                ["merchantOrderId"] = order.MerchantOrderId
            };
            return await SendRpcAsync(order.MerchantId, "updateOrder", parameters);
        }

        /// <summary>
        /// Sends a JSON-RPC request to the plug-in connected with the merchant's token and returns its answer.
        /// Throws InvoiceboxException 503 (no gate / dropped) or 504 (no answer in RpcTimeout).
        /// </summary>
        public async Task<string> SendRpcAsync(string merchantId, string method, object parameters)
        {
            GateConnection gate;
            string id;
            lock (_sync)
            {
                if (merchantId == null || !_gates.TryGetValue(merchantId, out gate))
                {
                    throw new InvoiceboxException(503, "gate_not_connected", "The plug-in of merchant " + merchantId + " is not connected to the gate");
                }
                id = (++_rpcId).ToString(CultureInfo.InvariantCulture);
            }

            var request = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["method"] = method
            };
            if (parameters != null)
            {
                request["params"] = parameters as JToken ?? JToken.FromObject(parameters);
            }
            var text = request.ToString(Formatting.None);
            var pending = new PendingRpc(id, method, text);
            lock (gate.Pending)
            {
                gate.Pending[id] = pending;
            }

            try
            {
                await gate.SendLock.WaitAsync();
                try
                {
                    await gate.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                finally
                {
                    gate.SendLock.Release();
                }
            }
            catch (Exception e)
            {
                RemovePending(gate, id);
                throw new InvoiceboxException(503, "gate_send_failed", "Sending " + method + " failed: " + e.Message);
            }
            Write("gate → " + merchantId + ": " + text);

            var done = await Task.WhenAny(pending.Answer.Task, Task.Delay(RpcTimeout));
            if (done != pending.Answer.Task)
            {
                RemovePending(gate, id);
                throw new InvoiceboxException(504, "gate_timeout", "No answer to " + method + " (id " + id + ") within " + RpcTimeout.TotalSeconds + " s");
            }
            return await pending.Answer.Task;
        }

        /// <summary>Stops the web host; state is kept, gate sockets are dropped.</summary>
        public void Stop()
        {
            var app = _app;
            if (app == null)
            {
                return;
            }
            _app = null;
            DropGates();

            Task.Run(async () =>
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    await app.StopAsync(cts.Token);
                }
                await app.DisposeAsync();
            }).GetAwaiter().GetResult();
        }

        private void DropGates()
        {
            List<GateConnection> gates;
            lock (_sync)
            {
                gates = _gates.Values.ToList();
                _gates.Clear();
            }
            foreach (var gate in gates)
            {
                gate.Socket.Abort();
                FailPending(gate);
            }
        }

        /// <summary>Stops and starts the web host again on the same ports, keeping all state.</summary>
        public void Restart()
        {
            Stop();
            StartHost();
        }

        public void Dispose()
        {
            Stop();
            Certificate.Dispose();
        }

        private void StartHost()
        {
            if (_app != null)
            {
                return;
            }

            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.Logging.AddConsole();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            // no console lifetime: the host must not take over Ctrl+C / SIGTERM of the process (tests, Program)
            builder.Services.AddSingleton<IHostLifetime, NoSignalLifetime>();
            builder.WebHost.ConfigureKestrel(options =>
            {
                options.Listen(IPAddress.Loopback, HttpPort);
                options.Listen(IPAddress.Loopback, HttpsPort, listen => listen.UseHttps(Certificate));
            });

            var app = builder.Build();
            app.UseWebSockets();
            app.MapPost("/v3/notification/api/invite", (RequestDelegate)Invite);
            app.MapPost("/v3/security/api/api-user-group/activation", (RequestDelegate)Activation);
            app.MapPost("/v3/security/api/application/status", (RequestDelegate)Status);
            app.MapPost("/v3/billing/api/order/order", (RequestDelegate)CreateOrder);
            app.MapGet("/v3/filter/api/order/order", (RequestDelegate)FilterOrders);
            app.MapDelete("/v3/billing/api/order/order/{id}", (RequestDelegate)CancelOrder);
            app.MapPost("/pay/{id}", (RequestDelegate)Pay);
            app.Map("/v3/gate/rpc", (RequestDelegate)GateRpc);

            Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();

            var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
            foreach (var address in addresses)
            {
                var uri = new Uri(address);
                if (uri.Scheme == "https")
                {
                    HttpsPort = uri.Port;
                }
                else
                {
                    HttpPort = uri.Port;
                }
            }
            _app = app;
        }

        // ---------- REST ----------

        private async Task Invite(HttpContext context)
        {
            var body = await ReadBody(context);
            var identifier = (string)body?["identifier"];
            if (string.IsNullOrWhiteSpace(identifier))
            {
                await Error(context, 400, "validation_error", "identifier is required");
                return;
            }

            string code;
            lock (_sync)
            {
                do
                {
                    code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(CultureInfo.InvariantCulture);
                }
                while (_openCodes.ContainsKey(code));
                _openCodes[code] = identifier;
                _invites[identifier] = code;
            }
            Write("activation code for " + identifier + ": " + code);
            await Json(context, 200, new { data = new { status = "sent" } });
        }

        private async Task Activation(HttpContext context)
        {
            var body = await ReadBody(context);
            var code = (string)body?["activationCode"];
            Merchant merchant;
            lock (_sync)
            {
                if (code == null || !_openCodes.TryGetValue(code, out var email))
                {
                    merchant = null;
                }
                else
                {
                    _openCodes.Remove(code);
                    merchant = new Merchant
                    {
                        MerchantId = Guid.NewGuid().ToString(),
                        Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
                        Email = email
                    };
                    _merchants.Add(merchant);
                }
            }
            if (merchant == null)
            {
                await Error(context, 404, "activation_code_not_found", "Activation code not found");
                return;
            }
            Write("merchant " + merchant.MerchantId + " activated for " + merchant.Email + ", token " + merchant.Token);
            await Json(context, 200, new { data = new { token = merchant.Token, merchantId = merchant.MerchantId } });
        }

        private async Task Status(HttpContext context)
        {
            var request = await ReadAuthorized(context);
            if (request == null)
            {
                return;
            }
            var (merchant, body, raw) = request.Value;

            var report = body.ToObject<StatusReport>(JsonSerializer.Create(InSettings));
            report.TokenMerchantId = merchant.MerchantId;
            report.RawJson = raw;
            report.ReceivedAt = DateTime.Now;
            report.Logs = report.Logs ?? new List<string>();
            string qrDescription;
            string failedMessage;
            lock (_sync)
            {
                _statusReports.Add(report);
                qrDescription = merchant.QrDescription;
                failedMessage = merchant.FailedMessage;
            }
            Write("status from " + merchant.MerchantId + " (" + report.TriggerNote + ", " + report.Logs.Count + " log lines)");
            await Json(context, 200, new { data = new { settings = new { qrDescription, failedMessage } } });
        }

        private async Task CreateOrder(HttpContext context)
        {
            var request = await ReadAuthorized(context);
            if (request == null)
            {
                return;
            }
            var (merchant, body, raw) = request.Value;

            var order = body.ToObject<InvoiceOrder>(JsonSerializer.Create(InSettings));
            if (order.MerchantId != null && order.MerchantId != merchant.MerchantId)
            {
                await Error(context, 403, "merchant_mismatch", "merchantId does not match the token");
                return;
            }
            if (string.IsNullOrEmpty(order.MerchantOrderId) || body["amount"] == null)
            {
                await Error(context, 400, "validation_error", "merchantOrderId and amount are required");
                return;
            }
            order.Id = Guid.NewGuid().ToString();
            order.MerchantId = merchant.MerchantId;
            order.Status = "created";
            order.PaymentUrl = Url + "/pay/" + order.Id;
            order.BasketItems = order.BasketItems ?? new List<BasketItem>();
            order.RawJson = raw;
            lock (_sync)
            {
                _orders[order.Id] = order;
            }
            Write("order " + order.Id + " created for " + order.MerchantOrderId + " (" + order.Amount.ToString(CultureInfo.InvariantCulture) + "), pay: curl -X POST " + order.PaymentUrl);
            await Json(context, 200, new { data = OrderJson(order) });
        }

        private async Task FilterOrders(HttpContext context)
        {
            var merchant = Authorize(context);
            if (merchant == null)
            {
                await Unauthorized(context);
                return;
            }
            string id = context.Request.Query["id"];
            string merchantOrderId = context.Request.Query["merchantOrderId"];
            List<object> found;
            lock (_sync)
            {
                found = _orders.Values
                    .Where(o => o.MerchantId == merchant.MerchantId)
                    .Where(o => string.IsNullOrEmpty(id) || o.Id == id)
                    .Where(o => string.IsNullOrEmpty(merchantOrderId) || string.Equals(o.MerchantOrderId, merchantOrderId, StringComparison.OrdinalIgnoreCase))
                    .Select(o =>
                    {
                        Refresh(o);
                        return OrderJson(o);
                    })
                    .ToList();
            }
            await Json(context, 200, new { data = found });
        }

        private async Task CancelOrder(HttpContext context)
        {
            var merchant = Authorize(context);
            if (merchant == null)
            {
                await Unauthorized(context);
                return;
            }
            var id = (string)context.Request.RouteValues["id"];
            InvoiceOrder order;
            lock (_sync)
            {
                if (!_orders.TryGetValue(id, out order) || order.MerchantId != merchant.MerchantId)
                {
                    order = null;
                }
                else
                {
                    Refresh(order);
                    if (order.Status != "completed")
                    {
                        order.Status = "canceled";
                    }
                }
            }
            if (order == null)
            {
                await Error(context, 404, "order_not_found", "Order " + id + " not found");
                return;
            }
            if (order.Status == "completed")
            {
                await Error(context, 409, "order_completed", "Order " + id + " is already paid");
                return;
            }
            Write("order " + order.Id + " canceled");
            await Json(context, 200, new { data = OrderJson(order) });
        }

        private async Task Pay(HttpContext context)
        {
            var id = (string)context.Request.RouteValues["id"];
            try
            {
                var answer = await PayAsync(id);
                context.Response.StatusCode = 200;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(answer);
            }
            catch (InvoiceboxException e)
            {
                await Error(context, e.StatusCode, e.Code, e.Message);
            }
        }

        // ---------- gate ----------

        private async Task GateRpc(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                await Error(context, 400, "websocket_required", "WebSocket upgrade expected");
                return;
            }
            if (!_gateOpen)
            {
                await Error(context, 503, "gate_down", "The gate is down");
                return;
            }
            string token = context.Request.Query["token"];
            Merchant merchant;
            lock (_sync)
            {
                merchant = string.IsNullOrEmpty(token) ? null : _merchants.FirstOrDefault(m => m.Token == token);
            }
            if (merchant == null)
            {
                await Unauthorized(context);
                return;
            }

            var socket = await context.WebSockets.AcceptWebSocketAsync();
            var gate = new GateConnection(merchant.MerchantId, socket);
            GateConnection old;
            lock (_sync)
            {
                _gates.TryGetValue(merchant.MerchantId, out old);
                _gates[merchant.MerchantId] = gate;
            }
            if (old != null)
            {
                old.Socket.Abort();
                FailPending(old);
            }
            Write("gate connected: " + merchant.MerchantId);

            try
            {
                await ReceiveLoop(gate);
            }
            finally
            {
                lock (_sync)
                {
                    if (_gates.TryGetValue(merchant.MerchantId, out var current) && current == gate)
                    {
                        _gates.Remove(merchant.MerchantId);
                    }
                }
                FailPending(gate);
                socket.Dispose();
                Write("gate disconnected: " + merchant.MerchantId);
            }
        }

        private async Task ReceiveLoop(GateConnection gate)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (gate.Socket.State == WebSocketState.Open)
                {
                    var result = await gate.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await gate.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    var text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    OnGateMessage(gate, text, result.MessageType == WebSocketMessageType.Binary);
                }
            }
            catch (WebSocketException)
            {
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void OnGateMessage(GateConnection gate, string text, bool binary)
        {
            string id = null;
            try
            {
                id = JObject.Parse(text)["id"]?.ToString();
            }
            catch (JsonException)
            {
            }

            PendingRpc pending = null;
            if (id != null)
            {
                lock (gate.Pending)
                {
                    if (gate.Pending.TryGetValue(id, out pending))
                    {
                        gate.Pending.Remove(id);
                    }
                }
            }
            lock (_sync)
            {
                _rpcAnswers.Add(new RpcAnswer
                {
                    MerchantId = gate.MerchantId,
                    Id = id,
                    Method = pending?.Method,
                    Request = pending?.Request,
                    Answer = text,
                    Binary = binary,
                    ReceivedAt = DateTime.Now
                });
            }
            Write("gate ← " + gate.MerchantId + (binary ? " (binary): " : ": ") + text);
            pending?.Answer.TrySetResult(text);
        }

        private static void RemovePending(GateConnection gate, string id)
        {
            lock (gate.Pending)
            {
                gate.Pending.Remove(id);
            }
        }

        private static void FailPending(GateConnection gate)
        {
            List<PendingRpc> pending;
            lock (gate.Pending)
            {
                pending = gate.Pending.Values.ToList();
                gate.Pending.Clear();
            }
            foreach (var rpc in pending)
            {
                rpc.Answer.TrySetException(new InvoiceboxException(503, "gate_disconnected", "The gate was disconnected before " + rpc.Method + " was answered"));
            }
        }

        // ---------- helpers ----------

        private Merchant Authorize(HttpContext context)
        {
            string header = context.Request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var token = header.Substring(7).Trim();
            lock (_sync)
            {
                return _merchants.FirstOrDefault(m => m.Token == token);
            }
        }

        private static void Refresh(InvoiceOrder order)
        {
            if (order.Status == "created"
                && DateTimeOffset.TryParse(order.ExpirationDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var expiration)
                && expiration < DateTimeOffset.Now)
            {
                order.Status = "expired";
            }
        }

        private static object OrderJson(InvoiceOrder order)
        {
            return new
            {
                id = order.Id,
                status = order.Status,
                merchantOrderId = order.MerchantOrderId,
                amount = order.Amount,
                paymentUrl = order.PaymentUrl
            };
        }

        private static async Task<string> ReadText(HttpContext context)
        {
            using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
            {
                return await reader.ReadToEndAsync();
            }
        }

        /// <summary>The merchant of the bearer token and the JSON body; null once 401 or 400 is answered.</summary>
        private async Task<(Merchant Merchant, JObject Body, string Raw)?> ReadAuthorized(HttpContext context)
        {
            var merchant = Authorize(context);
            if (merchant == null)
            {
                await Unauthorized(context);
                return null;
            }
            var raw = await ReadText(context);
            var body = Parse(raw);
            if (body == null)
            {
                await Error(context, 400, "validation_error", "Invalid JSON");
                return null;
            }
            return (merchant, body, raw);
        }

        private static async Task<JObject> ReadBody(HttpContext context)
        {
            return Parse(await ReadText(context));
        }

        private static JObject Parse(string text)
        {
            try
            {
                return JsonConvert.DeserializeObject<JObject>(text, InSettings);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static Task Json(HttpContext context, int statusCode, object body)
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            return context.Response.WriteAsync(JsonConvert.SerializeObject(body, OutSettings));
        }

        private static Task Error(HttpContext context, int statusCode, string code, string message)
        {
            return Json(context, statusCode, new { error = new { code, message } });
        }

        private static Task Unauthorized(HttpContext context)
        {
            return Error(context, 401, "unauthorized", "Unknown or missing token");
        }

        private void Write(string line)
        {
            Log?.Invoke(line);
        }

        private static X509Certificate2 CreateCertificate()
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddIpAddress(IPAddress.Loopback);
                san.AddDnsName("localhost");
                request.CertificateExtensions.Add(san.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                {
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }

        private sealed class GateConnection
        {
            public GateConnection(string merchantId, WebSocket socket)
            {
                MerchantId = merchantId;
                Socket = socket;
            }

            public string MerchantId { get; }

            public WebSocket Socket { get; }

            public SemaphoreSlim SendLock { get; } = new SemaphoreSlim(1, 1);

            public Dictionary<string, PendingRpc> Pending { get; } = new Dictionary<string, PendingRpc>();
        }

        private sealed class NoSignalLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }

            public Task StopAsync(CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }
        }

        private sealed class PendingRpc
        {
            public PendingRpc(string id, string method, string request)
            {
                Id = id;
                Method = method;
                Request = request;
            }

            public string Id { get; }

            public string Method { get; }

            public string Request { get; }

            public TaskCompletionSource<string> Answer { get; } = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
