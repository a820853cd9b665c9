/*
 * Sends JSON requests over HttpWebRequest to routes under the base URL in AppSettings.Default.Url
 * and returns the raw response text. The public methods only choose a route, an HTTP verb and
 * whether a bearer token is sent. Each then passes through to one of three private senders that
 * share one pattern: build the request with a 10-second timeout, log it when FullLog is set, and
 * read the whole reply body as a string. On a WebException the sender logs the status and body and
 * returns null, so callers test for null and parse the string themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using LormeDor.Plugins.Invoicebox.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Resto.Front.Api;

namespace LormeDor.Plugins.Invoicebox
{
  public class ApiClient
  {
    /// <summary>
    /// Used only for FullLog output, where it drops null members and indents. The body actually
    /// sent uses default settings, so there nulls are written and the JSON is compact.
    /// </summary>
    private static JsonSerializerSettings _jsonSettings = new JsonSerializerSettings()
    {
      NullValueHandling = NullValueHandling.Ignore,
      Formatting = Formatting.Indented
    };

    /// <summary>
    /// Returns the response body as a string boxed in object, or null on a WebException.
    /// HttpWebRequest raises that for non-success status codes, timeouts and connection failures
    /// alike. Other exceptions are not caught here, such as the InvalidCastException thrown when
    /// the configured URL is not http or https.
    /// </summary>
    private static object PostRequest(object body, string routing, string token = null)
    {
      try
      {
        //определение адреса
        var httpWebRequest = (HttpWebRequest) WebRequest.Create
        (
          $"{AppSettings.Default.Url}/{routing}"
        );

        httpWebRequest.Method = "POST";
        httpWebRequest.ContentType = "application/json";
        // Timeout is in milliseconds and covers both GetRequestStream and GetResponse, so each can
        // wait up to 10 seconds before a WebException.
        httpWebRequest.Timeout = 10000;
        httpWebRequest.Accept = "application/json";

        if (httpWebRequest.Headers.AllKeys.Contains("Authorization"))
          httpWebRequest.Headers.Remove("Authorization");

        // A null token sends no Authorization header at all, which is how Invite and Activation
        // call without a token.
        if (token != null)
          httpWebRequest.Headers.Add("Authorization", "Bearer " + token);

        // Logging happens before anything is sent, so a request that then fails is still recorded.
        if (AppSettings.Default.FullLog)
        {
          PluginContext.Log.Info
          (
            "Current Headers:\n" +
            JsonConvert.SerializeObject(httpWebRequest.Headers, _jsonSettings) +
            "\nRequest [" + httpWebRequest.Method + "]: " + httpWebRequest.RequestUri.AbsoluteUri + "\n" +
            JsonConvert.SerializeObject(body, _jsonSettings)
          );
        }

        var json = JsonConvert.SerializeObject(body);
        // The UTF-8 bytes go into the request stream, which is disposed before GetResponse so the
        // body is complete when the reply is requested.
        var data = System.Text.Encoding.UTF8.GetBytes(json);
        using (var stream = httpWebRequest.GetRequestStream())
        {
          stream.Write(data, 0, data.Length);
        }

        var response = (HttpWebResponse) httpWebRequest.GetResponse();
        var result = new StreamReader(response.GetResponseStream()).ReadToEnd();

        if (AppSettings.Default.FullLog)
          PluginContext.Log.Info("Response:\n" + JsonConvert.SerializeObject(result, _jsonSettings));
        response.Close();
        return result;
      }
      catch (WebException e)
      {
        // e.Response is null when no HTTP reply arrived (timeout, DNS or connection failure), so
        // every read is null-conditional; the log then shows an empty status and the no-stream
        // text.
        var responseCode = (e.Response as HttpWebResponse)?.StatusCode;
        var stream = e.Response?.GetResponseStream();
        var reason = (e.Response as HttpWebResponse)?.StatusDescription;
        var responseBody = stream == null ? null : new StreamReader(stream: stream).ReadToEnd();

        PluginContext.Log.Error(responseBody == null
          ? $"{responseCode},\nthere is no response stream"
          : $"{responseCode},\nresponseBody: {responseBody}\nreason: {reason}", e);

        return null;
      }
    }

    /// <summary>
    /// Same flow as the POST sender but without a body; the token is always attached, so a null
    /// token yields the header value "Bearer ".
    /// </summary>
    private static object DeleteRequest(string routing, string token)
    {
      try
      {
        //определение адреса
        var httpWebRequest = (HttpWebRequest) WebRequest.Create($"{AppSettings.Default.Url}/{routing}");

        httpWebRequest.Method = "DELETE";
        httpWebRequest.ContentType = "application/json";
        httpWebRequest.Timeout = 10000;
        httpWebRequest.Accept = "application/json";
        httpWebRequest.Headers.Add("Authorization", "Bearer " + token);

        if (AppSettings.Default.FullLog)
          PluginContext.Log.Info($"Request [{httpWebRequest.Method}]: {httpWebRequest.RequestUri.AbsoluteUri}");

        var response = (HttpWebResponse) httpWebRequest.GetResponse();
        var result = new StreamReader(response.GetResponseStream()).ReadToEnd();

        if (AppSettings.Default.FullLog)
          PluginContext.Log.Info("WebSocket message:\n" + JsonConvert.SerializeObject(result, _jsonSettings));
        response.Close();
        return result;
      }
      catch (WebException e)
      {
        var responseCode = (e.Response as HttpWebResponse)?.StatusCode;
        var stream = e.Response?.GetResponseStream();
        var reason = (e.Response as HttpWebResponse)?.StatusDescription;
        var responseBody = stream == null ? null : new StreamReader(stream: stream).ReadToEnd();
        PluginContext.Log.Error(responseBody == null
          ? $"{responseCode}, \n there is no response stream"
          : $"{responseCode}, \n responseBody: {responseBody} \n reason: {reason}", e);
        return null;
      }
    }

    /// <summary>
    /// GET variant of the same flow; its result and failure handling match the DELETE sender.
    /// </summary>
    private static object GetRequest(string routing, string token)
    {
      try
      {
        //определение адреса
        var httpWebRequest =
          (HttpWebRequest) WebRequest.Create($"{AppSettings.Default.Url}/{routing}");

        httpWebRequest.Method = "GET";
        httpWebRequest.ContentType = "application/json";
        httpWebRequest.Timeout = 10000;
        httpWebRequest.Accept = "application/json";
        httpWebRequest.Headers.Add("Authorization", "Bearer " + token);

        if (AppSettings.Default.FullLog)
          PluginContext.Log.Info($"Request [{httpWebRequest.Method}]: {httpWebRequest.RequestUri.AbsoluteUri}");

        var response = (HttpWebResponse) httpWebRequest.GetResponse();
        var result = new StreamReader(response.GetResponseStream()).ReadToEnd();

        if (AppSettings.Default.FullLog)
          PluginContext.Log.Info("WebSocket message:\n" + JsonConvert.SerializeObject(result, _jsonSettings));
        response.Close();
        return result;
      }
      catch (WebException e)
      {
        var responseCode = (e.Response as HttpWebResponse)?.StatusCode;
        var stream = e.Response?.GetResponseStream();
        var reason = (e.Response as HttpWebResponse)?.StatusDescription;
        var responseBody = stream == null ? null : new StreamReader(stream: stream).ReadToEnd();
        PluginContext.Log.Error(responseBody == null
          ? $"{responseCode}, \n there is no response stream"
          : $"{responseCode}, \n responseBody: {responseBody} \n reason: {reason}", e);
        return null;
      }
    }

    /// <summary>
    /// The id is placed into the query string as is, so it must not contain characters that need
    /// URL encoding.
    /// </summary>
    public static object GetOrderById(string invoiceOrderId, string token)
    {
      return GetRequest
      (
        $"v3/filter/api/order/order?id={invoiceOrderId}",
        token
      );
    }

    public static object GetOrderByMerchantOrderId(string iikoOrderId, string token)
    {
      return GetRequest
      (
        $"v3/filter/api/order/order?merchantOrderId={iikoOrderId}",
        token
      );
    }

    public static object Invite(object body)
    {
      return PostRequest(body, $"v3/notification/api/invite");
    }

    public static object Activation(object body)
    {
      return PostRequest(body, $"v3/security/api/api-user-group/activation");
    }

    public static object Status(object body, string token)
    {
      return PostRequest(body, $"v3/security/api/application/status", token);
    }

    public static object CreateOrderInvoiceBox(object body, string token)
    {
      return PostRequest(body, $"v3/billing/api/order/order", token);
    }

    /// <summary>
    /// Note the argument order: the token comes first here, unlike the other methods that take a
    /// token.
    /// </summary>
    public static object CancelInvoiceboxOrder(string token, string guidOrderInvoiceBox)
    {
      return DeleteRequest($"v3/billing/api/order/order/{guidOrderInvoiceBox}", token);
    }
  }
}
