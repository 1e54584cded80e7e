using System.Text.Json;
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.Scheduling;

/// <summary>One runner requirement, e.g. <c>{"key":"dotnet.sdk.version","op":"versionAtLeast","value":"10.0"}</c>.</summary>
public sealed record RequirementDefinition(string Key, string? Op, string? Value);

/// <summary>An artifact a job takes from another job; an empty name or "*" takes them all.</summary>
public sealed record ArtifactInputDefinition(string FromJob, string? Name);

/// <summary>A job as the graph validator sees it.</summary>
public sealed record GraphJobDefinition(
    string Key,
    IReadOnlyList<string> DependsOn,
    IReadOnlyList<string> PreferredLabels,
    IReadOnlyList<string> ArtifactInputJobs,
    string? RequirementsJson,
    int? Priority);

/// <summary>
/// Reads the JSON columns of a job: dependencies and preferred labels are arrays of strings,
/// requirements and artifact inputs arrays of objects. Null or blank JSON is an empty list;
/// malformed JSON throws <see cref="JsonException"/>.
/// </summary>
public static class JobGraphJson
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static IReadOnlyList<string> ParseDependsOn(string? json) => Parse<string>(json);

    public static IReadOnlyList<string> ParsePreferredLabels(string? json) => Parse<string>(json);

    public static IReadOnlyList<RequirementDefinition> ParseRequirements(string? json) => Parse<RequirementDefinition>(json);

    public static IReadOnlyList<ArtifactInputDefinition> ParseArtifactInputs(string? json) => Parse<ArtifactInputDefinition>(json);

    private static IReadOnlyList<T> Parse<T>(string? json)
        => string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<T>>(json, JsonOptions) ?? [];
}

public static class JobGraphOps
{
    /// <summary>
    /// Skips every Pending job with a dependency that failed, was aborted, cancelled or skipped,
    /// repeating until the graph settles, so a skip reaches the dependants of dependants. Returns
    /// the jobs it skipped, changed in place.
    /// </summary>
    public static IReadOnlyList<DeploymentJobExecution> PropagateSkips(IReadOnlyList<DeploymentJobExecution> jobs, DateTimeOffset now)
    {
        var byKey = jobs.ToDictionary(job => job.JobKey, StringComparer.OrdinalIgnoreCase);
        var skipped = new List<DeploymentJobExecution>();
        bool changed;
        do
        {
            changed = false;
            foreach (var job in jobs.Where(job => job.Status == JobExecutionStatus.Pending))
            {
                var blocked = JobGraphJson.ParseDependsOn(job.DependsOnJson).Any(key =>
                    byKey.TryGetValue(key, out var dependency) && dependency.Status is JobExecutionStatus.Failed
                        or JobExecutionStatus.Aborted or JobExecutionStatus.Cancelled or JobExecutionStatus.Skipped);
                if (!blocked) continue;
                job.Status = JobExecutionStatus.Skipped;
                job.FinishedAt = now;
                skipped.Add(job);
                changed = true;
            }
        } while (changed);
        return skipped;
    }

    /// <summary>True when every dependency of the job is a job of the graph that succeeded.</summary>
    public static bool DependenciesSucceeded(DeploymentJobExecution job, IReadOnlyList<DeploymentJobExecution> jobs)
        => JobGraphJson.ParseDependsOn(job.DependsOnJson).All(key => jobs.Any(other =>
            string.Equals(other.JobKey, key, StringComparison.OrdinalIgnoreCase) && other.Status == JobExecutionStatus.Succeeded));
}

public static class JobGraphStatusEvaluator
{
    /// <summary>
    /// Once every job is terminal: Failed when one failed or was aborted, else Cancelled when one was
    /// cancelled, else Skipped when all were skipped, else Succeeded. Before that: Running while a job
    /// runs, Waiting while a job waits for approval, Running when some job has finished, else Pending.
    /// </summary>
    public static DeploymentStatus Evaluate(IReadOnlyList<DeploymentJobExecution> jobs)
    {
        var statuses = jobs.Select(job => job.Status).ToList();
        var finished = statuses.Count(status => status is JobExecutionStatus.Succeeded or JobExecutionStatus.Failed
            or JobExecutionStatus.Aborted or JobExecutionStatus.Cancelled or JobExecutionStatus.Skipped);
        if (finished == statuses.Count)
        {
            if (statuses.Any(status => status is JobExecutionStatus.Failed or JobExecutionStatus.Aborted)) return DeploymentStatus.Failed;
            if (statuses.Contains(JobExecutionStatus.Cancelled)) return DeploymentStatus.Cancelled;
            return statuses.All(status => status == JobExecutionStatus.Skipped) ? DeploymentStatus.Skipped : DeploymentStatus.Succeeded;
        }

        if (statuses.Contains(JobExecutionStatus.Running)) return DeploymentStatus.Running;
        if (statuses.Contains(JobExecutionStatus.Waiting)) return DeploymentStatus.Waiting;
        return finished > 0 ? DeploymentStatus.Running : DeploymentStatus.Pending;
    }
}

public static class PipelineGraphValidator
{
    /// <summary>
    /// Finds a dependency cycle by depth-first search. The cycle is returned as the keys along it,
    /// starting and ending with the same key, e.g. a -> b -> a. Dependencies on unknown keys are
    /// not followed.
    /// </summary>
    public static bool TryFindCycle(IReadOnlyList<GraphJobDefinition> jobs, out IReadOnlyList<string> cycle)
    {
        var byKey = jobs.GroupBy(job => job.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var path = new List<string>();

        foreach (var job in jobs)
        {
            if (Visit(job.Key) is { } found)
            {
                cycle = found;
                return true;
            }
        }

        cycle = [];
        return false;

        IReadOnlyList<string>? Visit(string key)
        {
            var onPath = path.FindIndex(item => string.Equals(item, key, StringComparison.OrdinalIgnoreCase));
            if (onPath >= 0) return [.. path[onPath..], key];
            if (!done.Add(key) || !byKey.TryGetValue(key, out var job)) return null;
            path.Add(key);
            foreach (var dependency in job.DependsOn)
            {
                if (Visit(dependency) is { } found) return found;
            }
            path.RemoveAt(path.Count - 1);
            return null;
        }
    }
}
