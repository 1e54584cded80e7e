using Microsoft.Extensions.Logging;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Execution;
using BrinoRex.WelroTor.Engine.Handlers;

namespace BrinoRex.WelroTor.Engine.Scheduling;

/// <summary>
/// Schedules job executions for runners.
/// <para>
/// Distributes job executions across runners according to their labels, capabilities and
/// pipeline access. Each runner reports free capacity; the scheduler claims up to that
/// many jobs. Priorities determine the order when several jobs compete for the remaining capacity.
/// </para>
/// </summary>
public sealed class JobScheduler
{
    /// <summary>
    /// A claimed job's lease ends 120 seconds after its claim.
    /// </summary>
    public static readonly TimeSpan LeaseDuration = TimeSpan.FromSeconds(120);
    /// <summary>
    /// At most this many schedulable executions are examined per claim call.
    /// </summary>
    private const int ScanLimit = 20;
    /// <summary>
    /// The synthetic capability ("label:embedded") the in-process engine reports. Only runners that
    /// send it may claim jobs containing deployment strategy handler steps.
    /// </summary>
    private const string EmbeddedRunnerCapabilityKey = "label:embedded";

    private readonly IDeploymentExecutionRepository _executions;
    private readonly IDeploymentJobExecutionRepository _jobExecutions;
    private readonly IPipelineStepRepository _steps;
    private readonly IDeploymentStepExecutionRepository _stepExecutions;
    private readonly JobPlanner _planner;
    private readonly ILogger<JobScheduler> _logger;
    private readonly IDeploymentNotifier? _notifier;
    private readonly IEnvironmentSecretRepository? _environmentSecrets;
    /// <summary>
    /// One lock per scheduler instance serializes claiming and maintenance within this process
    /// only.
    /// </summary>
    private readonly SemaphoreSlim _schedulingLock = new(1, 1);

    public JobScheduler(
        IDeploymentExecutionRepository executions,
        IDeploymentJobExecutionRepository jobExecutions,
        IPipelineStepRepository steps,
        IDeploymentStepExecutionRepository stepExecutions,
        JobPlanner planner,
        ILogger<JobScheduler> logger,
        IDeploymentNotifier? notifier = null,
        IEnvironmentSecretRepository? environmentSecrets = null)
    {
        _executions = executions;
        _jobExecutions = jobExecutions;
        _steps = steps;
        _stepExecutions = stepExecutions;
        _planner = planner;
        _logger = logger;
        _notifier = notifier;
        _environmentSecrets = environmentSecrets;
    }

    /// <summary>
    /// Claims up to <paramref name="freeSlots"/> jobs for a runner.
    /// </summary>
    public async Task<IReadOnlyList<JobClaim>> ClaimAsync(
        RunnerIdentity runner, int freeSlots, CancellationToken ct = default)
    {
        // Cancellation while waiting for the lock throws before the try block, so Release is never
        // called for a lock that was not taken.
        await _schedulingLock.WaitAsync(ct);
        try
        {
            return await ClaimCoreAsync(runner, freeSlots, ct);
        }
        finally
        {
            _schedulingLock.Release();
        }
    }

    /// <summary>
    /// Claims jobs while holding the scheduling lock through both the authoritative active-job
    /// capacity check and the atomic claim. Process-local callers therefore cannot over-claim by
    /// reading a runner's capacity immediately before another claim has been committed.
    /// </summary>
    public async Task<IReadOnlyList<JobClaim>> ClaimWithinCapacityAsync(
        RunnerIdentity runner,
        int requestedFreeSlots,
        int configuredSlots,
        CancellationToken ct = default)
    {
        await _schedulingLock.WaitAsync(ct);
        try
        {
            var active = await _jobExecutions.GetActiveByRunnerAsync(runner.Id, ct);
            // Requested slots are clamped to 0..64 and capped by the configured slots not yet in
            // use. For example, requested 10, configured 4 and 1 active gives Min(10, 3) = 3. More
            // active jobs than configured slots gives 0.
            var freeSlots = Math.Min(
                Math.Clamp(requestedFreeSlots, 0, 64),
                Math.Max(0, configuredSlots - active.Count));
            // Returning early here skips the scan, so no capacity means no scheduling side
            // effects.
            if (freeSlots == 0)
                return Array.Empty<JobClaim>();

            return await ClaimCoreAsync(runner, freeSlots, ct);
        }
        finally
        {
            _schedulingLock.Release();
        }
    }

