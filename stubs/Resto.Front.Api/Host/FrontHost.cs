// Stand-in for iikoFront (the host program, not rebuilt): a plain in-memory front that loads one plug-in,
// hands it PluginContext, raises the notifications it subscribed to, acts as the cashier would, and records
// what the plug-in did (messages, popups, log lines, printed bill cheques, orders and payments).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.DataContexts;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public class FrontHost : IOperationService, INotificationService, IIntegrationService, IBillChequePrintingNotification
    {
        private readonly object _sync = new object();
        private readonly Terminal _terminal = new Terminal();
        private readonly PointOfSale _pos = new PointOfSale();
        private readonly ViewManager _viewManager;
        private readonly List<Order> _orders = new List<Order>();
        private readonly List<IPaymentProcessor> _processors = new List<IPaymentProcessor>();
        private readonly List<Func<Guid, BillCheque>> _billHandlers = new List<Func<Guid, BillCheque>>();
        private readonly List<Action<IReceiptPrinter, IViewManager>> _cafeOpeningHandlers = new List<Action<IReceiptPrinter, IViewManager>>();
        private readonly List<Action<IOrder, IPointOfSale, IOperationService, IViewManager>> _paymentScreenHandlers =
            new List<Action<IOrder, IPointOfSale, IOperationService, IViewManager>>();
        private readonly Dictionary<string, Action> _buttons = new Dictionary<string, Action>();
        private readonly Notification<EntityChangedEventArgs<IOrder>> _orderChanged;
        private readonly Notification<IScreen> _screenChanged;
        private readonly Notification<(IOrder order, IOperationService os)> _orderBillCancelled;
        private readonly Notification<(PaymentScreenUpdatedContext context, IViewManager viewManager)> _paymentScreenUpdated;
        private readonly Notification<(IReceiptPrinter printer, IViewManager viewManager)> _cafeSessionClosing;
        [ThreadStatic] private static bool _cashierAction;
        private IFrontPlugin _plugin;
        private int _lastNumber;

        public FrontHost(string dataDirectory)
        {
            DataDirectory = dataDirectory;
            Directory.CreateDirectory(dataDirectory);
            _viewManager = new ViewManager(this);
            _orderChanged = new Notification<EntityChangedEventArgs<IOrder>>(this);
            _screenChanged = new Notification<IScreen>(this);
            _orderBillCancelled = new Notification<(IOrder, IOperationService)>(this);
            _paymentScreenUpdated = new Notification<(PaymentScreenUpdatedContext, IViewManager)>(this);
            _cafeSessionClosing = new Notification<(IReceiptPrinter, IViewManager)>(this);
        }

        // ---- terminal data set up by the caller
        public string DataDirectory { get; }
        public bool IsMainTerminal { get => _terminal.IsMainTerminal; set => _terminal.IsMainTerminal = value; }
        public List<Product> Products { get; } = new List<Product>();
        public List<OrderType> OrderTypes { get; } = new List<OrderType>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<User> Users { get; } = new List<User>();

        // ---- what the plug-in did
        public List<string> Messages { get; } = new List<string>();
        public List<string> Popups { get; } = new List<string>();
        public List<string> ProgressMessages { get; } = new List<string>();
        public List<BillCheque> PrintedBillCheques { get; } = new List<BillCheque>();
        public HostLog Log { get; private set; }
        public bool ShutdownRequested { get; private set; }
        public IReadOnlyList<string> Buttons { get { lock (_sync) return _buttons.Keys.ToList(); } }
        public IReadOnlyList<IPaymentProcessor> PaymentProcessors { get { lock (_sync) return _processors.ToList(); } }
        public IReadOnlyList<Order> Orders { get { lock (_sync) return _orders.ToList(); } }
        public IScreen CurrentScreen { get; private set; } = new Screen();

        internal void Record(List<string> list, string text)
        {
            lock (list)
                list.Add(text);
            Log?.Info(text);
        }

        public List<string> Snapshot(List<string> list)
        {
            lock (list)
                return list.ToList();
        }

        // ---- loading a plug-in
        /// <summary>
        /// Loads the plug-in as iikoFront does: hands it PluginContext and constructs it. An exception from its
        /// constructor is reported and the plug-in is not loaded (null). No licence is checked or passed here.
        /// </summary>
        public T Load<T>() where T : class, IFrontPlugin, new()
        {
            var logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", "CashServer", "Logs");
            Log = new HostLog(Path.Combine(logDirectory, $"plugin-{typeof(T).Assembly.GetName().Name}.log"));
            PluginContext.Log = Log;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            PluginContext.ShutdownAction = () =>
            {
                ShutdownRequested = true;
                Log.Warn("Plug-in asked iikoFront to shut down.");
            };
            try
            {
                var plugin = new T();
                _plugin = plugin;
                Log.Info($"Plug-in {typeof(T).FullName} loaded.");
                return plugin;
            }
            catch (Exception e)
            {
                Log.Error($"Plug-in {typeof(T).FullName} is not loaded: its constructor failed.", e.InnerException ?? e);
                return null;
            }
        }

        public void Unload()
        {
            _plugin?.Dispose();
            _plugin = null;
        }

        // ---- acting as the front
        public Order CreateOrder(IOrderType orderType, params IOrderRootItem[] items)
        {
            var order = new Order { OrderType = orderType };
            lock (_sync)
            {
                order.Number = ++_lastNumber;
                order.ItemList.AddRange(items);
                _orders.Add(order);
            }
            Changed(order);
            return order;
        }

        /// <summary>Opens the order on the edit screen: while it is there, edits of it from elsewhere fail.</summary>
        public void OpenOrder(Order order) => ShowScreen(new OrderEditScreen(order));

        public void CloseScreen() => ShowScreen(new Screen());

        /// <summary>The cashier goes to the payment screen of the order.</summary>
        public void ShowPaymentScreen(Order order)
        {
            foreach (var handler in Handlers(_paymentScreenHandlers))
                AsCashier(() => handler(order, _pos, this, _viewManager));
            ShowScreen(new OrderPayScreen(order));
            RaisePaymentScreenUpdated(order);
        }

        /// <summary>The cashier adds a payment on the payment screen.</summary>
        public PaymentItem AddPayment(Order order, PaymentType paymentType, decimal sum, User cashier)
        {
            var item = new PaymentItem { Type = paymentType, Sum = sum };
            lock (_sync)
                order.PaymentList.Add(item);
            var processor = ProcessorOf(paymentType);
            if (processor != null)
                AsCashier(() => processor.OnPaymentAdded(order, item, cashier, this, _pos, _viewManager, new PaymentDataContext()));
            Changed(order);
            if (CurrentScreen is IOrderPayScreen screen && screen.Order.Id == order.Id)
                RaisePaymentScreenUpdated(order);
            return item;
        }

        /// <summary>The cashier pays and closes the order on the payment screen.</summary>
        public void Pay(Order order, User cashier) => PayOrder(order, cashier, false);

        public IReadOnlyList<BillCheque> PrintBill(Order order)
        {
            order.Status = OrderStatus.Bill;
            var cheques = Handlers(_billHandlers).Select(h => Guard(() => h(order.Id))).Where(c => c != null).ToList();
            lock (PrintedBillCheques)
                PrintedBillCheques.AddRange(cheques);
            Changed(order);
            return cheques;
        }

        public void CancelBill(Order order)
        {
            order.Status = OrderStatus.New;
            _orderBillCancelled.Raise((order, this));
            Changed(order);
        }

        public void DeleteOrder(Order order)
        {
            order.Status = OrderStatus.Deleted;
            Changed(order);
            lock (_sync)
                _orders.Remove(order);
        }

        public void ChangeOrderType(Order order, OrderType orderType)
        {
            order.OrderType = orderType;
            Changed(order);
        }

        public void OpenCafeSession()
        {
            foreach (var handler in Handlers(_cafeOpeningHandlers))
                Guard(() => handler(_pos, _viewManager));
        }

        public void CloseCafeSession() => _cafeSessionClosing.Raise((_pos, _viewManager));

        public void PressButton(string caption)
        {
            Action press;
            lock (_sync)
                press = _buttons[caption];
            press();
        }

        private void ShowScreen(IScreen screen)
        {
            CurrentScreen = screen;
            _screenChanged.Raise(screen);
        }

        private void RaisePaymentScreenUpdated(Order order) =>
            _paymentScreenUpdated.Raise((new PaymentScreenUpdatedContext(order.Id, order.Payments), _viewManager));

        private void Changed(Order order) => _orderChanged.Raise(new EntityChangedEventArgs<IOrder>(order));

        private IPaymentProcessor ProcessorOf(IPaymentType type)
        {
            var key = (type as PaymentType)?.PaymentSystemKey;
            lock (_sync)
                return key == null ? null : _processors.FirstOrDefault(p => p.PaymentSystemKey == key);
        }

        private void PayOrder(Order order, User cashier, bool fromPlugin)
        {
            if (fromPlugin)
                CheckNotInUse(order);
            if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                throw new PaymentActionFailedException($"Order {order.Number} is {order.Status}.");
            if (order.Payments.Sum(p => p.Sum) < order.ResultSum)
                throw new PaymentActionFailedException($"Payments of order {order.Number} do not cover its sum {order.ResultSum}.");
            foreach (var item in order.PaymentList.Where(p => !p.IsProcessed).ToList())
            {
                ProcessorOf(item.Type)?.Pay(item.Sum, order, item, Guid.NewGuid(), _pos, cashier, this, _pos, _viewManager, new PaymentDataContext());
                item.IsProcessed = true;
            }
            order.Status = OrderStatus.Closed;
            Changed(order);
        }

        /// <summary>A handler called from the cashier's own action may edit the order open on the screen.</summary>
        private void AsCashier(Action handler)
        {
            _cashierAction = true;
            try
            {
                Guard(handler);
            }
            finally
            {
                _cashierAction = false;
            }
        }

        private void CheckNotInUse(Order order)
        {
            if (!_cashierAction && CurrentScreen is IOrderEditScreen screen && screen.Order.Id == order.Id)
                throw new EntityAlreadyInUseException($"Order {order.Id} is in use on the edit screen.");
        }

        private List<TItem> Handlers<TItem>(List<TItem> list)
        {
            lock (_sync)
                return list.ToList();
        }

        private IDisposable Subscribe<TItem>(List<TItem> list, TItem item)
        {
            lock (_sync)
                list.Add(item);
            return new Unsubscriber(() => { lock (_sync) list.Remove(item); });
        }

        /// <summary>iikoFront logs an exception of a plug-in's handler and goes on.</summary>
        internal TResult Guard<TResult>(Func<TResult> handler)
        {
            try
            {
                return handler();
            }
            catch (Exception e)
            {
                Log?.Error("Plug-in handler failed.", e);
                return default(TResult);
            }
        }

        internal void Guard(Action handler) => Guard<object>(() => { handler(); return null; });

        // ---- IIntegrationService
        public IDisposable AddButton(Button button) => AddButton(button.Caption, () => button.Callback(_viewManager, _pos));

        public string GetDataStorageDirectoryPath() => DataDirectory;

        // ---- INotificationService
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<IScreen> ScreenChanged => _screenChanged;
        public IObservable<(IOrder order, IOperationService os)> OrderBillCancelled => _orderBillCancelled;
        public IObservable<(PaymentScreenUpdatedContext context, IViewManager viewManager)> PaymentScreenUpdated => _paymentScreenUpdated;
        public IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing => _cafeSessionClosing;
        public IBillChequePrintingNotification BillChequePrinting => this;

        public IDisposable Subscribe(Func<Guid, BillCheque> handler) => Subscribe(_billHandlers, handler);

        public IDisposable SubscribeOnCafeSessionOpening(Action<IReceiptPrinter, IViewManager> handler) =>
            Subscribe(_cafeOpeningHandlers, handler);

        public IDisposable SubscribeOnNavigatingToPaymentScreen(Action<IOrder, IPointOfSale, IOperationService, IViewManager> handler) =>
            Subscribe(_paymentScreenHandlers, handler);

        // ---- IOperationService
        public void AddNotificationMessage(string message, string sender) => Record(Messages, $"[notification] {sender}: {message}");

        public void AddErrorMessage(string message, string sender) => Record(Messages, $"[error] {sender}: {message}");

        public void AddWarningMessage(string message, string sender) => Record(Messages, $"[warning] {sender}: {message}");

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = Users.FirstOrDefault(u => u.Pin == pin)
                       ?? throw new UnauthorizedAccessException("Неверный PIN-код.");
            return new Credentials(user);
        }

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (_sync)
                return _orders.FirstOrDefault(o => o.Id == orderId);
        }

        public IOrder GetOrderById(Guid orderId) =>
            TryGetOrderById(orderId) ?? throw new InvalidOperationException($"Order {orderId} not found.");

        public IProduct TryGetProductById(Guid productId) => Products.FirstOrDefault(p => p.Id == productId);

        public IReadOnlyList<IProduct> GetActiveProducts() => Products.ToList();

        public IReadOnlyList<IOrderType> GetOrderTypes() => OrderTypes.ToList();

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes.ToList();

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor) =>
            PaymentTypes.Where(p => p.IsEnabled && p.PaymentSystemKey == paymentProcessor.PaymentSystemKey).ToList();

        public IPaymentType GetPaymentTypeById(Guid paymentTypeId) =>
            PaymentTypes.FirstOrDefault(p => p.Id == paymentTypeId)
            ?? throw new InvalidOperationException($"Payment type {paymentTypeId} not found.");

        public ITerminal GetHostTerminal() => _terminal;

        public ITerminalSettings GetHostTerminalSettings() => _terminal;

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            CheckCredentials(credentials);
            var changes = ((EditSession)editSession).Changes;
            var orders = changes.Select(c => c.Order).Distinct().ToList();
            orders.ForEach(CheckNotInUse);
            lock (_sync)
                changes.ForEach(c => c.Apply());
            orders.ForEach(Changed);
        }

        public void PayOrder(ICredentials credentials, IOrder order, IPaymentItem paymentItem = null) =>
            PayOrder((Order)order, CheckCredentials(credentials), true);

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            CheckCredentials(credentials);
            lock (_sync)
                ((Order)order).PaymentList.Remove((PaymentItem)paymentItem);
            Changed((Order)order);
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> handler) =>
            AddButton(caption, () => handler((_viewManager, _pos)));

        private IDisposable AddButton(string caption, Action press)
        {
            lock (_sync)
                _buttons[caption] = press;
            return new Unsubscriber(() => { lock (_sync) _buttons.Remove(caption); });
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor) => Subscribe(_processors, paymentProcessor);

        private User CheckCredentials(ICredentials credentials) =>
            (credentials as Credentials)?.User ?? throw new UnauthorizedAccessException("Нет прав: пользователь не авторизован.");

        private class Unsubscriber : IDisposable
        {
            private Action _dispose;

            public Unsubscriber(Action dispose) => _dispose = dispose;

            public void Dispose()
            {
                _dispose?.Invoke();
                _dispose = null;
            }
        }

        /// <summary>A notification: each subscriber gets it, a failing one is logged and does not stop the rest.</summary>
        private class Notification<T> : IObservable<T>
        {
            private readonly FrontHost _host;
            private readonly List<IObserver<T>> _observers = new List<IObserver<T>>();

            public Notification(FrontHost host) => _host = host;

            public IDisposable Subscribe(IObserver<T> observer) => _host.Subscribe(_observers, observer);

            public void Raise(T value)
            {
                foreach (var observer in _host.Handlers(_observers))
                    _host.Guard(() => observer.OnNext(value));
            }
        }
    }

    /// <summary>The plug-in's log, in the file where iikoFront keeps it (shared: the plug-in reads it too).</summary>
    public class HostLog : ILog
    {
        private readonly string _path;
        private readonly List<string> _lines = new List<string>();

        public HostLog(string path)
        {
            _path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }

        public List<string> Lines
        {
            get { lock (_lines) return _lines.ToList(); }
        }

        public void Info(string message) => Write("INFO", message);

        public void Warn(string message) => Write("WARN", message);

        public void WarnFormat(string format, params object[] args) => Write("WARN", args.Length == 0 ? format : string.Format(format, args));

        public void Error(string message) => Write("ERROR", message);

        public void Error(string message, Exception exception) => Write("ERROR", $"{message} {exception}");

        private void Write(string level, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            lock (_lines)
            {
                _lines.Add(line);
                using (var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(stream))
                    writer.WriteLine(line);
            }
        }
    }
}
