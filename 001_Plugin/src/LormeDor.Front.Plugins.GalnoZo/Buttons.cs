/*
 * Adds one front-end button that uploads the menu on demand. Pressing it sends every active
 * product of type Goods or Modifier to the GalnoZo API, the same selection the Observer uploads
 * when a cafe session opens. Dispose releases the button registration, logging rather than
 * rethrowing any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using LormeDor.Front.Plugins.GalnoZo.WebApiClient;

namespace LormeDor.Front.Plugins.GalnoZo
{
	internal sealed class Buttons : IDisposable
	{
		/// <summary>
		/// Holds the handle returned by AddButton; disposing it releases the button registration.
		/// </summary>
		private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

		public Buttons()
		{
			this._subscriptions.Add(PluginContext.Integration.AddButton(new Resto.Front.Api.UI.Button("GalnoZo: Выгрузка меню", SyncMenu)));
		}

		private static void SyncMenu(IViewManager viewManager, IReceiptPrinter receiptPrinter)
		{
			var list = PluginContext.Operations.GetActiveProducts().Where(p => p.Type == ProductType.Goods ||
			                                                                   p.Type == ProductType.Modifier).ToList();

			GalnoZoApiClient.PostCurrentMenu(list);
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
