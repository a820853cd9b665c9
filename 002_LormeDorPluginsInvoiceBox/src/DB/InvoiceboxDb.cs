/*
 * Persists a map from iiko order ids to InvoiceBox order ids in a database file under the plugin's
 * data directory. The constructor fills the static fields that every static method uses, so it
 * must run first. Dispose closes that shared database.
 */
using Get.Common.Cache;
using Resto.Front.Api;
using System;
using System.IO;

namespace LormeDor.Plugins.Invoicebox.DB
{
    public class InvoiceboxDb : IDisposable
    {
        private static DataBase _db;
        /// <summary>
        /// Идентификатор заказа в системе iiko, значение заказа в InvoiceBox
        /// </summary>
        private static LiteDatabaseCollection<Guid, string> _waitingPayOrder;


        public InvoiceboxDb()
        {
            // Each new instance reassigns both static fields, so the most recently constructed
            // instance decides which database the static methods use.
            _db = new DataBase(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "InvoiceBox.db"));
            _waitingPayOrder = _db.CreateNewCollection<Guid, string>("WaitingPayOrders");
        }


        public static void AddOrUpdate(Guid iikoOrderId, string invoiceBoxOrderId)
        {
            _waitingPayOrder.AddOrUpdate(iikoOrderId, invoiceBoxOrderId);
        }


        public static void Remove(Guid iikoOrderId)
        {
            _waitingPayOrder.Remove(iikoOrderId);
        }

        public static bool Contains(Guid iikoOrderId)
        {
            return _waitingPayOrder.Contains(iikoOrderId);
        }

        public static string GetInvoiceboxOrderId(Guid iikoOrderId)
        {
            return _waitingPayOrder.GetById(iikoOrderId);
        }


        public void Dispose()
        {
            _db?.Dispose();
        }
    }
}
