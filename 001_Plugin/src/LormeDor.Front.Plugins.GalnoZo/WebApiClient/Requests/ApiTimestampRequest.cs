/*
 * A body holding only a timestamp string, "0" by default; OpenSession sends it unchanged.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Plugins.GalnoZo.WebApiClient.Requests
{
	public class ApiTimestampRequest
	{
		[JsonProperty("timestamp")]
		public string Timestamp { get; set; } = "0";
	}
}
