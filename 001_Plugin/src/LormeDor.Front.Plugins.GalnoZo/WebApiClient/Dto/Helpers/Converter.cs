/*
 * Flattens front-office orders and menus into the flat row lists the web API takes. For an order,
 * each product line becomes the product followed by its assigned modifiers, each tagged with the
 * line's id as parent, and each standalone modifier line becomes a row with no parent. For a menu,
 * each dish or goods product becomes itself plus its simple and group modifiers. Menu conversion
 * reads modifiers through PluginContext.Operations, so the plugin context must be set up first.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using System.Collections.Generic;

namespace LormeDor.Front.Plugins.GalnoZo.WebApiClient.Dto.Helpers
{
	public static class Converter
	{
		/// <summary>
		/// Order lines that are neither product nor modifier items are skipped. Rows keep the order
		/// of order.Items: product A with two modifiers followed by one standalone modifier yields
		/// four rows (A, its two modifiers, then the standalone one).
		/// </summary>
		public static List<ApiOrderItem> GetApiOrderItemsFromIikoOrder(IOrder order)
		{
			var apiOrderItems = new List<ApiOrderItem>();

			var orderItems = order.Items;
			foreach (var item in orderItems)
			{
				if (item is IOrderProductItem)
				{
					var productItem = item as IOrderProductItem;
					var itemWithModifiers = GetApiOrderItemsFromIikoProduct(productItem);
					apiOrderItems.AddRange(itemWithModifiers);
				}
				else if (item is IOrderModifierItem)
				{
					var modifierItem = item as IOrderModifierItem;
					var apiModifierItem = GetApiOrderItemFromIikoModifier(modifierItem);
					apiOrderItems.Add(apiModifierItem);
				}
			}

			return apiOrderItems;
		}

		/// <summary>
		/// Returns the product row first, then one row per assigned modifier. In each row ItemId is
		/// the order line id as text and Id is the catalog product id.
		/// </summary>
		private static List<ApiOrderItem> GetApiOrderItemsFromIikoProduct(IOrderProductItem productItem)
		{
			var resultItems = new List<ApiOrderItem>();

			var resultItem = new ApiOrderItem
			{
				ItemId = productItem.Id.ToString(),
				Id = productItem.Product.Id,
				Name = productItem.Product.Name,
				IsModifier = false,
				Quantity = productItem.Amount
			};
			resultItems.Add(resultItem);

			// Each modifier's ParentId is the product line's Id, which matches the ItemId text of
			// the product row. This lets the server regroup modifiers under their line.
			var modifiers = productItem.AssignedModifiers;
			foreach (var modifier in modifiers)
			{
				var modifierItem = new ApiOrderItem
				{
					ItemId = modifier.Id.ToString(),
					Id = modifier.Product.Id,
					Name = modifier.Product.Name,
					ParentId = productItem.Id,
					IsModifier = true,
					Quantity = modifier.Amount
				};
				resultItems.Add(modifierItem);
			}

			return resultItems;
		}

		/// <summary>
		/// A standalone modifier line gets no ParentId, so its null parent_id is dropped during
		/// serialization.
		/// </summary>
		private static ApiOrderItem GetApiOrderItemFromIikoModifier(IOrderModifierItem modifierItem)
		{
			var resultItem = new ApiOrderItem
			{
				ItemId = modifierItem.Id.ToString(),
				Id = modifierItem.Product.Id,
				Name = modifierItem.Product.Name,
				IsModifier = true,
				Quantity = modifierItem.Amount
			};

			return resultItem;
		}

		/// <summary>
		/// Products whose type is not Dish, Goods or Modifier add nothing. A modifier reachable
		/// from several dishes is emitted once per dish, each time with that dish as parent. It is
		/// emitted once more with no parent if it is itself in the list as a Modifier product, so
		/// Ids can repeat in the result.
		/// </summary>
		public static List<ApiMenuItem> GetApiMenuFromIikoMenu(List<IProduct> products)
		{
			var menuItems = new List<ApiMenuItem>();

			foreach(var product in products)
			{
				if (product.Type == ProductType.Dish || product.Type == ProductType.Goods)
				{
					var dishItem = new ApiMenuItem
					{
						Id = product.Id,
						Name = product.Name,
						IsModifier = false,
					};
					menuItems.Add(dishItem);

					var simpleModifiers = product.GetSimpleModifiers(PluginContext.Operations);
					foreach(var simpleModifier in simpleModifiers)
					{
						var modifierItem = new ApiMenuItem
						{
							Id = simpleModifier.Product.Id,
							Name = simpleModifier.Product.Name,
							ParentId = product.Id,
							IsModifier = true,
						};
						menuItems.Add(modifierItem);
					}

					// Every item of every group is emitted under the same dish; the group itself
					// gets no row.
					var groupModifiers = product.GetGroupModifiers(PluginContext.Operations);
					foreach(var groupModifier in groupModifiers)
					{
						foreach(var item in groupModifier.Items)
						{
							var modifierItem = new ApiMenuItem
							{
								Id = item.Product.Id,
								Name = item.Product.Name,
								ParentId = product.Id,
								IsModifier = true,
							};
							menuItems.Add(modifierItem);
						}
					}
				}
				else if (product.Type == ProductType.Modifier)
				{
					var modifierItem = new ApiMenuItem
					{
						Id = product.Id,
						Name = product.Name,
						IsModifier = true,
					};
					menuItems.Add(modifierItem);
				}
			}

			return menuItems;
		}
	}
}
