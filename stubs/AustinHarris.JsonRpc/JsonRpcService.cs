// Stand-in for the AustinHarris.JsonRpc library (not served by NuGet here): only the members the Invoicebox plug-in calls.
using System.Collections.Generic;
using System.Reflection;

namespace AustinHarris.JsonRpc
{
    /// <summary>
    /// Base class of RPC method holders: constructing an instance registers its [JsonRpcMethod] methods
    /// for <see cref="JsonRpcProcessor"/>. A later registration of the same name replaces the earlier one.
    /// </summary>
    public abstract class JsonRpcService
    {
        private static readonly object RegistryLock = new object();
        private static readonly Dictionary<string, (object Instance, MethodInfo Method)> Registry =
            new Dictionary<string, (object Instance, MethodInfo Method)>();

        protected JsonRpcService()
        {
            foreach (var method in GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                var attribute = method.GetCustomAttribute<JsonRpcMethodAttribute>();
                if (attribute == null)
                {
                    continue;
                }

                lock (RegistryLock)
                {
                    Registry[attribute.Name] = (this, method);
                }
            }
        }

        internal static bool TryGetMethod(string name, out object instance, out MethodInfo method)
        {
            lock (RegistryLock)
            {
                if (Registry.TryGetValue(name, out var entry))
                {
                    instance = entry.Instance;
                    method = entry.Method;
                    return true;
                }
            }

            instance = null;
            method = null;
            return false;
        }
    }
}
