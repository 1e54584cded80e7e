using System;
using System.Collections.Generic;
using System.Text.Json;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.Scheduling;

/// <summary>
/// Evaluates requirements backed by latest runner performance telemetry. Unlike static runner
/// capabilities, these values change while a runner stays online, so the database repository
/// re-checks them before creating a lease. That keeps two jobs from claiming the same runner when
/// its heartbeat states that one CPU/memory/disk slot only has capacity for one of them.
/// </summary>
public static class RunnerResourceRequirementMatcher
{
    public const string CpuCountKey = "runner.cpu-count";
    public const string AvailableMemoryMiBKey = "runner.available-memory-mib";
    public const string DiskFreeMiBKey = "runner.disk-free-mib";

    /// <summary>
    /// Whether a fresh performance snapshot satisfies every resource requirement. Requirements
    /// without a known resource key are deliberately left to <see cref="RunnerCapabilityMatcher"/>.
    /// A missing, malformed, unknown, or stale snapshot fails closed.
    /// </summary>
    public static bool Matches(string requirementsJson, RunnerPerformanceSnapshot? performance, DateTimeOffset now)
    {
        IReadOnlyList<RequirementDefinition> requirements;
        try
        {
            requirements = JobGraphJson.ParseRequirements(requirementsJson);
        }
        catch (JsonException)
        {
            return false;
        }

        foreach (RequirementDefinition requirement in requirements)
        {
            // Non-resource keys pass here because RunnerCapabilityMatcher evaluates them; both
            // matchers must agree for a runner to qualify.
            if (IsResourceRequirement(requirement.Key) && !MatchesOne(requirement, performance, now))
            {
                return false;
            }
        }

        return true;
    }

    private static bool MatchesOne(RequirementDefinition requirement, RunnerPerformanceSnapshot? performance, DateTimeOffset now)
    {
        // The snapshot is only checked when a resource requirement exists, so a null snapshot
        // still matches requirements without one. An age equal to Runner.OnlineWindow already
        // counts as stale.
        if (performance is null || now - performance.CollectedAt >= Runner.OnlineWindow)
        {
            return false;
        }

        if (!TryGetValue(requirement.Key, performance, out long actual))
        {
            return false;
        }

        // "versionatleast" is reused as a numeric at-least test. "contains" and unknown ops fail.
        return requirement.Op?.Trim().ToLowerInvariant() switch
        {
            "exists" => true,
            "equals" => TryReadRequiredValue(requirement.Value, out long expected) && actual == expected,
            "notequals" => TryReadRequiredValue(requirement.Value, out long other) && actual != other,
            "versionatleast" => TryReadRequiredValue(requirement.Value, out long required) && actual >= required,
            _ => false,
        };
    }

    internal static bool IsResourceRequirement(string key) =>
        string.Equals(key, CpuCountKey, StringComparison.OrdinalIgnoreCase)
        || string.Equals(key, AvailableMemoryMiBKey, StringComparison.OrdinalIgnoreCase)
        || string.Equals(key, DiskFreeMiBKey, StringComparison.OrdinalIgnoreCase);

    private static bool TryGetValue(string key, RunnerPerformanceSnapshot performance, out long value)
    {
        if (string.Equals(key, CpuCountKey, StringComparison.OrdinalIgnoreCase))
        {
            value = performance.ProcessorCount;
            // A negative reading is treated as unknown, and the requirement fails.
            return value >= 0;
        }

        if (string.Equals(key, AvailableMemoryMiBKey, StringComparison.OrdinalIgnoreCase))
        {
            value = ToMiB(performance.AvailableMemoryBytes);
            return value >= 0;
        }

        if (string.Equals(key, DiskFreeMiBKey, StringComparison.OrdinalIgnoreCase))
        {
            value = ToMiB(performance.DiskFreeBytes);
            return value >= 0;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, whitespace and group separators: "2048" parses, " 2048" and
    /// "+2048" fail.
    /// </summary>
    private static bool TryReadRequiredValue(string? value, out long result) =>
        long.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out result) && result >= 0;

    /// <summary>
    /// Integer division rounds down: 1,572,864 bytes (1.5 MiB) gives 1, so a requirement of 2
    /// fails. Negative input gives -1, which TryGetValue rejects.
    /// </summary>
    private static long ToMiB(long bytes) => bytes >= 0 ? bytes / (1024 * 1024) : -1;
}
