/*
 * Turns enum values into text and takes the tail of a sequence. DisplayName returns an enum
 * member's Description attribute text, or its name, and keeps results in a shared thread-safe
 * cache. Last takes the final items of a sequence.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace LormeDor.Plugins.Invoicebox.Extensions
{
    public static class EnumExtensions
    {
        private static readonly ConcurrentDictionary<string, string> DisplayNameCache = new ConcurrentDictionary<string, string>();

        public static string DisplayName(this Enum value)
        {
            // The key joins the enum's full type name with the member name, so members of
            // different enums with the same name get separate cache entries.
            string key = $"{value.GetType().FullName}.{value}";
            // The factory runs only when the key is missing, so the reflection lookup is skipped
            // for repeat calls; for example, OrderNotFound yields "order_not_found".
            return DisplayNameCache.GetOrAdd(key, x =>
                {
                    DescriptionAttribute[] attributes = (DescriptionAttribute[]) value.GetType().GetTypeInfo()
                        .GetField(value.ToString())
                        .GetCustomAttributes(typeof(DescriptionAttribute), false);
                    return attributes.Length == 0 ? value.ToString() : attributes[0].Description;
                });
        }

        public static IEnumerable<T> Last<T>(this IEnumerable<T> source, int count)
        {
            var list = source.ToList();
            // With 5 items and count 2, it skips 3 and yields the last two; a count larger than
            // the list gives Max(0, …) = 0, so every item is returned.
            return list.Skip(Math.Max(0, list.Count - count));
        }
    }
}