    /// <summary>
    /// Callers must hold _schedulingLock. The scan has side effects even when nothing is claimed:
    /// it fails executions, materializes jobs, propagates skips, parks approval gates and resolves
    /// stepless jobs. With freeSlots of zero or less, all of this still happens and only the claim
    /// loop is empty.
    /// </summary>
    private async Task<IReadOnlyList<JobClaim>> ClaimCoreAsync(
        RunnerIdentity runner, int freeSlots, CancellationToken ct)
    {
        var claims = new List<JobClaim>();
        var schedulable = await _executions.GetSchedulableAsync(ScanLimit, ct);
        var pipelinesWithActiveRun = new HashSet<Guid>();
        var candidates = new List<(DeploymentExecution Execution, DeploymentJobExecution Job, IReadOnlyList<PipelineStep> JobSteps, bool AffinityMatch, bool PreferredLabelMatch)>();

        foreach (var execution in schedulable)
        {
            ct.ThrowIfCancellationRequested();

            // Immutable execution input. Environment secret revisions recorded in the
            // definition snapshot must still match the current environment secrets.
            var definitionSnapshot = ExecutionDefinitionSnapshot.TryParse(execution.DefinitionSnapshotJson);
            // The secret check runs only with a parsed snapshot, a non-empty target environment
            // and an injected secret repository. Otherwise the execution proceeds unchecked.
            if (definitionSnapshot != null
                && definitionSnapshot.TargetEnvironmentId != Guid.Empty
                && _environmentSecrets != null)
            {
                var currentSecrets = await _environmentSecrets.GetByEnvironmentAsync(
                    definitionSnapshot.TargetEnvironmentId, ct);
                if (!definitionSnapshot.MatchesSecretRevisions(currentSecrets))
                {
                    execution.Status = DeploymentStatus.Failed;
                    execution.FinishedAt = DateTimeOffset.UtcNow;
                    execution.Note = AppendDefinitionSnapshotFailure(
                        execution.Note,
                        "Environment secrets changed after this execution was created. Create a new execution so approval and release inputs remain immutable.");
                    await _executions.UpdateAsync(execution, ct);
                    await NotifyAsync(execution, DeploymentEventKind.Failed, ct);
                    continue;
                }
            }

            // Without a snapshot, the presence of a publish step anywhere in the current pipeline,
            // matched case-insensitively, fails the whole execution.
            if (definitionSnapshot == null)
            {
                // Legacy rows predate immutable snapshots. Do not evaluate an execution containing
                // a publish step against mutable pipeline rows.
                var currentPipelineSteps = await _steps.GetOrderedByPipelineAsync(execution.PipelineId, ct);
                if (currentPipelineSteps.Any(step =>
                        string.Equals(step.HandlerType, "brinorex.app.publish", StringComparison.OrdinalIgnoreCase)))
                {
                    execution.Status = DeploymentStatus.Failed;
                    execution.FinishedAt = DateTimeOffset.UtcNow;
                    execution.Note = AppendDefinitionSnapshotFailure(
                        execution.Note,
                        "Execution predates immutable definition snapshots and contains a store-capable publish step. Create a new verified release execution.");
                    await _executions.UpdateAsync(execution, ct);
                    await NotifyAsync(execution, DeploymentEventKind.Failed, ct);
                    continue;
                }
            }

            // Only the first Pending or Running execution per pipeline in scan order is scheduled,
            // and later ones of that pipeline wait. Executions failed above never reach this
            // point, so they block nothing. An earlier execution in any other status does not
            // block later ones.
            var hasActiveRun = pipelinesWithActiveRun.Contains(execution.PipelineId);
            if (execution.Status is DeploymentStatus.Pending or DeploymentStatus.Running)
                pipelinesWithActiveRun.Add(execution.PipelineId);

            if (hasActiveRun)
                continue;

            var jobs = await _jobExecutions.GetByExecutionAsync(execution.Id, ct);
            // Jobs are materialized the first time an execution is seen. If planning yields none,
            // the execution is passed over without a status refresh.
            if (jobs.Count == 0)
            {
                jobs = await _planner.MaterializeAsync(execution, ct);
                if (jobs.Count == 0)
                    continue;
            }

            var changed = false;
            var now = DateTimeOffset.UtcNow;

            // Skips are propagated before readiness is checked. Only updates the repository
            // accepts mark the execution as changed.
            foreach (var skipped in JobGraphOps.PropagateSkips(jobs, now))
            {
                if (await _jobExecutions.TryUpdateAsync(skipped, ct))
                    changed = true;
            }

            // Snapshot steps take precedence. Current pipeline rows are loaded at most once per
            // execution, and only if a ready job needs them.
            IReadOnlyList<PipelineStep>? pipelineSteps = definitionSnapshot?.ToPipelineSteps();
            foreach (var job in jobs.Where(j => j.Status == JobExecutionStatus.Pending))
            {
                if (!JobGraphOps.DependenciesSucceeded(job, jobs))
                    continue;

                pipelineSteps ??= await _steps.GetOrderedByPipelineAsync(execution.PipelineId, ct);
                var jobSteps = StepsForJob(execution, job, pipelineSteps);

                // A job whose single step is the built-in "manual.approval" handler is the inserted
                // approval gate: it stays parked as Waiting so downstream jobs cannot run.
                // It is never leased to a runner.
                if (IsApprovalGate(jobSteps))
                {
                    // Gates are parked before any runner matching, so any runner's claim call
                    // parks them. Once the job is Waiting it is no longer Pending and is not
                    // parked again.
                    await ParkApprovalGateAsync(execution, job, jobSteps[0], ct);
                    changed = true;
                    continue;
                }

                // Stepless jobs are settled here without a runner. A legacy job whose
                // StartFromStepOrder lies past the last step has no steps and has no
                // PipelineJobId, so it succeeds.
                if (jobSteps.Count == 0)
                {
                    // A job without steps fails when its pipeline job is no longer part of the definition
                    // snapshot (or, without a snapshot, of the current pipeline); otherwise it succeeds.
                    if (job.PipelineJobId is { } pipelineJobId &&
                        (definitionSnapshot != null
                            ? !definitionSnapshot.Jobs.Any(jobDefinition => jobDefinition.Id == pipelineJobId)
                            : !await _planner.IsCurrentPipelineJobAsync(
                                execution.PipelineId, pipelineJobId, job.JobKey, ct)))
                    {
                        job.Status = JobExecutionStatus.Failed;
                        job.StartedAt = now;
                        job.FinishedAt = now;
                        job.Error = "Pipeline job definition changed or no longer exists; start a new execution instead of retrying this snapshot.";
                        if (await _jobExecutions.TryUpdateAsync(job, ct))
                            changed = true;
                    }
                    else
                    {
                        job.Status = JobExecutionStatus.Succeeded;
                        job.StartedAt = now;
                        job.FinishedAt = now;
                        if (await _jobExecutions.TryUpdateAsync(job, ct))
                            changed = true;
                    }
                    continue;
                }

                if (!RunnerCapabilityMatcher.Matches(job.RequirementsJson, runner.Capabilities))
                    continue;
                if (!RunnerResourceRequirementMatcher.Matches(job.RequirementsJson, runner.Performance, now))
                    continue;

                // Secret-carrying steps travel in plaintext in the task, so never claim them onto
                // a runner that cannot transport them over an encrypted channel.
                if (JobSecretTransportPolicy.RequiresSecureRunnerTransport(jobSteps)
                    && !RunnerTransportSecurity.IsSecure(runner.Capabilities))
                    continue;

                // Deployment strategy handlers may only be claimed by the in-process embedded engine.
                if (jobSteps.Any(s => DeploymentStrategyHandlerBase.IsStrategyHandler(s.HandlerType))
                    && !runner.Capabilities.ContainsKey(EmbeddedRunnerCapabilityKey))
                    continue;

                // Runners with no pipeline access specified are shared across pipelines. If an assignment
                // exists, it is the operator's complete pipeline allow-list and an empty list grants nothing.
                if (runner.RequiresPipelineScope)
                {
                    // A scoped runner with a null or empty allow-list claims nothing.
                    var allowedPipelines = runner.AllowedPipelines;
                    if (allowedPipelines is null || allowedPipelines.Count == 0)
                        continue;
                }

                // For an unscoped runner, a null or empty list means any pipeline. A non-empty
                // list restricts claims in both cases.
                var assignedPipelines = runner.AllowedPipelines;
                if (assignedPipelines is { Count: > 0 } && !assignedPipelines.Contains(execution.PipelineId))
                    continue;

                // This is true when any job of the same execution already records this runner, not
                // only the job being considered.
                var affinityMatch = jobs.Any(j =>
                    j.RunnerId is { } runnerId && runnerId == runner.Id);
                var preferredLabels = JobGraphJson.ParsePreferredLabels(job.PreferredLabelsJson);
                // An empty preferred-label list never counts as a match.
                var preferredLabelMatch = preferredLabels.Count > 0
                                          && preferredLabels.All(key => runner.Capabilities.ContainsKey(key));
                candidates.Add((execution, job, jobSteps, affinityMatch, preferredLabelMatch));
            }

            if (changed)
                await RefreshExecutionStatusAsync(execution.Id, ct);
        }

        // Order is priority, then preferred-label match, then affinity (true sorts before false),
        // then oldest execution, then job order within the execution.
        var ordered = candidates
            .OrderByDescending(c => c.Job.Priority)
            .ThenByDescending(c => c.PreferredLabelMatch)
            .ThenByDescending(c => c.AffinityMatch)
            .ThenBy(c => c.Execution.CreatedAt)
            .ThenBy(c => c.Job.Order);

        foreach (var candidate in ordered)
        {
            if (claims.Count >= freeSlots)
                break;

            // The lease is computed per claim, after earlier claims' awaits, so each job gets a
            // full LeaseDuration from its own claim.
            var leaseUntil = DateTimeOffset.UtcNow.Add(LeaseDuration);
            var claimed = await _jobExecutions.TryClaimAsync(
                candidate.Job.Id, runner.Id, runner.Name, leaseUntil, ct);
            // A rejected claim consumes no slot, and the next candidate may take it.
            if (!claimed)
                continue;

            // This mirrors the persisted claim on the in-memory job handed to the runner,
            // including the version bump, without re-reading the row.
            candidate.Job.Status = JobExecutionStatus.Running;
            candidate.Job.RunnerId = runner.Id;
            candidate.Job.RunnerName = runner.Name;
            candidate.Job.LeaseUntil = leaseUntil;
            candidate.Job.Version++;

            claims.Add(new JobClaim(candidate.Execution, candidate.Job, candidate.JobSteps));
            _logger.LogInformation(
                "Runner {RunnerName} claimed job '{JobKey}' of execution {ExecutionId}",
                runner.Name, candidate.Job.JobKey, candidate.Execution.Id);
        }

        // Each execution that received claims is refreshed once, however many of its jobs were
        // claimed.
        foreach (var executionId in claims.Select(c => c.Execution.Id).Distinct())
            await RefreshExecutionStatusAsync(executionId, ct);

        return claims;
    }

