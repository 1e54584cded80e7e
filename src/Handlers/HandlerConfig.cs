using System.Text.Json;

namespace BrinoRex.WelroTor.Engine.Handlers;

internal static class HandlerConfig
{
    /// <summary>camelCase keys, matched ignoring case; numbers may also be given as strings.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal static T Parse<T>(string? json, string type)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new InvalidOperationException($"{type} requires handler config JSON.");
        try
        {
            return JsonSerializer.Deserialize<T>(json, JsonOptions)
                   ?? throw new InvalidOperationException($"{type} requires handler config JSON.");
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"Invalid JSON config for {type}: {ex.Message}", ex);
        }
    }

    /// <summary>A value still holding a {{...}} placeholder was never resolved and counts as unset, as does a blank one.</summary>
    internal static string? Value(string? value)
        => string.IsNullOrWhiteSpace(value) || value.Contains("{{", StringComparison.Ordinal) ? null : value.Trim();
}
