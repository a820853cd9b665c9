// Stand-in for iikoFront (the host program, not rebuilt): the terminal data that the stand-in host keeps
// in memory and that a caller (the example, a test) sets up.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public ProductType Type { get; set; } = ProductType.Goods;
        public decimal Price { get; set; }
        public decimal? TaxPercent { get; set; }
        public ProductSize Size { get; set; }
        public List<Product> SimpleModifiers { get; } = new List<Product>();
        public List<List<Product>> GroupModifiers { get; } = new List<List<Product>>();

        public IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IOperationService operations) =>
            SimpleModifiers.Select(p => new Modifier(p)).ToList();

        public IReadOnlyList<IGroupModifier> GetGroupModifiers(IOperationService operations) =>
            GroupModifiers.Select(g => new GroupModifier(g.Select(p => (IChildModifier)new Modifier(p)).ToList())).ToList();
    }

    public class ProductSize : IProductSize
    {
        public string Name { get; set; }
    }

    internal class Modifier : ISimpleModifier, IChildModifier
    {
        public Modifier(IProduct product) => Product = product;
        public IProduct Product { get; }
    }

    internal class GroupModifier : IGroupModifier
    {
        public GroupModifier(IReadOnlyList<IChildModifier> items) => Items = items;
        public IReadOnlyList<IChildModifier> Items { get; }
    }

    public class OrderType : IOrderType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsHidden { get; set; }
        public bool CanBeExternalProcessed { get; set; }

        /// <summary>Key of the plug-in payment system this type is bound to, if any.</summary>
        public string PaymentSystemKey { get; set; }
    }

    public class Role : IRole
    {
        public string Name { get; set; }
    }

    public class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Pin { get; set; }
        public List<Role> Roles { get; } = new List<Role>();
        IReadOnlyList<IRole> IUser.Roles => Roles;
    }

    internal class Credentials : ICredentials
    {
        public Credentials(User user) => User = user;
        public User User { get; }
    }

    internal class Terminal : ITerminal, ITerminalSettings
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool IsMainTerminal { get; set; } = true;
    }

    internal class Guest : IGuest
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    public class OrderModifierItem : IOrderModifierItem, IOrderRootItem
    {
        public OrderModifierItem(Product product, decimal amount)
        {
            Product = product;
            Amount = amount;
            Price = product.Price;
            TaxPercent = product.TaxPercent;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; }
        public IProductGroup ProductGroup => null;
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal ResultSum => Price * Amount;
        public decimal? TaxPercent { get; set; }
    }

    public class OrderProductItem : IOrderProductItem
    {
        public OrderProductItem(Product product, decimal amount, params OrderModifierItem[] modifiers)
        {
            Product = product;
            Amount = amount;
            Price = product.Price;
            TaxPercent = product.TaxPercent;
            Size = product.Size;
            AssignedModifiers = modifiers.ToList();
        }

        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; }
        public IProductSize Size { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal? TaxPercent { get; set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
        internal decimal Sum => Price * Amount + AssignedModifiers.Sum(m => m.ResultSum);
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsProcessed { get; set; }
    }

    public class Order : IOrder
    {
        internal readonly List<IOrderRootItem> ItemList = new List<IOrderRootItem>();
        internal readonly List<PaymentItem> PaymentList = new List<PaymentItem>();

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; internal set; }
        public OrderStatus Status { get; internal set; }
        public IOrderType OrderType { get; internal set; }
        public IReadOnlyList<IGuest> Guests { get; } = new IGuest[] { new Guest() };
        public IReadOnlyList<IOrderRootItem> Items => ItemList.ToList();
        public IReadOnlyList<IPaymentItem> Payments => PaymentList.ToList();

        /// <summary>Discount of the whole order, in money.</summary>
        public decimal Discount { get; set; }

        public decimal FullSum => ItemList.OfType<OrderProductItem>().Sum(i => i.Sum) + ItemList.OfType<OrderModifierItem>().Sum(m => m.ResultSum);
        public decimal ResultSum => FullSum - Discount;
        public decimal ProcessedPaymentsSum => PaymentList.Where(p => p.IsProcessed).Sum(p => p.Sum);
    }

    internal class Screen : IScreen
    {
    }

    internal class OrderEditScreen : IOrderEditScreen
    {
        public OrderEditScreen(IOrder order) => Order = order;
        public IOrder Order { get; }
    }

    internal class OrderPayScreen : IOrderPayScreen
    {
        public OrderPayScreen(IOrder order) => Order = order;
        public IOrder Order { get; }
    }

    internal class PointOfSale : IPointOfSale, IReceiptPrinter
    {
    }

    internal class ViewManager : IViewManager
    {
        private readonly FrontHost _host;

        public ViewManager(FrontHost host) => _host = host;

        public void ChangeProgressBarMessage(string message) => _host.Record(_host.ProgressMessages, message);

        /// <summary>
        /// Only records "title: message" in the host's popup list, where iikoFront shows a dialog
        /// on the terminal.
        /// </summary>
        public void ShowOkPopup(string title, string message) => _host.Record(_host.Popups, $"{title}: {message}");
    }

    internal class EditSession : IEditSession
    {
        public readonly List<(Order Order, Action Apply)> Changes = new List<(Order, Action)>();

        /// <summary>
        /// Each add only queues a closure over the order and returns null, so the order changes
        /// only when a caller runs Apply, and no new-item object comes back as it does from
        /// iikoFront's edit session.
        /// </summary>
        private object Add(IOrder order, Action<Order> apply)
        {
            var o = order as Order ?? throw new ArgumentNullException(nameof(order));
            Changes.Add((o, () => apply(o)));
            return null;
        }

        /// <summary>
        /// The guest argument is ignored, so every product lands in the order's one item list,
        /// whereas iikoFront attaches the item to the given guest.
        /// </summary>
        public object AddOrderProductItem(decimal amount, IProduct product, IOrder order, IGuest guest, IProductSize size) =>
            Add(order, o => o.ItemList.Add(new OrderProductItem((Product)product, amount) { Size = size ?? ((Product)product).Size }));

        public object AddPaymentItem(decimal sum, object paymentAdditionalData, IPaymentType paymentType, IOrder order) =>
            Add(order, o => o.PaymentList.Add(new PaymentItem { Type = paymentType, Sum = sum }));

        public object AddExternalPaymentItem(decimal sum, bool isProcessed, object paymentAdditionalData, object paymentItemSettings,
            IPaymentType paymentType, IOrder order) =>
            Add(order, o => o.PaymentList.Add(new PaymentItem { Type = paymentType, Sum = sum, IsProcessed = isProcessed }));
    }
}
