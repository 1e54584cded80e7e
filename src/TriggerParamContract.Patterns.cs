/*
 * Holds three case-insensitive patterns for {{Trigger.x}}, {{Environment.Settings.x}} and
 * {{Environment.Secrets.x}} placeholders. Each captures in group 1 the name up to the first
 * closing brace, so a captured name is never empty and may contain dots.
 */
using System.Text.RegularExpressions;

namespace BrinoRex.WelroTor.Engine;

public static partial class TriggerParamContract
{
    private static readonly Regex TriggerTokenPattern = TriggerRegex();
    private static readonly Regex EnvironmentSettingPattern = EnvironmentSettingRegex();
    private static readonly Regex EnvironmentSecretPattern = EnvironmentSecretRegex();

    [GeneratedRegex(@"\{\{Trigger\.([^}]+)\}\}", RegexOptions.IgnoreCase)]
    private static partial Regex TriggerRegex();

    [GeneratedRegex(@"\{\{Environment\.Settings\.([^}]+)\}\}", RegexOptions.IgnoreCase)]
    private static partial Regex EnvironmentSettingRegex();

    [GeneratedRegex(@"\{\{Environment\.Secrets\.([^}]+)\}\}", RegexOptions.IgnoreCase)]
    private static partial Regex EnvironmentSecretRegex();
}
