using BrinoRex.WelroTor.Application;

namespace BrinoRex.WelroTor.Engine.Secrets;

/// <summary>
/// Loads an environment's secrets, decrypts them through <see cref="ISecretCipher"/> and registers
/// each value with the masker of the run that reads them.
/// </summary>
public sealed class EnvironmentSecretResolver
{
    private readonly IEnvironmentSecretRepository _secrets;
    private readonly ISecretCipher _cipher;

    public EnvironmentSecretResolver(IEnvironmentSecretRepository secrets, ISecretCipher cipher)
    {
        _secrets = secrets;
        _cipher = cipher;
    }

    /// <summary>
    /// Decrypts the environment's secrets, or only those named in <paramref name="neededSecrets"/>
    /// when it is given (names ignore case). The result is keyed ignoring case.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> LoadAsync(
        Guid environmentId, SecretLogMasker masker, IReadOnlySet<string>? neededSecrets, CancellationToken ct = default)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var secret in await _secrets.GetByEnvironmentAsync(environmentId, ct))
        {
            if (neededSecrets is not null && !neededSecrets.Contains(secret.Name))
                continue;
            var value = _cipher.Unprotect(secret.CipherText);
            masker.Add(value);
            values[secret.Name] = value;
        }
        return values;
    }

    /// <summary>The names referenced as {{Environment.Secrets.X}} in the given texts, ignoring case.</summary>
    public static IReadOnlySet<string> ExtractReferencedNames(IEnumerable<string?> texts)
        => texts.Where(text => !string.IsNullOrEmpty(text))
            .SelectMany(text => TriggerParamContract.SecretNames(text!))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    public static bool ContainsSecretPlaceholders(string? text)
        => !string.IsNullOrEmpty(text) && TriggerParamContract.SecretNames(text).Any();
}
