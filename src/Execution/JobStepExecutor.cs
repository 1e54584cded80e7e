/*
 * Runs the steps of one claimed deployment job in order and records each step's outcome, then
 * finishes the job with a final status. ExecuteAsync loads the execution and its environment
 * context, gets a per-job temp workspace, copies artifacts from upstream jobs into it, and sends
 * each step to the handler registry. While a handler runs, a background poller watches the step
 * row for cancellation, and the handler's progress callback renews the job lease. Steps that
 * already succeeded with output are skipped, so a retried job resumes where it stopped. After the
 * last step succeeds, the workspace's artifacts folder is saved; FinishJobAsync then completes the
 * job row and, only if that works, runs scheduler maintenance.
 */
using System.Text.Json;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Assertions;
using BrinoRex.WelroTor.Engine.Scheduling;
using BrinoRex.WelroTor.Engine.Secrets;
using BrinoRex.WelroTor.Engine.Workers;
using Microsoft.Extensions.Logging;

namespace BrinoRex.WelroTor.Engine.Execution;

public sealed class JobStepExecutor
{
    /// <summary>
    /// Shared by every instance and only used to fetch artifacts offered as a remote URL.
    /// </summary>
    private static readonly HttpClient ArtifactHttpClient = new();
    private static readonly StepAssertionEvaluator AssertionEvaluator = new();

    private readonly IDeploymentExecutionRepository _executions;
    private readonly IDeploymentStepExecutionRepository _stepExecutions;
    private readonly IDeploymentJobExecutionRepository _jobExecutions;
    private readonly ExecutionEnvironmentContextLoader _contextLoader;
    private readonly IDeploymentHandlerRegistry _handlerRegistry;
    private readonly JobScheduler _scheduler;
    private readonly ILogger<JobStepExecutor> _logger;
    private readonly EmbeddedRunnerOptions _embeddedOptions;
    /// <summary>
    /// Both artifact dependencies are optional: saving needs only the store, while copying inputs
    /// in needs the store and the resolver.
    /// </summary>
    private readonly ArtifactStorage.IArtifactStore? _artifactStore;
    private readonly ArtifactStorage.ArtifactChainResolver? _artifactResolver;

    public JobStepExecutor(
        IDeploymentExecutionRepository executions,
        IDeploymentStepExecutionRepository stepExecutions,
        IDeploymentJobExecutionRepository jobExecutions,
        ExecutionEnvironmentContextLoader contextLoader,
        IDeploymentHandlerRegistry handlerRegistry,
        JobScheduler scheduler,
        ILogger<JobStepExecutor> logger,
        EmbeddedRunnerOptions? embeddedOptions = null,
        ArtifactStorage.IArtifactStore? artifactStore = null,
        ArtifactStorage.ArtifactChainResolver? artifactResolver = null)
    {
        _executions = executions;
        _stepExecutions = stepExecutions;
        _jobExecutions = jobExecutions;
        _contextLoader = contextLoader;
        _handlerRegistry = handlerRegistry;
        _scheduler = scheduler;
        _logger = logger;
        // A missing options object is replaced with a default one, so the field is never null.
        _embeddedOptions = embeddedOptions ?? new EmbeddedRunnerOptions();
        _artifactStore = artifactStore;
        _artifactResolver = artifactResolver;
    }

