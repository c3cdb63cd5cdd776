using System.Reflection;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// Finds a UI request type by its name among the loaded assemblies' types marked [UiRequest].
/// </summary>
public class RequestTypeCache
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Type> _types = new();

    public Type GetType(string requestName)
        => _types.GetOrAdd(requestName, name => AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(a => a.GetExportedTypes())
            .FirstOrDefault(a => a.Name == name && a.GetCustomAttribute<UiRequestAttribute>(false) != null));
}
