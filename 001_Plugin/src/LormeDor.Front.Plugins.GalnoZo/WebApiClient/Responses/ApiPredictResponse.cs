/*
 * The reply shape for both predict calls: a success flag, a message and Data with the prediction
 * and suggestion rows.
 */
using LormeDor.Front.Plugins.GalnoZo.WebApiClient.Dto;
using Newtonsoft.Json;

namespace LormeDor.Front.Plugins.GalnoZo.WebApiClient.Responses
{
	public class ApiPredictResponse
	{
		[JsonProperty("success")]
		public bool Success { get; set; }

		[JsonProperty("data")]
		public ApiPredictData Data { get; set; }

		[JsonProperty("message")]
		public string Message { get; set; }
	}
}
