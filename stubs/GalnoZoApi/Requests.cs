// Stand-in of the GalnoZo tray-recognition server (which cannot be had here) for the GalnoZo iikoFront plug-in.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GalnoZoApi
{
    /// <summary>Body of session/close, photo/take, predict and the "session" part of predict_with_photo.</summary>
    internal class SessionRequest
    {
        [JsonProperty("session_id")]
        public Guid? SessionId { get; set; }

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }
    }

    internal class ConfirmRequest
    {
        [JsonProperty("session_id")]
        public Guid? SessionId { get; set; }

        [JsonProperty("confirmation")]
        public List<GalnoZoOrderItem> Confirmation { get; set; }
    }

    internal class PutMenuRequest
    {
        [JsonProperty("items")]
        public List<GalnoZoMenuItem> Items { get; set; }
    }
}
