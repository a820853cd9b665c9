/*
 * One order row sent to the web API. item_id holds the catalog product id and reference_id holds
 * the order line's own id as text. A modifier row's parent_id equals its product line's
 * reference_id, and parent_id is left out when null.
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Front.Plugins.GalnoZo.WebApiClient.Dto
{
	public class ApiOrderItem
	{
		[JsonProperty("item_id")]
		public Guid Id { get; set; }

		[JsonProperty("item_name")]
		public string Name { get; set; }

		[JsonProperty("reference_id")]
		public string ItemId { get; set; }

		[JsonProperty("parent_id", NullValueHandling = NullValueHandling.Ignore)]
		public Guid? ParentId { get; set; }

		[JsonProperty("is_modifier")]
		public bool IsModifier { get; set; }

		[JsonProperty("quantity")]
		public decimal Quantity { get; set; }
	}
}
