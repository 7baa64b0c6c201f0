using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Reflection;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Extensions for duplex UI communication over HTTP.
/// </summary>
public static class UiConfigurationExtensions
{
    /// <summary>
    /// Register duplex UI communication endpoint.
    /// Should be placed before Routing middleware.
    /// </summary>
    /// <param name="app">Application builder.</param>
    public static IApplicationBuilder UseUi(this IApplicationBuilder app)
    {
        // The middleware only authenticates and never ends the request itself, so every request
        // reaches the next component.
        return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
    }
}

public static class UiRequestJsonOutputFormatter
{
    /// <summary>
    /// One shared formatter instance, built from the UI JSON options.
    /// </summary>
    public static readonly SystemTextJsonOutputFormatter Default =
        new(UiRequestJsonOptions.Default);
}

public static class AsyncEnumerableUiRequestExtensions
{
    /// <summary>
    /// A single preallocated newline buffer reused for every item.
    /// </summary>
    private static readonly byte[] NewLine = "\n"u8.ToArray();

    public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken= default)
    {
        // Cancellation is observed between items through WithCancellation and by the newline write
        // and flush.
        await foreach (var item in items.WithCancellation(cancellationToken))
        {
            // Serialize without cancellation so that we don't end up with an incomplete JSON.
            await JsonSerializer.SerializeAsync(stream, item, typeof(T), UiRequestJsonOptions.DefaultNotIndented, CancellationToken.None);

            // Append new line at the end so that consumers can painlessly 'read line' with their readers.
            await stream.WriteAsync(NewLine, cancellationToken);
            // Flushing after every line lets the consumer handle each item as it arrives instead
            // of when the stream ends.
            await stream.FlushAsync(cancellationToken);
        }
    }
}

public class UiRequestAuthenticationMiddleware(RequestDelegate next)
{
    public async Task Invoke(HttpContext context)
    {
        // Route values decide whether this is a UI request. Any other request passes through
        // untouched.
        var requestName = GetUiRequestName(context.GetRouteData());

        if (requestName is not null)
        {
            await AuthenticateUiRequestAsync(context, requestName);
        }

        // Runs for every request, whether or not it was authenticated. Authorization is left to
        // later stages.
        await next(context);
    }

    private static string? GetUiRequestName(RouteData routeData)
    {
        // All three must match: controller "UiRequests", action "Post", and a string requestName.
        if (routeData.Values["controller"] is "UiRequests" &&
            routeData.Values["action"] is "Post" &&
            routeData.Values["requestName"] is string requestName)
        {
            return requestName;
        }

        return null; // not a UI request, let the next middleware handle it.
    }


    private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
    {
        // A name with no registered type, or a type without the attribute, gives a null attribute
        // and is not authenticated here.
        var type = context.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName);
        var requestAttribute = type?.GetCustomAttribute<UiRequestAttribute>(inherit: false);

        // Authenticates only when the attribute is present and its Access is anything other than
        // Anonymous.
        if (requestAttribute is not null and not { Access: UiRequestAccess.Anonymous })
        {
            // Authentication is required, use the default policy.
            var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
            var policy = await policyProvider.GetDefaultPolicyAsync();
            // Authenticate using the defined policy without authorization.
            var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
            // Runs the default policy's authentication schemes to set the request's user. A failed
            // authentication does not end the request here.
            await policyEvaluator.AuthenticateAsync(policy, context);
        }
    }
}
