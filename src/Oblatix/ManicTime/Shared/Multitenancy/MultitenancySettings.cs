using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
    int DefaultTenantId { get; }
}

/// <summary>
/// Read from the global settings: multitenancy.enabled and multitenancy.defaultTenantId.
/// </summary>
public class MultitenancySettings(GlobalAppSettings globalAppSettings) : IMultitenancySettings
{
    /// <summary>
    /// Both read a fresh global-scope snapshot on every access, so changes show without a restart.
    /// </summary>
    public bool Enabled => globalAppSettings.GetSnapshotForGlobalScope().MultitenancyEnabled();

    public int DefaultTenantId => globalAppSettings.GetSnapshotForGlobalScope().Get<int>("multitenancy.defaultTenantId");
}
