/*
 * Holds one order line item for JSON output. Only the id, name, price, resultSum, amount and
 * modifiers fields are serialized. Product id, raw name, size and tax percent stay internal, and
 * the size's name is folded into the serialized name.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
namespace LormeDor.Plugins.Invoicebox
{
    public class Item
    {
        /// <summary>
        /// Price is the unit price and Amount the quantity, while ResultSum is passed in separately
        /// rather than computed from them here.
        /// </summary>
        public Item(Guid itemId, Guid productId, string name, Resto.Front.Api.Data.Assortment.IProductSize size, decimal price, decimal resultSum, decimal amount, List<ItemModifiers> itemModifiers, decimal? taxPercent)
        {
            ItemId = itemId;
            ProductId = productId;
            Name = name;
            Size = size;
            Price = price; //Цена за товар
            Amount = amount; //Количество товара
            Modifiers = itemModifiers; //Модификаторы товара
            ResultSum = resultSum;
            TaxPercent = taxPercent;
        }

        [JsonProperty("id")]
        public Guid ItemId { get; set; }

        /// <summary>
        /// TaxPercent, ProductId, Name and Size are marked JsonIgnore, so they can be read in code
        /// but never appear in the serialized payload.
        /// </summary>
        [JsonIgnore]
        public decimal? TaxPercent { get; set; }

        [JsonIgnore]
        public Guid ProductId { get; set; }

        [JsonIgnore]
        public string Name { get; set; }

        [JsonIgnore]
        public Resto.Front.Api.Data.Assortment.IProductSize Size { get; set; }

        [JsonIgnore]
        public string SizeName => Size?.Name;

        /// <summary>
        /// The name is built from Name and SizeName: "Pizza" with size "Large" gives "Pizza Large",
        /// and a null Size or empty size name gives just "Pizza".
        /// </summary>
        [JsonProperty("name")]
        public string FullName
        {
            get
            {
                if (!string.IsNullOrEmpty(SizeName))
                {
                    return Name + " " + SizeName;
                }
                else
                {
                    return Name;
                }
            }
            set
            {

            }
        }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("resultSum")]
        public decimal ResultSum { get; set; }

        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("modifiers")]
        public List<ItemModifiers> Modifiers { get; set; }
    }
}