    /// <summary>
    /// Periodic maintenance for an execution: propagate skips and refresh status.
    /// </summary>
    public async Task RunMaintenanceAsync(Guid executionId, CancellationToken ct = default)
    {
        await _schedulingLock.WaitAsync(ct);
        try
        {
            var jobs = await _jobExecutions.GetByExecutionAsync(executionId, ct);
            if (jobs.Count == 0)
                return;

            foreach (var skipped in JobGraphOps.PropagateSkips(jobs, DateTimeOffset.UtcNow))
                await _jobExecutions.TryUpdateAsync(skipped, ct);

            await RefreshExecutionStatusAsync(executionId, ct);
        }
        finally
        {
            _schedulingLock.Release();
        }
    }

    /// <summary>
    /// The ordered steps a job executes: the steps of its pipeline job group, or — for a legacy
    /// pipeline without jobs — the steps of the single legacy job, in order.
    /// </summary>
    public static IReadOnlyList<PipelineStep> StepsForJob(
        DeploymentExecution execution,
        DeploymentJobExecution job,
        IReadOnlyList<PipelineStep> orderedPipelineSteps)
    {
        if (job.PipelineJobId is null)
        {
            // Legacy single job: honors StartFromStepOrder retargeting. Without a start order
            // every step is run.
            IReadOnlyList<PipelineStep> steps = orderedPipelineSteps;
            if (execution.StartFromStepOrder is { } startFrom)
                steps = steps.Where(s => s.Order >= startFrom).ToList();
            // If the input is already a List and no start order applies, the same list instance is
            // returned rather than a copy.
            return steps as List<PipelineStep> ?? steps.ToList();
        }

        // Steps are an ordered list, so a job's scope is the set of steps whose group matches.
        return orderedPipelineSteps
            .Where(s => s.JobId == job.PipelineJobId)
            .ToList();
    }

