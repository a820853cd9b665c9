/*
 * The JSON body naming the session for a predict call, with a timestamp defaulting to "0". It is
 * also sent as the text part of the predict-with-photo upload.
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Front.Plugins.GalnoZo.WebApiClient.Requests
{
	public class ApiPredictRequest
	{
		[JsonProperty("session_id")]
		public Guid Id { get; set; }

		[JsonProperty("timestamp")]
		public string Timestamp { get; set; } = "0";
	}
}
