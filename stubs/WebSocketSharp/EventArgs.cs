// Stand-in for the websocket-sharp library (its only NuGet package fails on .NET 10): only the members the Invoicebox plug-in calls.
using System;

namespace WebSocketSharp
{
    /// <summary>State of a <see cref="WebSocket"/>.</summary>
    public enum WebSocketState
    {
        Connecting,
        Open,
        Closing,
        Closed,
    }

    /// <summary>A whole received message; binary messages are decoded as UTF-8.</summary>
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string data)
        {
            Data = data;
        }

        public string Data { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
