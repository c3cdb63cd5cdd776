using System.Reactive.Subjects;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// One settings scope: the global scope, or the settings of one user.
/// </summary>
public record SettingsScope(string Type, string Id)
{
    public static readonly SettingsScope Global = new("Global", "");
}

public static class SettingsScopes
{
    public static SettingsScope User(int userId) => new("User", userId.ToString());
}

public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// Reads the value under a dotted path such as "screenshots.keepDays"; a missing path gives default.
    /// </summary>
    T Get<T>(string path);
}

/// <summary>
/// Settings kept in memory by scope. Snapshots are copies; an updater changes nothing until it is
/// committed, and subscribers are told after each commit.
/// </summary>
public class GlobalAppSettings
{
    private readonly Dictionary<SettingsScope, JObject> _scopes = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly Subject<IGlobalAppSettingsSnapshot> _changes = new();

    public GlobalAppSettings(IConfiguration configuration)
    {
        _scopes[SettingsScope.Global] = (JObject)ToJson(configuration.GetSection("GlobalAppSettings"));
    }

    public bool MtServerStdLimits => GetSnapshotForGlobalScope().Get<bool>("mtServerStdLimits");

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => GetSnapshot(null, false);

    /// <summary>
    /// The global scope, then the current user context's scope (unless left out), then the given
    /// scopes; a later scope overrides an earlier one.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(IEnumerable<SettingsScope> scopes = null, bool includeContextScope = true)
    {
        lock (_scopes)
        {
            var merged = new JObject();
            foreach (var scope in ScopesFor(scopes, includeContextScope).Prepend(SettingsScope.Global))
            {
                if (_scopes.TryGetValue(scope, out var values))
                    merged.Merge(values, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            }
            return new Snapshot(merged);
        }
    }

    public Task<Updater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default)
        => GetUpdaterAsync(new[] { SettingsScope.Global }, null, cancellationToken);

    /// <summary>
    /// An updater for the current user context's scope, or for the global scope outside one.
    /// </summary>
    public Task<Updater> GetUpdaterAsync(CancellationToken cancellationToken = default)
        => GetUpdaterAsync(ScopesFor(null, true).DefaultIfEmpty(SettingsScope.Global).Take(1).ToArray(), null, cancellationToken);

    /// <summary>
    /// An updater of the first given scope. Only one updater is open at a time; the wait ends after
    /// lockTimeout when one is given.
    /// </summary>
    public async Task<Updater> GetUpdaterAsync(SettingsScope[] scopes, TimeSpan? lockTimeout, CancellationToken cancellationToken = default)
    {
        if (!await _writeLock.WaitAsync(lockTimeout ?? Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false))
            throw new TimeoutException("Settings are being updated elsewhere.");
        lock (_scopes)
            return new Updater(this, scopes[0], (JObject)(_scopes.GetValueOrDefault(scopes[0])?.DeepClone() ?? new JObject()));
    }

    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChanged) => _changes.Subscribe(onChanged);

    private static IEnumerable<SettingsScope> ScopesFor(IEnumerable<SettingsScope> scopes, bool includeContextScope)
    {
        var contextScope = includeContextScope ? UserContextAccessor.Current?.SettingsScope : null;
        return (contextScope == null ? Enumerable.Empty<SettingsScope>() : new[] { contextScope })
            .Concat(scopes ?? Enumerable.Empty<SettingsScope>());
    }

    private static JToken ToJson(IConfigurationSection section)
    {
        var children = section.GetChildren().ToArray();
        if (children.Length == 0)
            return section.Value == null ? JValue.CreateNull() : bool.TryParse(section.Value, out var flag) ? new JValue(flag)
                : long.TryParse(section.Value, out var number) ? new JValue(number) : new JValue(section.Value);
        return new JObject(children.Select(child => new JProperty(child.Key, ToJson(child))));
    }

    private class Snapshot(JObject values) : IGlobalAppSettingsSnapshot
    {
        public T Get<T>(string path)
        {
            var token = values.SelectToken(path);
            return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
        }
    }

    /// <summary>
    /// Changes one scope's copy; CommitAsync stores it. Disposing releases the scope.
    /// </summary>
    public class Updater : IGlobalAppSettingsSnapshot, IDisposable
    {
        private readonly GlobalAppSettings _owner;
        private readonly SettingsScope _scope;
        private readonly JObject _values;
        private bool _disposed;

        internal Updater(GlobalAppSettings owner, SettingsScope scope, JObject values)
        {
            _owner = owner;
            _scope = scope;
            _values = values;
        }

        public T Get<T>(string path) => new Snapshot(_values).Get<T>(path);

        public void Set(string rootKey, object value) => _values[rootKey] = value == null ? JValue.CreateNull() : JToken.FromObject(value);

        public IEnumerable<string> GetAllRootKeys() => _values.Properties().Select(a => a.Name).ToArray();

        public void Delete(string rootKey) => _values.Remove(rootKey);

        public Task CommitAsync(CancellationToken cancellationToken = default)
        {
            lock (_owner._scopes)
                _owner._scopes[_scope] = (JObject)_values.DeepClone();
            _owner._changes.OnNext(_owner.GetSnapshot(null, false));
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _owner._writeLock.Release();
        }
    }
}
