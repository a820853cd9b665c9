using System.ComponentModel;

namespace LormeDor.Plugins.Invoicebox.RPCMethods
{
    /// <summary>
    /// Each member pairs a fixed number with a snake_case code in its Description attribute;
    /// renaming a member changes neither.
    /// </summary>
    public enum NotificationErrorCode
    {
        [Description("out_of_service")]
        OutOfService = 0, // Неизвестная ошибка

        [Description("order_wrong_amount")]
        OrderWrongAmount = 1, // Несоответствие сумм счетам Invoicebox и Cashbox

        [Description("order_already_paid")]
        OrderAlreadyPaid = 2,

        [Description("order_not_found")]
        OrderNotFound = 3, // Счёт с таким merchantOrderId id не найден на сервере Cashbox

        [Description("signature_error")]
        SignatureError = 4, // Неверная подпись при запросе
    };
}
