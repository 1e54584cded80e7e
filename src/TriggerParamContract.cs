using System.Text.RegularExpressions;

namespace BrinoRex.WelroTor.Engine;

public static partial class TriggerParamContract
{
    /// <summary>
    /// Replaces the {{Environment.Settings.X}}, then {{Environment.Secrets.X}}, then {{Trigger.X}}
    /// placeholders whose name the matching lookup knows. A placeholder the lookup returns null for
    /// stays as written. Trigger values go last, so a value taken from a trigger cannot bring in a
    /// placeholder of its own.
    /// </summary>
    internal static string ResolvePlaceholders(
        string text, Func<string, string?> setting, Func<string, string?> secret, Func<string, string?> trigger)
    {
        text = Replace(EnvironmentSettingPattern, text, setting);
        text = Replace(EnvironmentSecretPattern, text, secret);
        return Replace(TriggerTokenPattern, text, trigger);
    }

    /// <summary>The names of the {{Environment.Secrets.X}} placeholders in the text.</summary>
    internal static IEnumerable<string> SecretNames(string text)
        => EnvironmentSecretPattern.Matches(text).Select(match => match.Groups[1].Value);

    private static string Replace(Regex pattern, string text, Func<string, string?> lookup)
        => pattern.Replace(text, match => lookup(match.Groups[1].Value) ?? match.Value);
}
