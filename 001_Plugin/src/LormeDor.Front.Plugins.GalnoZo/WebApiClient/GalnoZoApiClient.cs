/*
 * A static client for the web API. Each public method targets one endpoint, blocks until the reply
 * arrives, logs the raw body and deserializes it into a response type. JSON calls go through
 * GetRequest, PostRequest or PutRequest, which share an endpoint, an Authorization token and a
 * timeout read once from Settings. The two photo uploads instead send a multipart body through
 * HttpClient. The session-scoped calls take the Guid found in the Data of an OpenSession or
 * CurrentSession reply.
 */
using LormeDor.Front.Plugins.GalnoZo.Properties;
using LormeDor.Front.Plugins.GalnoZo.WebApiClient.Dto;
using LormeDor.Front.Plugins.GalnoZo.WebApiClient.Dto.Helpers;
using LormeDor.Front.Plugins.GalnoZo.WebApiClient.Requests;
using LormeDor.Front.Plugins.GalnoZo.WebApiClient.Responses;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

namespace LormeDor.Front.Plugins.GalnoZo.WebApiClient
{
	public static class GalnoZoApiClient
	{
		/// <summary>
		/// These values are read once, in the static initializer. An invalid endpoint URI makes the
		/// first use of the class throw TypeInitializationException. Every request path starts with
		/// a slash, so any path part of the configured endpoint is dropped and only its scheme,
		/// host and port matter.
		/// </summary>
		private static readonly Uri ApiEndpoint = new Uri(Settings.Default.ApiEndpoint);
		private static readonly string ApiToken = Settings.Default.ApiToken;
		/// <summary>
		/// Settings hold seconds while HttpWebRequest.Timeout takes milliseconds, so 30 becomes
		/// 30000. Only the HttpWebRequest calls use this value; the HttpClient uploads keep
		/// HttpClient's own default timeout.
		/// </summary>
		private static readonly int RequestTimeoutMilliseconds = Settings.Default.TimeoutSeconds * 1000;

		/// <summary>
		/// Posts a body holding only the default timestamp "0". The Data of the parsed reply
		/// carries the session id.
		/// </summary>
		public static ApiOpenSessionResponse OpenSession()
		{			
			var requestPath = "/api/v4/session/open";
			var parameters = new ApiTimestampRequest
			{
			};

			var request = PostRequest(requestPath, parameters);	

			// GetResponse throws WebException on a non-success status, so in these methods an
			// error body never reaches the deserializer.
			var response = (HttpWebResponse)request.GetResponse();

			var responseString = new StreamReader(response.GetResponseStream())
				.ReadToEnd();

			PluginContext.Log.Info("-------RESPONSE------");
			PluginContext.Log.Info(responseString);
			PluginContext.Log.Info("---------------------");

			var sessionResult = JsonConvert.DeserializeObject<ApiOpenSessionResponse>(responseString);

			return sessionResult;
		}

		/// <summary>
		/// Posts the session id with timestamp "0"; the reply carries only a success flag and a
		/// message.
		/// </summary>
		public static ApiResponse CloseSession(Guid sessionId)
		{
			var requestPath = "/api/v4/session/close";
			var parameters = new ApiCloseSessionRequest
			{
				Id = sessionId,
			};

			var request = PostRequest(requestPath, parameters);	

			var response = (HttpWebResponse)request.GetResponse();

			var responseString = new StreamReader(response.GetResponseStream())
				.ReadToEnd();

			PluginContext.Log.Info("-------RESPONSE------");
			PluginContext.Log.Info(responseString);
			PluginContext.Log.Info("---------------------");

			var sessionResult = JsonConvert.DeserializeObject<ApiResponse>(responseString);

			return sessionResult;
		}

		/// <summary>
		/// Uses GET with no body and parses the reply into the same shape as OpenSession, so the
		/// session id is found in Data.
		/// </summary>
		public static ApiOpenSessionResponse CurrentSession()
		{			
			var requestPath = "/api/v4/session";
			var request = GetRequest(requestPath);	

			var response = (HttpWebResponse)request.GetResponse();

			var responseString = new StreamReader(response.GetResponseStream())
				.ReadToEnd();
			PluginContext.Log.Info("-------RESPONSE------");
			PluginContext.Log.Info(responseString);
			PluginContext.Log.Info("---------------------");

			var sessionResult = JsonConvert.DeserializeObject<ApiOpenSessionResponse>(responseString);

			return sessionResult;
		}

		/// <summary>
		/// Converter flattens the order first, so the confirmation lists every product line
		/// followed by its modifiers, plus any standalone modifier lines.
		/// </summary>
		public static ApiResponse ConfirmSession(IOrder order, Guid sessionId)
		{
			var requestPath = "/api/v4/confirm";

			var items = Converter.GetApiOrderItemsFromIikoOrder(order);
			var parameters = new ApiConfirmSessionRequest
			{
				Id = sessionId,
				Items = items
			};

			var request = PostRequest(requestPath, parameters);

			var response = (HttpWebResponse)request.GetResponse();
						
			var responseString = new StreamReader(response.GetResponseStream())
				.ReadToEnd();
			PluginContext.Log.Info("-------RESPONSE------");
			PluginContext.Log.Info(responseString);
			PluginContext.Log.Info("---------------------");

			var result = JsonConvert.DeserializeObject<ApiResponse>(responseString);

            return result;
		}

