namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    public static bool EqualsIgnoringCase(this string value, string other)
        => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the first character changes: "URLPath" becomes "uRLPath"; null and "" come back as they
    /// are.
    /// </summary>
    public static string ToCamelCase(this string value)
        => string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value[1..];

    public static string ToPascalCase(this string value)
        => string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];
}

public static class ListExtensions
{
    /// <summary>
    /// Each item removes only its first equal element; items not found are skipped.
    /// </summary>
    public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
    {
        foreach (var item in items)
            list.Remove(item);
    }
}
