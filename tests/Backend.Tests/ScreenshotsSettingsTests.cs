using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Xunit;

namespace Backend.Tests;

public class ScreenshotsSettingsTests
{
    private const string Url = "/ui-api/screenshotsSettings";

    [Fact]
    public async Task Get_shows_the_stored_settings()
    {
        using var server = new TestServer();
        var body = JObject.Parse(await server.Client().GetStringAsync(Url));
        // The defaults are disabled and a 30-day limit.
        Assert.Equal(false, body["enabled"]);
        Assert.Equal(30, body["keepDays"]);
    }

    [Fact]
    public async Task Get_shows_only_enabled_with_OpenIdConnect()
    {
        // With OpenIdConnect authentication, only the enabled flag is reported and keepDays is
        // null.
        using var server = new TestServer(("GlobalAppSettings:authenticationType", "OpenIdConnect"));
        var body = JObject.Parse(await server.Client().GetStringAsync(Url));
        Assert.Equal(false, body["enabled"]);
        Assert.Equal(JTokenType.Null, body["keepDays"].Type);
    }

    [Fact]
    public async Task Post_enables_with_a_path_then_the_default_path_then_disables()
    {
        using var server = new TestServer();
        var client = server.Client();

        await client.PostAsync($"{Url}?screenshotsEnabled=true&path=/data/shots&isPathDefault=false&daysLimitValue=7", null);
        var body = JObject.Parse(await client.GetStringAsync(Url));
        Assert.Equal((true, "/data/shots", 7), ((bool)body["enabled"], (string)body["dir"], (int)body["keepDays"]));

        // With isPathDefault set to true, the given path is dropped and dir reads null.
        await client.PostAsync($"{Url}?screenshotsEnabled=true&path=/data/shots&isPathDefault=true&daysLimitValue=3", null);
        body = JObject.Parse(await client.GetStringAsync(Url));
        Assert.Equal((true, null, 3), ((bool)body["enabled"], (string)body["dir"], (int)body["keepDays"]));

        (await client.PostAsync($"{Url}?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();
        body = JObject.Parse(await client.GetStringAsync(Url));
        // Disabling keeps the last day limit, here 3.
        Assert.Equal((false, 3), ((bool)body["enabled"], (int)body["keepDays"]));
    }

    [Fact]
    public async Task Sign_in_and_the_operation_are_required()
    {
        using var server = new TestServer();
        await server.AddUserAsync("worker");

        // Missing or wrong credentials give 401. A signed-in user without the operation gets 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client(null).GetAsync(Url)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client("admin", "wrong").GetAsync(Url)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client("worker", "secret").GetAsync(Url)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client("worker", "secret").PostAsync($"{Url}?screenshotsEnabled=true", null)).StatusCode);
        // The refused POST must leave the stored setting unchanged.
        Assert.False(server.Get<GlobalAppSettings>().GetSnapshot().GetScreenshotsSettings().Enabled);
    }

    [Fact]
    public async Task An_updater_changes_nothing_until_committed_and_then_tells_subscribers()
    {
        using var server = new TestServer();
        var settings = server.Get<GlobalAppSettings>();
        var notified = 0;
        using var subscription = settings.Subscribe(_ => notified++);

        // Disposing an updater without calling CommitAsync discards its changes and notifies no
        // one.
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetScreenshotsEnabled(true);
            Assert.False(settings.GetSnapshot().GetScreenshotsSettings().Enabled);
        }
        Assert.False(settings.GetSnapshot().GetScreenshotsSettings().Enabled);
        Assert.Equal(0, notified);

        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetScreenshotsEnabled(true);
            // Only the commit publishes the change, and it notifies subscribers exactly once.
            await updater.CommitAsync();
        }
        Assert.True(settings.GetSnapshot().GetScreenshotsSettings().Enabled);
        Assert.Equal(1, notified);
    }
}
