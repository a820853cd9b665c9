using System.ComponentModel;

namespace LormeDor.Plugins.Invoicebox.DTOs
{
    /// <summary>
    /// Each Description holds the text form of a status. Members map by attribute, not by name, so
    /// keep these strings when renaming members.
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// Создан - заказ создан
        /// </summary>
        [Description("created")]
        Created,

        /// <summary>
        /// Завершён - заказ успешно оплачен
        /// </summary>
        [Description("completed")]
        Completed,

        /// <summary>
        /// Заказ просрочен - прошло время, отведённое на оплату
        /// </summary>
        [Description("expired")]
        Expired,

        /// <summary>
        /// Заказ отменён покупателем - без оплаты
        /// </summary>
        [Description("canceled")]
        Canceled
    }
}
