using System.ComponentModel;

namespace LormeDor.Plugins.Invoicebox.RPCMethods.RpcDTOs
{
    /// <summary>
    /// Описание кодов ошибок при полученеии информации об оплате
    /// </summary>
    public enum  NotificationErrorCode
    {
        /// <summary>
        /// нет связи с кассой
        /// </summary>
        [Description("out_of_service")]
        OutOfService,

        /// <summary>
        /// неверная сумма заказа
        /// </summary>
        [Description("order_wrong_amount")]
        OrderWrongAmount,

        /// <summary>
        /// повторная нотификация - статус оплаты заказа уже был получен
        /// </summary>
        [Description("order_already_paid")]
        OrderAlreadyPaid,

        /// <summary>
        /// заказ не найден
        /// </summary>
        [Description("order_not_found")]
        OrderNotFound,

        /// <summary>
        /// неверная подпись (дополнительный параметр нотификации)
        /// </summary>
        [Description("signature_error")]
        SignatureError
    }
}
