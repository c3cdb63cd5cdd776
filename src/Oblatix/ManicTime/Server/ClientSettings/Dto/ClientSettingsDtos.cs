using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsGlobalDto
{
    public ClientSettingsLicensingDto Licensing { get; set; }
}

public class ClientSettingsLicensingDto
{
    public string License { get; set; }

    /// <summary>
    /// "forbid": a client may not override the entry.
    /// </summary>
    public string _override { get; set; }
}

/// <summary>
/// JSON settings text changed entry by entry.
/// </summary>
public class DynamicSettings(string json)
{
    private readonly JObject _values = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json);

    public DynamicSettings Update(string key, object value)
    {
        _values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        return this;
    }

    public string Serialize() => _values.ToString(Newtonsoft.Json.Formatting.None);
}

public static class ClientSettingsExtensions
{
    private const string RootKey = "clientSettings";

    public static ClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<ClientSettings>(RootKey) ?? new ClientSettings((string)null);

    public static void SetClientSettings(this GlobalAppSettings.Updater updater, ClientSettings clientSettings)
        => updater.Set(RootKey, clientSettings);
}

public static class DeploymentFileProcessor
{
    /// <summary>
    /// Entries written into the client settings are forbidden to be overridden by clients.
    /// </summary>
    public static void Process(ClientSettingsLicensingDto dto) => dto._override ??= "forbid";

    /// <summary>
    /// For the admin page the server password is left out; otherwise the content keeps the
    /// password the clients use.
    /// </summary>
    public static void Process(DeploymentFileDto content, bool forAdminPage)
    {
        if (forAdminPage && content?.Server != null)
            content.Server.Password = null;
    }
}

/// <summary>
/// The tracker settings file handed to clients.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto Server { get; set; }

    /// <summary>
    /// "forbid": a client may not override the settings of the file.
    /// </summary>
    public string _override { get; set; }
}

public class ClientSettingsServerDto
{
    public string Url { get; set; }
    public string Password { get; set; }
}

public static class DeploymentContentExtensions
{
    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<DeploymentFileDto>("deploymentContent");
}

/// <summary>
/// Whether a client can sign in with a user: LockRequired is a local account that still waits for activation.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum ClientValidStatus
{
    Invalid,
    Valid,
    LockRequired,
}
