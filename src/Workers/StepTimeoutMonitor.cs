/*
 * Runs a hosted background loop that, about once a minute, opens a fresh dependency-injection
 * scope and enforces step timeouts. Each pass first handles approval gates that have waited too
 * long, then cancels running step executions whose elapsed time exceeds their pipeline step's
 * limit. No state carries over between passes, since every repository and service is resolved from
 * that pass's scope and dropped with it. Failures are contained at three levels (the whole pass,
 * each step and each cancel call), so one bad record never stops the loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Scheduling;

namespace BrinoRex.WelroTor.Engine.Workers;

/// <summary>
/// Monitors running step executions and auto-cancels those that exceed their configured timeout.
/// Runs every minute to check for timed-out steps.
/// </summary>
public class StepTimeoutMonitor : BackgroundService
{
    /// <summary>
    /// Used to create a new scope on each pass, so repositories and the deployment service live
    /// only as long as one check.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly TimeSpan _checkInterval = TimeSpan.FromMinutes(1);
    private readonly ILogger<StepTimeoutMonitor> _logger;
    /// <summary>
    /// Fallback for running steps, applied whenever the pipeline step's timeout resolves to null,
    /// including when the step lookup itself returns null.
    /// </summary>
    private const int DefaultTimeoutMinutes = 30;
    /// <summary>
    /// Separate, longer fallback used only for approval gates.
    /// </summary>
    private const int DefaultApprovalTimeoutMinutes = 1440; // 24 hours

    public StepTimeoutMonitor(
        IServiceScopeFactory scopeFactory,
        ILogger<StepTimeoutMonitor> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("StepTimeoutMonitor started. Checking for timed-out steps every {Interval} minutes", _checkInterval.TotalMinutes);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Catching here keeps a failed pass from ending the loop; the next pass still runs
            // after the delay.
            try
            {
                await CheckAndCancelTimedOutSteps(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in StepTimeoutMonitor while checking for timed-out steps");
            }

            // The delay starts after a pass finishes, so passes are spaced one minute apart from
            // end to start, not on a fixed clock.
            await Task.Delay(_checkInterval, stoppingToken);
        }

        _logger.LogInformation("StepTimeoutMonitor stopped");
    }

    private async Task CheckAndCancelTimedOutSteps(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var stepExecRepo = scope.ServiceProvider.GetRequiredService<IDeploymentStepExecutionRepository>();
        var pipelineStepRepo = scope.ServiceProvider.GetRequiredService<IPipelineStepRepository>();
        var deploymentService = scope.ServiceProvider.GetRequiredService<IDeploymentService>();

        // Approval gates are expired before the running-step scan, using the same scope and
        // repositories.
        await FailExpiredApprovalGatesAsync(scope, stepExecRepo, pipelineStepRepo, ct);

        // Get all running step executions
        var runningSteps = await stepExecRepo.GetRunningAsync(ct);
        // Nothing to cancel, so the pass ends without the debug log.
        if (runningSteps.Count == 0)
        {
            return;
        }

        _logger.LogDebug("Checking {Count} running step executions for timeout", runningSteps.Count);

        foreach (var stepExec in runningSteps)
        {
            try
            {
                // Get the pipeline step to check its timeout
                var pipelineStep = await pipelineStepRepo.GetByIdAsync(stepExec.PipelineStepId, ct);
                // Example: a step with TimeoutMinutes 10 started at 12:00 and checked at 12:10:30
                // has 10.5 elapsed minutes, which is more than 10, so it is cancelled.
                var timeoutMinutes = pipelineStep?.TimeoutMinutes ?? DefaultTimeoutMinutes;

                // Calculate if step has exceeded timeout
                var elapsed = DateTimeOffset.UtcNow - stepExec.StartedAt!.Value;
                var timeout = TimeSpan.FromMinutes(timeoutMinutes);

                // The comparison is strict, so a step at exactly its timeout survives until a
                // later pass.
                if (elapsed > timeout)
                {
                    _logger.LogWarning(
                        "Step execution {StepExecutionId} (Step: {StepName}, Order: {Order}) has exceeded timeout. " +
                        "Elapsed: {ElapsedMinutes:F1} minutes, Timeout: {TimeoutMinutes} minutes. Auto-cancelling...",
                        stepExec.Id, pipelineStep?.Name ?? "Unknown", stepExec.Order, elapsed.TotalMinutes, timeoutMinutes);

                    try
                    {
                        // Cancel the step
                        var cancelled = await deploymentService.CancelStepAsync(stepExec.Id, "System (Timeout Monitor)", ct);

                        if (cancelled)
                        {
                            _logger.LogInformation(
                                "Successfully auto-cancelled timed-out step execution {StepExecutionId}",
                                stepExec.Id);
                        }
                        else
                        {
                            _logger.LogWarning(
                                "Failed to auto-cancel step execution {StepExecutionId}. Step may have already completed or been cancelled.",
                                stepExec.Id);
                        }
                    }
                    catch (Exception cancelEx)
                    {
                        // This inner catch keeps a cancel failure separate from lookup errors,
                        // which are reported by the outer catch.
                        _logger.LogError(cancelEx,
                            "Exception while auto-cancelling timed-out step execution {StepExecutionId}",
                            stepExec.Id);
                    }
                }
                else
                {
                    _logger.LogDebug(
                        "Step execution {StepExecutionId} is still within timeout. Elapsed: {ElapsedMinutes:F1}/{TimeoutMinutes} minutes",
                        stepExec.Id, elapsed.TotalMinutes, timeoutMinutes);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking timeout for step execution {StepExecutionId}", stepExec.Id);
            }
        }
    }

    /// <summary>
    /// Scan AwaitingApproval step executions and fail any whose approval window has passed.
    /// </summary>
    internal async Task FailExpiredApprovalGatesAsync(IServiceScope scope, IDeploymentStepExecutionRepository stepExecRepo, IPipelineStepRepository pipelineStepRepo, CancellationToken ct)
    {
        // Only the execution repository is required; the job repository and notifier come from
        // GetService and may be null, which switches off job settlement and notifications.
        var executionsRepo = scope.ServiceProvider.GetRequiredService<IDeploymentExecutionRepository>();
        var jobExecRepo = scope.ServiceProvider.GetService<IDeploymentJobExecutionRepository>();
        var notifier = scope.ServiceProvider.GetService<IDeploymentNotifier>();

        var waiting = await stepExecRepo.GetWaitingApprovalAsync(ct);
        foreach (var stepExec in waiting)
        {
            try
            {
                var step = await pipelineStepRepo.GetByIdAsync(stepExec.PipelineStepId, ct);
                // Same fallback rule as for running steps, but with the 24-hour default.
                var timeoutMinutes = step?.TimeoutMinutes ?? DefaultApprovalTimeoutMinutes;
                // Example: a 60-minute gate started at 10:00 is skipped at 10:59 (59 ≤ 60) and at
                // exactly 11:00, and is expired on the first pass after that.
                if (DateTimeOffset.UtcNow - stepExec.StartedAt!.Value <= TimeSpan.FromMinutes(timeoutMinutes))
                {
                    continue;
                }

                // Settle the owning job first and only claim the timeout when we
                // actually own the settlement (the job is still Waiting and we
                // aborted it). Otherwise an Approve that already settled the job
                // wins and the timeout is dropped.
                IReadOnlyList<DeploymentJobExecution>? graphAfterSkip = null;
                // Without a job or a job repository there is nothing to race for, so the timeout
                // is owned outright.
                var ownsTimeout = stepExec.JobExecutionId is null || jobExecRepo is null;
                if (stepExec.JobExecutionId is Guid timedJobId && jobExecRepo is not null)
                {
                    var job = await jobExecRepo.GetByIdAsync(timedJobId, ct);
                    // A job in any status other than Waiting is left as is, and ownsTimeout stays
                    // false, so the step is skipped below.
                    if (job is not null && job.Status == JobExecutionStatus.Waiting)
                    {
                        job.Status = JobExecutionStatus.Aborted;
                        job.FinishedAt = DateTimeOffset.UtcNow;
                        job.Error = $"Approval timed out after {timeoutMinutes} minutes.";
                        if (await jobExecRepo.TryUpdateAsync(job, ct))
                        {
                            ownsTimeout = true;
                            // Skip downstream jobs on the fresh graph so the evaluator
                            // counts them terminal instead of leaving them Pending.
                            var jobs = await jobExecRepo.GetByExecutionAsync(stepExec.DeploymentExecutionId, ct);
                            // Results of these skip updates are not checked; a skip that fails to
                            // save does not stop the gate from being failed.
                            foreach (var skipped in JobGraphOps.PropagateSkips(jobs, DateTimeOffset.UtcNow))
                            {
                                await jobExecRepo.TryUpdateAsync(skipped, ct);
                            }
                            // Kept so the execution's new status is computed from the graph read
                            // right after the abort.
                            graphAfterSkip = jobs;
                        }
                        // else: a concurrent Approve won the settlement race;
                        // leave the step exec and the execution alone.
                    }
                }

                if (!ownsTimeout)
                {
                    continue;
                }

                // The step is failed before the execution is touched, so the step record is saved
                // even if the execution turns out not to be in WaitingApproval.
                stepExec.Status = DeploymentStatus.Failed;
                stepExec.FinishedAt = DateTimeOffset.UtcNow;
                // A null log is treated as empty; the timestamp uses the "u" universal sortable
                // format.
                stepExec.Log = (stepExec.Log ?? string.Empty) + $"\nApproval timed out after {timeoutMinutes} minutes at {DateTimeOffset.UtcNow:u}.";
                await stepExecRepo.UpdateAsync(stepExec, ct);

                // Without a job graph the parent execution fails outright; otherwise
                // it takes the graph rollup, so it stays running while other
                // branches still drain.
                var execution = await executionsRepo.GetByIdAsync(stepExec.DeploymentExecutionId, ct);
                // Only an execution still in WaitingApproval is changed, so an execution another
                // writer has already moved on keeps its status.
                if (execution != null && execution.Status == DeploymentStatus.WaitingApproval)
                {
                    var newStatus = graphAfterSkip != null
                        ? JobGraphStatusEvaluator.Evaluate(graphAfterSkip)
                        : DeploymentStatus.Failed;

                    execution.Status = newStatus;
                    // FinishedAt is set only for terminal statuses; any other rollup result leaves
                    // it unset so the execution can keep running.
                    if (newStatus is DeploymentStatus.Success or DeploymentStatus.Failed or DeploymentStatus.Cancelled)
                    {
                        execution.FinishedAt = DateTimeOffset.UtcNow;
                    }
                    await executionsRepo.UpdateAsync(execution, ct);

                    // Only a failed outcome sends a notification, and only when a notifier is
                    // registered.
                    if (newStatus == DeploymentStatus.Failed)
                    {
                        _logger.LogWarning("Deployment execution {ExecutionId} failed: approval gate timed out on step exec {StepExecutionId}", execution.Id, stepExec.Id);
                        if (notifier != null)
                        {
                            try
                            {
                                // Sent after the execution update is saved, so a notification
                                // failure leaves the saved status in place.
                                await notifier.NotifyAsync(new DeploymentEvent(
                                    execution.Id,
                                    execution.PipelineId,
                                    DeploymentEventKind.Failed,
                                    execution.TriggeredBy,
                                    execution.Note,
                                    DateTimeOffset.UtcNow), ct);
                            }
                            catch (Exception ex)
                            {
                                // Logged as a warning and swallowed so the loop moves on to the
                                // next gate.
                                _logger.LogWarning(ex, "Failed to notify approval timeout for {ExecutionId}", execution.Id);
                            }
                        }
                    }
                    else
                    {
                        // Reached for every rollup result other than Failed.
                        _logger.LogInformation("Approval gate timed out on step exec {StepExecutionId} of execution {ExecutionId}, but the execution stays {Status} - a sibling branch is still draining", stepExec.Id, execution.Id, newStatus);
                    }
                }
            }
            catch (Exception ex)
            {
                // Writes already saved for this gate before the error stay saved; the loop
                // continues with the next waiting step.
                _logger.LogError(ex, "Error expiring approval gate for step execution {StepExecutionId}", stepExec.Id);
            }
        }
    }
}
