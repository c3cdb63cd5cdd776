using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Server.UserDataMoving.Target;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Xunit;

namespace Backend.Tests;

public class WebCatAndDataMovingTests
{
    /// <summary>
    /// A fixed clock that the test moves by hand. It is registered as the TimeProvider, so stored
    /// documents take its time.
    /// </summary>
    private sealed class SetTime : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => Now;
    }

    private static async Task SaveDocumentAsync(TestServer server, string id)
        => await server.Get<DocumentDatabase>().SaveAsync("CategorizationDocument", id, "{}", default);

    [Fact]
    public async Task Key_hash_is_null_without_a_licence_and_without_documents()
    {
        using var server = new TestServer();
        await SaveDocumentAsync(server, "d1");
        // With no licence update there is no hash, even when a document is stored.
        Assert.Null(await server.Get<IWebCatApiKeyProvider>().GetApiKeyHashAsync());

        using var trialOnly = new TestServer();
        await trialOnly.Get<LicenseSettingsUpdater>().UpdateLicenseAsync(LicenseKey.Empty);
        // With a trial licence but no documents, there is still no hash.
        Assert.Null(await trialOnly.Get<IWebCatApiKeyProvider>().GetApiKeyHashAsync());
    }

    [Fact]
    public async Task Trial_key_hash_is_the_signed_day_of_the_oldest_document_and_stays()
    {
        var time = new SetTime();
        using var server = new TestServer(services => services.AddSingleton<TimeProvider>(time));
        await server.Get<LicenseSettingsUpdater>().UpdateLicenseAsync(LicenseKey.Empty);
        await SaveDocumentAsync(server, "d1");
        // d1 is saved on 10 March, d2 on 7 March and d3 on 12 March. The oldest is d2, so the
        // first part decodes to the day number of 7 March 2026.
        time.Now = time.Now.AddDays(-3);
        await SaveDocumentAsync(server, "d2");
        time.Now = time.Now.AddDays(5);
        await SaveDocumentAsync(server, "d3");

        var provider = server.Get<IWebCatApiKeyProvider>();
        var hash = await provider.GetApiKeyHashAsync();
        var parts = hash.Split('.');
        Assert.Equal(new DateOnly(2026, 3, 7).DayNumber, BitConverter.ToInt32(Convert.FromBase64String(parts[0])));
        // The second part is a 32-byte signature.
        Assert.Equal(32, Convert.FromBase64String(parts[1]).Length);

        // d4 is a year older than every other document, yet the hash stays the same: the first
        // value computed is kept.
        time.Now = time.Now.AddYears(-1);
        await SaveDocumentAsync(server, "d4");
        Assert.Equal(hash, await provider.GetApiKeyHashAsync());
    }

    [Fact]
    public async Task Cloud_key_comes_from_the_settings_and_follows_a_committed_change()
    {
        using var server = new TestServer(("GlobalAppSettings:automaticCategoryAssignment:apiKey", "first"));
        var provider = server.Get<CloudWebCatApiKeyProvider>();
        Assert.Equal("first", await provider.GetApiKeyHashAsync());

        using (var updater = await server.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("automaticCategoryAssignment", new { apiKey = "second" });
            // Until CommitAsync runs, the provider still returns the old key.
            Assert.Equal("first", await provider.GetApiKeyHashAsync());
            await updater.CommitAsync();
        }
        Assert.Equal("second", await provider.GetApiKeyHashAsync());
    }

    [Fact]
    public void Data_moving_resources_copy_their_fields()
    {
        var time = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        var screenshots = ScreenshotDocumentsResource.Create("oidc-user", "env", time, 9);
        Assert.Equal(("oidc-user", "env", time, 9L), (screenshots.OpenIdConnectUserId, screenshots.EnvironmentId, screenshots.ScreenshotTime, screenshots.Sequence));

        var report = SharedReportResource.Create(new SharedReport { Id = 3, Hash = "h", Name = "Report", TagCombinations = ["a, b"], BillableFilterType = 2 });
        // A tag combination holding a comma stays a single string.
        Assert.Equal((3, "h", "Report", "a, b", 2), (report.Id, report.Hash, report.Name, report.TagCombinations.Single(), report.BillableFilterType));
    }
}
