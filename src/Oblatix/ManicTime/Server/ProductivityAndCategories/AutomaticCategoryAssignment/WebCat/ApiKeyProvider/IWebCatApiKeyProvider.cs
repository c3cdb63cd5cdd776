namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

/// <summary>
/// The key automatic category assignment calls the categorization service with; null when there is none.
/// </summary>
public interface IWebCatApiKeyProvider
{
    Task<string> GetApiKeyHashAsync();
}
