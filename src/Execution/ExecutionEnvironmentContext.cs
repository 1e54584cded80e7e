using System.Text.Encodings.Web;
using System.Text.Json;
using BrinoRex.WelroTor.Engine.Secrets;
using Microsoft.Extensions.Logging;

namespace BrinoRex.WelroTor.Engine.Execution;

/// <summary>
/// The environment settings, decrypted secrets and trigger values one run sees, and the masker
/// that hides the secrets from its logs.
/// </summary>
public sealed class ExecutionEnvironmentContext
{
    private readonly IReadOnlyDictionary<string, JsonElement>? _settings;
    private readonly IReadOnlyDictionary<string, string>? _triggerValues;
    private readonly ILogger _logger;

    public ExecutionEnvironmentContext(
        IReadOnlyDictionary<string, JsonElement>? settings,
        IReadOnlyDictionary<string, string>? secretValues,
        IReadOnlyDictionary<string, string>? triggerValues,
        SecretLogMasker masker,
        EnvironmentSecretResolver? secretResolver,
        ILogger logger)
    {
        _settings = settings;
        SecretValues = secretValues;
        _triggerValues = triggerValues;
        Masker = masker;
        _logger = logger;
    }

    /// <summary>The decrypted secrets by name (ignoring case); null when none were loaded.</summary>
    public IReadOnlyDictionary<string, string>? SecretValues { get; }

    public SecretLogMasker Masker { get; }

    /// <summary>
    /// Replaces the settings, secret and trigger placeholders of a JSON text. Values are JSON
    /// string-escaped, since the placeholders stand inside JSON strings; a settings value that is not
    /// a JSON string is written as its JSON text. Unknown names stay as written, which is how the
    /// handlers tell an unset value.
    /// </summary>
    public string Resolve(string? json)
    {
        if (string.IsNullOrEmpty(json)) return json ?? string.Empty;
        return TriggerParamContract.ResolvePlaceholders(
            json,
            name => _settings is not null && _settings.TryGetValue(name, out var value)
                ? Escape(value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText())
                : null,
            name =>
            {
                if (SecretValues is not null && SecretValues.TryGetValue(name, out var secret)) return Escape(secret);
                _logger.LogDebug("Secret '{SecretName}' is referenced but was not loaded for this run", name);
                return null;
            },
            name => _triggerValues is not null && _triggerValues.TryGetValue(name, out var value) ? Escape(value) : null);
    }

    private static string Escape(string value)
        => JsonEncodedText.Encode(value, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).Value;
}
