/*
 * Defines the JSON-RPC order-update contract, whose method returns a status object.
 */
using LormeDor.Plugins.Invoicebox.DTOs;
using System.Collections.Generic;

namespace LormeDor.Plugins.Invoicebox.RPCMethods
{
    interface IRPCMethods
    {
        /// <summary>
        /// The last three parameters are optional and default to null, so callers may omit them.
        /// </summary>
        NotificationSuccess UpdateOrder(string id, string description, string currencyId, decimal amount, decimal vatAmount,
            List<BasketItemResponse> basketItems, string orderContainerId, string merchantId, string status, string subtype, string createdAt,
            string merchantOrderId, string merchantOrderIdVisible, string expirationDate, OrderSetting orderSetting = null, object[] fileIds = null, string additionalOrderId = null);
    }
}
