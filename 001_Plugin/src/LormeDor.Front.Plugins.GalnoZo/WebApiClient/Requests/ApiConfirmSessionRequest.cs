/*
 * The JSON body for confirming a session: the session_id and the flat order rows produced by
 * Converter, under the key confirmation.
 */
using LormeDor.Front.Plugins.GalnoZo.WebApiClient.Dto;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LormeDor.Front.Plugins.GalnoZo.WebApiClient.Requests
{
	public class ApiConfirmSessionRequest
	{
		[JsonProperty("session_id")]
		public Guid Id { get; set; }

		[JsonProperty("confirmation")]
		public List<ApiOrderItem> Items { get; set; }
	}
}
