/*
 * Starts, cancels, retries and approves deployment executions, and keeps their step and job
 * records in step, all through the injected repositories. A trigger looks up the pipeline and
 * returns an earlier execution with the same idempotency key if there is one. Otherwise it
 * enforces the release-tag policy when the pipeline has a publish step, captures a definition
 * snapshot and inserts a Pending execution. Each retry path first calls
 * EnsureRetryDoesNotRepeatExternalPublishAsync, which blocks the retry once a store upload or
 * release step of the source execution has begun. The last four repositories are optional: the job
 * paths then skip job records, and retry-failed-jobs and approval throw.
 */
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Execution;
using BrinoRex.WelroTor.Engine.Scheduling;

namespace BrinoRex.WelroTor.Engine.Services;

/// <summary>
/// All state lives in the repositories, and each method reads rows, changes them in memory and
/// writes them back, so concurrent callers may see each other's changes between those steps.
/// </summary>
public class DeploymentService : IDeploymentService
{
    /// <summary>
    /// Followed by the source execution id in "N" format (32 hex digits, no hyphens) to form the
    /// replay key for RetryFailedJobsAsync, which keeps it apart from caller-supplied trigger keys.
    /// </summary>
    private const string RetryFailedJobsIdempotencyPrefix = "retry-failed-jobs:";

    private readonly IPipelineRepository _pipelines;
    private readonly IDeploymentExecutionRepository _executions;
    private readonly IDeploymentStepExecutionRepository _stepExecutions;
    private readonly IPipelineStepRepository _pipelineSteps;
    /// <summary>
    /// May be null: cancel and step retry then leave job rows alone, CancelStepAsync always
    /// recomputes status from steps, and RetryFailedJobsAsync and ApproveStepAsync throw.
    /// </summary>
    private readonly IDeploymentJobExecutionRepository? _jobExecutions;
    /// <summary>
    /// Used only when the definition snapshot is captured at trigger time, so null is passed on to
    /// the snapshot code as given.
    /// </summary>
    private readonly IPipelineJobRepository? _pipelineJobs;
    private readonly IProjectEnvironmentRepository? _environments;
    private readonly IEnvironmentSecretRepository? _environmentSecrets;

    public DeploymentService(
        IPipelineRepository pipelines,
        IDeploymentExecutionRepository executions,
        IDeploymentStepExecutionRepository stepExecutions,
        IPipelineStepRepository pipelineSteps,
        IDeploymentJobExecutionRepository? jobExecutions = null,
        IPipelineJobRepository? pipelineJobs = null,
        IProjectEnvironmentRepository? environments = null,
        IEnvironmentSecretRepository? environmentSecrets = null)
    {
        _pipelines = pipelines;
        _executions = executions;
        _stepExecutions = stepExecutions;
        _pipelineSteps = pipelineSteps;
        _jobExecutions = jobExecutions;
        _pipelineJobs = pipelineJobs;
        _environments = environments;
        _environmentSecrets = environmentSecrets;
    }

    /// <summary>
    /// The pipeline must exist before the idempotency key is checked, so an unknown pipeline id
    /// throws even for a key that was seen before.
    /// </summary>
    public async Task<DeploymentExecution> TriggerDeploymentAsync(TriggerDeploymentRequest request, CancellationToken ct = default)
    {
        var pipeline = await _pipelines.GetByIdAsync(request.PipelineId, ct) ??
            throw new InvalidOperationException($"Pipeline with ID '{request.PipelineId}' not found.");

        // Same pipeline + delivery id: return the execution that was recorded first.
        if (!string.IsNullOrWhiteSpace(request.IdempotencyKey))
        {
            // A replay returns the stored execution as it is now, whatever the other fields of
            // this request say, and nothing is written.
            var replay = await _executions.GetByIdempotencyKeyAsync(request.PipelineId, request.IdempotencyKey, ct);
            if (replay is not null) return replay;
        }

        // Runs before the snapshot and the insert, so a rejected trigger leaves no execution row
        // behind.
        await EnsureReleaseTagTriggerAsync(pipeline, request, ct);

        // Snapshot the fully expanded job graph.
        var definitionSnapshotJson = await ExecutionDefinitionSnapshot.CaptureAsync(
            pipeline, _pipelineSteps, _pipelineJobs, _environments, _environmentSecrets, ct).ConfigureAwait(false);

        // Ref and SHA are trimmed in the same way as in the policy check, so the stored values are
        // the ones that were validated, while the idempotency key is stored as given.
        var execution = new DeploymentExecution
        {
            Id = Guid.NewGuid(),
            PipelineId = request.PipelineId,
            CreatedAt = DateTimeOffset.UtcNow,
            Status = DeploymentStatus.Pending,
            TriggeredBy = request.TriggeredBy,
            Note = request.Notes,
            TriggerKind = request.TriggerKind,
            TriggerRef = request.TriggerRef?.Trim(),
            TriggerCommitSha = request.TriggerCommitSha?.Trim(),
            TriggerEvent = request.TriggerEvent,
            TriggerIdempotencyKey = request.IdempotencyKey,
            DefinitionSnapshotJson = definitionSnapshotJson
        };

        // Storing TriggerIdempotencyKey here is what lets a later call with the same pipeline and
        // key return this row instead of creating another.
        await _executions.AddAsync(execution, ct);

        return execution;
    }

