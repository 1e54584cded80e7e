using System.Diagnostics.CodeAnalysis;

namespace BrinoRex.WelroTor.Engine.Secrets;

/// <summary>
/// Replaces every registered secret value in text bound for a log, an error or a stored job row.
/// Longer values are masked first, so a secret that contains another is masked whole.
/// </summary>
public sealed class SecretLogMasker
{
    private const string Replacement = "***";

    private readonly object _gate = new();
    private readonly List<string> _values = [];

    public SecretLogMasker(IReadOnlyDictionary<string, string>? secrets = null)
    {
        foreach (var value in secrets?.Values ?? [])
            Add(value);
    }

    /// <summary>Registers a value; empty values are ignored.</summary>
    public void Add(string? value)
    {
        if (string.IsNullOrEmpty(value)) return;
        lock (_gate)
        {
            if (_values.Contains(value)) return;
            _values.Add(value);
            _values.Sort((a, b) => b.Length.CompareTo(a.Length));
        }
    }

    [return: NotNullIfNotNull(nameof(text))]
    public string? Mask(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        lock (_gate)
        {
            foreach (var value in _values)
                text = text.Replace(value, Replacement, StringComparison.Ordinal);
        }
        return text;
    }
}
