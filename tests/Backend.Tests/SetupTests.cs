using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Backend.Tests;

public class SetupTests
{
    private const string Url = "/ui-api/setup";

    private static async Task StoreDeploymentContentAsync(TestServer server, DeploymentFileDto content)
    {
        using var updater = await server.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        // Null removes the stored content, so the download falls back to values taken from the
        // request.
        if (content == null)
            updater.Delete("deploymentContent");
        else
            updater.Set("deploymentContent", content);
        await updater.CommitAsync();
    }

    [Fact]
    public async Task View_shows_the_stored_content_without_the_server_password()
    {
        using var server = new TestServer();
        await server.AddUserAsync("worker");
        await StoreDeploymentContentAsync(server, new DeploymentFileDto { Server = new() { Url = "http://tracker", Password = "pw" } });

        var body = JObject.Parse(await server.Client().GetStringAsync(Url));
        Assert.Equal("http://tracker", (string)body["server"]["url"]);
        // The password is stored but the view must blank it. Only the download carries it.
        Assert.Equal(JTokenType.Null, body["server"]["password"].Type);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client("worker", "secret").GetAsync(Url)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client(null).GetAsync(Url)).StatusCode);
    }

    [Fact]
    public async Task Check_user_reports_local_accounts()
    {
        using var server = new TestServer();
        // An account with a lock secret reports LockRequired instead of Valid.
        await server.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", "waiting", "waiting", "Waiting", lockSecret: "locked"), default);
        var client = server.Client();

        // ADMIN in capitals finds the admin account, so the lookup ignores case.
        Assert.Equal("\"Valid\"", await client.GetStringAsync($"{Url}/checkUser?clientUsername=ADMIN"));
        Assert.Equal("\"LockRequired\"", await client.GetStringAsync($"{Url}/checkUser?clientUsername=waiting"));
        Assert.Equal("\"Invalid\"", await client.GetStringAsync($"{Url}/checkUser?clientUsername=nobody"));
        // An empty username gives Invalid, not an error.
        Assert.Equal("\"Invalid\"", await client.GetStringAsync($"{Url}/checkUser?clientUsername="));
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client(null).GetAsync($"{Url}/checkUser?clientUsername=admin")).StatusCode);
        await server.AddUserAsync("worker");
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client("worker", "secret").GetAsync($"{Url}/checkUser?clientUsername=admin")).StatusCode);
    }

    [Fact]
    public async Task Check_user_with_Windows_accounts_needs_a_domain_and_Windows()
    {
        using var server = new TestServer(("GlobalAppSettings:authenticationType", "Windows"));
        var client = server.Client();
        // With Windows authentication, a name without a domain is Invalid.
        Assert.Equal("\"Invalid\"", await client.GetStringAsync($"{Url}/checkUser?clientUsername=admin"));
        // Off Windows, even a name with a domain cannot be checked and gives Invalid.
        if (!OperatingSystem.IsWindows())
            Assert.Equal("\"Invalid\"", await client.GetStringAsync($"{Url}/checkUser?clientUsername=DOMAIN%5Cuser&clientPassword=pw&updateClientPassword=true"));
    }

    [Fact]
    public async Task Download_is_an_attachment_made_from_the_request_when_nothing_is_stored()
    {
        using var server = new TestServer();
        await StoreDeploymentContentAsync(server, null);

        var response = await server.Client().PostAsync(Url, null);
        var text = await response.Content.ReadAsStringAsync();
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition.ToString());
        // With nothing stored, the URL comes from the request host and _override is set to forbid.
        Assert.Equal("{\n  \"server\": {\n    \"url\": \"http://localhost\"\n  },\n  \"_override\": \"forbid\"\n}", text.ReplaceLineEndings("\n"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client(null).PostAsync(Url, null)).StatusCode);
    }

    [Fact]
    public async Task Download_keeps_the_stored_server_url_and_password()
    {
        using var server = new TestServer();
        await StoreDeploymentContentAsync(server, new DeploymentFileDto { Server = new() { Url = "http://tracker", Password = "pw" } });

        var body = JObject.Parse(await (await server.Client().PostAsync(Url, null)).Content.ReadAsStringAsync());
        // Unlike the view, the download keeps the stored password.
        Assert.Equal(("http://tracker", "pw", "forbid"), ((string)body["server"]["url"], (string)body["server"]["password"], (string)body["_override"]));
        await server.AddUserAsync("worker");
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client("worker", "secret").PostAsync(Url, null)).StatusCode);
    }
}
