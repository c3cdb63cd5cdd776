using Newtonsoft.Json;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.ClientSettings;

/// <summary>
/// Settings handed to the clients; Global is the JSON text of the global entries.
/// </summary>
public record ClientSettings(string Global)
{
    public ClientSettingsGlobalDto DeserializeGlobal()
        => Global == null ? null : JsonConvert.DeserializeObject<ClientSettingsGlobalDto>(Global);
}
