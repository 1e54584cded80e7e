using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Execution;

namespace BrinoRex.WelroTor.Engine.Scheduling;

/// <summary>
/// Turns a pipeline's job graph into per-execution job-execution rows when the execution row is
/// created — the scheduler expands the DAG into concrete jobs.
/// </summary>
public sealed class JobPlanner
{
    private readonly IPipelineJobRepository _pipelineJobs;
    private readonly IDeploymentJobExecutionRepository _jobExecutions;
    private readonly IDeploymentExecutionRepository _executions;
    private readonly ILogger<JobPlanner> _logger;

    public JobPlanner(
        IPipelineJobRepository pipelineJobs,
        IDeploymentJobExecutionRepository jobExecutions,
        IDeploymentExecutionRepository executions,
        ILogger<JobPlanner> logger)
    {
        _pipelineJobs = pipelineJobs;
        _jobExecutions = jobExecutions;
        _executions = executions;
        _logger = logger;
    }

    public async Task<IReadOnlyList<DeploymentJobExecution>> MaterializeAsync(
        DeploymentExecution execution,
        CancellationToken ct = default)
    {
        // A parsed definition snapshot takes precedence over the pipeline's current jobs, so later
        // pipeline edits do not reshape an execution already queued. Only a null parse result
        // falls back to the repository.
        ExecutionDefinitionSnapshot? definition = ExecutionDefinitionSnapshot.TryParse(execution.DefinitionSnapshotJson);
        IReadOnlyList<PipelineJob> definitions = definition is not null ? definition.ToPipelineJobs(execution.PipelineId)
            : await _pipelineJobs.GetByPipelineAsync(execution.PipelineId, ct);
        // One timestamp is shared by every row's QueuedAt and by FinishedAt on failure.
        DateTimeOffset now = DateTimeOffset.UtcNow;

        if (definitions.Count == 0)
        {
            // A pipeline with no declared jobs still deploys — give it one implicit job
            // so it flows through the same lifecycle as every other pipeline.
            DeploymentJobExecution defaultJob = new()
            {
                Id = Guid.NewGuid(),
                DeploymentExecutionId = execution.Id,
                PipelineJobId = null,
                JobKey = "default",
                Name = "default",
                Order = 1,
                Status = JobExecutionStatus.Pending,
                QueuedAt = now,
            };

            return await AddSnapshotAsync(execution, [defaultJob], ct);
        }

        // Only keys and dependencies matter for cycle detection, so the remaining graph fields are
        // passed empty.
        if (PipelineGraphValidator.TryFindCycle(
                definitions.Select(d => new GraphJobDefinition(
                    d.Key,
                    JobGraphJson.ParseDependsOn(d.DependsOnJson),
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    null,
                    null)).ToList(),
                out IReadOnlyList<string> cycle))
        {
            _logger.LogError(
                "Execution {ExecutionId} failed to materialize: pipeline {PipelineId} has a dependency cycle ({Cycle})",
                execution.Id, execution.PipelineId, string.Join(" -> ", cycle));
            // On a cycle, no job rows are stored. The execution is finished as failed, and the
            // caller receives an empty list.
            execution.Status = DeploymentStatus.Failed;
            execution.FinishedAt = now;
            await _executions.UpdateAsync(execution, ct);
            return Array.Empty<DeploymentJobExecution>();
        }

        List<DeploymentJobExecution> jobs = definitions.Select(d => new DeploymentJobExecution
        {
            Id = Guid.NewGuid(),
            DeploymentExecutionId = execution.Id,
            PipelineJobId = d.Id,
            JobKey = d.Key,
            Name = d.Name,
            Order = d.Order,
            DependsOnJson = d.DependsOnJson,
            RequirementsJson = d.RequirementsJson,
            ArtifactInputsJson = d.ArtifactInputsJson,
            RetryOnRunnerLoss = d.RetryOnRunnerLoss,
            Priority = d.Priority,
            PreferredLabelsJson = d.PreferredLabelsJson,
            Status = JobExecutionStatus.Pending,
            QueuedAt = now,
        }).ToList();

        return await AddSnapshotAsync(execution, jobs, ct);
    }

    public async Task<bool> IsCurrentPipelineJobAsync(
        Guid pipelineId, Guid pipelineJobId, string jobKey, CancellationToken ct = default)
    {
        PipelineJob? current = await _pipelineJobs.GetByIdAsync(pipelineJobId, ct);
        // The job must still exist, belong to the given pipeline, and keep the same key, compared
        // ignoring case, so "Build" matches "build".
        return current is not null && current.PipelineId == pipelineId &&
               string.Equals(current.Key, jobKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds the freshly materialized rows and returns what's now stored. Callers can race
    /// for the same execution; when the repository add reports that rows already exist, the
    /// loser adopts the stored rows rather than returning its own set of ids.
    /// </summary>
    private async Task<IReadOnlyList<DeploymentJobExecution>> AddSnapshotAsync(
        DeploymentExecution execution, List<DeploymentJobExecution> jobs, CancellationToken ct)
    {
        // A false result means another caller already stored rows for this execution. The stored
        // rows, with their own ids, then replace this call's fresh set, so callers must use the
        // returned list rather than the one they built.
        if (!await _jobExecutions.AddRangeAsync(jobs, ct))
        {
            _logger.LogInformation(
                "Execution {ExecutionId} was materialized concurrently; using the existing snapshot", execution.Id);
            return await _jobExecutions.GetByExecutionAsync(execution.Id, ct);
        }

        _logger.LogInformation(
            "Materialized {JobCount} job(s) for execution {ExecutionId} (pipeline {PipelineId})",
            jobs.Count, execution.Id, execution.PipelineId);
        return jobs;
    }
}

/// <summary>
/// Identity of a runner as the API knows it: its stable id, display name, the capability
/// set it reported, the pipelines it may work for, whether a pipeline scope is required,
/// and an optional performance snapshot.
/// </summary>
public sealed record RunnerIdentity(
    Guid Id,
    string Name,
    IReadOnlyDictionary<string, string> Capabilities,
    IReadOnlyList<Guid>? AllowedPipelines = null,
    bool RequiresPipelineScope = false,
    RunnerPerformanceSnapshot? Performance = null);

/// <summary>A claimed job, its execution context, and the pipeline's steps.</summary>
public sealed record JobClaim(
    DeploymentExecution Execution,
    DeploymentJobExecution Job,
    IReadOnlyList<PipelineStep> Steps);
