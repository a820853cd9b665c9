// Stand-in for iikoFront's plug-in API (Resto.Front.Api, not served by NuGet): the types and members
// that the LormeDor plug-ins call, in the shape of the real API. The host that implements them is Host/.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>The class iikoFront creates when it loads a plug-in; disposed when it is unloaded.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>What iikoFront hands to a plug-in: static services, plus an instance view of the running plug-in.</summary>
    public sealed class PluginContext
    {
        public static ILog Log { get; internal set; }
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
        internal static Action ShutdownAction { get; set; }

        public static void Shutdown() => ShutdownAction?.Invoke();

        public PluginContext(Guid pluginId, IPluginConfigurations configurations)
        {
            PluginId = pluginId;
            Configurations = configurations;
        }

        public Guid PluginId { get; }
        public IPluginConfigurations Configurations { get; }
    }

    public interface IPluginConfigurations
    {
        object GetActivePluginRuntimeInfoById(Guid pluginId);
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        IDisposable AddButton(Button button);
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IOrder order, IOperationService os)> OrderBillCancelled { get; }
        IObservable<(PaymentScreenUpdatedContext context, IViewManager viewManager)> PaymentScreenUpdated { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
        IBillChequePrintingNotification BillChequePrinting { get; }
        IDisposable SubscribeOnCafeSessionOpening(Action<IReceiptPrinter, IViewManager> handler);
        IDisposable SubscribeOnNavigatingToPaymentScreen(Action<IOrder, IPointOfSale, IOperationService, IViewManager> handler);
    }

    /// <summary>Handlers give the bill cheque's additions for the order being printed.</summary>
    public interface IBillChequePrintingNotification
    {
        IDisposable Subscribe(Func<Guid, BillCheque> handler);
    }

    public interface IOperationService
    {
        void AddNotificationMessage(string message, string sender);
        void AddErrorMessage(string message, string sender);
        void AddWarningMessage(string message, string sender);
        ICredentials AuthenticateByPin(string pin);
        IOrder TryGetOrderById(Guid orderId);
        IOrder GetOrderById(Guid orderId);
        IProduct TryGetProductById(Guid productId);
        IReadOnlyList<IProduct> GetActiveProducts();
        IReadOnlyList<IOrderType> GetOrderTypes();
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor);
        IPaymentType GetPaymentTypeById(Guid paymentTypeId);
        ITerminal GetHostTerminal();
        ITerminalSettings GetHostTerminalSettings();
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        void PayOrder(ICredentials credentials, IOrder order, IPaymentItem paymentItem = null);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> handler);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
    }

    /// <summary>A payment system of a plug-in: iikoFront calls it for the payment types bound to it.</summary>
    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }

        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>iikoFront's licence module of the plug-in. The stand-in host checks no licence and passes none.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ChangeProgressBarMessage(string message);
        void ShowOkPopup(string title, string message);
    }

    public interface IReceiptPrinter
    {
    }

    /// <summary>A button iikoFront shows for a plug-in.</summary>
    public class Button
    {
        public Button(string caption, Action<IViewManager, IReceiptPrinter> callback)
        {
            Caption = caption;
            Callback = callback;
        }

        public string Caption { get; }
        public Action<IViewManager, IReceiptPrinter> Callback { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class BillCheque
    {
        public XElement AfterFooter { get; set; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<IRole> Roles { get; }
    }

    public interface IRole
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
    }

    public interface ITerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public enum ProductType
    {
        Dish,
        Goods,
        Modifier,
        Service
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        ProductType Type { get; }
        IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IOperationService operations);
        IReadOnlyList<IGroupModifier> GetGroupModifiers(IOperationService operations);
    }

    public interface IProductGroup
    {
        Guid Id { get; }
    }

    public interface IProductSize
    {
        string Name { get; }
    }

    public interface ISimpleModifier
    {
        IProduct Product { get; }
    }

    public interface IGroupModifier
    {
        IReadOnlyList<IChildModifier> Items { get; }
    }

    public interface IChildModifier
    {
        IProduct Product { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsEnabled { get; }
        bool IsHidden { get; }
        bool CanBeExternalProcessed { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    public interface IPaymentDataContext
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderServiceTypes
    {
        Common,
        DeliveryByCourier,
        DeliveryPickUp
    }

    public interface IOrderType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsActive { get; }
        OrderServiceTypes OrderServiceType { get; }
    }

    public interface IGuest
    {
        Guid Id { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IOrderType OrderType { get; }
        IReadOnlyList<IGuest> Guests { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
    }

    public interface IOrderItem
    {
        Guid Id { get; }
        decimal Amount { get; }
    }

    public interface IOrderRootItem : IOrderItem
    {
    }

    public interface IOrderModifierItem : IOrderItem
    {
        IProduct Product { get; }
        IProductGroup ProductGroup { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        IProductSize Size { get; }
        decimal Price { get; }
        decimal? TaxPercent { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal? TaxPercent { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        IProductSize Size { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IScreenWithOrder : IScreen
    {
        IOrder Order { get; }
    }

    public interface IOrderEditScreen : IScreenWithOrder
    {
    }

    public interface IOrderPayScreen : IScreenWithOrder
    {
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public class PaymentScreenUpdatedContext
    {
        public PaymentScreenUpdatedContext(Guid orderId, IReadOnlyList<IPaymentItem> payments)
        {
            OrderId = orderId;
            Payments = payments;
        }

        public Guid OrderId { get; }
        public IReadOnlyList<IPaymentItem> Payments { get; }
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>Changes collected for one SubmitChanges.</summary>
    public interface IEditSession
    {
        object AddOrderProductItem(decimal amount, IProduct product, IOrder order, IGuest guest, IProductSize size);
        object AddPaymentItem(decimal sum, object paymentAdditionalData, IPaymentType paymentType, IOrder order);
        object AddExternalPaymentItem(decimal sum, bool isProcessed, object paymentAdditionalData, object paymentItemSettings, IPaymentType paymentType, IOrder order);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class UserExtensions
    {
        /// <summary>Roles of the user, as the host knows them.</summary>
        public static IReadOnlyList<IRole> GetUserRoles(this IUser user) => user.Roles;
    }
}

namespace Resto.Front.Api.DataContexts
{
    /// <summary>The data context iikoFront hands to a payment processor.</summary>
    public class PaymentDataContext : IPaymentDataContext
    {
    }
}
