using LormeDor.Front.UI;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using System;

namespace LormeDor.Plugins.Invoicebox.Utils
{
    /// <summary>
    /// CompareSecurityJob matches by suffix, ignoring case, not by equality: a stored destination
    /// "sms.phone" passes for "phone". GetJsonString returns non-string tokens as their JSON text,
    /// so the number 5 comes back as "5".
    /// </summary>
    public static class Static
    {
        /// <summary>
        /// Проверка активности плагина
        /// </summary>
        public static bool IsActivePlugin(this PluginContext context)
        {
            Guid pluginId = context.PluginId;
            return pluginId == Guid.Empty ||
                context.Configurations.GetActivePluginRuntimeInfoById(pluginId) != null;
        }

        /// <summary>
        /// Сравнение двух охранных заданий по типу назначения и значению (регистр не важен)
        /// </summary>
        public static bool CompareSecurityJob(JObject securityJob, string destination, string value) =>
            securityJob.GetJsonString("destination").EndsWith(destination, StringComparison.InvariantCultureIgnoreCase) &&
                securityJob.GetJsonString("value").EndsWith(value, StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Значение свойства строкой, пустая строка если свойства нет
        /// </summary>
        public static string GetJsonString(this JObject json, string name) =>
            json[name]?.ToString() ?? string.Empty;
    }
}
