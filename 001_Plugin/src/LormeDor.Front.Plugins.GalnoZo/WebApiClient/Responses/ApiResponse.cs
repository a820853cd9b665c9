/*
 * The plain reply carrying only a success flag and a message, as used by the close, confirm,
 * take-photo and menu-PUT calls.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Plugins.GalnoZo.WebApiClient.Responses
{	
	public class ApiResponse
	{
		[JsonProperty("success")]
		public bool Success { get; set; }

		[JsonProperty("message")]
		public string Message { get; set; }
	}
}
