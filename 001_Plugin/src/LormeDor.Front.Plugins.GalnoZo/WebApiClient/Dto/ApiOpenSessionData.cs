/*
 * The data part of an open-session or current-session reply, which carries only the session id
 * read from session_id.
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Front.Plugins.GalnoZo.WebApiClient.Dto
{
	public class ApiOpenSessionData
	{		
		[JsonProperty("session_id")]
		public Guid Id { get; set; }
	}
}