    /// <summary>
    /// Failure text is appended on a new line so an existing note is kept.
    /// </summary>
    private static string AppendDefinitionSnapshotFailure(string? note, string failure)
        => string.IsNullOrWhiteSpace(note)
            ? failure
            : note + "\n" + failure;

    /// <summary>True when the job consists of exactly one step handled by the engine's built-in approval gate.</summary>
    private static bool IsApprovalGate(IReadOnlyList<PipelineStep> jobSteps)
        => jobSteps.Count == 1
           && string.Equals(jobSteps[0].HandlerType, "manual.approval", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Records a Waiting step attempt for the gate and parks the job as Waiting.
    /// </summary>
    private async Task ParkApprovalGateAsync(
        DeploymentExecution execution, DeploymentJobExecution job, PipelineStep gateStep, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var stepAttempt = new DeploymentStepExecution
        {
            Id = Guid.NewGuid(),
            DeploymentExecutionId = execution.Id,
            PipelineStepId = gateStep.Id,
            JobExecutionId = job.Id,
            Order = gateStep.Order,
            Status = DeploymentStatus.Waiting,
            StartedAt = now,
            Log = $"Waiting for manual approval since {now:u}.\n"
        };
        // The Waiting step attempt is stored before the job is updated. It carries the gate step's
        // order so it lines up with the pipeline's steps.
        await _stepExecutions.AddAsync(stepAttempt, ct);

        job.Status = JobExecutionStatus.Waiting;
        // An earlier start time is kept.
        job.StartedAt ??= now;
        await _jobExecutions.TryUpdateAsync(job, ct);
        _logger.LogInformation(
            "Job '{JobKey}' of execution {ExecutionId} is waiting for approval", job.JobKey, execution.Id);
    }

    private async Task RefreshExecutionStatusAsync(Guid executionId, CancellationToken ct)
    {
        var execution = await _executions.GetByIdAsync(executionId, ct);
        // Terminal executions are never re-evaluated, so a failure set during the scan is not
        // overwritten by the job graph.
        if (execution == null || execution.Status is DeploymentStatus.Succeeded or DeploymentStatus.Failed
            or DeploymentStatus.Skipped)
            return;

        var jobs = await _jobExecutions.GetByExecutionAsync(executionId, ct);
        if (jobs.Count == 0)
            return;

        var newStatus = JobGraphStatusEvaluator.Evaluate(jobs);
        if (newStatus == execution.Status)
            return;

        var now = DateTimeOffset.UtcNow;
        execution.Status = newStatus;
        // Start and finish times are set only the first time each status is reached.
        if (newStatus == DeploymentStatus.Running)
            execution.StartedAt ??= now;
        if (newStatus is DeploymentStatus.Succeeded or DeploymentStatus.Failed or DeploymentStatus.Skipped)
            execution.FinishedAt ??= now;

        await _executions.UpdateAsync(execution, ct);
        _logger.LogInformation("Execution {ExecutionId} is now {Status}", executionId, newStatus);

        // Pending and Running transitions update the row but send no notification.
        var kind = newStatus switch
        {
            DeploymentStatus.Waiting => (DeploymentEventKind?)DeploymentEventKind.Waiting,
            DeploymentStatus.Succeeded => DeploymentEventKind.Succeeded,
            DeploymentStatus.Failed => DeploymentEventKind.Failed,
            DeploymentStatus.Skipped => DeploymentEventKind.Skipped,
            _ => null
        };
        if (kind is { } notifyKind)
            await NotifyAsync(execution, notifyKind, ct);
    }

    private async Task NotifyAsync(DeploymentExecution execution, DeploymentEventKind kind, CancellationToken ct)
    {
        // With no notifier configured, events are dropped silently.
        if (_notifier == null)
            return;
        // Every exception is caught here, including cancellation during dispatch, so a notify call
        // never aborts the scan.
        try
        {
            var evt = new DeploymentEvent(execution.Id, execution.PipelineId, kind,
                execution.TriggeredBy, execution.Note, DateTimeOffset.UtcNow);
            await _notifier.NotifyAsync(evt, ct);
        }
        catch (Exception ex)
        {
            // Notification failures must never block scheduling.
            _logger.LogWarning(ex, "Failed to dispatch deployment notification for {ExecutionId}", execution.Id);
        }
    }
}
