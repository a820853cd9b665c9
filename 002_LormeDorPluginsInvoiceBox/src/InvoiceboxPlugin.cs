/*
 * Runs the Invoicebox payment integration inside the iiko front. The constructor looks up the
 * Invoicebox order type and payment types, then registers the payment processor, two plugin-menu
 * dialogs and several notification handlers. It then prepares the cheque layout file, opens the
 * web socket and starts a timer that processes orders. Later, when a pre-bill prints, AddQrToBill
 * checks the payment type and socket again and adds a QR block or a failure message. Static fields
 * hold the state shared by all these handlers, so the constructor must finish filling them before
 * the handlers can rely on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using LormeDor.Plugins.Invoicebox.DB;
using LormeDor.Plugins.Invoicebox.DTOs;
using LormeDor.Plugins.Invoicebox.Properties;
using LormeDor.Plugins.Invoicebox.Services;
using LormeDor.Plugins.Invoicebox.WPF;
using LormeDor.Front.UI;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Resto.Framework.Common.Print.Tags.Xml;

namespace LormeDor.Plugins.Invoicebox
{
    /// <summary>
    /// Плагин для фронта Айко
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    public class InvoiceboxPlugin : IFrontPlugin
    {
        /// <summary>
        /// Source name passed with every error and notification message this class shows on the
        /// front.
        /// </summary>
        public static readonly string Sender = "Invoicebox";
        public static readonly string OrderTypeName = "invoicebox";
        /// <summary>
        /// Set in the constructor; null when no active type matches
        /// AppSettings.Default.ManualPaymentId, which is why the order filter reads it with ?.
        /// </summary>
        public static IPaymentType ManualPaymentType;
        /// <summary>
        /// Re-read on every CheckPaymentAndWebSocket call, so a payment type changed in settings is
        /// picked up without a restart.
        /// </summary>
        public static IPaymentType ExternalPayType;
        public static IOrderType InvoiceBoxOrderType;
        /// <summary>
        /// These PluginContext-based initializers run when the type is first used, so PluginContext
        /// must already be available by then.
        /// </summary>
        public static readonly Guid TerminalId = PluginContext.Operations.GetHostTerminal().Id;
        public static readonly string PathToLogs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), $"iiko/CashServer/Logs/plugin-{Assembly.GetExecutingAssembly().GetName().Name}.log");
        public static readonly string VersionPlugin = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public static readonly string TypePlugin = "iiko";
        public static readonly bool IsMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
        /// <summary>
        /// Credentials obtained from the PIN in the plugin settings.
        /// </summary>
        public static readonly ICredentials InvoiceIikoUserCredentials = PluginContext.Operations.AuthenticateByPin(AppSettings.Default.InvoiceUserPin);
        public static string MerchantId;
        public static string Token;
        /// <summary>
        /// Status returned by CheckSettingsAndGetStatus; may be null, so AddQrToBill and MakeQr
        /// read its settings with ?.
        /// </summary>
        public static ChequeInvoicebox ChequeInfo;
        /// <summary>
        /// Default matches the footer line that CreateChequeJson writes, and is replaced by the
        /// last after-line text of an existing file.
        /// </summary>
        public static string TextAfterFooter = "InvoiceBox";
        public static PaymentProcessor InvoicePaymentProcessor;
        private readonly CompositeDisposable _subscriptions;
        private readonly OrderService _orderService;
        private static WebSocketClient _webSocket;
        private static AuthWpf DialogAuth { get; set; }
        private static ActivationWpf DialogAct { get; set; }

        /// <summary>
        /// Every exception is caught and logged, so construction never fails; the plugin may then
        /// run with only the subscriptions made before the error.
        /// </summary>
        public InvoiceboxPlugin()
        {
            try
            {
                InvoiceBoxOrderType = GetInvoiceBoxOrderType();
                // The processor must exist before GetManualPaymentType, which asks for the payment
                // types active for this processor.
                InvoicePaymentProcessor = new PaymentProcessor();
                ManualPaymentType = GetManualPaymentType();
                ExternalPayType = GetExternalPaymentType();

                if (InvoiceBoxOrderType is null)
                {
                    PluginContext.Log.Error("To launch the invoicebox plugin, create an order type in the system " +
                                           "with the name invoicebox, and restart iiko front!");
                    PluginContext.Operations.AddErrorMessage(
                        "Для запуска плагина invoicebox, создайте в системе тип заказа с именем invoicebox, и сделайте доступным для данного терминала!",
                        Sender);
                    // Reports WrongSettings, asks the host to shut the plugin down and waits 5
                    // seconds.
                    InvoiceBoxService.GetStatusInvoice(TriggerNote.WrongSettings, true);
                    PluginContext.Shutdown();
                    Thread.Sleep(5000);
                }

                var subscriptions = new CompositeDisposable();
                subscriptions.Add(new InvoiceboxDb());
                // Everything added to this CompositeDisposable is released together in Dispose.
                subscriptions.Add(InvoicePaymentProcessor);

                //Регистрация меркента
                subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(
                    "Инвойсбокс: Регистрация в системе",
                    RegisterNewMerchant));

                //активация
                subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(
                    "Инвойсбокс: Активация кассы",
                    Activation));

                // Makes InvoicePaymentProcessor available as a payment system on the front.
                subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(InvoicePaymentProcessor));

                //Функционал дополнения для фискальников
                subscriptions.Add(PluginContext.Notifications.BillChequePrinting.Subscribe(AddQrToBill));

                subscriptions.Add(PluginContext.Notifications.OrderBillCancelled.Subscribe(x =>
                {
                    InvoiceBoxService.CancelOrder(x.order);
                }));

                subscriptions.Add(PluginContext.Notifications.PaymentScreenUpdated.Subscribe(OrderService.CheckPayments));

                // Matches closed orders of the Invoicebox type that carry no external or manual
                // Invoicebox payment, and passes them to CancelOrderOnInvoice.
                subscriptions.Add(PluginContext.Notifications.OrderChanged
                    .Where(x => x.Entity.OrderType.Id == InvoiceBoxOrderType.Id
                                && x.Entity.Status == OrderStatus.Closed
                                && x.Entity.Payments.FirstOrDefault(p =>
                                    p.Type.Id == ExternalPayType.Id || p.Type.Id == ManualPaymentType?.Id) == null)
                    .Subscribe(OrderService.CancelOrderOnInvoice
                    ));

                // Assigned before the payment-type check below, so Dispose can still release the
                // registrations above if that check throws.
                _subscriptions = subscriptions;
                if (ExternalPayType == null)
                {
                    PluginContext.Operations.AddErrorMessage("Тип оплаты для Invoicebox не найден. Настройте тип оплаты.",
                        Sender);
                    // Ends construction here through the outer catch: no socket, timer or status
                    // check is started.
                    throw new Exception("To launch the invoicebox plugin, create an payment type in the system " +
                                        "with the name invoicebox, and restart iiko front!");
                }

                // Only the main terminal watches orders stored in InvoiceboxDb whose type name is
                // no longer the Invoicebox one. This handler is added to the same collection that
                // _subscriptions refers to, so Dispose releases it too.
                if (IsMainTerminal)
                {
                    subscriptions.Add(PluginContext.Notifications.OrderChanged
                        .Where(x => InvoiceboxDb.Contains(x.Entity.Id) && x.Entity.OrderType.Name != InvoiceBoxOrderType.Name)
                        .Subscribe(x =>
                        {
                            OrderService.OrderTypeChanged(x.Entity);
                        }));
                }

                //Действия с подключением
                CreateChequeJson();
                StartWs();

                _orderService = new OrderService();

                // The timer callback runs ProcessAllOrders on the order service created just
                // above; StartTimer receives 0 and 1000.
                Timer.SetTimer(new System.Threading.Timer(state => _orderService.ProcessAllOrders()));
                Timer.StartTimer(0, 1000);

                // Delays the status check by 8 seconds after StartWs, so the IsConnected test in
                // CheckPaymentAndWebSocket runs only after that interval.
                Thread.Sleep(8000);
                ChequeInfo = CheckSettingsAndGetStatus();

                if (ChequeInfo == null)
                {
                    PluginContext.Operations.AddErrorMessage("ВНИМАНИЕ! Плагин Invoicebox не будет запущен. Некорректные настройки в конфиге плагина, " +
                                           "либо не активирована касса. Проверьте настройки и перезагрузите iikoFront.", Sender);
                    PluginContext.Log.Error("Incorrect settings in the plugin config. Correct the settings and try again.");
                }

                PluginContext.Operations.AddNotificationMessage("Invoicebox плагин успешно запущен!", Sender);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
            }
        }

        /// <summary>
        /// Picks the first active order type whose trimmed name equals "invoicebox" ignoring case,
        /// so " InvoiceBox " matches; returns null if none does.
        /// </summary>
        private static IOrderType GetInvoiceBoxOrderType()
        {
            return PluginContext.Operations.GetOrderTypes()
                .FirstOrDefault(oT => oT.IsActive && oT.Name.Trim()
                    .Equals(OrderTypeName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A candidate must be externally processable, visible and enabled, and its id must equal
        /// the configured ExternalPaymentId. Any failure, including no match, logs the candidates
        /// and returns null.
        /// </summary>
        private static IPaymentType GetExternalPaymentType()
        {
            try
            {
                var checkType = PluginContext.Operations.GetPaymentTypes()
                                    .FirstOrDefault(p => p.CanBeExternalProcessed
                                                         && !p.IsHidden && p.IsEnabled
                                                         && p.Id == AppSettings.Default.ExternalPaymentId) ??
                                throw new Exception(
                                    $"Payment type with id \"{AppSettings.Default.ExternalPaymentId}\" not found.");

                PluginContext.Log.Info($"External payment type '{checkType.Name}': {checkType.Id}");
                return checkType;
            }
            catch (Exception)
            {
                PrintExternalPayments();
                return null;
            }
        }

        /// <summary>
        /// Builds one log entry with a "Name: … Id: …" line for each candidate, so the right id can
        /// be copied into the settings.
        /// </summary>
        private static void PrintExternalPayments()
        {
            string paymentsList = "External Payments list:";
            PluginContext.Operations.GetPaymentTypes()
                .Where(p => p.CanBeExternalProcessed && !p.IsHidden && p.IsEnabled)
                .ToList()
                .ForEach(p => paymentsList += $"\nName: {p.Name} Id: {p.Id}");
            PluginContext.Log.Info(paymentsList);
        }

        /// <summary>
        /// Returns the payment type active for InvoicePaymentProcessor whose id is the configured
        /// ManualPaymentId. If there is none, it logs the available ones and returns null.
        /// </summary>
        private static IPaymentType GetManualPaymentType()
        {
            try
            {
                return PluginContext.Operations.GetActivePaymentTypes(InvoicePaymentProcessor)
                           .FirstOrDefault(x => x.Id == AppSettings.Default.ManualPaymentId)
                       ?? throw new Exception("Manual Payment not found.");

            }
            catch (Exception)
            {
                PrintManualPayments();
                return null;
            }
        }

        private static void PrintManualPayments()
        {
            string paymentsList = "Manual Payments list:";
            PluginContext.Operations.GetActivePaymentTypes(InvoicePaymentProcessor).ToList()
                .ForEach(p => paymentsList += $"\nName: {p.Name} Id: {p.Id}");
            PluginContext.Log.Info(paymentsList);
        }

        /// <summary>
        /// Sends the result of the payment and socket check to InvoiceBoxService.GetStatusInvoice
        /// and returns the ChequeInvoicebox it gives back.
        /// </summary>
        public static ChequeInvoicebox CheckSettingsAndGetStatus()
        {
            return InvoiceBoxService.GetStatusInvoice(CheckPaymentAndWebSocket(), true);
        }

        /// <summary>
        /// Requires StartWs to have run, because _webSocket is read without a null check. A missing
        /// or hidden payment type reports WrongSettings and shuts the plugin down, but the socket
        /// check still runs afterwards. The result is ApiConnectionError when the socket is
        /// disconnected, otherwise CashRegister.
        /// </summary>
        public static TriggerNote CheckPaymentAndWebSocket()
        {
            ExternalPayType = GetExternalPaymentType();
            if (ExternalPayType == null || ExternalPayType.IsHidden)
            {
                PluginContext.Operations.AddErrorMessage(
                    "Работа плагина будет остановлена. Тип оплаты не найден или настроен некорректно. Проверьте настройки типа опалты Invoicebox или обратитесь в техническую поддержку!",
                    Sender);
                PluginContext.Log.Error(
                    $"The payment type with id '{AppSettings.Default.ExternalPaymentId}' was not found or is configured incorrectly.");
                InvoiceBoxService.GetStatusInvoice(TriggerNote.WrongSettings, true);
                PluginContext.Shutdown();
            }

            if (!_webSocket.IsConnected)
            {
                PluginContext.Operations.AddErrorMessage(
                    "Нет связи с веб-сокетом! Проверьте подключение к интернету или обратитесь в техническую поддержку за помощью!",
                    Sender);
                PluginContext.Log.Error("No web socket connection. Check your internet connection.");
                return TriggerNote.ApiConnectionError;
            }

            return TriggerNote.CashRegister;
        }

        /// <summary>
        /// Handles BillChequePrinting for one order id. On an exception it reports CreateOrderError
        /// and returns null instead of a cheque.
        /// </summary>
        private static BillCheque AddQrToBill(Guid guid)
        {
            try
            {
                var bill = new BillCheque();
                var order = PluginContext.Operations.GetOrderById(guid);

                var type = order.OrderType;
                // Orders that are not both courier delivery and the Invoicebox type get an empty
                // BillCheque with nothing added.
                if (type.OrderServiceType != OrderServiceTypes.DeliveryByCourier ||
                    type.Id != InvoiceBoxOrderType.Id)
                    return bill;

                var qr = Helpers.OrderSender(guid);
                var elem = new XElement("doc");

                var boxServerStatus = CheckPaymentAndWebSocket();

                // CashRegister means the payment type and socket are usable, so the QR block is
                // printed. Any other status is reported and replaced by the configured
                // FailedMessage. XContainer.Add ignores a null array, so a failed MakeQr leaves
                // the footer empty.
                if (boxServerStatus == TriggerNote.CashRegister)
                {
                    var qrXel = MakeQr(qr);
                    elem.Add(qrXel);
                }
                else
                {
                    InvoiceBoxService.GetStatusInvoice(boxServerStatus, true);
                    var descriptionXel = MakeDescription(ChequeInfo?.DataInvoicebox.Settings.FailedMessage);
                    elem.Add(descriptionXel);
                }

                bill.AfterFooter = elem;

                // Shown in both branches, including when only the failure text is printed.
                PluginContext.Operations.AddNotificationMessage($"Для заказа номер:{order.Number}, на пречеке будет распечатана платежная ссылка",
                    Sender);
                PluginContext.Log.Info("QR напечатан");
                PluginContext.Log.Info("Response QR: " + qr);

                return bill;
            }
            catch (Exception ex)
            {
                InvoiceBoxService.GetStatusInvoice(TriggerNote.CreateOrderError, true);
                PluginContext.Log.Error($"AddQRToBill: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Creates ChequeContent.json in the plugin data folder with one centered size-0 line
        /// before the QR and a size-1 "InvoiceBox" line after it. If the file exists, it only reads
        /// the footer text from it.
        /// </summary>
        private static void CreateChequeJson()
        {
            var path = Path.Combine(
                PluginContext.Integration.GetDataStorageDirectoryPath(),
                "ChequeContent.json");

            if (!File.Exists(path))
                using (StreamWriter sw = new StreamWriter(path, false))
                {
                    sw.WriteLine("{\"ChequeLinesBefore\":[{\"Text\":\"Отсканируйте qr код для оплаты\",\"FontSize\":0}]," +
                                 "\"ChequeLineAfter\":[ {\"Text\":\"InvoiceBox\",\"FontSize\":1}]}");
                }
            else
            {
                try
                {
                    using (StreamReader sr = new StreamReader(Path.Combine(
                        PluginContext.Integration.GetDataStorageDirectoryPath(),
                        "ChequeContent.json")))
                    {
                        var chequeContent = JsonConvert.DeserializeObject<ChequeDTO>(sr.ReadToEnd());
                        // Last() throws on an empty ChequeLineAfter list. That case lands in the
                        // catch below and keeps the default TextAfterFooter.
                        TextAfterFooter = chequeContent.ChequeLineAfter.Last().Text;
                    }
                }
                catch
                {
                    PluginContext.Operations.AddErrorMessage("Error DeserializeObject ChequeContent.json", Sender);
                    PluginContext.Log.Error("Error DeserializeObject ChequeContent.json");
                }
            }
        }

        /// <summary>
        /// Reads the layout file on every call, so edits take effect on the next pre-bill. Output
        /// order is the before-lines, the QR code, the after-lines, then the QrDescription line.
        /// With the default file this gives F0 text, QR, F1 "InvoiceBox", F1 description.
        /// </summary>
        public static XElement[] MakeQr(string qr)
        {
            try
            {
                ChequeDTO chequeContent;
                using (StreamReader sr = new StreamReader(Path.Combine(
                    PluginContext.Integration.GetDataStorageDirectoryPath(), "ChequeContent.json")))
                {
                    chequeContent = JsonConvert.DeserializeObject<ChequeDTO>(sr.ReadToEnd());
                }

                var result = new List<XElement>();
                result.AddRange(MakeTextLinesQr(chequeContent.ChequeLinesBefore));
                result.Add(new QRCode(qr));
                result.AddRange(MakeTextLinesQr(chequeContent.ChequeLineAfter));
                result.AddRange(MakeTextLinesQr(new List<ChequeLine>()
                {
                    new ChequeLine()
                    {
                        // The description uses the font size of the last after-line; an empty
                        // ChequeLineAfter makes Last() throw and the method returns null.
                        Text = ChequeInfo?.DataInvoicebox.Settings.QrDescription ?? string.Empty,
                        FontSize = chequeContent.ChequeLineAfter.Last().FontSize
                    }
                }));
                PluginContext.Log.Info("QR код успешно сформирован");
                return result.ToArray();
            }
            catch (Exception ex)
            {
                InvoiceBoxService.GetStatusInvoice(TriggerNote.CreateOrderError, true);
                PluginContext.Log.Error($"Error in MakeQr {ex}");
                return null;
            }
        }

        /// <summary>
        /// Wraps the text in one centered size-1 line; the text is null when ChequeInfo was never
        /// obtained.
        /// </summary>
        public static XElement[] MakeDescription(string description)
        {
            try
            {
                var result = new List<XElement>();
                result.AddRange(new List<XElement>()
                {
                    new Center(new F1(description))
                });
                return result.ToArray();
            }
            catch (Exception ex)
            {
                InvoiceBoxService.GetStatusInvoice(TriggerNote.CreateOrderError, true);
                PluginContext.Log.Error($"Error in MakeDescription {ex}");
                return null;
            }
        }

        /// <summary>
        /// Font sizes 0, 1 and 2 map to F0, F1 and F2. Any other size, for example 3, drops that
        /// line and only logs a warning.
        /// </summary>
        private static List<XElement> MakeTextLinesQr(List<ChequeLine> chequeLines)
        {
            List<XElement> resultList = new List<XElement>();
            foreach (var line in chequeLines)
            {
                if (line.FontSize == 0)
                    resultList.Add(new Center(new F0(line.Text.ToString())));
                else if (line.FontSize == 1)
                    resultList.Add(new Center(new F1(line.Text.ToString())));
                else if (line.FontSize == 2)
                    resultList.Add(new Center(new F2(line.Text.ToString())));
                else
                    PluginContext.Log.Warn(
                        "Размер шрифта в конфигурации должен быть 0, 1 или 2. Проверьте файл конфигурации чеков.");
            }

            return resultList;
        }

        /// <summary>
        /// Stores the client used by CheckPaymentAndWebSocket and by Dispose.
        /// </summary>
        public static void StartWs()
        {
            _webSocket = WebSocketClient.GetInstance();
        }

        /// <summary>
        /// Menu handler that creates and shows the activation window through UiDispatcher, since
        /// WPF windows must be created on the UI thread. Show returns at once, and each click
        /// replaces the stored DialogAct.
        /// </summary>
        private void Activation((IViewManager, IReceiptPrinter) obj)
        {
            UiDispatcher.DispatcherCallback(() =>
            {
                DialogAct = new ActivationWpf
                {
                    // ReSharper disable once BadChildStatementIndent
                    AllowsTransparency = true, Topmost = true, Owner = null
                };
                DialogAct.Show();
            });
        }

        /// <summary>
        /// Same pattern as Activation, but opens the merchant registration window and stores it in
        /// DialogAuth.
        /// </summary>
        private void RegisterNewMerchant((IViewManager, IReceiptPrinter) obj)
        {
            UiDispatcher.DispatcherCallback(() =>
            {
                DialogAuth = new AuthWpf
                {
                    // ReSharper disable once BadChildStatementIndent
                    AllowsTransparency = true, Topmost = true, Owner = null
                };
                DialogAuth.Show();
            });
        }

        /// <summary>
        /// Releases the menu buttons, the payment-system registration, the notification handlers,
        /// the database and the processor, then disconnects the socket and disposes the order
        /// service. The ?. checks cover a constructor that stopped before these fields were set.
        /// </summary>
        public void Dispose()
        {
            _subscriptions?.Dispose();
            _webSocket?.Disconnect();
            _orderService?.Dispose();
        }
    }
}
