using System.ComponentModel;

namespace LormeDor.Plugins.Invoicebox.DTOs
{
    /// <summary>
    /// Each Description holds the text form of a trigger. Members map by attribute, not by name, so
    /// keep these strings unchanged when renaming members.
    /// </summary>
    public enum TriggerNote
    {
        /// <summary>
        /// интеграционный плагин регистрирует чек
        /// </summary>
        [Description("cashRegister")]
        CashRegister,

        /// <summary>
        /// ошибка связи с API
        /// </summary>
        [Description("apiConnectionError")]
        ApiConnectionError,

        /// <summary>
        /// ошибка при регистрации заказа в iiko
        /// </summary>
        [Description("createOrderError")]
        CreateOrderError,

        /// <summary>
        /// неверно заполнены настройки SOAP
        /// </summary>
        [Description("wrongSettings")]
        WrongSettings

    }
}
