/*
 * The reply shape shared by OpenSession and CurrentSession: a success flag, a message and Data
 * holding the session id.
 */
using Newtonsoft.Json;
using LormeDor.Front.Plugins.GalnoZo.WebApiClient.Dto;

namespace LormeDor.Front.Plugins.GalnoZo.WebApiClient.Responses
{	
	public class ApiOpenSessionResponse
	{
		[JsonProperty("success")]
		public bool Success { get; set; }

		[JsonProperty("data")]
		public ApiOpenSessionData Data { get; set; }

		[JsonProperty("message")]
		public string Message { get; set; }
	}
}
