/*
 * Turns an open point-of-sale order into an Invoicebox order and returns the link where the guest
 * can pay it. GetItems first works out one discount factor for the whole order.
 * GetItemWithModifiersFromOrderItem then applies that factor to each product or compound item and
 * to each of its modifiers. OrderSender maps every item and modifier to a basket line with its VAT
 * figures and sets an expiry 30 minutes ahead. Before it submits the new invoice, it cancels any
 * invoice already stored for the same order id in InvoiceboxDb, then saves the new Invoicebox id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Plugins.Invoicebox.DB;
using LormeDor.Plugins.Invoicebox.DTOs;
using LormeDor.Plugins.Invoicebox.Services;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Plugins.Invoicebox
{
    public class Helpers
    {
        /// <summary>
        /// Needs InvoiceBoxService.ActivationResponse to be filled in already, since the merchant
        /// id is read from it. Returns response.Data.PaymentUrl from the create call.
        /// </summary>
        public static string OrderSender(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            var items = GetItems(order);
            // Difference between the summed discounted item totals and the order's ResultSum. It
            // is only written to the log here, and the basket is not changed to match it.
            var sale = items.Sum(i => i.ResultSum) - order.ResultSum;
            PluginContext.Log.Info($"отнимаем от блюда -  {sale}");
            // The sortable "s" format has no offset. The round-trip "o" string of a DateTimeOffset
            // ends in the local offset, for example "+03:00". Its last 6 characters are added back
            // so that DateTime.Parse reads the expiry with an explicit offset.
            var expirationDate = DateTime.Now.AddMinutes(30).ToString("s");
            var roundTripTime = DateTimeOffset.Now.AddMinutes(30).ToString("o");
            var pointOfTime = roundTripTime.Substring(roundTripTime.Length - 6);
            var expirationDateDateTime = DateTime.Parse(expirationDate + pointOfTime);
            PluginContext.Log.Info(JsonConvert.SerializeObject(items) ?? "");
            var basketItemsInvoiceBox = new List<BasketItem>();
            foreach (var item in items)
            {
                double amountWithOutVat = 0;
                var taxCode = "";
                double totalVatAmount = 0;

                // VAT is taken to be included in the price, so the net price is price / (1 +
                // rate). For example, price 110 at 10% gives a net of 100.00, and with quantity 2
                // the VAT is (110 - 100) × 2 = 20.00. Any rate other than 0, 10 or 20 is sent as
                // VATNONE with no VAT.
                switch (item.TaxPercent)
                {
                    // amountWithOutVat - цена без ндс
                    // taxCode - Ставка НДС для товара или отсутствие ставки НДС для товара
                    // totalVatAmount - значение ндс для одного товара
                    case 0:
                        amountWithOutVat = Math.Round(Convert.ToDouble(item.Price), 2);
                        taxCode = "RUS_VAT0";
                        totalVatAmount = 0;
                        break;
                    case 10:
                        amountWithOutVat = Math.Round(Convert.ToDouble(item.Price) / 1.10, 2);
                        taxCode = "RUS_VAT10";
                        totalVatAmount = Math.Round((Convert.ToDouble(item.Price) - amountWithOutVat) * Convert.ToDouble(item.Amount), 2);
                        break;
                    case 20:
                        // Rounding happens per unit before multiplying. Price 100 at 20% gives a
                        // net of 83.33, so with quantity 3 the VAT is 16.67 × 3 = 50.01.
                        amountWithOutVat = Math.Round(Convert.ToDouble(item.Price) / 1.20, 2);
                        taxCode = "RUS_VAT20";
                        totalVatAmount = Math.Round((Convert.ToDouble(item.Price) - amountWithOutVat) * Convert.ToDouble(item.Amount), 2);
                        break;
                    default:
                        amountWithOutVat = Math.Round(Convert.ToDouble(item.Price), 2);
                        taxCode = "VATNONE";
                        totalVatAmount = 0;
                        break;
                }

                // Amount is the discounted unit price. TotalAmount is the item's ResultSum, which
                // GetItems set to the rounded unit price times the quantity. Modifier prices are
                // not included in it.
                var basketItem = new BasketItem
                {
                    Sku = item.ItemId.ToString(),
                    Name = item.Name,
                    Quantity = Convert.ToDouble(item.Amount),
                    Amount = Convert.ToDouble(item.Price),
                    Measure = "шт",
                    MeasureCode = "796",
                    AmountWoVat = amountWithOutVat,
                    TotalAmount = Math.Round((double)item.ResultSum, 2),
                    TotalVatAmount = totalVatAmount,
                    VatCode = taxCode,
                    Type = "commodity",
                    PaymentType = "full_payment"
                };
                basketItemsInvoiceBox.Add(basketItem);

                // Each modifier becomes its own basket line, placed right after its parent item.
                // It uses its own tax percent, price and amount.
                foreach (var modifier in item.Modifiers)
                {
                    double modifiersAmountWithOutVat = 0;
                    var modifiersTaxCode = "";
                    double modifiersTotalVatAmount = 0;

                    switch (modifier.TaxPercent)
                    {
                        // amountWithOutVat - цена без ндс
                        // taxCode - Ставка НДС для товара или отсутствие ставки НДС для товара
                        // totalVatAmount - значение ндс для одного товара
                        case 0:
                            modifiersTaxCode = "RUS_VAT0";
                            modifiersTotalVatAmount = 0;
                            modifiersAmountWithOutVat = Math.Round(Convert.ToDouble(modifier.Price), 2);
                            break;
                        case 10:
                            modifiersTaxCode = "RUS_VAT10";
                            modifiersAmountWithOutVat = Math.Round(Convert.ToDouble(modifier.Price) / 1.10, 2);
                            modifiersTotalVatAmount = Math.Round((Convert.ToDouble(modifier.Price) - modifiersAmountWithOutVat) * Convert.ToDouble(modifier.Amount), 2);
                            break;
                        case 20:
                            modifiersTaxCode = "RUS_VAT20";
                            modifiersAmountWithOutVat = Math.Round(Convert.ToDouble(modifier.Price) / 1.20, 2);
                            modifiersTotalVatAmount = Math.Round((Convert.ToDouble(modifier.Price) - modifiersAmountWithOutVat) * Convert.ToDouble(modifier.Amount), 2);
                            break;
                        default:
                            modifiersTaxCode = "VATNONE";
                            modifiersAmountWithOutVat = Math.Round(Convert.ToDouble(modifier.Price), 2);
                            modifiersTotalVatAmount = 0;
                            break;
                    }

                    // A modifier has no ResultSum, so its line total is price × amount rounded to
                    // 2 decimals.
                    var basketModifiersItem = new BasketItem
                    {
                        Sku = modifier.ItemId.ToString(),
                        Name = modifier.Name,
                        Quantity = Convert.ToDouble(modifier.Amount),
                        Amount = Convert.ToDouble(modifier.Price),
                        Measure = "шт",
                        MeasureCode = "796",
                        AmountWoVat = modifiersAmountWithOutVat,
                        TotalAmount = Math.Round(Convert.ToDouble(modifier.Price * modifier.Amount), 2),
                        TotalVatAmount = modifiersTotalVatAmount,
                        VatCode = modifiersTaxCode,
                        Type = "commodity",
                        PaymentType = "full_payment"
                    };
                    basketItemsInvoiceBox.Add(basketModifiersItem);
                }
            }

            // Rounding is switched off, so Invoicebox receives the amounts exactly as computed
            // here.
            var orderSetting = new OrderSetting
            {
                RoundPolicy = "none"
            };

            var orderInvoiceBox = new Order
            {
                MerchantId = InvoiceBoxService.ActivationResponse.Data
                    .MerchantId, // Идентификатор мерчанта в системе InvoiceBox.
                MerchantOrderId = orderId.ToString(), // Идентификатор заказа в системе Мерчанта.
                MerchantOrderIdVisible = order.Number.ToString(),
                Amount = decimal.ToDouble(order.ResultSum), // Сумма заказа в валюте CurrencyId
                VatAmount = basketItemsInvoiceBox.Sum(i => i.TotalVatAmount), // Сумма НДС для заказа
                CurrencyId = "RUB", //Идентификатор валюты счета
                LanguageId = "ru", // Язык интерфейса
                ExpirationDate = expirationDateDateTime, // Срок действия заказа.
                BasketItems = basketItemsInvoiceBox, // Корзина заказа
                //Описание заказа
                Description = "Order",
                OrderSetting = orderSetting
            };
            PluginContext.Log.Info(JsonConvert.SerializeObject(orderInvoiceBox) ?? "");
            var token = InvoiceBoxService.ActivationResponse.Data.Token;

            // If an invoice was already created for this order, it is cancelled first. Only one
            // Invoicebox order then stays live for each point-of-sale order.
            if (InvoiceboxDb.Contains(orderId))
            {
                InvoiceBoxService.CancelOrder(order);
            }
            var response = InvoiceBoxService.CreateOrder(orderInvoiceBox, order);
            // Replaces any earlier mapping with the id of the new Invoicebox order.
            // PaymentProcessor later uses this id to check the status.
            InvoiceboxDb.AddOrUpdate(orderId, response.Data.Id);
            PluginContext.Log.Info(JsonConvert.SerializeObject(response) ?? "");
            return response.Data.PaymentUrl;
        }

        public static List<Item> GetItems(IOrder rawOrder)
        {
            var orderItems = new List<Item>();
            // Factor = 1 − (FullSum − ResultSum + ProcessedPaymentsSum) / FullSum. The *100 and
            // /100 cancel out. For example, FullSum 1000, ResultSum 900 and no processed payments
            // give 0.9. A FullSum of zero throws DivideByZeroException in decimal division.
            var sale = 1 - ((rawOrder.FullSum - rawOrder.ResultSum + rawOrder.ProcessedPaymentsSum) * 100 / rawOrder.FullSum / 100);
            PluginContext.Log.Info($"СКИДКА _________ {sale}");
            // Items keep the order's item order, so basket lines follow the order as it appears on
            // the terminal.
            foreach (var orderItem in rawOrder.Items.ToList())
            {
                orderItems.Add(GetItemWithModifiersFromOrderItem(orderItem, sale));
            }

            return orderItems;
        }

        /// <summary>
        /// Every price is multiplied by the factor and rounded to 2 decimals away from zero. For
        /// example, 99.99 × 0.9 = 89.991 becomes 89.99. The line total is this rounded unit price
        /// times the amount. Item types that are neither product nor compound throw.
        /// </summary>
        private static Item GetItemWithModifiersFromOrderItem(IOrderRootItem orderItem, decimal sale)
        {
            switch (orderItem)
            {
                case IOrderProductItem productItem:
                    var productID = productItem.Id;
                    var productCatalogID = productItem.Product.Id;
                    var productName = productItem.Product.Name;
                    var size = productItem.Size;
                    var assignedModifier = productItem.AssignedModifiers.Select(m => new ItemModifiers(m) { Price = Math.Round(m.Price * sale, 2, MidpointRounding.AwayFromZero) }).ToList();
                    var taxPercent = productItem.TaxPercent;
                    var amount = productItem.Amount;
                    return new Item(productID, productCatalogID, productName, size, Math.Round(productItem.Price * sale, 2, MidpointRounding.AwayFromZero), (Math.Round(productItem.Price * sale, 2, MidpointRounding.AwayFromZero) * productItem.Amount), amount,
                        assignedModifier, taxPercent);

                // A compound item takes its id, size and amount from the compound itself. Its
                // product, price and tax percent come only from the primary component.
                case IOrderCompoundItem compoundItem:
                    var commonModifiers = compoundItem.CommonModifiers.ToList();
                    var productModifiers = compoundItem.PrimaryComponent.Modifiers.ToList();
                    
                    // Common modifiers go first, then the primary component's own modifiers. All
                    // of them are discounted by the same factor.
                    var allModifiers = new List<IOrderModifierItem>();
                    allModifiers.AddRange(commonModifiers);
                    allModifiers.AddRange(productModifiers);

                    return new Item(compoundItem.Id, compoundItem.PrimaryComponent.Product.Id,
                        compoundItem.PrimaryComponent.Product.Name, compoundItem.Size,
                        Math.Round(compoundItem.PrimaryComponent.Price * sale, 2, MidpointRounding.AwayFromZero),
                        Math.Round(compoundItem.PrimaryComponent.Price * sale, 2, MidpointRounding.AwayFromZero) *
                        compoundItem.Amount, compoundItem.Amount, allModifiers.Select(m => new ItemModifiers(m) { Price = Math.Round(m.Price * sale, 2, MidpointRounding.AwayFromZero) }).ToList(),
                        compoundItem.PrimaryComponent.TaxPercent);

                default:
                    throw new Exception($"Неопределенный тип продукта: {orderItem}");
            }
        }
    }
}
