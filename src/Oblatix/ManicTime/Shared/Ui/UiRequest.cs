using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Oblatix.ManicTime.Shared.Ui;

public enum UiRequestAccess
{
    /// <summary>
    /// The request runs without sign-in.
    /// </summary>
    Anonymous,
    SignedIn,
}

/// <summary>
/// Marks a type as a UI request, found by its type name.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class UiRequestAttribute : Attribute
{
    public UiRequestAccess Access { get; set; }
}

public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };

    public static readonly JsonSerializerOptions DefaultNotIndented = new(Default) { WriteIndented = false };
}
