/*
 * Plugin entry point that builds the menu button, two caches mapping orders to API sessions, and
 * the order Observer. All of them go into one list that Dispose releases in creation order,
 * logging and skipping any that throws. Before the Observer subscribes, the constructor checks the
 * session the GalnoZo API reports as open against the checkin cache. It closes that session unless
 * it maps to an order still in New or Bill status.
 */
using System;
using System.Collections.Generic;
using LormeDor.Front.Plugins.GalnoZo.Cache;
using LormeDor.Front.Plugins.GalnoZo.WebApiClient;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;

namespace LormeDor.Front.Plugins.GalnoZo
{
	[PluginLicenseModuleId(21016318)]
	public sealed class GalnoZoPlugin : IFrontPlugin
	{
		private readonly OrderCheckinCache _checkinCache;
		private readonly OrderCheckinCache _purchaseCache;
		private readonly Observer          _orderObserver;
		private readonly Buttons           _buttons;

		private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

		public GalnoZoPlugin()
		{
			PluginContext.Log.Info("Initializing GalnoZo Plugin");

			_buttons = new Buttons();

			this._subscriptions.Add(_buttons);
			
			// The purchase cache holds orders already confirmed to the API, so the Observer opens
			// no new session for them.
			_purchaseCache = new OrderCheckinCache("PurchaseCache");
			
			this._subscriptions.Add(_purchaseCache);

			_checkinCache  = new OrderCheckinCache("CheckinCache");

			this._subscriptions.Add(_checkinCache);
			try
			{
				var openSession = GalnoZoApiClient.CurrentSession();
				if (_checkinCache.TryGetOrderIdBySessionId(openSession.Data.Id, out var orderGuid))
				{
					var order = PluginContext.Operations.TryGetOrderById(orderGuid.Value);
					// && binds tighter than ||, so the session is kept only when the order exists
					// and is New or Bill; a missing or Closed order loses its cache entry and its
					// session is closed.
					if (order == null || order.Status != Resto.Front.Api.Data.Orders.OrderStatus.Bill && order.Status != Resto.Front.Api.Data.Orders.OrderStatus.New)
					{
						_checkinCache.Delete(orderGuid.Value);
						GalnoZoApiClient.CloseSession(openSession.Data.Id);
					}
				}
				else
				{
					GalnoZoApiClient.CloseSession(openSession.Data.Id);
				}
			}
			catch (Exception e)
			{
				// Startup continues after any failure here, so the Observer is still created.
				PluginContext.Log.Error("Got error while checking the open GalnoZo session", e);
			}
			_orderObserver = new Observer(_checkinCache, _purchaseCache);
			this._subscriptions.Add(_orderObserver);

			PluginContext.Log.Info("GalnoZo Plugin started");
		}
		
		public void Dispose()
		{
			foreach (var subscription in _subscriptions)
			{
				try
				{
					PluginContext.Log.Info($"Trying to dispose {subscription.GetType()}");
					subscription.Dispose();
					PluginContext.Log.Info($"{subscription.GetType()} disposed");
				}
				catch (Exception e)
				{
					PluginContext.Log.Error($"Got error while disposing {subscription.GetType()}", e);
				}
			}
		}
	}
}
