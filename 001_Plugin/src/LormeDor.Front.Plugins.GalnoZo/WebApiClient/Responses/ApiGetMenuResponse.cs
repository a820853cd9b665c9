/*
 * The reply to a menu GET: a success flag, a message and the menu as flat ApiMenuItem rows whose
 * modifiers name their dish in parent_id.
 */
using LormeDor.Front.Plugins.GalnoZo.WebApiClient.Dto;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LormeDor.Front.Plugins.GalnoZo.WebApiClient.Responses
{
	public class ApiGetMenuResponse
	{
		[JsonProperty("success")]
		public bool Success { get; set; }

		[JsonProperty("data")]
		public List<ApiMenuItem> Data { get; set; }

		[JsonProperty("message")]
		public string Message { get; set; }
	}
}
