// Stand-in for the AustinHarris.JsonRpc library (not served by NuGet here): only the members the Invoicebox plug-in calls.
using System;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AustinHarris.JsonRpc
{
    /// <summary>Answers a JSON-RPC 2.0 request with a method registered by a <see cref="JsonRpcService"/>.</summary>
    public static class JsonRpcProcessor
    {
        private const int ParseError = -32700;
        private const int MethodNotFound = -32601;
        private const int InvalidParams = -32602;
        private const int InternalError = -32603;

        /// <param name="request">The JSON-RPC request text.</param>
        /// <param name="context">Accepted for compatibility; not used.</param>
        public static Task<string> Process(string request, object context = null)
        {
            // This stub runs the method on the caller's thread, returns an already finished task
            // and ignores context. The library runs the call as a task and makes context available
            // to the called method.
            return Task.FromResult(Handle(request));
        }

        private static string Handle(string request)
        {
            JObject json;
            try
            {
                json = JObject.Parse(request);
            }
            catch (Exception ex)
            {
                return Error(null, ParseError, "Parse error: " + ex.Message);
            }

            var id = json["id"];
            var name = json["method"]?.Type == JTokenType.String ? (string)json["method"] : null;
            if (name == null || !JsonRpcService.TryGetMethod(name, out var instance, out var method))
            {
                return Error(id, MethodNotFound, "Method not found: " + name);
            }

            object[] arguments;
            try
            {
                arguments = BindParameters(method, json["params"]);
            }
            catch (Exception ex)
            {
                return Error(id, InvalidParams, "Invalid params: " + ex.Message);
            }

            object result;
            try
            {
                result = method.Invoke(instance, arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is JsonRpcException rpcException)
            {
                return Error(id, rpcException.code, rpcException.Message);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                return Error(id, InternalError, ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                return Error(id, InternalError, ex.Message);
            }

            var response = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result),
                ["id"] = id ?? JValue.CreateNull(),
            };
            return response.ToString(Formatting.None);
        }

        private static object[] BindParameters(MethodInfo method, JToken parameters)
        {
            var parameterInfos = method.GetParameters();
            var arguments = new object[parameterInfos.Length];
            var byName = parameters as JObject;
            var byPosition = parameters as JArray;

            if (byPosition != null && byPosition.Count > parameterInfos.Length)
            {
                throw new ArgumentException($"expected at most {parameterInfos.Length} parameters, got {byPosition.Count}");
            }

            for (var i = 0; i < parameterInfos.Length; i++)
            {
                var parameter = parameterInfos[i];
                JToken value = null;
                if (byName != null)
                {
                    value = byName.GetValue(parameter.Name, StringComparison.OrdinalIgnoreCase);
                }
                else if (byPosition != null && i < byPosition.Count)
                {
                    value = byPosition[i];
                }

                if (value != null)
                {
                    arguments[i] = value.ToObject(parameter.ParameterType);
                }
                else if (parameter.IsOptional)
                {
                    arguments[i] = parameter.DefaultValue;
                }
                else
                {
                    throw new ArgumentException($"missing required parameter '{parameter.Name}'");
                }
            }

            return arguments;
        }

        private static string Error(JToken id, int code, string message)
        {
            var response = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["error"] = new JObject
                {
                    ["code"] = code,
                    ["message"] = message,
                },
                ["id"] = id ?? JValue.CreateNull(),
            };
            return response.ToString(Formatting.None);
        }
    }
}
