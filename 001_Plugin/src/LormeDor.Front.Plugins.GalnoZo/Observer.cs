/*
 * Links each front order to a GalnoZo API session and supplies webcam snapshots for it.
 * OrderChanged opens a session for any order that is not Closed or Deleted and is in neither
 * cache. TakePhoto and the payment-screen hook attach a JPEG snapshot, or ask the API to take one.
 * Closing an order posts the photo, confirms and closes the session, and moves the entry from the
 * checkin cache to the purchase cache; deleting an order closes its session and removes it from
 * both caches. The first video input device, when present, streams frames into a shared static
 * image under ImageLock, and a 640x480 copy of each frame goes to the overlay.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using AForge.Video;
using AForge.Video.DirectShow;
using LormeDor.Front.Plugins.GalnoZo.Cache;
using LormeDor.Front.Plugins.GalnoZo.WebApiClient;
using LormeDor.Front.Plugins.GalnoZo.WebApiClient.Responses;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Extensions;
using Resto.Framework.Common.Helpers;
using LormeDor.Front.UI;
using LormeDor.Front.Plugins.GalnoZo.UI;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.UI;
using Button = Resto.Front.Api.UI.Button;
using Image = System.Drawing.Image;

namespace LormeDor.Front.Plugins.GalnoZo
{
    internal class Observer : IDisposable
    {
        private readonly List<IDisposable> _subscriptions;
        private readonly OrderCheckinCache _checkinCache;
        private readonly OrderCheckinCache _purchaseCache;
        /// <summary>
        /// _overlay, Image and Device are static, so they are shared by every Observer instance and
        /// by the static frame handler.
        /// </summary>
        private static GalnoZoOverlay _overlay;
        private static Image        Image;
        /// <summary>
        /// Guards Image, which the capture thread replaces while UI handlers clone it.
        /// </summary>
        private static readonly object ImageLock = new object();
        private static VideoCaptureDevice Device;

        public Observer(OrderCheckinCache checkinCache, OrderCheckinCache purchaseCache)
        {
	        PluginContext.Log.Info("Initializing Observer");
			_subscriptions = new List<IDisposable>();
			_checkinCache  = checkinCache;
			_purchaseCache = purchaseCache;
			var cafeSessionOpeningSub = PluginContext.Notifications.SubscribeOnCafeSessionOpening(OnCafeSessionOpening);
			_subscriptions.Add(cafeSessionOpeningSub);
			var navigatingToPaymentScrSub = PluginContext.Notifications.SubscribeOnNavigatingToPaymentScreen(OnNavigatingToPaymentScreen);
			_subscriptions.Add(navigatingToPaymentScrSub);
			var orderChangedSub = PluginContext.Notifications.OrderChanged.Subscribe(args => OnOrderChanged(args.Entity));
			_subscriptions.Add(orderChangedSub);
			_overlay = new GalnoZoOverlay(this);
			this._subscriptions.Add(_overlay);
			var sub = PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenChanged);
			this._subscriptions.Add(sub);
			// Only the first video input device is used; with none, Device stays null and photos
			// are requested from the API instead.
			var videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
			if(videoDevices.Count > 0)
			{
				Device = new VideoCaptureDevice(videoDevices[0].MonikerString);
				// Picks the widest capability, breaking ties by height: given 1280x720 and
				// 1280x1024 it takes 1280x1024. First throws when no capabilities are reported,
				// and that exception leaves the constructor.
				var resolution = Device.VideoCapabilities.OrderByDescending(p => p.FrameSize.Width).ThenByDescending(p => p.FrameSize.Height).First();
				Device.VideoResolution = resolution;
				Device.NewFrame += Video_NewFrame;
				Device.Start();
			}
			PluginContext.Log.Info("Observer is initialized");
		}
        
	    private void OnScreenChanged(IScreen screen)
        {
	        try
	        {
		        // Recreates the camera on a screen change when order handling cleared Device or
		        // capture has stopped, using the same selection as the constructor.
		        if(Device == null || !Device.IsRunning)
		        {
			        var videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
			        if(videoDevices.Count > 0)
			        {
				        Device = new VideoCaptureDevice(videoDevices[0].MonikerString);
				        var resolution = Device.VideoCapabilities.OrderByDescending(p => p.FrameSize.Width).ThenByDescending(p => p.FrameSize.Height).First();
				        Device.VideoResolution = resolution;
				        Device.NewFrame += Video_NewFrame;
				        Device.Start();
			        }
		        }
		        // Order edit screens bind the overlay to their order and show it; other order
		        // screens hide it; screens without an order only unbind the order, with no call to
		        // HideOverlay.
		        var screenWithOrder = screen as IScreenWithOrder;
		        var orderEditScreen = screen as IOrderEditScreen;
		        if (screenWithOrder != null)
		        {
			        if (orderEditScreen != null)
			        {
				        _overlay.ChangeCurrentOrder(screenWithOrder.Order.Id);
				        _overlay.ShowOverlay();
			        }
			        else
			        {
				        _overlay.HideOverlay();
			        }
		        }
		        else
		        {
			        _overlay.ChangeCurrentOrder(null);
		        }
	        }
	        catch (Exception e)
	        {
		        PluginContext.Log.Error("Got Error in OnScreenChanged Subscriber", e);
	        }
        }
        
        /// <summary>
        /// Uploads the same Goods and Modifier selection as the menu button; failures are logged
        /// and do not propagate to the caller.
        /// </summary>
        public void OnCafeSessionOpening(IReceiptPrinter printer, IViewManager viewManager)
        {
	        try
	        {
		        viewManager.ChangeProgressBarMessage("GalnoZo: Выгружаем меню");
		        var list = PluginContext.Operations.GetActiveProducts().Where(p => p.Type == Resto.Front.Api.Data.Assortment.ProductType.Goods || p.Type == Resto.Front.Api.Data.Assortment.ProductType.Modifier).ToList();
		        GalnoZoApiClient.PostCurrentMenu(list);
	        }
	        catch (Exception e)
	        {
		        PluginContext.Log.Error("Got Error in CafeSessionOpening Subscriber", e);
	        }
        }

        public void OnNavigatingToPaymentScreen(IOrder order, IPointOfSale pos, IOperationService operationService, IViewManager viewManager)
        {
            try
            {
                if (_checkinCache.Contains(order.Id))
                {
                    var orderCheckin = _checkinCache.GetById(order.Id);
                    // Overlay items are added to the order in a single edit session, one unit each
                    // on the first guest, whatever the item's Quantity; an order with no guests
                    // makes First throw, which the inner catch reports as a notification.
                    var recommendItems = _overlay.ReturnItems();
                    try
					{
						if (recommendItems != null && recommendItems.Any())
						{
							var editSession = operationService.CreateEditSession();
							var productsToRemove = new List<WebApiClient.Dto.ApiOrderItem>();
							// SubmitChanges runs only if at least one product resolved, so a list
							// of unknown ids submits nothing.
							var productsAdded = false;
                            foreach (var apiOrderItem in recommendItems)
                            {
                                var product = PluginContext.Operations.TryGetProductById(apiOrderItem.Id);
                                if (product != null)
                                {
	                                productsAdded = true;
	                                editSession.AddOrderProductItem(1m, product, order, order.Guests.First(), null);
                                }
                                else
                                {
	                                // Items whose Id matches no product are shown to the operator
	                                // as lines of the form Name - Quantity, and the rest of the
	                                // batch still goes through.
	                                productsToRemove.Add(apiOrderItem);
                                }
                            }
                            if(productsAdded)
                                 operationService.SubmitChanges(PluginContext.Operations.GetCredentials(), editSession);
                            
                            if (productsToRemove.Any())
                            {
	                            var message = new StringBuilder();
	                            foreach (var apiOrderItem in productsToRemove)
	                            {
		                            message.AppendLine($"{apiOrderItem.Name} - {apiOrderItem.Quantity} шт.");
	                            }
	                            MessagePopup.ShowPopup(message.ToString(), "Не удалось перенести данные товары:");
                            }
                        }
					}
					catch (Exception exception)
					{
						PluginContext.Operations.AddNotificationMessage("Произошла ошибка при переносе продуктов в заказ, смотрите лог для подробной информации");
						PluginContext.Log.Error($"Got error while trying to add items to order {order.Id}", exception);
					}
					// Reached whether or not the transfer failed; the entry's pending items are
					// reset before it is stored.
					orderCheckin.ItemsToAdd = new List<WebApiClient.Dto.ApiOrderItem>();
                    // With a camera, the current frame is stored in the entry as JPEG for upload
                    // when the order closes, and nothing is stored if no frame has arrived yet.
                    // Without a camera, the API is asked to take the photo itself.
                    if (Device != null)
                    {
	                    var img = CloneImage();
	                    if (img != null)
	                    {
		                    MemoryStream ms = new MemoryStream();
		                    img.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
		                    var bytes = ms.ToArray();
		                    orderCheckin.Photo = bytes; 
	                    }
                    }
                    else
                    {
	                    GalnoZoApiClient.TakePhoto(orderCheckin.SessionId);
                    }
                    
                    _checkinCache.AddOrUpdate(order.Id, orderCheckin);
                }
                
            }
            catch (Exception e)
            {
	            PluginContext.Log.Error("Got Error in NavigatingToPaymentScreen Subscriber", e);
            }
        }

        /// <summary>
        /// Runs on the capture thread for each frame. It replaces the shared Image, disposing the
        /// previous one, and pushes a 640x480 scaled copy to the overlay. That bitmap is disposed
        /// as soon as ChangeCurrentFrame returns, so anything the overlay keeps must be a copy.
        /// </summary>
        internal static void Video_NewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            lock (ImageLock)
            {
                Image?.Dispose();
                // The event's frame belongs to the device, so a clone is kept.
                Image   = (Image) eventArgs.Frame.Clone();
            }
            using (var  frame = (Image) eventArgs.Frame.Clone())
            using (var newBitmap = new Bitmap(frame, 640, 480))
                _overlay.ChangeCurrentFrame(newBitmap);
        }
        
        /// <summary>
        /// Returns a copy owned by the caller, or null before the first frame; the lock stops the
        /// capture thread from disposing Image while it is being cloned.
        /// </summary>
        private static Image CloneImage()
        {
            lock (ImageLock)
                return (Image) Image?.Clone();
        }

        /// <summary>
        /// Returns the API prediction for an order, or null when the order is unknown or any step
        /// throws. An order with a checkin entry reuses its session; otherwise a new session is
        /// opened and cached first. A current camera frame is sent with the request; without one,
        /// the API takes the photo and predicts from it.
        /// </summary>
        public ApiPredictResponse TakePhoto(Guid orderId)
        {
	        var order = PluginContext.Operations.TryGetOrderById(orderId);
	        if (order != null)
	        {
		        try
		        {
			        if (_checkinCache.Contains(order.Id))
			        {
				        var orderCheckin = _checkinCache.GetById(order.Id);
				        ApiPredictResponse predict    = null;
				        // With a camera but no frame yet, control falls through to the path where
				        // the API takes the photo.
				        if (Device != null && CloneImage() is Image img)
				        {
					        MemoryStream ms = new MemoryStream();
					        img.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
					        var bytes = ms.ToArray();
					        orderCheckin.Photo = bytes;
					        predict = GalnoZoApiClient.PostPredictWithPhoto(orderCheckin.SessionId, orderCheckin.Photo);
                        }
				        else
				        {
					        GalnoZoApiClient.TakePhoto(orderCheckin.SessionId);
					        predict = GalnoZoApiClient.PostPredict(orderCheckin.SessionId);
				        }
				        orderCheckin.PredictPhoto = predict.Data.ImageBase64;
				        // The decoded image is disposed at once; only the base64 string is kept in
				        // the entry.
				        ImageHelper.FromBase64String(predict.Data.ImageBase64)?.Dispose();
				        return predict;
			        }
			        // Reached for orders that OrderChanged has not registered yet; the entry is
			        // cached before any request, so a later OrderChanged finds it and opens no
			        // second session.
			        var openSession = GalnoZoApiClient.OpenSession();
			        var newCachedOrder = new OrderCheckin {SessionId = openSession.Data.Id};
			        _checkinCache.AddOrUpdate(order.Id, newCachedOrder);
			        ApiPredictResponse newPredict = null;
			        if (Device != null)
			        {
				        var img = CloneImage();
				        if (img != null)
				        {
					        MemoryStream ms = new MemoryStream();
					        img.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
					        var bytes = ms.ToArray();
					        newCachedOrder.Photo = bytes;
					        newPredict = GalnoZoApiClient.PostPredictWithPhoto(newCachedOrder.SessionId, newCachedOrder.Photo);
				        }
			        }
			        if (newPredict == null)
			        {
				        GalnoZoApiClient.TakePhoto(newCachedOrder.SessionId);
				        newPredict = GalnoZoApiClient.PostPredict(newCachedOrder.SessionId);
			        }
			        newCachedOrder.PredictPhoto = newPredict.Data.ImageBase64;
			        ImageHelper.FromBase64String(newPredict.Data.ImageBase64)?.Dispose();
			        return newPredict;
		        }
		        catch (Exception e)
		        {
			        PluginContext.Log.Error("Got Error in NavigatingToPaymentScreen Subscriber", e);
			        return null;
		        }
	        }

	        return null;
        }

	    /// <summary>
	    /// Sets the session lifecycle from the order status: Closed confirms and closes the
	    /// session, Deleted closes it without confirming, and any other status ensures a session
	    /// exists. Errors are logged, not rethrown.
	    /// </summary>
	    public void OnOrderChanged(IOrder order)
	    {
		    try
		    {
			    if (order.Status == OrderStatus.Closed)
			    {
				    // Drops a camera that has stopped, so the next screen change creates a new
				    // one.
				    if(Device !=null && !Device.IsRunning)
				    {
					    Device.NewFrame -= Video_NewFrame;
					    Device = null;
				    }
				    if (_checkinCache.Contains(order.Id))
				    {
					    var cachedOrder = _checkinCache.GetById(order.Id);
					    // The photo, if there is one, is uploaded before confirmation, and the
					    // session is closed last.
					    if (cachedOrder.Photo != null)
					    {
						    GalnoZoApiClient.PostPhoto(cachedOrder.SessionId, cachedOrder.Photo);
					    }
					    GalnoZoApiClient.ConfirmSession(order, cachedOrder.SessionId);
					    GalnoZoApiClient.CloseSession(cachedOrder.SessionId);
					    // Moving the entry to the purchase cache marks the order as confirmed, so
					    // a later Closed notification for it does nothing.
					    _purchaseCache.AddOrUpdate(order.Id, cachedOrder);
					    
					    _checkinCache.Delete(order.Id);
				    }
				    else
				    {
					    // A Closed order found in neither cache gets a session opened, confirmed
					    // and closed at once, without a photo.
					    if (!_purchaseCache.Contains(order.Id))
					    {
						    var openSession = GalnoZoApiClient.OpenSession();
						    var newCachedOrder = new OrderCheckin {SessionId = openSession.Data.Id};
						    GalnoZoApiClient.ConfirmSession(order, newCachedOrder.SessionId);
						    GalnoZoApiClient.CloseSession(newCachedOrder.SessionId);
						    _purchaseCache.AddOrUpdate(order.Id, newCachedOrder);
					    }
				    }
			    }
			    else if (order.Status == OrderStatus.Deleted)
			    {
				    // Deletion always stops and releases the camera; the next screen change starts
				    // it again.
				    if(Device !=null)
				    {
					    Device.NewFrame -= Video_NewFrame;
					    Device.SignalToStop();
					    Device = null;
				    }
				    if (_checkinCache.Contains(order.Id))
				    {
					    var cachedOrder = _checkinCache.GetById(order.Id);
					    GalnoZoApiClient.CloseSession(cachedOrder.SessionId);
					    _checkinCache.Delete(order.Id);
				    }

				    // Both caches are checked because a deleted order may already be confirmed and
				    // held in the purchase cache.
				    if (_purchaseCache.Contains(order.Id))
				    {
					    var cachedOrder = _purchaseCache.GetById(order.Id);
					    GalnoZoApiClient.CloseSession(cachedOrder.SessionId);
					    _purchaseCache.Delete(order.Id);
				    }
			    }
			    else 
			    {
				    // Confirmed orders never get a new session; any other order gets one only the
				    // first time it changes.
				    if (!_purchaseCache.Contains(order.Id))
				    {
					    if (!_checkinCache.Contains(order.Id))
					    {
						    var openSession = GalnoZoApiClient.OpenSession();
						    var newCachedOrder = new OrderCheckin {SessionId = openSession.Data.Id};
						    _checkinCache.AddOrUpdate(order.Id, newCachedOrder);
					    }
				    }
			    }
			    
		    }
		    catch (Exception e)
		    {
			    PluginContext.Log.Error("Got Error in OrderChanged Subscriber", e);
		    }
	    }
	    /// <summary>
	    /// Stops the shared camera before disposing subscriptions; because Device is static, this
	    /// also releases it for every other Observer instance.
	    /// </summary>
	    public void Dispose()
		{
			if (Device != null)
			{
				Device.NewFrame -= Video_NewFrame;
				Device.SignalToStop();
				Device = null;
			}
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