    public async Task ExecuteAsync(JobClaim claim, CancellationToken ct)
    {
        DeploymentJobExecution job = claim.Job;

        // Re-read from SQL: the claim's object may be stale vs the true SQL state, and later
        // statement-level operations (TTL extensions, Complete/Fail/maintenance) must use the
        // job's true state rather than a snapshot taken at claim time.
        DeploymentExecution execution = await _executions.GetByIdAsync(job.DeploymentExecutionId, ct)
            ?? throw new InvalidOperationException(
                $"Execution {job.DeploymentExecutionId} was not found for job '{job.JobKey}'.");

        ExecutionEnvironmentContext context = await _contextLoader.LoadAsync(
            execution.PipelineId, execution, claim.Steps, ct);

        SecretLogMasker masker = new(context.SecretValues);

        // ToDictionary throws on a duplicate PipelineStepId, which lands in the general catch
        // below and fails the job.
        Dictionary<Guid, DeploymentStepExecution> existingByStep =
            (await _stepExecutions.ListForJobAsync(job.DeploymentExecutionId, job.Id, ct))
            .ToDictionary(s => s.PipelineStepId);

        // The workspace is unique per execution and job key:
        // <temp>/brinorex-welrotor/<executionId>/<jobKey>.
        string workspace = Path.Combine(
            Path.GetTempPath(), "brinorex-welrotor", execution.Id.ToString(), job.JobKey);

        try
        {
            await MaterializeInputsAsync(job, workspace, ct);

            // OrderBy is stable, so steps that share an Order value keep their order from the
            // claim.
            foreach (PipelineStep step in claim.Steps.OrderBy(s => s.Order))
            {
                PipelineStep resolvedStep = ResolveWorkspacePlaceholder(step, workspace);

                DeploymentStepExecution stepExec;
                // A row that succeeded and stored output is skipped. A Succeeded row whose
                // OutputJson is empty falls through, is reused as it stands, and runs again.
                if (existingByStep.TryGetValue(step.Id, out DeploymentStepExecution? existing) &&
                    existing.Status == DeploymentStatus.Succeeded &&
                    !string.IsNullOrEmpty(existing.OutputJson))
                {
                    continue;
                }

                if (existing is not null)
                {
                    stepExec = existing;
                    // Pending (a requested retry), failed or cancelled rows are reset and reused
                    // rather than duplicated. A row still InProgress is reused without any reset.
                    if (stepExec.Status == DeploymentStatus.Pending ||
                        stepExec.Status == DeploymentStatus.Failed ||
                        stepExec.Status == DeploymentStatus.Cancelled)
                    {
                        stepExec.Status = DeploymentStatus.InProgress;
                        stepExec.StartedAt = DateTimeOffset.UtcNow;
                        stepExec.Error = null;
                        await _stepExecutions.UpdateAsync(stepExec, ct);
                    }
                }
                else
                {
                    // Adds a new InProgress row with a start line in its log, and records it in
                    // the map like rows loaded at start.
                    stepExec = await CreateStepExecutionAsync(execution, job, step, ct);
                    existingByStep[step.Id] = stepExec;
                }

                using CancellationTokenSource stepCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Polls the step row every 2 seconds; when someone marks it Cancelled, stepCts is
                // cancelled, which the handler sees through the token it gets. The loop ends on
                // that, on cancellation of ct, or when stepCts is cancelled after the handler
                // returns.
                Task cancellationMonitor = Task.Run(async () =>
                {
                    while (!stepCts.Token.IsCancellationRequested)
                    {
                        try
                        {
                            await Task.Delay(TimeSpan.FromSeconds(2), stepCts.Token);

                            DeploymentStepExecution? latestStep = await _stepExecutions.GetByIdAsync(stepExec.Id, stepCts.Token);
                            if (latestStep?.Status == DeploymentStatus.Cancelled)
                            {
                                _logger.LogInformation("Step {StepName} (Order {Order}) was cancelled, terminating execution",
                                    step.Name, step.Order);
                                await stepCts.CancelAsync();
                                break;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                    }
                }, ct);

                // The expiry granted at claim time is the value the first ExtendLeaseAsync call
                // expects to find on the row.
                DateTimeOffset leaseExpiresAt = claim.Job.LeaseUntil!.Value;
                // Each heartbeat renews the full lease that a claim grants, so a step that starts
                // late in the lease never gets a short or negative TTL. For example, a heartbeat at
                // 12:08:30 moves expiry to 12:10:30.
                TimeSpan leaseTtl = JobScheduler.LeaseDuration;
                // Starts the 5-second heartbeat window at step start, so progress reported in the
                // first 5 seconds is dropped.
                DateTimeOffset lastHeartbeat = DateTimeOffset.UtcNow;
                JobStepContext jobStepContext = new(
                    JobId: job.Id,
                    DeploymentExecutionId: job.DeploymentExecutionId,
                    JobLeaseTtl: leaseTtl,
                    ArtifactResolver: _artifactResolver,
                    PublishProgressAsync: async text =>
                    {
                        DateTimeOffset now = DateTimeOffset.UtcNow;
                        // Throttle: calls less than 5 seconds after the last heartbeat return
                        // without extending the lease or saving progress text. For example, calls
                        // at 1s and 4s after start are dropped and a call at 6s goes through.
                        if (now - lastHeartbeat < TimeSpan.FromSeconds(5))
                            return;
                        lastHeartbeat = now;
                        // The extend is conditional on this runner and the expected expiry; false
                        // means the row no longer matches, for example after the lease monitor
                        // reassigned the job.
                        if (!await _jobExecutions.ExtendLeaseAsync(job.Id, claim.Job.RunnerId!.Value, leaseExpiresAt, now + leaseTtl, now, ct))
                        {
                            _logger.LogWarning(
                                "Job '{JobKey}' of execution {ExecutionId} could not extend its lease (runner {RunnerId}); abandoning the job — lease monitor will requeue it",
                                job.JobKey, job.DeploymentExecutionId, claim.Job.RunnerId!.Value);
                            // Cancels the step token before throwing, so the handler and the
                            // cancellation poller both stop.
                            await stepCts.CancelAsync();
                            throw new OperationCanceledException("Job lease no longer held; abandoning job.", ct);
                        }

                        // Keeps the expected expiry in step with the row, so the next extend call
                        // matches, in this step and in the steps after it.
                        leaseExpiresAt = now + leaseTtl;
                        job.LeaseUntil = leaseExpiresAt;
                        await _jobExecutions.UpdateProgressAsync(job.Id, text, now, ct);
                    });

                // The handler gets the step with {{Workspace}} already replaced and the linked
                // token, so both the poller and a failed lease extend can cancel it.
                StepExecutionResult result = await _handlerRegistry.ExecuteAsync(
                    resolvedStep, context, stepExec, masker, jobStepContext, stepCts.Token);

                // Stops the poller once the handler has returned; it would otherwise keep polling
                // until ct is cancelled.
                await stepCts.CancelAsync();

                try
                {
                    // The poller catches its own cancellation, but awaiting it can still throw if
                    // ct was cancelled before Task.Run started the delegate.
                    await cancellationMonitor;
                }
                catch (OperationCanceledException)
                {
                    // expected
                }
                stepExec.Output = result.Output;

                bool success = result.Success;
                // Assertions run only on a handler success, with the run's placeholders resolved.
                if (success && !string.IsNullOrWhiteSpace(resolvedStep.AssertionsJson))
                {
                    (bool passed, string message) = await AssertionEvaluator.EvaluateAsync(context.Resolve(resolvedStep.AssertionsJson), ct);
                    // The outcome is recorded in the step log whether or not the assertions passed.
                    stepExec.Log = masker.Mask(stepExec.Log + $"[assertions] {message}\n");
                    if (!passed)
                    {
                        success = false;
                        // The new failed result keeps the handler's Output, so only the status and
                        // error change.
                        result = new StepExecutionResult(false, $"Step assertions failed: {masker.Mask(message)}", result.Output);
                    }
                }

                stepExec.Status = success ? DeploymentStatus.Succeeded : DeploymentStatus.Failed;
                stepExec.CompletedAt = DateTimeOffset.UtcNow;
                stepExec.Error = result.Error;
                await _stepExecutions.UpdateAsync(stepExec, ct);
                // The first failing step ends the job: later steps do not run and no artifacts are
                // saved, while the finally block still deletes the workspace.
                if (!success)
                {
                    await FinishJobAsync(job, JobExecutionStatus.Failed, execution.Id, ct);
                    return;
                }
            }

            // Artifacts are saved only after every step in the claim has succeeded or been
            // skipped.
            await SaveArtifactsAsync(execution, job, workspace, ct);
            await FinishJobAsync(job, JobExecutionStatus.Succeeded, execution.Id, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter sends cancellation here only when the caller's ct is cancelled. An
            // OperationCanceledException raised while ct is not cancelled, such as one from
            // stepCts alone, goes to the next catch.
            await FinishJobAsync(job, JobExecutionStatus.Cancelled, execution.Id, ct);
        }
        catch (Exception ex)
        {
            // Error gets the short masked message and Progress the full masked exception text with
            // stack trace, both set before FinishJobAsync stores the job.
            job.Error = masker.Mask(ex.Message);
            job.Progress = masker.Mask(ex.ToString());
            await FinishJobAsync(job, JobExecutionStatus.Failed, execution.Id, ct);
        }
        finally
        {
            // Runs on every exit path, including the early return after a failed step; any failure
            // to delete is ignored.
            if (Directory.Exists(workspace))
            {
                try
                {
                    Directory.Delete(workspace, recursive: true);
                }
                catch
                {
                    // Best effort cleanup.
                }
            }
        }
    }

    private async Task<DeploymentStepExecution> CreateStepExecutionAsync(
        DeploymentExecution execution, DeploymentJobExecution job, PipelineStep step, CancellationToken ct)
    {
        // The row starts as InProgress with a start timestamp in its log; the two UtcNow reads may
        // differ slightly.
        DeploymentStepExecution stepExec = new()
        {
            Id = Guid.NewGuid(),
            DeploymentExecutionId = execution.Id,
            PipelineStepId = step.Id,
            JobExecutionId = job.Id,
            Order = step.Order,
            Status = DeploymentStatus.InProgress,
            StartedAt = DateTimeOffset.UtcNow,
            Log = $"Step '{step.Name}' started at {DateTimeOffset.UtcNow:u}.\n"
        };

        await _stepExecutions.AddAsync(stepExec, ct);
        return stepExec;
    }

    /// <summary>
    /// What the job's steps left in {{Workspace}}/artifacts becomes the job's artifacts, a folder
    /// zipped, which later jobs receive under {{Workspace}}/inputs/&lt;jobKey&gt;.
    /// </summary>
    private async Task SaveArtifactsAsync(DeploymentExecution execution, DeploymentJobExecution job, string workspace, CancellationToken ct)
    {
        // Only the top level of artifacts is walked: each file is saved on its own, and each
        // subfolder is saved whole under its folder name.
        string artifacts = Path.Combine(workspace, "artifacts");
        if (_artifactStore is null || !Directory.Exists(artifacts))
            return;

        foreach (string file in Directory.EnumerateFiles(artifacts))
            await _artifactStore.SaveFileAsync(execution.Id, job.JobKey, file, Path.GetFileName(file), ct);
        foreach (string directory in Directory.EnumerateDirectories(artifacts))
            await _artifactStore.SaveDirectoryAsync(execution.Id, job.JobKey, directory, Path.GetFileName(directory), ct);
    }

    private async Task MaterializeInputsAsync(DeploymentJobExecution job, string workspace, CancellationToken ct)
    {
        // Input artifacts are copied in only when both the store and the resolver were given;
        // otherwise the job starts with no inputs folder.
        if (_artifactStore is null || _artifactResolver is null)
            return;

        foreach (var input in JobGraphJson.ParseArtifactInputs(job.ArtifactInputsJson))
        {
            // Finds which execution holds the named upstream job's artifacts, which may differ
            // from this job's own execution.
            Guid actualExecutionId = await _artifactResolver.ResolveExecutionForJobAsync(
                job.DeploymentExecutionId, input.FromJob, ct);

            IReadOnlyList<ArtifactStorage.ArtifactInfo> available =
                _artifactStore.List(actualExecutionId, input.FromJob);

            // A blank name or "*" takes every artifact of that job; any other name is matched
            // ignoring case, and no match copies nothing.
            IReadOnlyList<ArtifactStorage.ArtifactInfo> selected =
                string.IsNullOrWhiteSpace(input.Name) || input.Name == "*"
                    ? available
                    : available.Where(a => string.Equals(a.Name, input.Name, StringComparison.OrdinalIgnoreCase)).ToList();

            foreach (var artifact in selected)
            {
                ArtifactStorage.ArtifactDownload? download =
                    await _artifactStore.OpenDownloadAsync(actualExecutionId, input.FromJob, artifact.Name, ct);
                // An artifact that cannot be opened is skipped, not treated as an error.
                if (download is null)
                    continue;

                // Each artifact lands at <workspace>/inputs/<fromJob>/<name>; creating the parent
                // folder first lets File.Copy and File.Create succeed.
                string targetPath = Path.Combine(workspace, "inputs", input.FromJob, artifact.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                await MaterializeDownloadAsync(download, targetPath, ct);
            }
        }
    }

    private static async Task MaterializeDownloadAsync(ArtifactStorage.ArtifactDownload download, string targetPath, CancellationToken ct)
    {
        // A local file is copied directly, replacing any file already at the target.
        if (download is ArtifactStorage.ArtifactDownload.LocalPath local)
        {
            File.Copy(local.Path, targetPath, overwrite: true);
            return;
        }

        Stream stream;
        if (download is ArtifactStorage.ArtifactDownload.StreamContent content)
        {
            stream = await content.OpenAsync(ct);
        }
        else if (download is ArtifactStorage.ArtifactDownload.RemoteUrl url)
        {
            stream = await ArtifactHttpClient.GetStreamAsync(url.Url, ct);
        }
        else
        {
            // A download of any other kind writes nothing.
            return;
        }

        // Both streams are disposed after the copy, and File.Create truncates an existing target
        // file.
        await using (stream)
        await using (FileStream target = File.Create(targetPath))
        {
            await stream.CopyToAsync(target, ct);
        }
    }

    internal static string ResolveWorkspacePlaceholder(string json, string workspace)
    {
        // Null or empty text is returned unchanged, so steps without config or assertions pass
        // through.
        if (string.IsNullOrEmpty(json)) return json;
        // The workspace path is an OS path ('C:\...'); its backslashes are doubled so the
        // substituted text stays valid JSON.
        string jsonSafeWorkspace = workspace.Replace("\\", "\\\\");
        // The placeholder is matched ignoring case, so {{workspace}} is replaced too. For example,
        // workspace C:\Temp\x becomes C:\\Temp\\x in the JSON text, which reads back as C:\Temp\x;
        // a path without backslashes is inserted unchanged.
        return json.Replace("{{Workspace}}", jsonSafeWorkspace,
            StringComparison.OrdinalIgnoreCase);
    }

    private static PipelineStep ResolveWorkspacePlaceholder(PipelineStep step, string workspace)
    {
        string handlerConfig = ResolveWorkspacePlaceholder(step.HandlerConfigJson, workspace);
        string assertions = ResolveWorkspacePlaceholder(step.AssertionsJson, workspace);

        // When neither field held a placeholder, the same instance is returned and no copy is
        // made.
        if (handlerConfig == step.HandlerConfigJson && assertions == step.AssertionsJson)
            return step;

        // Copies the step's listed properties, putting in the two resolved JSON fields.
        return new PipelineStep
        {
            Id = step.Id, PipelineId = step.PipelineId, JobId = step.JobId, Order = step.Order, Name = step.Name,
            HandlerType = step.HandlerType, HandlerConfigJson = handlerConfig, AssertionsJson = assertions,
            TimeoutMinutes = step.TimeoutMinutes, TemplateId = step.TemplateId, TemplateVersionId = step.TemplateVersionId
        };
    }

    private async Task FinishJobAsync(
        DeploymentJobExecution job, JobExecutionStatus status, Guid executionId, CancellationToken ct)
    {
        // Completion is conditional on the job still being held by its runner; forceUnassign is
        // passed so the completed row is released.
        bool completed = await _jobExecutions.TryCompleteAsync(
            job.Id, job.RunnerId!.Value, status, job.Error, forceUnassign: true, DateTimeOffset.UtcNow, ct);

        // False means the lease monitor took the job first; maintenance is skipped because the
        // monitor's own path already ran it for this execution.
        if (!completed)
        {
            _logger.LogWarning(
                "Job '{JobKey}' of execution {ExecutionId} lost its lease to the lease monitor before it could finish as {Status}; the monitor's own requeue/fail already ran maintenance for this execution",
                job.JobKey, executionId, status);
            return;
        }

        // Maintenance runs only after this runner completed the job, so it sees the job's final
        // status.
        await _scheduler.RunMaintenanceAsync(executionId, ct);
    }
}
