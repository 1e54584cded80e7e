using BrinoRex.WelroTor.Application;

namespace BrinoRex.WelroTor.Engine.ArtifactStorage;

/// <summary>
/// Walks a job's SourceJobExecutionId chain to infer the originating DeploymentExecution id.
/// </summary>
public sealed class ArtifactChainResolver
{
    private readonly IDeploymentJobExecutionRepository _jobExecutions;

    public ArtifactChainResolver(IDeploymentJobExecutionRepository jobExecutions)
    {
        _jobExecutions = jobExecutions;
    }

    /// <summary>
    /// Resolve the execution that owns the artifact chain by walking
    /// <c>SourceJobExecutionId</c> links. Returns <paramref name="executionId"/> when no job
    /// with <paramref name="jobKey"/> is found (defensive default).
    /// </summary>
    public async Task<Guid> ResolveExecutionForJobAsync(Guid executionId, string jobKey, CancellationToken ct = default)
    {
        var jobs = await _jobExecutions.GetByExecutionAsync(executionId, ct);
        // JobKey matches ordinally and case-sensitively, and the first matching job is used.
        var job = jobs.FirstOrDefault(j => string.Equals(j.JobKey, jobKey, StringComparison.Ordinal));
        if (job is null)
            return executionId;

        var hops = 0;
        // Follows at most 8 links, which bounds cyclic chains. A missing source ends the walk at
        // the last job found.
        while (job!.SourceJobExecutionId is { } sourceId && hops++ < 8)
        {
            var next = await _jobExecutions.GetByIdAsync(sourceId, ct);
            if (next is null)
                break;
            job = next;
        }

        // This can differ from executionId when the chain leads into another run.
        return job!.DeploymentExecutionId;
    }
}
