// Stand-in of the GalnoZo tray-recognition server (which cannot be had here) for the GalnoZo iikoFront plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace GalnoZoApi
{
    /// <summary>
    /// The /api/v4 HTTP API the plug-in's GalnoZoApiClient talks to, with real in-memory state.
    /// Listens on 127.0.0.1 only; every request must carry "Authorization: &lt;token&gt;".
    /// </summary>
    public sealed class GalnoZoApiServer : IDisposable
    {
        private readonly object _sync = new object();
        private readonly List<GalnoZoSession> _sessions = new List<GalnoZoSession>();
        private List<GalnoZoMenuItem> _menu = new List<GalnoZoMenuItem>();
        private WebApplication _app;
        private int _photoCounter;

        private GalnoZoApiServer(string token)
        {
            Token = token;
        }

        /// <summary>"http://127.0.0.1:&lt;port&gt;/".</summary>
        public string Url { get; private set; }

        public int Port { get; private set; }

        public string Token { get; }

        /// <summary>The current open session: the most recently opened session that is still open, or null.</summary>
        public Guid? CurrentSessionId
        {
            get
            {
                lock (_sync)
                {
                    return CurrentSessionLocked()?.Id;
                }
            }
        }

        /// <summary>Copies of all sessions, in the order they were opened.</summary>
        public IReadOnlyList<GalnoZoSession> Sessions
        {
            get
            {
                lock (_sync)
                {
                    return _sessions.Select(s => s.Copy()).ToList();
                }
            }
        }

        /// <summary>Copy of the uploaded menu (empty until PUT menu).</summary>
        public IReadOnlyList<GalnoZoMenuItem> Menu
        {
            get
            {
                lock (_sync)
                {
                    return _menu.Select(m => m.Copy()).ToList();
                }
            }
        }

        /// <summary>Copy of one session, or null when the id is unknown.</summary>
        public GalnoZoSession GetSession(Guid sessionId)
        {
            lock (_sync)
            {
                return FindLocked(sessionId)?.Copy();
            }
        }

        /// <summary>Starts the server on 127.0.0.1:port (0 = a free port).</summary>
        public static GalnoZoApiServer Start(int port, string token)
        {
            if (port < 0 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(port));
            }
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            var server = new GalnoZoApiServer(token);
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                ApplicationName = typeof(GalnoZoApiServer).Assembly.GetName().Name,
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.Configuration.Sources.Clear();
            builder.Logging.ClearProviders();
            builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));

            var app = builder.Build();
            app.Use(server.CheckTokenAsync);
            app.MapPost("/api/v4/session/open", server.Guard(server.OpenSessionAsync));
            app.MapGet("/api/v4/session", server.Guard(server.CurrentSessionAsync));
            app.MapPost("/api/v4/session/close", server.Guard(server.CloseSessionAsync));
            app.MapPost("/api/v4/confirm", server.Guard(server.ConfirmAsync));
            app.MapPut("/api/v4/menu", server.Guard(server.PutMenuAsync));
            app.MapGet("/api/v4/menu", server.Guard(server.GetMenuAsync));
            app.MapPost("/api/v4/photo/take", server.Guard(server.TakePhotoAsync));
            app.MapPost("/api/v4/photo", server.Guard(server.UploadPhotoAsync));
            app.MapPost("/api/v4/predict", server.Guard(server.PredictAsync));
            app.MapPost("/api/v4/predict_with_photo", server.Guard(server.PredictWithPhotoAsync));

            app.StartAsync().GetAwaiter().GetResult();
            server._app = app;
            server.Port = new Uri(app.Urls.First()).Port;
            server.Url = "http://127.0.0.1:" + server.Port.ToString(CultureInfo.InvariantCulture) + "/";
            return server;
        }

        public void Dispose()
        {
            var app = _app;
            _app = null;
            if (app != null)
            {
                app.StopAsync().GetAwaiter().GetResult();
                app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }

        // ---- plumbing ----

        private async Task CheckTokenAsync(HttpContext ctx, Func<Task> next)
        {
            var given = ctx.Request.Headers["Authorization"].ToString();
            if (!string.Equals(given, Token, StringComparison.Ordinal))
            {
                await WriteJsonAsync(ctx, 401, new { success = false, message = "invalid or missing Authorization token" });
                return;
            }
            await next();
        }

        /// <summary>Turns malformed requests into 400 {"success":false,"message":...}.</summary>
        private RequestDelegate Guard(Func<HttpContext, Task> handler)
        {
            return async ctx =>
            {
                try
                {
                    await handler(ctx);
                }
                catch (Exception e) when (e is JsonException || e is InvalidDataException)
                {
                    await WriteJsonAsync(ctx, 400, new { success = false, message = "bad request: " + e.Message });
                }
            };
        }

        private static async Task<T> ReadJsonAsync<T>(HttpContext ctx) where T : class
        {
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
            {
                var text = await reader.ReadToEndAsync();
                if (string.IsNullOrWhiteSpace(text))
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<T>(text);
            }
        }

        private static Task WriteJsonAsync(HttpContext ctx, int status, object body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            return ctx.Response.WriteAsync(JsonConvert.SerializeObject(body));
        }

        private static Task OkAsync(HttpContext ctx)
        {
            return WriteJsonAsync(ctx, 200, new { success = true });
        }

        private static Task FailAsync(HttpContext ctx, string message)
        {
            return WriteJsonAsync(ctx, 200, new { success = false, message });
        }

        private static Task FailWithDataAsync(HttpContext ctx, string message)
        {
            return WriteJsonAsync(ctx, 200, new { success = false, data = (object)null, message });
        }

        private static Guid RequireSessionId(Guid? sessionId)
        {
            if (sessionId == null)
            {
                throw new InvalidDataException("session_id is required");
            }
            return sessionId.Value;
        }

        private static async Task<IFormCollection> ReadFormAsync(HttpContext ctx)
        {
            if (!ctx.Request.HasFormContentType)
            {
                throw new InvalidDataException("multipart/form-data expected");
            }
            return await ctx.Request.ReadFormAsync();
        }

        private static async Task<byte[]> ReadFileAsync(IFormCollection form)
        {
            var file = form.Files["file"];
            if (file == null)
            {
                throw new InvalidDataException("file part 'file' is required");
            }
            using (var ms = new MemoryStream())
            {
                await file.CopyToAsync(ms);
                return ms.ToArray();
            }
        }

        private GalnoZoSession FindLocked(Guid sessionId)
        {
            return _sessions.FirstOrDefault(s => s.Id == sessionId);
        }

        private GalnoZoSession CurrentSessionLocked()
        {
            return _sessions.LastOrDefault(s => s.IsOpen);
        }

        /// <summary>The open session with that id, or null and an error message.</summary>
        private GalnoZoSession FindOpenLocked(Guid sessionId, out string error)
        {
            var session = FindLocked(sessionId);
            error = null;
            if (session == null)
            {
                error = "unknown session " + sessionId;
            }
            else if (!session.IsOpen)
            {
                error = "session " + sessionId + " is closed";
                session = null;
            }
            return session;
        }

        // ---- routes ----

        private async Task OpenSessionAsync(HttpContext ctx)
        {
            await ReadJsonAsync<SessionRequest>(ctx);
            var session = new GalnoZoSession
            {
                Id = Guid.NewGuid(),
                IsOpen = true,
                OpenedAtUtc = DateTime.UtcNow
            };
            lock (_sync)
            {
                _sessions.Add(session);
            }
            await WriteJsonAsync(ctx, 200, new { success = true, data = new { session_id = session.Id.ToString("D") } });
        }

        private Task CurrentSessionAsync(HttpContext ctx)
        {
            Guid? id;
            lock (_sync)
            {
                id = CurrentSessionLocked()?.Id;
            }
            if (id == null)
            {
                return FailWithDataAsync(ctx, "no open session");
            }
            return WriteJsonAsync(ctx, 200, new { success = true, data = new { session_id = id.Value.ToString("D") } });
        }

        private async Task CloseSessionAsync(HttpContext ctx)
        {
            var request = await ReadJsonAsync<SessionRequest>(ctx);
            var sessionId = RequireSessionId(request?.SessionId);
            string error;
            lock (_sync)
            {
                var session = FindOpenLocked(sessionId, out error);
                if (session != null)
                {
                    session.IsOpen = false;
                    session.ClosedAtUtc = DateTime.UtcNow;
                }
            }
            await (error == null ? OkAsync(ctx) : FailAsync(ctx, error));
        }

        private async Task ConfirmAsync(HttpContext ctx)
        {
            var request = await ReadJsonAsync<ConfirmRequest>(ctx);
            var sessionId = RequireSessionId(request?.SessionId);
            if (request.Confirmation == null)
            {
                throw new InvalidDataException("confirmation is required");
            }
            string error;
            lock (_sync)
            {
                var session = FindOpenLocked(sessionId, out error);
                if (session != null)
                {
                    session.ConfirmedItems = request.Confirmation.Where(i => i != null).Select(i => i.Copy()).ToList();
                    session.IsConfirmed = true;
                }
            }
            await (error == null ? OkAsync(ctx) : FailAsync(ctx, error));
        }

        private async Task PutMenuAsync(HttpContext ctx)
        {
            var request = await ReadJsonAsync<PutMenuRequest>(ctx);
            if (request?.Items == null)
            {
                throw new InvalidDataException("items is required");
            }
            lock (_sync)
            {
                _menu = request.Items.Where(i => i != null).Select(i => i.Copy()).ToList();
            }
            await OkAsync(ctx);
        }

        private Task GetMenuAsync(HttpContext ctx)
        {
            List<GalnoZoMenuItem> menu;
            lock (_sync)
            {
                menu = _menu.Select(m => m.Copy()).ToList();
            }
            return WriteJsonAsync(ctx, 200, new { success = true, data = menu });
        }

        private async Task TakePhotoAsync(HttpContext ctx)
        {
            var request = await ReadJsonAsync<SessionRequest>(ctx);
            var sessionId = RequireSessionId(request?.SessionId);
            string error;
            lock (_sync)
            {
                var session = FindOpenLocked(sessionId, out error);
                if (session != null)
                {
                    _photoCounter++;
                    session.Photo = TinyPng.Make(32, 24, _photoCounter * 40);
                }
            }
            await (error == null ? OkAsync(ctx) : FailAsync(ctx, error));
        }

        private async Task UploadPhotoAsync(HttpContext ctx)
        {
            var form = await ReadFormAsync(ctx);
            if (!Guid.TryParse(form["session_id"].ToString(), out var sessionId))
            {
                throw new InvalidDataException("text part 'session_id' with a GUID is required");
            }
            var photo = await ReadFileAsync(form);
            string error;
            lock (_sync)
            {
                var session = FindOpenLocked(sessionId, out error);
                if (session != null)
                {
                    session.Photo = photo;
                }
            }
            await (error == null ? OkAsync(ctx) : FailAsync(ctx, error));
        }

        private async Task PredictAsync(HttpContext ctx)
        {
            var request = await ReadJsonAsync<SessionRequest>(ctx);
            var sessionId = RequireSessionId(request?.SessionId);
            await AnswerPredictionAsync(ctx, sessionId, null);
        }

        private async Task PredictWithPhotoAsync(HttpContext ctx)
        {
            var form = await ReadFormAsync(ctx);
            var sessionJson = form["session"].ToString();
            if (string.IsNullOrWhiteSpace(sessionJson))
            {
                throw new InvalidDataException("text part 'session' is required");
            }
            var request = JsonConvert.DeserializeObject<SessionRequest>(sessionJson);
            var sessionId = RequireSessionId(request?.SessionId);
            var photo = await ReadFileAsync(form);
            await AnswerPredictionAsync(ctx, sessionId, photo);
        }

        /// <summary>
        /// Recognition itself is not available here, so this is a plain stand-in: predictions are the
        /// first two non-modifier menu items, suggestions the remaining non-modifier ones.
        /// </summary>
        private Task AnswerPredictionAsync(HttpContext ctx, Guid sessionId, byte[] newPhoto)
        {
            string error;
            byte[] photo = null;
            List<GalnoZoOrderItem> dishes = null;
            lock (_sync)
            {
                var session = FindOpenLocked(sessionId, out error);
                if (session != null)
                {
                    if (newPhoto != null)
                    {
                        session.Photo = newPhoto;
                    }
                    photo = session.Photo;
                    if (photo == null)
                    {
                        error = "no photo for session " + sessionId;
                    }
                    dishes = _menu
                        .Where(m => !m.IsModifier)
                        .Select(m => new GalnoZoOrderItem
                        {
                            Id = m.Id,
                            Name = m.Name,
                            ParentId = m.ParentId,
                            IsModifier = false,
                            Quantity = 1
                        })
                        .ToList();
                }
            }
            if (error != null)
            {
                return FailWithDataAsync(ctx, error);
            }

            var data = new
            {
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                image = Convert.ToBase64String(photo),
                predictions = dishes.Take(2).ToList(),
                suggestions = dishes.Skip(2).ToList()
            };
            return WriteJsonAsync(ctx, 200, new { success = true, data });
        }
    }
}
