/*
 * The JSON body of the PUT menu call, wrapping the flat ApiMenuItem rows from Converter under the
 * key items.
 */
using LormeDor.Front.Plugins.GalnoZo.WebApiClient.Dto;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LormeDor.Front.Plugins.GalnoZo.WebApiClient.Requests
{
	public class ApiPutMenuRequest
	{
		[JsonProperty("items")]
		public List<ApiMenuItem> Items { get; set; }
	}
}
