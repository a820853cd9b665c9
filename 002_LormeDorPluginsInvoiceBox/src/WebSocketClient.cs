/*
 * Lazily creates a single client that reads the token from Auth.json, opens a wss connection to
 * the RPC gate and keeps it open with a timer-driven check. Incoming frames that look like
 * JSON-RPC calls are normalized for two methods, executed through JsonRpcProcessor, and the result
 * is sent back over the same socket; other frames are only logged. IsConnected is set only by the
 * check, so it can lag the real socket state by up to one interval. Disconnect stops the timer,
 * closes the socket and clears the singleton so GetInstance builds a new client.
 */
using System;
using AustinHarris.JsonRpc;
using LormeDor.Plugins.Invoicebox.DTOs;
using LormeDor.Plugins.Invoicebox.Properties;
using LormeDor.Plugins.Invoicebox.RPCMethods;
using LormeDor.Plugins.Invoicebox.RPCMethods.RpcDTOs;
using Newtonsoft.Json;
using Resto.Front.Api;
using System.IO;
using System.Text;
using System.Threading;
using WebSocketSharp;

namespace LormeDor.Plugins.Invoicebox
{
  /// <summary>
  /// Класс отвечает за подключение к WebSocket и обработку RPC запросов
  /// </summary>
  internal class WebSocketClient
  {
    /// <summary>
    /// WebSocket URL
    /// </summary>
    private string _url = AppSettings.Default.WS;

    /// <summary>
    /// WebSocket object
    /// </summary>
    private WebSocket _ws;

    /// <summary>
    /// Bearer token from Auth.json, sent as a query parameter of the socket URL.
    /// </summary>
    private string _key;

    /// <summary>
    /// Таймер проверки соединения
    /// </summary>
    private System.Threading.Timer _checkConnection;

    private bool _changeConnectStatus = false;

    /// <summary>
    /// Интервал проверки соединения с WebSocket (мс)
    /// </summary>
    private int _timerCallBackTimeOut = AppSettings.Default.TimeWebSocketSecond * 1000;

    /// <summary>
    /// Статус соединения
    /// </summary>
    public bool IsConnected { get; set; }

    public object SendedRequest { get; set; }

    /// <summary>
    /// Класс реализющий методы RPC
    /// </summary>
    public RpcMethods RpcMethods = new RpcMethods();

