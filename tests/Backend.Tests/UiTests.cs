using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.Ui;
using Xunit;

namespace Backend.Tests;

[UiRequest(Access = UiRequestAccess.SignedIn)]
public class SignedInTestRequest;

[UiRequest]
public class AnonymousTestRequest;

public class UiTests
{
    /// <summary>
    /// Runs only the middleware, on a bare context whose route values are set by hand as routing
    /// would set them. Returns whether a user was signed in and whether the next delegate ran.
    /// </summary>
    private static async Task<(bool Authenticated, bool Passed)> InvokeAsync(TestServer server, string method, string controller, string requestName)
    {
        using var scope = server.Services.CreateScope();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        context.Request.Method = method;
        // Valid admin credentials are always sent, so Authenticated being false means the
        // middleware skipped authentication.
        context.Request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin"))).ToString();
        var routeData = new RouteData();
        routeData.Values["controller"] = controller;
        routeData.Values["action"] = "Post";
        routeData.Values["requestName"] = requestName;
        context.Features.Set<IRoutingFeature>(new RoutingFeature { RouteData = routeData });

        var passed = false;
        await new UiRequestAuthenticationMiddleware(_ => { passed = true; return Task.CompletedTask; }).Invoke(context);
        return (context.User.Identity?.IsAuthenticated == true, passed);
    }

    [Fact]
    public async Task Only_ui_requests_that_demand_access_are_authenticated()
    {
        using var server = new TestServer();
        // Only the UiRequests controller with a request marked SignedIn authenticates. Unknown
        // names and other controllers pass through unauthenticated, and no request is stopped.
        Assert.Equal((true, true), await InvokeAsync(server, "POST", "UiRequests", nameof(SignedInTestRequest)));
        Assert.Equal((false, true), await InvokeAsync(server, "POST", "UiRequests", nameof(AnonymousTestRequest)));
        Assert.Equal((false, true), await InvokeAsync(server, "POST", "UiRequests", "Unknown"));
        Assert.Equal((false, true), await InvokeAsync(server, "POST", "Other", nameof(SignedInTestRequest)));
    }

    /// <summary>
    /// Records the whole buffer at each flush, so every snapshot holds all bytes written so far.
    /// </summary>
    private sealed class FlushCountingStream : MemoryStream
    {
        public List<string> Flushed { get; } = new();

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            Flushed.Add(Encoding.UTF8.GetString(ToArray()));
            return Task.CompletedTask;
        }
    }

    private static async IAsyncEnumerable<object> Items()
    {
        yield return new { Name = "a", Count = 1 };
        // The second item arrives only after an asynchronous pause.
        await Task.Yield();
        yield return new { Name = "b", Count = 2 };
    }

    [Fact]
    public async Task Ndjson_writes_a_line_per_item_flushed_per_item()
    {
        var stream = new FlushCountingStream();
        await Items().WriteToNdJsonStreamAsync(stream);
        // Snapshots that end mid-line and repeated flushes are ignored. The first line is flushed
        // holding only item a, so each item is flushed before the next is written. Property names
        // come out camel-cased.
        Assert.Equal(new[] { "{\"name\":\"a\",\"count\":1}\n", "{\"name\":\"a\",\"count\":1}\n{\"name\":\"b\",\"count\":2}\n" },
            stream.Flushed.Where(a => a.EndsWith('\n')).Distinct());
        Assert.Same(UiRequestJsonOptions.Default, UiRequestJsonOutputFormatter.Default.SerializerOptions);
    }
}
