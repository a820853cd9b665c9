/*
 * The data part of a predict reply: a timestamp string, the image text mapped to ImageBase64, and
 * two lists of order rows read from predictions and suggestions.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LormeDor.Front.Plugins.GalnoZo.WebApiClient.Dto
{
	public class ApiPredictData
	{
		[JsonProperty("timestamp")]
		public string Timestamp { get; set; }

		[JsonProperty("image")]
		public string ImageBase64 { get; set; }

		[JsonProperty("predictions")]
		public List<ApiOrderItem> Predictions { get; set; }

		[JsonProperty("suggestions")]
		public List<ApiOrderItem> Suggestions { get; set; }
	}
}