		/// <summary>
		/// Sends only the session id and timestamp "0"; predictions and suggestions come back in
		/// the reply's Data.
		/// </summary>
		public static ApiPredictResponse PostPredict(Guid sessionId)
		{			
			var requestPath = "/api/v4/predict";
			var parameters = new ApiPredictRequest
			{
				Id = sessionId,
			};
						
			var request = PostRequest(requestPath, parameters);	
			var response = (HttpWebResponse)request.GetResponse();
						
			var responseString = new StreamReader(response.GetResponseStream())
				.ReadToEnd();
			PluginContext.Log.Info("-------RESPONSE------");
			PluginContext.Log.Info(responseString);
			PluginContext.Log.Info("---------------------");

			var predictResult = JsonConvert.DeserializeObject<ApiPredictResponse>(responseString);

			return predictResult;
		}

		/// <summary>
		/// Unlike PostPredict, this sends multipart form data: the image bytes as a file part and
		/// the same session JSON as a text part.
		/// </summary>
		public static ApiPredictResponse PostPredictWithPhoto(Guid sessionId, byte[] image)
		{
			using (var httpClient = new HttpClient())
			{
				var requestPath = "/api/v4/predict_with_photo";
				var parameters = new ApiPredictRequest
				{
					Id = sessionId,
				};

				// The boundary embeds the current time formatted with the invariant culture, so it
				// differs from one call to the next.
				var boundary = "Upload----" + DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture);
				var content = new MultipartFormDataContent(boundary);
				// The file part is always named file with the file name upload.jpg, whatever the
				// bytes hold.
				content.Add(new StreamContent(new MemoryStream(image)), "file", "upload.jpg");
				// The serialized ApiPredictRequest (session_id and timestamp "0") travels as the
				// text part named session.
				content.Add(new StringContent(JsonConvert.SerializeObject(parameters)), "session");

				// The enum's ToString gives the header name Authorization. The raw token is sent
				// without a scheme prefix, matching the header the JSON helpers set.
				var httpRequest = new HttpRequestMessage()
				{
					Method = HttpMethod.Post,
					RequestUri = new Uri(ApiEndpoint, requestPath),
					Headers =
					{
						{ HttpRequestHeader.Authorization.ToString(), ApiToken }
					},
					Content = content
				};

				PluginContext.Log.Info("-----POST REQUEST----");
				PluginContext.Log.Info($"Uri: {httpRequest.RequestUri}");
				PluginContext.Log.Info("---------------------");

				// SendAsync does not throw on error statuses, so unlike the HttpWebRequest calls,
				// an error body reaches the deserializer as it is.
				var httpResponse = httpClient.SendAsync(httpRequest).Result;
				var responseString = httpResponse.Content.ReadAsStringAsync().Result;

				PluginContext.Log.Info("-------RESPONSE------");
				PluginContext.Log.Info(responseString);
				PluginContext.Log.Info("---------------------");

				var predictResult = JsonConvert.DeserializeObject<ApiPredictResponse>(responseString);

				return predictResult;
			}
		}