    /// <summary>
    /// Конструктор для WebSocket Клиента
    /// </summary>
    public WebSocketClient()
    {
      // Auth.json must exist and contain Data.Token; a missing file or Data throws out of the
      // constructor and so out of GetInstance, leaving no instance.
      using (StreamReader sr = new StreamReader(System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Auth.json")))
      {
        ActivationResponse responseData = JsonConvert.DeserializeObject<ActivationResponse>(sr.ReadToEnd());
        _key = responseData.Data.Token;
      }
      // The WS setting holds only the host part, since the scheme and path are added here.
      _ws = new WebSocket($"wss://{_url}/v3/gate/rpc?token={_key}");
      StartWs();
      PluginContext.Log.Info("WebSocketClient instance constructed");
    }

    private static object _locker = new object();

    private static WebSocketClient _instance;

    /// <summary>
    /// Double-checked locking: the second null test inside the lock stops two threads that both
    /// passed the first test from each building a client.
    /// </summary>
    public static WebSocketClient GetInstance()
    {
      if (_instance == null)
      {
        lock (_locker)
        {
          if (_instance == null)
          {
            _instance = new WebSocketClient();
          }
        }
      }

      return _instance;
    }

    /// <summary>
    /// Запуск и подключение к WebSocket, проверка соединения
    /// </summary>
    public void StartWs()
    {
      try
      {
        // The handlers are attached after Connect returns, and the check timer is started whether
        // or not the connection succeeded.
        _ws.Connect();

        _ws.OnMessage += OnMessageHandler;
        _ws.OnError += OnErrorHandler;
        var callback = new TimerCallback(ConnectionCheck);
        // The first check runs 5 seconds after start, then once per interval; e.g. a setting of 60
        // seconds gives 60000 ms.
        _checkConnection = new System.Threading.Timer(callback, null, 5000, _timerCallBackTimeOut);

        if (_ws.IsAlive)
        {
          PluginContext.Log.Info("Connection successed");
        }
        else
        {
          PluginContext.Log.Warn($"Couldn't connect to socket {_url}");
          // After a failed first connect, checks run at half the interval, 30000 ms in the
          // 60-second example.
          _checkConnection.Change(_timerCallBackTimeOut / 2, _timerCallBackTimeOut / 2);
        }
      }
      catch (Exception e)
      {
        PluginContext.Log.Error($"Error in WebSocket logic {e}");
      }
    }

    public void OnErrorHandler(object sender, WebSocketSharp.ErrorEventArgs e)
    {
      PluginContext.Log.Error($"WebSocket Error {e.Message}");
    }

    /// <summary>
    /// Обработчик ответов по WebSocket соединению
    /// </summary>
    /// <param name="e">Результат rpc метода</param>
    public void OnMessageHandler(object sender, MessageEventArgs e)
    {
      // A fresh Guid for each message is passed as the processor's context object.
      var contextObject = Guid.NewGuid();

      if (AppSettings.Default.FullLog)
        PluginContext.Log.Info("WebSocket message:\n" + JsonConvert.SerializeObject(e.Data, new JsonSerializerSettings()
        {
          NullValueHandling = NullValueHandling.Ignore,
          Formatting = Formatting.Indented
        }));

      // Messages are classified by substring, not by parsing: any text containing "method" is
      // treated as an RPC call, and everything else is only logged.
      if (e.Data.Contains("method"))
      {
        // GetCurrentTime traffic is left out of the banner logs in both directions.
        if (!e.Data.Contains("GetCurrentTime"))
        {
          PluginContext.Log.Info("\n ************************************** \n " +
           "Invoicebox=>IIKO : " + "\n ************************************** \n " +
           e.Data +
           "\n ************************************** \n ");
        }

        var request = e.Data;
        if (e.Data.Contains("updateOrder"))
        {
          // The updateOrder request is rebuilt through its DTO, so the processor receives only
          // what RpcMethodDto<UpdateOrderMethodDto> serializes.
          var updateOrder = JsonConvert.DeserializeObject<RpcMethodDto<UpdateOrderMethodDto>>(request);
          request = JsonConvert.SerializeObject(updateOrder);
        }
        else if (e.Data.Contains("getStatus"))
        {
          var status = JsonConvert.DeserializeObject<RpcMethodDto<ParamsGetStatus>>(request);
          // If LogQuantity is missing, the whole Params object is replaced, so a getStatus call
          // with params but no LogQuantity arrives with LogQuantity 40 and all other params at
          // their defaults.
          if (status.Params == null || !status.Params.LogQuantity.HasValue)
            status.Params = new ParamsGetStatus
            {
              LogQuantity = 40
            };
          request = JsonConvert.SerializeObject(status);
        }

        // .Result blocks the socket's message thread until the RPC method finishes.
        var result = JsonRpcProcessor.Process(request, contextObject).Result;
        if (AppSettings.Default.FullLog)
          PluginContext.Log.Info("WebSocket message:\n" +
            JsonConvert.SerializeObject(result, new JsonSerializerSettings()
            {
              NullValueHandling = NullValueHandling.Ignore,
              Formatting = Formatting.Indented
            }));

        // A result containing this marker text is not sent back at all.
        if (result.Contains("EntityAlreadyInUseException catched"))
          return;
        // A byte array is sent as a binary frame, while SendAndLog sends text; when the socket is
        // not open, the reply is dropped rather than queued.
        var resultData = Encoding.UTF8.GetBytes(result);
        if (_ws.ReadyState == WebSocketState.Open)
        {
          _ws.Send(resultData);
        }
        if (!e.Data.Contains("GetCurrentTime"))
        {
          PluginContext.Log.Info("\n ************************************** \n " +
            "IIKO=>Invoicebox : " + "\n ************************************** \n " +
            result +
            "\n ************************************** \n ");
        }
      }
      else
      {
        PluginContext.Log.Info("\n ************************************** \n " +
          "Invoicebox=>IIKO : " + "\n ************************************** \n " +
          e.Data +
          "\n ************************************** \n ");
      }
    }

    /// <summary>
    /// Отправляет сообщение в ws и записывает его в лог
    /// </summary>
    /// <param name="methodName"></param>
    /// <param name="requestBody"></param>
    public void SendAndLog(string methodName, string requestBody)
    {
      try
      {
        PluginContext.Log.Info("\n ************************************** \n " +
        "IIKO=>Invoicebox " + methodName + ": " + "\n " +
        requestBody +
        " \n ************************************** \n ");
        // Failures are logged by message only and not rethrown.
        _ws.Send(requestBody);
      }
      catch (Exception e)
      {
        PluginContext.Log.Error(e.Message);
      }
    }

    /// <summary>
    /// Проверяет открыто ли WS соединение, если нет, пытается переподключиться, если не получается, меняет интервал проверки статуса соединения на 1\2-макс кол-ва минут и повторяет инициализацию соединения.
    /// </summary>
    /// <param name="obj">null</param>
    private void ConnectionCheck(object obj)
    {
      try
      {
        // While the socket is alive, the period is reset to the full interval, which also restores
        // the normal cadence after half-interval retries.
        if (_ws.IsAlive)
        {
          IsConnected = true;
          _checkConnection.Change(_timerCallBackTimeOut, _timerCallBackTimeOut);
        }
        else
        {
          // Reconnects the same WebSocket object, so the handlers attached in StartWs remain
          // attached.
          _ws.Connect(); //If the socket is closed, try to reestablish the connection
          if (_ws.IsAlive)
          {
            PluginContext.Log.Info("Connection restored!");
            IsConnected = true;
            _checkConnection.Change(_timerCallBackTimeOut, _timerCallBackTimeOut);
          }
          else
          {
            IsConnected = false;
            // Still down, so the check retries at half the interval.
            _checkConnection.Change(_timerCallBackTimeOut / 2, _timerCallBackTimeOut / 2);
          }
        }

        if (!IsConnected)
          PluginContext.Log.Error("WS connection failed!");
      }
      catch (Exception e)
      {
        // The timer schedule is left as it was, so checks keep running at the current cadence.
        IsConnected = false;
        PluginContext.Log.Error($"Error in connection recovery {e}");
      }
    }
    /// <summary>
    /// Disposes the timer first so no further check is scheduled against the socket being closed.
    /// It clears the singleton so the next GetInstance builds a new client and rereads Auth.json,
    /// and it always returns null.
    /// </summary>
    public WebSocketClient Disconnect()
    {
      _checkConnection?.Dispose();
      _instance = null;
      this._ws.Close();
      return null;
    }
  }
}
