// Stand-in of the GalnoZo tray-recognition server (which cannot be had here) for the GalnoZo iikoFront plug-in.
using System;
using Newtonsoft.Json;

namespace GalnoZoApi
{
    /// <summary>A menu item as the plug-in uploads it with PUT /api/v4/menu.</summary>
    public class GalnoZoMenuItem
    {
        [JsonProperty("item_id")]
        public Guid Id { get; set; }

        [JsonProperty("item_name")]
        public string Name { get; set; }

        [JsonProperty("parent_id", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? ParentId { get; set; }

        [JsonProperty("is_modifier")]
        public bool IsModifier { get; set; }

        public GalnoZoMenuItem Copy()
        {
            return (GalnoZoMenuItem)MemberwiseClone();
        }
    }
}