		/// <summary>
		/// Uploads the image with the session id as a plain text field rather than JSON. It returns
		/// the HttpResponseMessage itself instead of a parsed reply.
		/// </summary>
		public static HttpResponseMessage PostPhoto(Guid sessionId, byte[] image)
		{
			using (var httpClient = new HttpClient())
			{
				var boundary = "Upload----" + DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture);
				var content = new MultipartFormDataContent(boundary);
				content.Add(new StreamContent(new MemoryStream(image)), "file", "upload.jpg");
				content.Add(new StringContent(sessionId.ToString()), "session_id");

				var request = new HttpRequestMessage()
				{
					Method = HttpMethod.Post,
					RequestUri = new Uri(ApiEndpoint, "/api/v4/photo"),
					Headers =
					{
						{ HttpRequestHeader.Authorization.ToString(), ApiToken }
					},
					Content = content
				};

				PluginContext.Log.Info("-----POST REQUEST----");
				PluginContext.Log.Info($"Uri: {request.RequestUri}");
				PluginContext.Log.Info("---------------------");
				
				// The body is read here only to log it; the caller gets the response object.
				var httpResponse = httpClient.SendAsync(request).Result;
				PluginContext.Log.Info("-------RESPONSE------");
				PluginContext.Log.Info(httpResponse.Content.ReadAsStringAsync().Result);
				PluginContext.Log.Info("---------------------");
				return httpResponse;
			}			
		}

		/// <summary>
		/// Posts the session id with timestamp "0" to the photo/take path. Unlike PostPhoto, no
		/// image bytes are sent from here.
		/// </summary>
		public static ApiResponse TakePhoto(Guid sessionId)
		{
			var requestPath = "/api/v4/photo/take";
			var parameters = new ApiTakePhotoRequest
			{
				Id = sessionId,
			};

			var request = PostRequest(requestPath, parameters);

			var response = (HttpWebResponse)request.GetResponse();

			var responseString = new StreamReader(response.GetResponseStream())
				.ReadToEnd();
			PluginContext.Log.Info("-------RESPONSE------");
			PluginContext.Log.Info(responseString);
			PluginContext.Log.Info("---------------------");

			var result = JsonConvert.DeserializeObject<ApiResponse>(responseString);

			return result;
		}

		/// <summary>
		/// Reads the menu by GET; the reply's Data holds a flat list of ApiMenuItem rows.
		/// </summary>
		public static ApiGetMenuResponse GetCurrentMenu()
		{
			var requestPath = "/api/v4/menu";
			var request = GetRequest(requestPath);

			var response = (HttpWebResponse)request.GetResponse();

			var responseString = new StreamReader(response.GetResponseStream())
				.ReadToEnd();
			PluginContext.Log.Info("-------RESPONSE------");
			PluginContext.Log.Info(responseString);
			PluginContext.Log.Info("---------------------");

			var menuResult = JsonConvert.DeserializeObject<ApiGetMenuResponse>(responseString);

			return menuResult;
		}

		/// <summary>
		/// Sends a PUT, not a POST, to the same path GetCurrentMenu reads. Converter flattens the
		/// product list into menu rows first.
		/// </summary>
		public static ApiResponse PostCurrentMenu(List<Resto.Front.Api.Data.Assortment.IProduct> products)
		{
			var requestPath = "/api/v4/menu";

			var items = Converter.GetApiMenuFromIikoMenu(products);
			var parameters = new ApiPutMenuRequest
			{
				Items = items
			};

			var request = PutRequest(requestPath, parameters);

			var response = (HttpWebResponse)request.GetResponse();

			var responseString = new StreamReader(response.GetResponseStream())
				.ReadToEnd();

			PluginContext.Log.Info("-------RESPONSE------");
			PluginContext.Log.Info(responseString);
			PluginContext.Log.Info("---------------------");

			var result = JsonConvert.DeserializeObject<ApiResponse>(responseString);

			return result;
		}

		/// <summary>
		/// Only configures the request; nothing goes out until the caller calls GetResponse.
		/// </summary>
		private static HttpWebRequest GetRequest(string requestPath)
		{
			var uri = new Uri(ApiEndpoint, requestPath);
			var request = (HttpWebRequest)WebRequest.Create(uri);

			PluginContext.Log.Info("-----GET REQUEST-----");
			PluginContext.Log.Info($"Uri: {uri}");

			request.Method = "GET";
			request.Headers.Add("Authorization", ApiToken);
			request.Timeout = RequestTimeoutMilliseconds;

			PluginContext.Log.Info("---------------------");

			return request;
		}

		/// <summary>
		/// Unlike GetRequest, this already writes the JSON body, so callers only call GetResponse.
		/// The Timeout set here covers GetRequestStream as well as GetResponse.
		/// </summary>
		private static HttpWebRequest PostRequest(string requestPath, object parameters)
		{
			var uri = new Uri(ApiEndpoint, requestPath);
			var request = (HttpWebRequest)WebRequest.Create(uri);

			PluginContext.Log.Info("-----POST REQUEST----");
			PluginContext.Log.Info($"Uri: {uri}");

			request.Method = "POST";
			request.Headers.Add("Authorization", ApiToken);
			request.Timeout = RequestTimeoutMilliseconds;
			request.ContentType = "application/json";

			// Property names come from JsonProperty, so an ApiTakePhotoRequest serializes with the
			// keys session_id and timestamp, the latter "0".
			var jsonParams = JsonConvert.SerializeObject(parameters);
			var bytes = Encoding.UTF8.GetBytes(jsonParams);

			PluginContext.Log.Info("---------BODY--------");
			PluginContext.Log.Info(jsonParams);

			// Method, headers and ContentType must be set before GetRequestStream. The stream must
			// be closed by this using block before GetResponse is called.
			using (var stream = request.GetRequestStream())
			{
				stream.Write(bytes, 0, bytes.Length);
			}

			PluginContext.Log.Info("---------------------");

			return request;
		}

		/// <summary>
		/// Same steps as PostRequest except that the method is PUT.
		/// </summary>
		private static HttpWebRequest PutRequest(string requestPath, object parameters)
		{
			var uri = new Uri(ApiEndpoint, requestPath);
			var request = (HttpWebRequest)WebRequest.Create(uri);

			PluginContext.Log.Info("-----PUT REQUEST----");
			PluginContext.Log.Info($"Uri: {uri}");

			request.Method = "PUT";
			request.Headers.Add("Authorization", ApiToken);
			request.Timeout = RequestTimeoutMilliseconds;
			request.ContentType = "application/json";

			var jsonParams = JsonConvert.SerializeObject(parameters);
			var bytes = Encoding.UTF8.GetBytes(jsonParams);

			PluginContext.Log.Info("---------BODY--------");
			PluginContext.Log.Info(jsonParams);

			using (var stream = request.GetRequestStream())
			{
				stream.Write(bytes, 0, bytes.Length);
			}

			PluginContext.Log.Info("---------------------");

			return request;
		}
	}
}
