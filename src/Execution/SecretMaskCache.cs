using Microsoft.Extensions.DependencyInjection;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Scheduling;
using BrinoRex.WelroTor.Engine.Secrets;
using System.Collections.Concurrent;

namespace BrinoRex.WelroTor.Engine.Execution;

/// <summary>
/// Caches one <see cref="SecretLogMasker"/> per deployment job execution.
/// </summary>
public sealed class SecretMaskCache
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ConcurrentDictionary<Guid, SecretLogMasker> _maskers = new();

    public SecretMaskCache(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    public void Remember(Guid jobExecutionId, SecretLogMasker masker) =>
        _maskers[jobExecutionId] = masker;

    public void Evict(Guid jobExecutionId) => _maskers.TryRemove(jobExecutionId, out _);

    /// <summary>
    /// Returns a cached masker when present. Otherwise it builds one outside any lock, so two
    /// concurrent callers may both load, but GetOrAdd makes them all get the same stored instance.
    /// </summary>
    public async Task<SecretLogMasker> GetOrLoadAsync(Guid jobExecutionId, CancellationToken ct = default)
    {
        if (_maskers.TryGetValue(jobExecutionId, out var cached))
            return cached;

        using var scope = _scopeFactory.CreateScope();
        var jobs = scope.ServiceProvider.GetRequiredService<IDeploymentJobExecutionRepository>();
        var executions = scope.ServiceProvider.GetRequiredService<IDeploymentExecutionRepository>();
        var steps = scope.ServiceProvider.GetRequiredService<IPipelineStepRepository>();
        var loader = scope.ServiceProvider.GetRequiredService<ExecutionEnvironmentContextLoader>();

        // Starts empty. If the job or execution is missing, this empty masker is cached and reused
        // until Evict. A load that throws caches nothing, so no log is written with an empty masker.
        var masker = new SecretLogMasker();
        var job = await jobs.GetByIdAsync(jobExecutionId, ct);
        if (job is not null)
        {
            var execution = await executions.GetByIdAsync(job.DeploymentExecutionId, ct);
            if (execution is not null)
            {
                try
                {
                    var allSteps = await steps.GetOrderedByPipelineAsync(execution.PipelineId, ct);
                    var ordered = JobScheduler.StepsForJob(execution, job, allSteps);
                    var ctx = await loader.LoadAsync(execution.PipelineId, execution, ordered, ct);
                    masker = ctx.Masker;
                }
                catch (InvalidOperationException)
                {
                    // The job's secrets are unknown: an empty masker would write them unmasked.
                    throw;
                }
            }
        }

        // GetOrAdd rather than the indexer, so a masker stored by Remember or another loader
        // during the awaits is kept.
        return _maskers.GetOrAdd(jobExecutionId, masker);
    }
}
