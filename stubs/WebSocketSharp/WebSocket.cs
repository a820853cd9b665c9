// Stand-in for the websocket-sharp library (its only NuGet package fails on .NET 10): only the members the Invoicebox plug-in calls.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SocketState = System.Net.WebSockets.WebSocketState;

namespace WebSocketSharp
{
    /// <summary>
    /// A synchronous WebSocket client over <see cref="ClientWebSocket"/>. Connect() can be called again after the
    /// connection dropped. Like websocket-sharp, it does not validate the server's certificate.
    /// </summary>
    public class WebSocket : IDisposable
    {
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(2);

        private readonly Uri _uri;
        private readonly object _connectLock = new object();
        private readonly object _sendLock = new object();

        private volatile ClientWebSocket _socket;
        private CancellationTokenSource _receiveCancellation;
        private Task _receiveLoop;

        public WebSocket(string url)
        {
            _uri = new Uri(url);
            if (_uri.Scheme != "ws" && _uri.Scheme != "wss")
            {
                throw new ArgumentException("The URL must start with ws:// or wss://.", nameof(url));
            }
#if NET48
            TrustServerCertificate(_uri);
#endif
        }

        public event EventHandler<MessageEventArgs> OnMessage;

        public event EventHandler<ErrorEventArgs> OnError;

        /// <summary>True while the connection is open.</summary>
        public bool IsAlive => _socket?.State == SocketState.Open;

        public WebSocketState ReadyState
        {
            get
            {
                switch (_socket?.State)
                {
                    case SocketState.None:
                    case SocketState.Connecting:
                        return WebSocketState.Connecting;
                    case SocketState.Open:
                        return WebSocketState.Open;
                    case SocketState.CloseSent:
                    case SocketState.CloseReceived:
                        return WebSocketState.Closing;
                    default:
                        return WebSocketState.Closed;
                }
            }
        }

        /// <summary>
        /// Connects with a new socket unless already open. On failure raises OnError and stays closed.
        /// </summary>
        public void Connect()
        {
            lock (_connectLock)
            {
                if (IsAlive)
                {
                    return;
                }

                DropSocket();

                var socket = new ClientWebSocket();
#if !NET48
                socket.Options.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;
#endif
                _socket = socket;

                using (var timeout = new CancellationTokenSource(ConnectTimeout))
                {
                    try
                    {
                        Task.Run(() => socket.ConnectAsync(_uri, timeout.Token)).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        _socket = null;
                        socket.Dispose();
                        RaiseError(timeout.IsCancellationRequested
                            ? $"Connecting to {_uri} timed out after {ConnectTimeout.TotalSeconds} s."
                            : ex.Message);
                        return;
                    }
                }

                _receiveCancellation = new CancellationTokenSource();
                var token = _receiveCancellation.Token;
                _receiveLoop = Task.Run(() => ReceiveLoop(socket, token));
            }
        }

        /// <summary>Sends a text message. Raises OnError when the socket is not open or the send fails.</summary>
        public void Send(string data)
        {
            Send(Encoding.UTF8.GetBytes(data), WebSocketMessageType.Text);
        }

        /// <summary>Sends a binary message. Raises OnError when the socket is not open or the send fails.</summary>
        public void Send(byte[] data)
        {
            Send(data, WebSocketMessageType.Binary);
        }

        /// <summary>Closes the connection (close handshake, best effort).</summary>
        public void Close()
        {
            lock (_connectLock)
            {
                var socket = _socket;
                if (socket == null)
                {
                    return;
                }

                try
                {
                    if (socket.State == SocketState.Open || socket.State == SocketState.CloseReceived)
                    {
                        lock (_sendLock)
                        {
                            using (var timeout = new CancellationTokenSource(CloseTimeout))
                            {
                                Task.Run(() => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token))
                                    .GetAwaiter().GetResult();
                            }
                        }

                        // Give the server a moment to answer the close frame.
                        _receiveLoop?.Wait(CloseTimeout);
                    }
                }
                catch (Exception)
                {
                    // Best effort: the socket is dropped below anyway.
                }

                DropSocket();
            }
        }

        public void Dispose()
        {
            Close();
        }

        private void Send(byte[] data, WebSocketMessageType type)
        {
            lock (_sendLock)
            {
                var socket = _socket;
                if (socket == null || socket.State != SocketState.Open)
                {
                    RaiseError("The WebSocket is not open.");
                    return;
                }

                try
                {
                    Task.Run(() => socket.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None))
                        .GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    RaiseError(ex.Message);
                }
            }
        }

        private async Task ReceiveLoop(ClientWebSocket socket, CancellationToken token)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (socket.State == SocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (socket.State == SocketState.CloseReceived)
                        {
                            // The server started the close handshake: answer it.
                            lock (_sendLock)
                            {
                                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None)
                                    .Wait(CloseTimeout);
                            }
                        }

                        break;
                    }

                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        var data = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                        message.SetLength(0);
                        RaiseMessage(data);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                {
                    RaiseError(ex.Message);
                }
            }
        }

        // Caller holds _connectLock.
        private void DropSocket()
        {
            _receiveCancellation?.Cancel();
            _receiveCancellation?.Dispose();
            _receiveCancellation = null;
            _receiveLoop = null;
            _socket?.Dispose();
            _socket = null;
        }

        private void RaiseMessage(string data)
        {
            try
            {
                OnMessage?.Invoke(this, new MessageEventArgs(data));
            }
            catch (Exception ex)
            {
                RaiseError("OnMessage handler failed: " + ex.Message);
            }
        }

        private void RaiseError(string message)
        {
            try
            {
                OnError?.Invoke(this, new ErrorEventArgs(message));
            }
            catch (Exception)
            {
                // A failing error handler must not break the socket.
            }
        }

#if NET48
        // .NET Framework's ClientWebSocket has no per-socket certificate callback: trust any certificate for
        // this server's host and port only, and leave other connections to the previous callback (or the default check).
        private static void TrustServerCertificate(Uri uri)
        {
            if (ServicePointManager.SecurityProtocol != SecurityProtocolType.SystemDefault)
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }

            var previous = ServicePointManager.ServerCertificateValidationCallback;
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                if (sender is HttpWebRequest request
                    && string.Equals(request.RequestUri.Host, uri.Host, StringComparison.OrdinalIgnoreCase)
                    && request.RequestUri.Port == uri.Port)
                {
                    return true;
                }

                return previous != null ? previous(sender, certificate, chain, errors) : errors == SslPolicyErrors.None;
            };
        }
#endif
    }
}
