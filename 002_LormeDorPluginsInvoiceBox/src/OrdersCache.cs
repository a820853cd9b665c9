/*
 * Keeps an in-memory map from an order id to the payment type id and amount applied to it, for the
 * current cafe session only. The constructor subscribes to the session-closing notification, which
 * empties the map, and Dispose ends that subscription.
 */
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.IO;

namespace LormeDor.Plugins.Invoicebox
{
  public class OrdersCache : IDisposable
  {
    private const string FileName = "UDSCache.json";
    private readonly IDisposable _subscription;
    private readonly string _cacheFilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), FileName);

    private readonly Dictionary<Guid, KeyValuePair<Guid, decimal>> _dictionary = new Dictionary<Guid, KeyValuePair<Guid, decimal>>();

    public OrdersCache()
    {
      _subscription = PluginContext.Notifications.CafeSessionClosing
        .Subscribe(ClearOnCafeClosing);
    }

    /// <param name="orderId">Guid order</param>
    /// <returns>Содержится ли данный заказ уже в кэше</returns>
    public bool Contains(Guid orderId) => _dictionary.ContainsKey(orderId);

    /// <param name="orderId">Guid заказа</param>
    /// <param name="paymentType">Guid применяемой оплаты</param>
    /// <param name="amount">Сумма заказа по применяемой оплате</param>
    public void Add(Guid orderId, Guid paymentType, decimal amount)
    {
      // Dictionary.Add throws ArgumentException for an order already present, so check Contains
      // first.
      _dictionary.Add(orderId, new KeyValuePair<Guid, decimal>(paymentType, amount));
      // The order lookup may return null, in which case the log line shows no number.
      PluginContext.Log.Info($"В кэш добавлен заказ №{PluginContext.Operations.TryGetOrderById(orderId)?.Number}");
    }

    /// <param name="orderId">Удоление заказа by orderId</param>
    public void Delete(Guid orderId)
    {
      if (Contains(orderId))
      {
        // Logged before removal; ids not in the map are ignored without a message.
        PluginContext.Log.Info($"Из кэша удален заказ №{PluginContext.Operations.TryGetOrderById(orderId)?.Number}");
        _dictionary.Remove(orderId);
      }
    }

    /// <returns>Словарь из кэша</returns>
    public Dictionary<Guid, KeyValuePair<Guid, decimal>> GetAllOrders() => _dictionary;

    /// <summary>
    /// The tuple argument is not used; any session close clears every entry.
    /// </summary>
    private void ClearOnCafeClosing((IReceiptPrinter receiptPrinter, IViewManager viewManager) obj)
    {
      _dictionary.Clear();
    }

    public void Dispose()
    {
      _subscription?.Dispose();
    }
  }
}
