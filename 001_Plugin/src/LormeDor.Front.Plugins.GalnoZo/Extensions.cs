/*
 * Extension helpers over the operation service. Notification, error and warning messages are
 * tagged with the plugin's display name. GetCredentials authenticates with the fixed PIN in
 * UserPin, and the Observer passes the result to SubmitChanges when it adds items to an order.
 * ToHashSet wraps any sequence in a HashSet, which drops duplicates.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

namespace LormeDor.Front.Plugins.GalnoZo
{
    internal static class Extensions
    {
        private const string UserFriendlyPluginName = "GalnoZo";
        private static readonly string UserPin = "<USER_PIN>";
        public static void AddNotificationMessage(this IOperationService service, string message)
        {
            service.AddNotificationMessage(message, UserFriendlyPluginName);
        }

        public static void AddErrorMessage(this IOperationService service, string message)
        {
            service.AddErrorMessage(message, UserFriendlyPluginName);
        }

        public static void AddWarningMessage(this IOperationService service, string message)
        {
            service.AddWarningMessage(message, UserFriendlyPluginName);
        }

        /// <summary>
        /// Authenticates again on every call; nothing is cached.
        /// </summary>
        public static ICredentials GetCredentials(this IOperationService service)
        {
            return service.AuthenticateByPin(UserPin);
        }
        
        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> source) => new HashSet<T>( source );

    }
}
