using System;
using System.Collections.Generic;
using System.Linq;

namespace BrinoRex.WelroTor.Engine.Scheduling;

/// <summary>
/// Evaluates a step's dynamically discovered runner resource requirements against a runner's
/// reported capabilities. The requirement vocabulary matches the runner capability vocabulary
/// (<see cref="DotNetWorkerRuntime.ReadCapabilities"/>), e.g. <c>[{"key":"dotnet.sdk.version",
/// "op":"versionAtLeast","value":"10.0"}]</c>.
/// </summary>
/// <remarks>
/// Capability values may be multi-valued, separated by semicolons or commas (e.g.
/// <c>dotnet.sdk.versions</c>). Empty requirements means no constraint: every runner matches.
/// Unknown operators never match.
/// </remarks>
public static class RunnerCapabilityMatcher
{
    private static readonly char[] MultiValueSeparators = { ';', ',' };

    /// <summary>
    /// Whether <paramref name="capabilities"/> satisfies every requirement in
    /// <paramref name="requirementsJson"/>. An empty requirements document matches any runner;
    /// malformed requirements match nothing.
    /// </summary>
    public static bool Matches(string requirementsJson, IReadOnlyDictionary<string, string> capabilities)
    {
        IReadOnlyList<RequirementDefinition> requirements;
        try
        {
            requirements = JobGraphJson.ParseRequirements(requirementsJson);
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }

        foreach (RequirementDefinition requirement in requirements)
        {
            // Telemetry-backed keys are left to RunnerResourceRequirementMatcher, so a capability
            // dictionary that lacks them does not fail the match here.
            if (RunnerResourceRequirementMatcher.IsResourceRequirement(requirement.Key))
            {
                continue;
            }

            if (!MatchesOne(requirement, capabilities))
            {
                return false;
            }
        }

        return true;
    }

    private static bool MatchesOne(RequirementDefinition requirement, IReadOnlyDictionary<string, string> capabilities)
    {
        if (string.IsNullOrWhiteSpace(requirement.Key))
        {
            return false;
        }

        // A missing key leaves actual empty. "notequals" therefore treats an absent capability as
        // not equal, and every other operator needs it present.
        bool present = capabilities.TryGetValue(requirement.Key.Trim(), out string? actual);
        actual ??= string.Empty;

        // A null or unrecognised op falls through to the default arm and never matches.
        return requirement.Op?.Trim().ToLowerInvariant() switch
        {
            "exists" => present,
            "equals" => present && string.Equals(actual.Trim(), requirement.Value?.Trim(), StringComparison.OrdinalIgnoreCase),
            "notequals" => !present || !string.Equals(actual.Trim(), requirement.Value?.Trim(), StringComparison.OrdinalIgnoreCase),
            "contains" => present && actual.Contains(requirement.Value?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase),
            "versionatleast" => present && AnyVersionAtLeast(actual, requirement.Value),
            _ => false,
        };
    }

    /// <summary>
    /// Multi-valued capabilities: true when at least one value (split on ';' or ',') is a
    /// dot-separated numeric version that is at least <paramref name="required"/>.
    /// </summary>
    private static bool AnyVersionAtLeast(string capability, string? required)
    {
        if (string.IsNullOrWhiteSpace(required))
        {
            return false;
        }

        List<long> requiredParts = ParseVersionParts(required);
        if (requiredParts.Count == 0)
        {
            return false;
        }

        // Each entry is compared on its own: "8.0.400;10.0.100" against "10.0" matches on the
        // second entry.
        foreach (string value in capability.Split(MultiValueSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            List<long> parts = ParseVersionParts(value);
            if (parts.Count > 0 && CompareVersions(parts, requiredParts) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Leading dot-separated numeric components; non-numeric suffixes are ignored.</summary>
    private static List<long> ParseVersionParts(string version)
    {
        List<long> parts = new();
        foreach (string component in version.Trim().Split('.'))
        {
            char[] digits = component.TakeWhile(char.IsDigit).ToArray();
            if (digits.Length == 0)
            {
                // A component with no leading digit ends parsing. "v10" yields no parts and never
                // matches, and "10.x" yields [10].
                break;
            }

            parts.Add(long.Parse(new string(digits)));
            if (digits.Length != component.Length)
            {
                break; // "10rc1" -> 10; stop at the pre-release suffix.
            }
        }

        return parts;
    }

    private static int CompareVersions(List<long> left, List<long> right)
    {
        // Missing components count as zero, so "10" equals "10.0.0". [10,0,100] against [10,0]
        // compares 100 with 0 at index 2 and is greater.
        for (int i = 0; i < Math.Max(left.Count, right.Count); i++)
        {
            long a = i < left.Count ? left[i] : 0;
            long b = i < right.Count ? right[i] : 0;
            if (a != b)
            {
                return a.CompareTo(b);
            }
        }

        return 0;
    }
}
