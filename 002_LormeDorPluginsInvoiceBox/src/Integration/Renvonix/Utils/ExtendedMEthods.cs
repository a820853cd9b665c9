using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;

namespace LormeDor.Plugins.Invoicebox.RPCMethods
{
    public static class EnumExtensions
    {
        private static readonly ConcurrentDictionary<string, string> DisplayNameCache = new ConcurrentDictionary<string, string>();

        public static string DisplayName(this Enum value)
        {
            string key = $"{value.GetType().FullName}.{value}";
            return DisplayNameCache.GetOrAdd(key, x =>
                {
                    DescriptionAttribute[] attributes = (DescriptionAttribute[]) value.GetType().GetTypeInfo()
                        .GetField(value.ToString())
                        .GetCustomAttributes(typeof(DescriptionAttribute), false);
                    return attributes.Length == 0 ? value.ToString() : attributes[0].Description;
                });
        }
    }
}
