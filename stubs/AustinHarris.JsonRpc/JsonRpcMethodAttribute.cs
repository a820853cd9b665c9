// Stand-in for the AustinHarris.JsonRpc library (not served by NuGet here): only the members the Invoicebox plug-in calls.
using System;

namespace AustinHarris.JsonRpc
{
    /// <summary>Marks a public method of a <see cref="JsonRpcService"/> as callable under the given JSON-RPC method name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class JsonRpcMethodAttribute : Attribute
    {
        /// <summary>
        /// The name is required here; the library's attribute may omit it and then uses the
        /// method's own name.
        /// </summary>
        public JsonRpcMethodAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
