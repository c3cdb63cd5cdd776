using System.Net.Http.Headers;
using Microsoft.AspNetCore.TestHost;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Backend.Tests;

/// <summary>
/// The real program, started in memory; each test gets its own, so stored data does not leak between tests.
/// </summary>
public sealed class TestServer : IDisposable
{
    /// <summary>
    /// Disposed with the server. Each instance starts its own copy of the program.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory;

    public TestServer(params (string Key, string Value)[] settings) : this(null, settings)
    {
    }

    /// <summary>
    /// Settings are applied as host settings before the program starts. configureServices may be
    /// null, and then only the program's own registrations are used.
    /// </summary>
    public TestServer(Action<IServiceCollection> configureServices, params (string Key, string Value)[] settings)
    {
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            foreach (var (key, value) in settings)
                builder.UseSetting(key, value);
            // Test services are registered after the program's own, so a registration here
            // replaces the program's one, as with the TimeProvider in the web category tests.
            if (configureServices != null)
                builder.ConfigureTestServices(configureServices);
        });
    }

    public IServiceProvider Services => _factory.Services;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// The defaults sign in as the built-in admin account. A null username gives a client with no
    /// Authorization header.
    /// </summary>
    public HttpClient Client(string username = "admin", string password = "admin")
    {
        var client = _factory.CreateClient();
        if (username != null)
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
        return client;
    }

    /// <summary>
    /// A local account with a password and no server role.
    /// </summary>
    public async Task<ServerUser> AddUserAsync(string username, string password = "secret")
        => await Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", username.ToLower(), username, username,
            password: Get<PasswordHasher>().HashPassword(password)), CancellationToken.None);

    public void Dispose() => _factory.Dispose();
}
