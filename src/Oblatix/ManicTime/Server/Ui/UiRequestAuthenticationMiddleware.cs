/*
 * Authenticates posts to UI requests whose request type is marked as needing access, then passes
 * the request on. Invoke reads the route values, and only the UiRequests controller's Post action
 * with a string requestName qualifies. RequestTypeCache turns that name into a type. If the type
 * carries a UiRequestAttribute whose Access is not the default, the schemes of the default
 * authorization policy authenticate the context. Nothing is authorized or rejected here: the
 * result is ignored and the next delegate runs in every case.
 */
using System.Reflection;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Ui
{
    public class UiRequestAuthenticationMiddleware
    {
        private readonly RequestDelegate _next;

        public UiRequestAuthenticationMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            var uiRequestName = GetUiRequestName(context.GetRouteData());
            if (uiRequestName != null)
            {
                await AuthenticateUiRequestAsync(context, uiRequestName);
            }

            await _next(context);
        }

        private static string GetUiRequestName(RouteData routeData)
        {
            // The as casts give null for missing or non-string values, so such requests never
            // match and yield null.
            var controller = routeData.Values["controller"] as string;
            var action = routeData.Values["action"] as string;

            if (controller == "UiRequests" && action == "Post")
            {
                if (routeData.Values["requestName"] is string requestName)
                {
                    return requestName;
                }
            }

            return null;
        }

        /// <summary>
        /// An unknown name gives a null type, and a missing attribute or an Access left at its
        /// default value skips authentication entirely.
        /// </summary>
        private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
        {
            var requestTypeCache = context.RequestServices.GetRequiredService<RequestTypeCache>();
            var requestType = requestTypeCache.GetType(requestName);

            var requestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>(false);
            if (requestAttribute != null && requestAttribute.Access != default)
            {
                var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
                var authorizationPolicy = await policyProvider.GetDefaultPolicyAsync();

                var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
                await policyEvaluator.AuthenticateAsync(authorizationPolicy, context);
            }
        }
    }
}
