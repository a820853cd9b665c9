/*
 * Flattens one order modifier into a JSON-ready object. Values are copied from the modifier's id,
 * product, price, amount, result sum, product group and tax percent when the object is built.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using System;
namespace LormeDor.Plugins.Invoicebox
{
    public class ItemModifiers
    {
        /// <summary>
        /// modif.Product must be non-null because its Id and Name are read directly, whereas a
        /// missing ProductGroup only leaves GroupId null.
        /// </summary>
        public ItemModifiers (IOrderModifierItem modif)
        {
            ItemId = modif.Id;
            ProductId = modif.Product.Id;
            Name = modif.Product.Name;
            Price = modif.Price;
            Amount = modif.Amount;
            ResultSum = modif.ResultSum;
            GroupId = modif.ProductGroup?.Id;
            TaxPercent = modif.TaxPercent;
        } 

        [JsonProperty("id")]
        public Guid ItemId { get; set; }

        /// <summary>
        /// TaxPercent and ProductId are stored for in-process use but excluded from the JSON.
        /// </summary>
        [JsonIgnore]
        public decimal? TaxPercent { get; set; }

        [JsonIgnore]
        public Guid ProductId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }//Цена модификатора

        [JsonProperty("resultSum")]
        public decimal ResultSum { get; set; }//Общая цена модификатора

        [JsonProperty("groupId")]
        public Guid? GroupId { get; set; } = null;

        [JsonProperty("amount")]
        public decimal Amount { get; set; }
    }
}
