namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// The values of one timeline entity by field name.
/// </summary>
public record EntityValues(IReadOnlyDictionary<string, object> Values)
{
    /// <summary>
    /// Null values are left out; of two values with one name the later one stays.
    /// </summary>
    public static EntityValues CreateNonNullValues(IEnumerable<KeyValuePair<string, object>> values)
    {
        var nonNull = new Dictionary<string, object>();
        foreach (var (key, value) in values.Where(a => a.Value != null))
            nonNull[key] = value;
        return new EntityValues(nonNull);
    }
}

/// <summary>
/// A change of the change log, naming the entity it made.
/// </summary>
public record Change(string EntityId);