    private async Task EnsureReleaseTagTriggerAsync(
        Pipeline pipeline, TriggerDeploymentRequest request, CancellationToken ct)
    {
        // Reads the pipeline's current steps rather than a snapshot; a null result counts as no
        // steps, so the policy does not apply.
        var steps = await _pipelineSteps.GetByPipelineAsync(pipeline.Id, ct) ?? [];
        // Only pipelines with at least one publish step are held to the tag policy; every other
        // pipeline can be started by any trigger kind.
        if (!steps.Any(RequiresTrustedReleaseTag)) return;

        var triggerRef = request.TriggerRef?.Trim();
        var commitSha = request.TriggerCommitSha?.Trim();
        // All four checks must pass: kind "webhook" in any letter case, an authenticated trigger,
        // a "refs/tags/<name>" ref and a hex SHA; for example a manual run or "refs/heads/main" is
        // refused.
        if (!string.Equals(request.TriggerKind, "webhook", StringComparison.OrdinalIgnoreCase)
            || !request.TriggerAuthenticated
            || !IsTagRef(triggerRef)
            || !IsCommitSha(commitSha))
        {
            throw new ReleaseTagTriggerPolicyException(
                "This release-tag pipeline can only be started by a verified tag webhook with refs/tags/<tag> and its immutable commit SHA.");
        }

        // Looks up an earlier execution for this pipeline and tag, whose ref validated above so
        // the null-forgiving operator holds.
        var existing = await _executions.GetByPipelineAndTriggerRefAsync(pipeline.Id, triggerRef!, ct);
        // Only an earlier webhook run with a different SHA is refused; the same tag again with the
        // same SHA (hex case ignored, so "ABC1234" equals "abc1234") is let through as a
        // redelivery.
        if (existing is not null
            && string.Equals(existing.TriggerKind, "webhook", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(existing.TriggerCommitSha, commitSha, StringComparison.OrdinalIgnoreCase))
        {
            throw new ReleaseTagTriggerPolicyException(
                $"Release tag '{triggerRef}' is immutable and was already recorded for a different commit.");
        }
    }

    /// <summary>
    /// Matches the handler type alone, in any letter case, unlike IsExternalPublishStep, which also
    /// reads the action from the step configuration.
    /// </summary>
    private static bool RequiresTrustedReleaseTag(PipelineStep step) =>
        string.Equals(step.HandlerType, "brinorex.app.publish",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The prefix match is ordinal and case-sensitive, and a name must follow: "refs/tags/v1"
    /// passes, while "refs/tags/" and "refs/Tags/v1" fail.
    /// </summary>
    private static bool IsTagRef(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.StartsWith("refs/tags/", StringComparison.Ordinal)
        && value.Length > "refs/tags/".Length;

    /// <summary>
    /// Accepts 7 to 64 characters, all 0-9, a-f or A-F: "abc1234" passes, "abc123" is too short and
    /// "abc123z" has a non-hex character.
    /// </summary>
    private static bool IsCommitSha(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length is >= 7 and <= 64
        && value.All(Uri.IsHexDigit);

    public Task<IReadOnlyList<DeploymentExecution>> GetRecentExecutionsAsync(int top = 20, CancellationToken ct = default)
    {
        // Passes through to the repository; the default of 20 rows is applied here when the caller
        // gives no count.
        return _executions.GetRecentAsync(top, ct);
    }

    public Task<IReadOnlyList<DeploymentExecution>> GetRecentExecutionsByPipelineAsync(Guid pipelineId, int top = 20, CancellationToken ct = default)
    {
        return _executions.GetRecentByPipelineAsync(pipelineId, top, ct);
    }

    public async Task<bool> CancelDeploymentAsync(Guid executionId, CancellationToken ct = default)
    {
        // An unknown id and an execution that is already finished both return false rather than
        // throwing, so callers cannot tell these cases apart.
        var execution = await _executions.GetByIdAsync(executionId, ct);
        if (execution == null) return false;

        if (execution.Status != DeploymentStatus.Pending && execution.Status != DeploymentStatus.Running) return false;

        execution.Status = DeploymentStatus.Cancelled;
        execution.FinishedAt = DateTimeOffset.UtcNow;

        // The execution row is written before its jobs; step executions are not touched by this
        // method.
        await _executions.UpdateAsync(execution, ct);
        if (_jobExecutions is not null)
        {
            var jobs = await _jobExecutions.GetByExecutionAsync(executionId, ct);
            // Only jobs still Blocked, Queued or Running are cancelled, so jobs that already
            // succeeded, failed or were skipped keep their result.
            foreach (var job in jobs.Where(j => j.Status is JobExecutionStatus.Blocked or JobExecutionStatus.Queued or JobExecutionStatus.Running))
            {
                job.Status = JobExecutionStatus.Cancelled;
                job.FinishedAt = DateTimeOffset.UtcNow;
                // The bool from TryUpdateAsync is not checked, so a job whose update is refused
                // keeps whatever state it has and the method still returns true.
                await _jobExecutions.TryUpdateAsync(job, ct);
            }
        }
        return true;
    }

    public async Task<DeploymentExecution> RetryDeploymentAsync(Guid executionId, string triggeredBy, string? note = null, CancellationToken ct = default)
    {
        var originalExecution = await _executions.GetByIdAsync(executionId, ct);
        if (originalExecution == null)
        {
            throw new InvalidOperationException($"Deployment execution with ID '{executionId}' not found.");
        }

        // Only Failed or Cancelled executions can be retried; Pending, Running and Succeeded ones
        // throw.
        if (originalExecution.Status != DeploymentStatus.Failed && originalExecution.Status != DeploymentStatus.Cancelled)
        {
            throw new InvalidOperationException($"Cannot retry deployment with status '{originalExecution.Status}'. Only failed or cancelled deployments can be retried.");
        }

        // The pipeline must still exist, though the new run uses the copied snapshot rather than
        // the pipeline's current steps.
        var pipeline = await _pipelines.GetByIdAsync(originalExecution.PipelineId, ct);
        if (pipeline == null)
        {
            throw new InvalidOperationException($"Pipeline with ID '{originalExecution.PipelineId}' not found.");
        }

        // The predicate lets every step through and no job filter is given, so any publish upload
        // or release step that has begun in the source execution blocks the whole retry.
        await EnsureRetryDoesNotRepeatExternalPublishAsync(originalExecution, _ => true, null, ct).ConfigureAwait(false);

        // The new run has no root, parent or start-from-step link to the source, and carries over
        // its snapshot so it runs the definition captured for the source.
        var newExecution = new DeploymentExecution
        {
            Id = Guid.NewGuid(),
            PipelineId = originalExecution.PipelineId,
            CreatedAt = DateTimeOffset.UtcNow,
            Status = DeploymentStatus.Pending,
            TriggeredBy = triggeredBy,
            Note = note ?? $"Retry of deployment {executionId}",
            // A retry is a new delivery attempt; the old deterministic replay key must be released
            // for the same external commit/ref identity instead of returning the failed row forever.
            TriggerKind = originalExecution.TriggerKind,
            TriggerRef = originalExecution.TriggerRef,
            TriggerCommitSha = originalExecution.TriggerCommitSha,
            TriggerEvent = originalExecution.TriggerEvent,
            DefinitionSnapshotJson = originalExecution.DefinitionSnapshotJson
        };

        await _executions.AddAsync(newExecution, ct);

        return newExecution;
    }

    public async Task<bool> RetryStepAsync(Guid stepExecutionId, string triggeredBy, CancellationToken ct = default)
    {
        // The attempt to retry must itself be Failed or Cancelled; its execution may also still be
        // Running, so one step can be retried while others are still in progress.
        var stepExecution = await _stepExecutions.GetByIdAsync(stepExecutionId, ct)
            ?? throw new InvalidOperationException($"Step execution with ID '{stepExecutionId}' not found.");

        if (stepExecution.Status != DeploymentStatus.Failed && stepExecution.Status != DeploymentStatus.Cancelled)
        {
            throw new InvalidOperationException($"Cannot retry step with status '{stepExecution.Status}'. Only failed or cancelled steps can be retried.");
        }

        var execution = await _executions.GetByIdAsync(stepExecution.DeploymentExecutionId, ct)
            ?? throw new InvalidOperationException($"Deployment execution with ID '{stepExecution.DeploymentExecutionId}' not found.");

        if (execution.Status != DeploymentStatus.Failed &&
            execution.Status != DeploymentStatus.Running &&
            execution.Status != DeploymentStatus.Cancelled)
        {
            throw new InvalidOperationException($"Cannot retry step in deployment with status '{execution.Status}'. Only failed, running, or cancelled deployments can have steps retried.");
        }

        // Checks only attempts of this pipeline step, so a publish step elsewhere in the run does
        // not block retrying a build step.
        await EnsureRetryDoesNotRepeatExternalPublishAsync(
            execution, step => step.Id == stepExecution.PipelineStepId, null, ct).ConfigureAwait(false);

        var allStepExecutions = await _stepExecutions.GetByDeploymentAsync(execution.Id, ct);
        // Other Pending attempts of the same pipeline step are cancelled with a log line, so that
        // only the attempt created below is left Pending for this step.
        var pendingStepsForThisStep = allStepExecutions
            .Where(s => s.PipelineStepId == stepExecution.PipelineStepId &&
                       s.Id != stepExecutionId &&
                       s.Status == DeploymentStatus.Pending)
            .ToList();

        foreach (var pending in pendingStepsForThisStep)
        {
            pending.Status = DeploymentStatus.Cancelled;
            pending.FinishedAt = DateTimeOffset.UtcNow;
            pending.Log = (pending.Log ?? string.Empty) + $"\nCancelled due to new retry request at {DateTimeOffset.UtcNow:u}.";
            await _stepExecutions.UpdateAsync(pending, ct);
        }

        // The new attempt copies the pipeline step, job and Order of the failed one, starts
        // Pending without timestamps, and its log records who asked for it.
        var newStepExecution = new DeploymentStepExecution
        {
            Id = Guid.NewGuid(),
            DeploymentExecutionId = execution.Id,
            PipelineStepId = stepExecution.PipelineStepId,
            JobExecutionId = stepExecution.JobExecutionId,
            Order = stepExecution.Order,
            Status = DeploymentStatus.Pending,
            StartedAt = null,
            FinishedAt = null,
            Log = $"Step retry requested by {triggeredBy} at {DateTimeOffset.UtcNow:u}.\n"
        };

        await _stepExecutions.AddAsync(newStepExecution, ct);

        // The step's job is queued again, to resume at the new attempt, and so is every job that was
        // skipped after a failure; one still blocked by another failure is skipped again.
        if (_jobExecutions is not null && stepExecution.JobExecutionId is { } stepJobId)
        {
            foreach (var job in await _jobExecutions.GetByExecutionAsync(execution.Id, ct))
            {
                if (job.Status == JobExecutionStatus.Skipped ||
                    (job.Id == stepJobId && job.Status is JobExecutionStatus.Failed or JobExecutionStatus.Cancelled))
                {
                    job.Status = JobExecutionStatus.Queued;
                    job.Error = null;
                    job.FinishedAt = null;
                    await _jobExecutions.TryUpdateAsync(job, ct);
                }
            }
        }

        // A Failed or Cancelled execution goes back to Pending with its start and finish times
        // cleared; a Running one is left as it is.
        if (execution.Status == DeploymentStatus.Failed || execution.Status == DeploymentStatus.Cancelled)
        {
            execution.Status = DeploymentStatus.Pending;
            execution.StartedAt = null;
            execution.FinishedAt = null;
            await _executions.UpdateAsync(execution, ct);
        }

        return true;
    }

    public async Task<DeploymentExecution> RetryFromStepAsync(Guid executionId, int stepOrder, string triggeredBy, string? note = null, CancellationToken ct = default)
    {
        // Lookup and status checks run before stepOrder is validated, so an unknown id or a wrong
        // status is reported ahead of a bad step number.
        var originalExecution = await _executions.GetByIdAsync(executionId, ct)
            ?? throw new InvalidOperationException($"Deployment execution with ID '{executionId}' not found.");

        if (originalExecution.Status != DeploymentStatus.Failed && originalExecution.Status != DeploymentStatus.Cancelled)
        {
            throw new InvalidOperationException($"Cannot retry from step in deployment with status '{originalExecution.Status}'. Only failed or cancelled deployments can be retried from a step.");
        }

        var pipeline = await _pipelines.GetByIdAsync(originalExecution.PipelineId, ct)
            ?? throw new InvalidOperationException($"Pipeline with ID '{originalExecution.PipelineId}' not found.");

        if (stepOrder <= 0)
        {
            throw new InvalidOperationException($"Step order must be greater than 0. Provided: {stepOrder}");
        }

        // Only publish steps at or after the restart point count: with stepOrder 3, a publish step
        // at order 2 that already ran does not block, one at order 4 does.
        await EnsureRetryDoesNotRepeatExternalPublishAsync(originalExecution, step => step.Order >= stepOrder, null, ct).ConfigureAwait(false);

        // The root stays that of the first execution in the chain: A retried as B gives root A; B
        // retried as C still gives root A, with parent B.
        var rootId = originalExecution.RootExecutionId ?? originalExecution.Id;

        var newExecution = new DeploymentExecution
        {
            Id = Guid.NewGuid(),
            PipelineId = originalExecution.PipelineId,
            CreatedAt = DateTimeOffset.UtcNow,
            Status = DeploymentStatus.Pending,
            TriggeredBy = triggeredBy,
            Note = note ?? $"Retry from step {stepOrder} of deployment {executionId}",
            StartFromStepOrder = stepOrder,
            RootExecutionId = rootId,
            ParentExecutionId = originalExecution.Id,
            TriggerKind = originalExecution.TriggerKind,
            TriggerRef = originalExecution.TriggerRef,
            TriggerCommitSha = originalExecution.TriggerCommitSha,
            TriggerEvent = originalExecution.TriggerEvent,
            DefinitionSnapshotJson = originalExecution.DefinitionSnapshotJson
        };

        await _executions.AddAsync(newExecution, ct);

        return newExecution;
    }

    public async Task<DeploymentExecution> RetryFailedJobsAsync(Guid executionId, string triggeredBy, string? note = null, CancellationToken ct = default)
    {
        // Job-graph retries need job storage, so this fails before any lookup when that repository
        // is missing.
        if (_jobExecutions is null)
            throw new InvalidOperationException("Job execution storage is not configured.");

        var originalExecution = await _executions.GetByIdAsync(executionId, ct)
            ?? throw new InvalidOperationException($"Deployment execution with ID '{executionId}' not found.");

        var jobs = await _jobExecutions.GetByExecutionAsync(executionId, ct);
        // A Cancelled execution qualifies only if at least one job did not succeed, so a cancelled
        // run whose jobs all succeeded is refused as well.
        var hasCancelledGraph = originalExecution.Status == DeploymentStatus.Cancelled
            && jobs.Any(job => job.Status != JobExecutionStatus.Succeeded);
        if (originalExecution.Status != DeploymentStatus.Failed && !hasCancelledGraph)
        {
            // A cancelling graph deliberately contains succeeded and cancelled tasks at the same
            // time: preserve completed work/artifacts and allow a focused retry of only the tasks
            // that did not finish. A fully succeeded graph still has nothing left to retry.
            throw new InvalidOperationException(
                $"Cannot retry failed jobs of a deployment with status '{originalExecution.Status}'. " +
                "Only failed deployments, or cancelled job graphs that contain an unfinished job, can be retried.");
        }
        // At least one job must be linked to a pipeline job; executions without such a link are
        // sent to the other retry paths by the message.
        if (!jobs.Any(j => j.PipelineJobId is not null))
            throw new InvalidOperationException("Retry-failed-jobs is only available for job-graph executions. Use retry or retry-from-step for legacy executions.");

        if (await _pipelines.GetByIdAsync(originalExecution.PipelineId, ct) is null)
            throw new InvalidOperationException($"Pipeline with ID '{originalExecution.PipelineId}' not found.");

        // Natural idempotency key: a second retry of the same source execution is a replay of the
        // retry operation. Return the attempt that was created first, without checking whether it
        // is still running or already succeeded.
        var retryIdempotencyKey = RetryFailedJobsIdempotencyPrefix + originalExecution.Id.ToString("N");
        // Looked up before the publish check, so a repeated request returns the first retry even
        // if publish steps were started since then.
        var existingRetry = await _executions.GetByIdempotencyKeyAsync(
            originalExecution.PipelineId, retryIdempotencyKey, ct).ConfigureAwait(false);
        if (existingRetry is not null) return existingRetry;

        // The ids of every job that did not succeed, that is the jobs the new run will run again.
        var retryableJobIds = jobs.Where(job => job.Status != JobExecutionStatus.Succeeded).Select(job => job.Id).ToHashSet();
        // With this job set, only publish attempts inside a job that will be rerun block the
        // retry; a publish in a job that already succeeded is carried over and does not block.
        await EnsureRetryDoesNotRepeatExternalPublishAsync(originalExecution, _ => true, retryableJobIds, ct).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        // The new run is linked to root and parent like RetryFromStepAsync, and stores the replay
        // key so the check above finds it next time.
        var newExecution = new DeploymentExecution
        {
            Id = Guid.NewGuid(), PipelineId = originalExecution.PipelineId, CreatedAt = now,
            Status = DeploymentStatus.Pending, TriggeredBy = triggeredBy,
            Note = note ?? $"Retry failed jobs of deployment {executionId}",
            RootExecutionId = originalExecution.RootExecutionId ?? originalExecution.Id,
            ParentExecutionId = originalExecution.Id, TriggerKind = originalExecution.TriggerKind,
            TriggerRef = originalExecution.TriggerRef, TriggerCommitSha = originalExecution.TriggerCommitSha,
            TriggerEvent = originalExecution.TriggerEvent, TriggerIdempotencyKey = retryIdempotencyKey,
            DefinitionSnapshotJson = originalExecution.DefinitionSnapshotJson
        };
        await _executions.AddAsync(newExecution, ct);

        // Each job of the source is copied to the new run. Succeeded jobs keep status, runner,
        // attempt and times, and point to the first source job through SourceJobExecutionId. All
        // other jobs start again as Queued at attempt 1, with no runner or start time.
        var retryJobs = jobs.Select(job => job.Status == JobExecutionStatus.Succeeded
            ? new DeploymentJobExecution
            {
                Id = Guid.NewGuid(), DeploymentExecutionId = newExecution.Id,
                PipelineJobId = job.PipelineJobId, JobKey = job.JobKey, Name = job.Name, Order = job.Order,
                DependsOnJson = job.DependsOnJson, RequirementsJson = job.RequirementsJson,
                ArtifactInputsJson = job.ArtifactInputsJson, RetryOnRunnerLoss = job.RetryOnRunnerLoss,
                Priority = job.Priority, PreferredLabelsJson = job.PreferredLabelsJson,
                Status = JobExecutionStatus.Succeeded, RunnerName = job.RunnerName,
                Attempt = job.Attempt, SourceJobExecutionId = job.SourceJobExecutionId ?? job.Id,
                QueuedAt = now, StartedAt = job.StartedAt, FinishedAt = job.FinishedAt
            }
            : new DeploymentJobExecution
            {
                Id = Guid.NewGuid(), DeploymentExecutionId = newExecution.Id,
                PipelineJobId = job.PipelineJobId, JobKey = job.JobKey, Name = job.Name, Order = job.Order,
                DependsOnJson = job.DependsOnJson, RequirementsJson = job.RequirementsJson,
                ArtifactInputsJson = job.ArtifactInputsJson, RetryOnRunnerLoss = job.RetryOnRunnerLoss,
                Priority = job.Priority, PreferredLabelsJson = job.PreferredLabelsJson,
                Status = JobExecutionStatus.Queued, Attempt = 1, QueuedAt = now,
            }).ToList();
        // The jobs are added after the execution row, in one call, once that row exists.
        await _jobExecutions.AddRangeAsync(retryJobs, ct);
        return newExecution;
    }

    private async Task EnsureRetryDoesNotRepeatExternalPublishAsync(
        DeploymentExecution originalExecution,
        Func<PipelineStep, bool> mayReplay,
        IReadOnlySet<Guid>? replayJobExecutionIds,
        CancellationToken ct)
    {
        // Retry preserves the pipeline definition captured when the failed execution started.
        // Reading the mutable pipeline configuration afterwards can make several retries look
        // bit-for-bit identical while ignoring edits made after the failure. Legacy executions
        // created before snapshots still fall back to their current persisted definition.
        var snapshotSteps = ExecutionDefinitionSnapshot.TryParse(
            originalExecution.DefinitionSnapshotJson)?.ToPipelineSteps();
        // Without a readable snapshot, the pipeline's current steps are used, and a null result
        // means no steps, so nothing blocks the retry.
        var steps = snapshotSteps
            ?? (await _pipelineSteps.GetByPipelineAsync(originalExecution.PipelineId, ct).ConfigureAwait(false))
            ?? [];
        // Keeps only publish upload or release steps that the caller's predicate puts within the
        // retried range.
        var externalPublishStepIds = steps
            .Where(step => IsExternalPublishStep(step) && mayReplay(step))
            .Select(step => step.Id)
            .ToHashSet();
        if (externalPublishStepIds.Count == 0) return; // normal build/test/deploy retries stay available

        var previousAttempt = await _stepExecutions.GetByDeploymentAsync(originalExecution.Id, ct).ConfigureAwait(false);
        // A matching attempt blocks once it has left Pending, whatever status it ended in. When a
        // job set is given, only attempts in those jobs count, so an attempt without a job id
        // never blocks.
        if (previousAttempt.Any(step =>
                externalPublishStepIds.Contains(step.PipelineStepId) &&
                step.Status != DeploymentStatus.Pending &&
                (replayJobExecutionIds is null ||
                    (step.JobExecutionId is { } jobId && replayJobExecutionIds.Contains(jobId)))))
        {
            throw new InvalidOperationException(
                "Retry is blocked because a store upload or release step already started. Reconcile its Store status and create an explicit new release instead of automatically resubmitting it.");
        }
    }

    private static bool IsExternalPublishStep(PipelineStep step)
    {
        // Any handler type other than publish is not an external publish step, whatever its
        // configuration holds.
        if (!string.Equals(step.HandlerType, "brinorex.app.publish",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        try
        {
            // A null configuration is read as an empty object, which has no action and so is not
            // counted as an upload or release.
            using var document = System.Text.Json.JsonDocument.Parse(step.HandlerConfigJson ?? "{}");
            // The root object's "action" must be a string equal to "upload" or "release" in any
            // letter case; other actions, or an action that is not a string, give false.
            return document.RootElement.TryGetProperty("action", out var action)
                   && action.ValueKind == System.Text.Json.JsonValueKind.String
                   && action.GetString() is string value
                   && (string.Equals(value, "upload", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(value, "release", StringComparison.OrdinalIgnoreCase));
        }
        catch (System.Text.Json.JsonException)
        {
            // A corrupt publish configuration is also unsafe to replay blindly.
            return true;
        }
    }

    public async Task<bool> CancelStepAsync(Guid stepExecutionId, string triggeredBy, CancellationToken ct = default)
    {
        var stepExecution = await _stepExecutions.GetByIdAsync(stepExecutionId, ct)
            ?? throw new InvalidOperationException($"Step execution with ID '{stepExecutionId}' not found.");

        // Only Running or Pending attempts can be cancelled; a finished or Waiting one throws.
        if (stepExecution.Status != DeploymentStatus.Running && stepExecution.Status != DeploymentStatus.Pending)
        {
            throw new InvalidOperationException($"Cannot cancel step with status '{stepExecution.Status}'. Only running or pending steps can be cancelled.");
        }

        stepExecution.Status = DeploymentStatus.Cancelled;
        stepExecution.FinishedAt = DateTimeOffset.UtcNow;
        stepExecution.Log = (stepExecution.Log ?? string.Empty) + $"\nStep cancelled by {triggeredBy} at {DateTimeOffset.UtcNow:u}.";

        await _stepExecutions.UpdateAsync(stepExecution, ct);

        // In job-graph mode, CancelJobAsync (called by the runner before/instead of this) already
        // cancels the parent execution based on the job graph. Only recompute from legacy step
        // executions when the execution has no job executions (pre-graph legacy execution, or
        // jobs were already deleted) to avoid a spurious "failed" from all steps being cancelled.
        if (_jobExecutions is null || (await _jobExecutions.GetByExecutionAsync(stepExecution.DeploymentExecutionId, ct)).Count == 0)
        {
            // A missing execution is skipped silently, and the method still returns true after
            // cancelling the step.
            var execution = await _executions.GetByIdAsync(stepExecution.DeploymentExecutionId, ct);
            if (execution != null)
            {
                var allStepExecutions = await _stepExecutions.GetByDeploymentAsync(execution.Id, ct);
                // The status is recomputed from all step attempts of the execution, so it may stay
                // Running or Pending if other steps are still active.
                execution.Status = DeploymentStatusEvaluator.EvaluateLatestAttempts(allStepExecutions);

                if (execution.Status == DeploymentStatus.Cancelled ||
                    execution.Status == DeploymentStatus.Failed ||
                    execution.Status == DeploymentStatus.Succeeded)
                {
                    // The finish time is set only on reaching a final status and only if it is
                    // empty, so an earlier finish time is kept.
                    execution.FinishedAt ??= DateTimeOffset.UtcNow;
                }

                await _executions.UpdateAsync(execution, ct);
            }
        }

        return true;
    }

    /// <summary>
    /// Approves a manual-approval gate that is waiting: its job succeeds and the execution takes the
    /// job graph's status, so the scheduler claims the dependants. False when the job is no longer
    /// Waiting, e.g. the timeout monitor aborted it first.
    /// </summary>
    public async Task<bool> ApproveStepAsync(Guid stepExecutionId, string approvedBy, CancellationToken ct = default)
    {
        var stepExecution = await _stepExecutions.GetByIdAsync(stepExecutionId, ct)
            ?? throw new InvalidOperationException($"Step execution with ID '{stepExecutionId}' not found.");

        // A missing job store or a step without a job throws the same status message, even when
        // the step really is Waiting.
        if (stepExecution.Status != DeploymentStatus.Waiting || _jobExecutions is null || stepExecution.JobExecutionId is not { } jobId)
        {
            throw new InvalidOperationException($"Cannot approve step with status '{stepExecution.Status}'. Only approval gates that are waiting can be approved.");
        }

        // The job is settled first, through the version check, so an approve and the timeout
        // monitor never both settle the same gate.
        var job = await _jobExecutions.GetByIdAsync(jobId, ct);
        // A job that is gone or no longer Waiting gives false, and the step is left unchanged.
        if (job is null || job.Status != JobExecutionStatus.Waiting) return false;
        job.Status = JobExecutionStatus.Succeeded;
        job.FinishedAt = DateTimeOffset.UtcNow;
        // If the versioned update is refused, false is returned before the step is touched, so the
        // step stays Waiting.
        if (!await _jobExecutions.TryUpdateAsync(job, ct)) return false;

        stepExecution.Status = DeploymentStatus.Approved;
        stepExecution.FinishedAt = DateTimeOffset.UtcNow;
        stepExecution.Log = (stepExecution.Log ?? string.Empty) + $"\nApproved by {approvedBy} at {DateTimeOffset.UtcNow:u}.";
        await _stepExecutions.UpdateAsync(stepExecution, ct);

        var execution = await _executions.GetByIdAsync(stepExecution.DeploymentExecutionId, ct);
        if (execution != null)
        {
            // The execution status is recomputed from all of its jobs after the approval, not just
            // from this gate.
            execution.Status = JobGraphStatusEvaluator.Evaluate(await _jobExecutions.GetByExecutionAsync(execution.Id, ct));
            // The scheduler sets the start time only when it moves a run to Running itself, and a run
            // that waited at its first job was never Running before.
            if (execution.Status == DeploymentStatus.Running)
            {
                execution.StartedAt ??= DateTimeOffset.UtcNow;
            }
            if (execution.Status is DeploymentStatus.Succeeded or DeploymentStatus.Failed or DeploymentStatus.Cancelled)
            {
                // The finish time is set only if it is empty, so an approval never moves an
                // earlier finish time.
                execution.FinishedAt ??= DateTimeOffset.UtcNow;
            }
            await _executions.UpdateAsync(execution, ct);
        }

        return true;
    }
}
