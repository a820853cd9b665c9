/*
 * A menu row exchanged with the web API as JSON; modifier rows point at their dish through
 * parent_id, which is left out of the JSON when it is null.
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Front.Plugins.GalnoZo.WebApiClient.Dto
{
	public class ApiMenuItem
	{
		[JsonProperty("item_id")]
		public Guid Id { get; set; }

		[JsonProperty("item_name")]
		public string Name { get; set; }

		[JsonProperty("parent_id", NullValueHandling = NullValueHandling.Ignore)]
		public Guid? ParentId { get; set; }

		[JsonProperty("is_modifier")]
		public bool IsModifier { get; set; }
	}
}
