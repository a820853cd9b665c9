// Stand-in of the GalnoZo tray-recognition server (which cannot be had here) for the GalnoZo iikoFront plug-in.
using System;
using Newtonsoft.Json;

namespace GalnoZoApi
{
    /// <summary>An order item: confirmed by the plug-in, or predicted / suggested by the server.</summary>
    public class GalnoZoOrderItem
    {
        [JsonProperty("item_id")]
        public Guid Id { get; set; }

        [JsonProperty("item_name")]
        public string Name { get; set; }

        [JsonProperty("reference_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ReferenceId { get; set; }

        [JsonProperty("parent_id", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? ParentId { get; set; }

        [JsonProperty("is_modifier")]
        public bool IsModifier { get; set; }

        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        public GalnoZoOrderItem Copy()
        {
            return (GalnoZoOrderItem)MemberwiseClone();
        }
    }
}
