/*
 * Drives the deployment engine end to end through an in-process TestEngine. Each test builds a
 * pipeline of steps, and for graph cases pipeline jobs, then triggers it through
 * IDeploymentService. It waits on the stored execution and asserts on the execution, job and
 * step-attempt rows read back from the repositories. Tests that must change data between the
 * trigger and the run start the engine with start: false and call Host.StartAsync later, so the
 * queued execution is only picked up once that setup is in place. The helpers at the end build job
 * graphs, store encrypted secrets, poll for a running step attempt and backdate a step's start so
 * timeout paths run without real waiting.
 */
using System.Text.Json;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Persistence;
using BrinoRex.WelroTor.Engine.Services;
using BrinoRex.WelroTor.Engine.Workers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using static BrinoRex.WelroTor.Engine.Tests.TestEngine;

namespace BrinoRex.WelroTor.Engine.Tests;

/// <summary>Triggers, cancels, retries, job graphs, timeouts, approval gates, settings and secrets.</summary>
public class LifecycleTests
{
    /// <summary>
    /// Held as a constant so the secrecy tests can search every log and error for the exact
    /// plaintext after masking.
    /// </summary>
    private const string SecretValue = "s3cr3t-Value-42";

    [Fact]
    public async Task Trigger_replays_its_idempotency_key_and_runs_the_definition_it_captured()
    {
        // start: false keeps the host from running the execution, so a step can be added to the
        // pipeline after the trigger and before any run.
        await using var engine = await StartAsync(start: false);
        var pipeline = await engine.CreatePipelineAsync(null, Step("mock", new { text = "captured" }));
        var service = engine.Get<IDeploymentService>();
        var request = new TriggerDeploymentRequest(pipeline.Id, "test", IdempotencyKey: "delivery-1");

        // The repeated trigger carries the same IdempotencyKey and is expected to return the first
        // execution's id instead of creating a second execution.
        var first = await service.TriggerDeploymentAsync(request);
        Assert.Equal(first.Id, (await service.TriggerDeploymentAsync(request)).Id);
        // A second step added after the trigger; if the run read the live pipeline instead of the
        // definition captured at trigger time, a second step attempt would appear.
        var added = Step("mock", new { text = "added later" });
        added.PipelineId = pipeline.Id;
        added.Order = 2;
        await engine.Get<IPipelineStepRepository>().AddAsync(added);
        await engine.Host.StartAsync();

        Assert.Equal(DeploymentStatus.Succeeded, (await engine.WaitAsync(first.Id)).Status);
        // Assert.Single shows that only the one captured step ran, even though the pipeline now
        // holds two.
        Assert.Contains("captured", Assert.Single(await engine.StepsAsync(first.Id)).Log);
    }

    [Fact]
    public async Task Release_tag_pipeline_starts_only_from_an_authenticated_tag_webhook_and_a_tag_keeps_its_commit()
    {
        // The host never starts here, so this test only exercises the trigger policy and no
        // execution is run.
        await using var engine = await StartAsync(start: false);
        var pipeline = await engine.CreatePipelineAsync(null, Step("brinorex.app.publish", new { action = "status", platform = "android" }));
        var service = engine.Get<IDeploymentService>();
        const string commit = "0123456789abcdef0123456789abcdef01234567";
        // Builds a webhook trigger for this pipeline; authenticated defaults to true, so each
        // refused request below breaks just one condition.
        TriggerDeploymentRequest Webhook(string triggerRef, string sha, bool authenticated = true)
            => new(pipeline.Id, "ci", TriggerKind: "webhook", TriggerRef: triggerRef, TriggerCommitSha: sha, TriggerAuthenticated: authenticated);

        // The refused requests are a plain trigger with no webhook, an unauthenticated webhook, a
        // branch ref instead of a tag ref, and a commit value that is not hex.
        foreach (var refused in new[]
                 {
                     new TriggerDeploymentRequest(pipeline.Id, "someone"),
                     Webhook("refs/tags/v1.0.0", commit, authenticated: false),
                     Webhook("refs/heads/main", commit),
                     Webhook("refs/tags/v1.0.0", "not-a-sha"),
                 })
        {
            await Assert.ThrowsAsync<ReleaseTagTriggerPolicyException>(() => service.TriggerDeploymentAsync(refused));
        }
        // A refused trigger must leave no execution behind.
        Assert.Empty(await service.GetRecentExecutionsByPipelineAsync(pipeline.Id));

        var release = await service.TriggerDeploymentAsync(Webhook("refs/tags/v1.0.0", commit));
        // Once a tag has been accepted for one commit, the same tag pointing at another commit is
        // refused.
        var moved = await Assert.ThrowsAsync<ReleaseTagTriggerPolicyException>(
            () => service.TriggerDeploymentAsync(Webhook("refs/tags/v1.0.0", "fedcba9876543210fedcba9876543210fedcba98")));
        Assert.Contains("already recorded for a different commit", moved.Message);
        // The same commit in upper case is accepted, so the recorded commit matches regardless of
        // case, and it yields a new execution rather than replaying the first one.
        Assert.NotEqual(release.Id, (await service.TriggerDeploymentAsync(Webhook("refs/tags/v1.0.0", commit.ToUpperInvariant()))).Id);
    }

    [Fact]
    public async Task Cancel_deployment_cancels_its_unfinished_jobs_and_the_running_job_stops()
    {
        await using var engine = await StartAsync();
        var pipeline = await engine.CreatePipelineAsync(null, Step("delay", new { seconds = 10 }), Step("mock", new { text = "after" }));
        var service = engine.Get<IDeploymentService>();
        var execution = await service.TriggerDeploymentAsync(new TriggerDeploymentRequest(pipeline.Id, "test"));
        // Waiting for Running ensures the cancel arrives while the 10-second delay step is still
        // in progress.
        await engine.WaitAsync(execution.Id, e => e.Status == DeploymentStatus.Running);

        Assert.True(await service.CancelDeploymentAsync(execution.Id));

        Assert.Equal(DeploymentStatus.Cancelled, (await engine.Get<IDeploymentExecutionRepository>().GetByIdAsync(execution.Id))!.Status);
        // Two steps with no pipeline jobs end up in a single job row, and that row is cancelled
        // together with the execution.
        var job = Assert.Single(await engine.Get<IDeploymentJobExecutionRepository>().GetByExecutionAsync(execution.Id));
        Assert.Equal(JobExecutionStatus.Cancelled, job.Status);
        // A second cancel of an already cancelled execution returns false.
        Assert.False(await service.CancelDeploymentAsync(execution.Id));
        // The job's next heartbeat finds its lease gone and abandons the job before its second step.
        await Task.Delay(TimeSpan.FromSeconds(12));
        // Twelve seconds outlasts the 10-second delay, yet only the first step has an attempt and
        // the execution stays Cancelled; the finishing step neither starts the "after" step nor
        // overwrites the status.
        Assert.Single(await engine.StepsAsync(execution.Id));
        Assert.Equal(DeploymentStatus.Cancelled, (await engine.Get<IDeploymentExecutionRepository>().GetByIdAsync(execution.Id))!.Status);
    }

    [Fact]
    public async Task Heartbeats_keep_the_lease_of_a_job_whose_steps_each_outlast_a_heartbeat()
    {
        await using var engine = await StartAsync();
        // Two steps of 9 and 6.5 seconds, each long enough to span a heartbeat, so the lease is
        // renewed while a step runs.
        var pipeline = await engine.CreatePipelineAsync(null, Step("delay", new { seconds = 9 }), Step("delay", new { seconds = 6.5 }));
        var jobs = engine.Get<IDeploymentJobExecutionRepository>();
        // How long each lease the job held had left when it was first seen: the claim's, then one per step's heartbeat,
        // which renews the full lease however late in the lease its step started.
        var leases = new Dictionary<DateTimeOffset, TimeSpan>();

        // The wait predicate is synchronous, so it reads the job row with .Result on each poll;
        // TryAdd records the remaining time only on the first sighting of each distinct
        // LeaseUntil.
        var execution = await engine.WaitAsync((await engine.Get<IDeploymentService>().TriggerDeploymentAsync(new TriggerDeploymentRequest(pipeline.Id, "test"))).Id, e =>
        {
            if (jobs.GetByExecutionAsync(e.Id).Result.SingleOrDefault()?.LeaseUntil is { } until) leases.TryAdd(until, until - DateTimeOffset.UtcNow);
            return e.Status is not (DeploymentStatus.Pending or DeploymentStatus.Running);
        });

        Assert.Equal(DeploymentStatus.Succeeded, execution.Status);
        var job = Assert.Single(await jobs.GetByExecutionAsync(execution.Id));
        // After success the job's Progress still holds the message of its last step.
        Assert.Equal("Running step 'delay'.", job.Progress);
        // Three distinct deadlines are expected: one from the claim and one heartbeat renewal per
        // step.
        Assert.Equal(3, leases.Count);
        // Each deadline had 119 to 120 seconds left when first seen, so every renewal restarts a
        // full lease from the time of the heartbeat and does not extend the previous deadline.
        Assert.All(leases.Values, left => Assert.InRange(left.TotalSeconds, 119, 120));
    }

    [Fact]
    public async Task Retry_deployment_and_retry_from_step_create_linked_executions()
    {
        await using var engine = await StartAsync();
        // The marker file does not exist yet, so step 2's test -f fails until the test writes the
        // file.
        var marker = Path.Combine(TempDirectory(), "marker");
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("mock", new { text = "one" }), Step("local.shell", new { command = $"test -f {marker}" }), Step("mock", new { text = "three" }));
        var service = engine.Get<IDeploymentService>();
        var original = await engine.RunAsync(pipeline.Id);
        Assert.Equal(DeploymentStatus.Failed, original.Status);

        // Retrying from step 2 before the marker exists fails again and produces a failed retry of
        // its own.
        var stillFailing = await engine.WaitAsync((await service.RetryFromStepAsync(original.Id, 2, "test")).Id);
        Assert.Equal(DeploymentStatus.Failed, stillFailing.Status);
        await File.WriteAllTextAsync(marker, "ready");
        // This retry starts from the failed retry, not from the original, so the test can check
        // how the chain is linked.
        var fromStep = await engine.WaitAsync((await service.RetryFromStepAsync(stillFailing.Id, 2, "test")).Id);

        Assert.Equal(DeploymentStatus.Succeeded, fromStep.Status);
        // The root stays the first execution, the parent is the execution retried directly, and
        // the start order is recorded.
        Assert.Equal((original.Id, stillFailing.Id, 2), (fromStep.RootExecutionId!.Value, fromStep.ParentExecutionId!.Value, fromStep.StartFromStepOrder!.Value));
        // A retry from step 2 creates attempts only for steps 2 and 3; step 1 does not run again.
        Assert.Equal([2, 3], (await engine.StepsAsync(fromStep.Id)).Select(step => step.Order));
        // A succeeded execution cannot be retried from a step, and step order 0 is refused for the
        // original.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RetryFromStepAsync(fromStep.Id, 2, "test"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RetryFromStepAsync(original.Id, 0, "test"));

        // The original can still be retried as a whole even though a step retry of it has already
        // succeeded, and a full retry runs all three steps.
        var retried = await engine.WaitAsync((await service.RetryDeploymentAsync(original.Id, "test")).Id);
        Assert.Equal(DeploymentStatus.Succeeded, retried.Status);
        Assert.Equal(3, (await engine.StepsAsync(retried.Id)).Count);
        // A full retry of an execution that succeeded is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RetryDeploymentAsync(retried.Id, "test"));
    }

    [Fact]
    public async Task Retry_step_queues_its_job_again_and_resumes_at_the_new_attempt()
    {
        await using var engine = await StartAsync();
        var marker = Path.Combine(TempDirectory(), "marker");
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("mock", new { text = "one" }), Step("local.shell", new { command = $"test -f {marker}" }), Step("mock", new { text = "three" }));
        var execution = await engine.RunAsync(pipeline.Id);
        // Index 1 is the failed attempt of step 2; step 3 never ran, so only two attempts exist
        // before the retry.
        var failed = (await engine.StepsAsync(execution.Id))[1];
        await File.WriteAllTextAsync(marker, "ready");

        // A step retry reuses the same execution id and queues its job again rather than creating
        // a linked execution.
        Assert.True(await engine.Get<IDeploymentService>().RetryStepAsync(failed.Id, "test"));

        Assert.Equal(DeploymentStatus.Succeeded, (await engine.WaitAsync(execution.Id)).Status);
        var attempts = await engine.StepsAsync(execution.Id);
        // The orders 1, 2, 2, 3 show that step 1 was not re-run, the failed attempt of step 2 is
        // kept, and a new attempt of step 2 was followed by step 3.
        Assert.Equal([1, 2, 2, 3], attempts.Select(step => step.Order));
        Assert.Equal([DeploymentStatus.Succeeded, DeploymentStatus.Failed, DeploymentStatus.Succeeded, DeploymentStatus.Succeeded],
            attempts.Select(step => step.Status));
        // A step attempt that succeeded cannot be retried.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.Get<IDeploymentService>().RetryStepAsync(attempts[0].Id, "test"));
    }

    [Fact]
    public async Task Retry_failed_jobs_carries_succeeded_jobs_over_and_a_second_call_returns_the_first_retry()
    {
        await using var engine = await StartAsync();
        var marker = Path.Combine(TempDirectory(), "marker");
        var build = Job("build", 1);
        // deploy depends on build, so only deploy fails while the marker is missing.
        var deploy = Job("deploy", 2, "build");
        var pipeline = await CreateGraphAsync(engine, [build, deploy],
            Step("mock", new { text = "built" }, jobId: build.Id), Step("local.shell", new { command = $"test -f {marker}" }, jobId: deploy.Id));
        var service = engine.Get<IDeploymentService>();
        var original = await engine.RunAsync(pipeline.Id);
        Assert.Equal(DeploymentStatus.Failed, original.Status);
        await File.WriteAllTextAsync(marker, "ready");

        var retry = await service.RetryFailedJobsAsync(original.Id, "test");
        // A second call for the same original returns the retry already created instead of
        // starting another one.
        Assert.Equal(retry.Id, (await service.RetryFailedJobsAsync(original.Id, "test")).Id);

        Assert.Equal(DeploymentStatus.Succeeded, (await engine.WaitAsync(retry.Id)).Status);
        var jobs = engine.Get<IDeploymentJobExecutionRepository>();
        var originalBuild = (await jobs.GetByExecutionAsync(original.Id)).Single(job => job.JobKey == "build");
        var carried = (await jobs.GetByExecutionAsync(retry.Id)).Single(job => job.JobKey == "build");
        // The retry's build job is carried over from the original through SourceJobExecutionId and
        // is not run again.
        Assert.Equal(originalBuild.Id, carried.SourceJobExecutionId);
        // Only step order 2, the deploy step, gets an attempt in the retry.
        Assert.Equal([2], (await engine.StepsAsync(retry.Id)).Select(step => step.Order));
    }

    [Fact]
    public async Task Retries_are_refused_once_a_store_upload_has_started()
    {
        // Nothing runs here; the test writes a failed state by hand to reach the retry guard.
        await using var engine = await StartAsync(start: false);
        var upload = Step("brinorex.app.publish", new { action = "upload", platform = "android" });
        var pipeline = await engine.CreatePipelineAsync(null, upload);
        var service = engine.Get<IDeploymentService>();
        // This publish pipeline accepts only an authenticated tag webhook, so the trigger is built
        // to pass that policy.
        var execution = await service.TriggerDeploymentAsync(new TriggerDeploymentRequest(pipeline.Id, "ci", TriggerKind: "webhook",
            TriggerRef: "refs/tags/v2.0.0", TriggerCommitSha: "abcdef0", TriggerAuthenticated: true));
        // The execution is marked Failed directly so that it is eligible for retry in every other
        // respect.
        execution.Status = DeploymentStatus.Failed;
        await engine.Get<IDeploymentExecutionRepository>().UpdateAsync(execution);
        // A recorded attempt of the upload step stands for an upload that has already started,
        // which is what the guard checks for.
        var attempt = new DeploymentStepExecution
        {
            Id = Guid.NewGuid(), DeploymentExecutionId = execution.Id, PipelineStepId = upload.Id, Order = 1, Status = DeploymentStatus.Failed,
        };
        await engine.Get<IDeploymentStepExecutionRepository>().AddAsync(attempt);

        // The full retry, the retry from a step and the single-step retry all refuse with the same
        // message prefix.
        foreach (var retry in new Func<Task>[]
                 {
                     () => service.RetryDeploymentAsync(execution.Id, "test"),
                     () => service.RetryFromStepAsync(execution.Id, 1, "test"),
                     () => service.RetryStepAsync(attempt.Id, "test"),
                 })
        {
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(retry);
            Assert.StartsWith("Retry is blocked because a store upload or release step already started.", refused.Message);
        }
    }

    [Fact]
    public async Task Cancel_step_stops_the_running_step_within_seconds()
    {
        await using var engine = await StartAsync();
        var pipeline = await engine.CreatePipelineAsync(null, Step("delay", new { seconds = 60 }), Step("mock", new { text = "after" }));
        var execution = await engine.Get<IDeploymentService>().TriggerDeploymentAsync(new TriggerDeploymentRequest(pipeline.Id, "test"));
        var running = await WaitForRunningStepAsync(engine, execution.Id);

        // The name passed to CancelStepAsync appears in the cancelled step's log.
        Assert.True(await engine.Get<IDeploymentService>().CancelStepAsync(running.Id, "operator"));

        // Cancelling a step fails the execution rather than cancelling it, and within 10 seconds,
        // far short of the 60-second delay.
        Assert.Equal(DeploymentStatus.Failed, (await engine.WaitAsync(execution.Id, seconds: 10)).Status);
        // The "after" step never starts once its predecessor is cancelled.
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        Assert.Equal(DeploymentStatus.Cancelled, step.Status);
        Assert.Contains("Step cancelled by operator", step.Log);
    }

    [Fact]
    public async Task Job_graph_runs_in_dependency_order_and_a_failed_job_skips_its_dependants()
    {
        await using var engine = await StartAsync();
        // build sleeps for a second before touching the marker, so test only passes if it starts
        // after build has finished.
        var marker = Path.Combine(TempDirectory(), "built");
        var build = Job("build", 1);
        var test = Job("test", 2, "build");
        // lint has no dependencies and fails with exit 1, and report depends on it, which gives a
        // second, independent branch that fails.
        var lint = Job("lint", 3);
        var report = Job("report", 4, "lint");
        var pipeline = await CreateGraphAsync(engine, [build, test, lint, report],
            Step("local.shell", new { command = $"sleep 1; touch {marker}" }, jobId: build.Id),
            Step("local.shell", new { command = $"test -f {marker}" }, jobId: test.Id),
            Step("local.shell", new { command = "exit 1" }, jobId: lint.Id),
            Step("mock", new { text = "report" }, jobId: report.Id));

        var execution = await engine.RunAsync(pipeline.Id);

        // The execution fails overall, yet build and test still succeed, so a failure in one
        // branch does not stop an independent branch.
        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var jobs = (await engine.Get<IDeploymentJobExecutionRepository>().GetByExecutionAsync(execution.Id)).ToDictionary(job => job.JobKey, job => job.Status);
        Assert.Equal(JobExecutionStatus.Succeeded, jobs["build"]);
        Assert.Equal(JobExecutionStatus.Succeeded, jobs["test"]);
        Assert.Equal(JobExecutionStatus.Failed, jobs["lint"]);
        Assert.Equal(JobExecutionStatus.Skipped, jobs["report"]);
    }

    [Fact]
    public async Task Dependency_cycle_fails_the_execution_at_planning()
    {
        await using var engine = await StartAsync();
        // first and second each depend on the other, forming a two-job cycle.
        var first = Job("first", 1, "second");
        var second = Job("second", 2, "first");
        var pipeline = await CreateGraphAsync(engine, [first, second],
            Step("mock", new { text = "a" }, jobId: first.Id), Step("mock", new { text = "b" }, jobId: second.Id));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        // No job rows exist, so the cycle is rejected while planning, before any job is created.
        Assert.Empty(await engine.Get<IDeploymentJobExecutionRepository>().GetByExecutionAsync(execution.Id));
    }

    [Fact]
    public async Task Job_whose_requirements_the_runner_does_not_meet_is_not_claimed()
    {
        await using var engine = await StartAsync();
        var gpu = Job("gpu", 1);
        // The gpu job requires a gpu.model key to exist, which this runner is expected not to
        // provide.
        gpu.RequirementsJson = """[{"key":"gpu.model","op":"exists"}]""";
        var plain = Job("plain", 2);
        // The plain job requires a cpu count of at least 1 under version comparison, which the
        // runner meets.
        plain.RequirementsJson = """[{"key":"runner.cpu-count","op":"versionAtLeast","value":"1"}]""";
        var pipeline = await CreateGraphAsync(engine, [gpu, plain],
            Step("mock", new { text = "gpu" }, jobId: gpu.Id), Step("mock", new { text = "plain" }, jobId: plain.Id));
        var execution = await engine.Get<IDeploymentService>().TriggerDeploymentAsync(new TriggerDeploymentRequest(pipeline.Id, "test"));
        var jobs = engine.Get<IDeploymentJobExecutionRepository>();

        // Waits until some job has succeeded, then allows another second in which the gpu job
        // could have been claimed if it were eligible.
        await engine.WaitAsync(execution.Id, _ => jobs.GetByExecutionAsync(execution.Id).Result.Any(job => job.Status == JobExecutionStatus.Succeeded));
        await Task.Delay(1000);

        var statuses = (await jobs.GetByExecutionAsync(execution.Id)).ToDictionary(job => job.JobKey, job => job.Status);
        Assert.Equal(JobExecutionStatus.Pending, statuses["gpu"]);
        Assert.Equal(JobExecutionStatus.Succeeded, statuses["plain"]);
        // The unclaimed gpu job stays Pending and keeps the whole execution in Running.
        Assert.Equal(DeploymentStatus.Running, (await engine.Get<IDeploymentExecutionRepository>().GetByIdAsync(execution.Id))!.Status);
    }

    [Fact]
    public async Task Claims_follow_priority_then_preferred_labels_when_slots_are_short()
    {
        // A single slot makes jobs run one at a time, so their StartedAt order shows the order in
        // which they were claimed.
        await using var engine = await StartAsync(new Dictionary<string, string?> { ["EmbeddedRunner:Slots"] = "1" });
        var plain = Job("plain", 1);
        var preferred = Job("preferred", 2);
        preferred.PreferredLabelsJson = """["label:embedded"]""";
        var urgent = Job("urgent", 3);
        // The three jobs have no dependencies; urgent gets priority 5 and preferred gets a
        // preferred label, while plain has neither and the lowest Order.
        urgent.Priority = 5;
        var pipeline = await CreateGraphAsync(engine, [plain, preferred, urgent],
            Step("delay", new { seconds = 0.3 }, jobId: plain.Id), Step("delay", new { seconds = 0.3 }, jobId: preferred.Id),
            Step("delay", new { seconds = 0.3 }, jobId: urgent.Id));

        var execution = await engine.RunAsync(pipeline.Id);

        var order = (await engine.Get<IDeploymentJobExecutionRepository>().GetByExecutionAsync(execution.Id))
            .OrderBy(job => job.StartedAt).Select(job => job.JobKey);
        // Priority wins first, a matching preferred label breaks the next choice, and Order alone
        // ranks last.
        Assert.Equal(["urgent", "preferred", "plain"], order);
    }

    [Fact]
    public async Task Approval_gate_parks_the_run_until_approved_once_and_fails_it_once_its_window_passes()
    {
        await using var engine = await StartAsync();
        var gate = Job("gate", 1);
        var deploy = Job("deploy", 2, "gate");
        var pipeline = await CreateGraphAsync(engine, [gate, deploy],
            Step("manual.approval", new { }, jobId: gate.Id, timeoutMinutes: 1), Step("mock", new { text = "deploy" }, jobId: deploy.Id));
        var service = engine.Get<IDeploymentService>();
        var jobs = engine.Get<IDeploymentJobExecutionRepository>();
        var stepRows = engine.Get<IDeploymentStepExecutionRepository>();
        // Triggers a run and waits until it parks in Waiting with the gate job Waiting;
        // Assert.Single holds because the earlier run was approved and finished before the second
        // park.
        async Task<(DeploymentExecution, DeploymentStepExecution)> ParkAsync()
        {
            var execution = await service.TriggerDeploymentAsync(new TriggerDeploymentRequest(pipeline.Id, "test"));
            await engine.WaitAsync(execution.Id, e => e.Status == DeploymentStatus.Waiting);
            Assert.Equal(JobExecutionStatus.Waiting, (await jobs.GetByExecutionAsync(execution.Id)).Single(job => job.JobKey == "gate").Status);
            return (execution, Assert.Single(await stepRows.GetWaitingApprovalAsync()));
        }

        var (approved, approvedGate) = await ParkAsync();
        // The approver's name is written into the gate's log, which is checked below.
        Assert.True(await service.ApproveStepAsync(approvedGate.Id, "release-manager"));
        var finished = await engine.WaitAsync(approved.Id);
        Assert.Equal(DeploymentStatus.Succeeded, finished.Status);
        Assert.NotNull(finished.StartedAt);
        // Index 1 is the deploy step's attempt, which runs only after the approval.
        Assert.Contains("[mock] deploy", (await engine.StepsAsync(approved.Id))[1].Log);
        Assert.Contains("Approved by release-manager at ", (await stepRows.GetByIdAsync(approvedGate.Id))!.Log);
        // A gate can be approved only once.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ApproveStepAsync(approvedGate.Id, "release-manager"));

        var (execution, waiting) = await ParkAsync();
        // Backdating by two minutes puts the gate past its one-minute window.
        await BackdateAsync(engine, waiting, TimeSpan.FromMinutes(2));
        // Uses the monitor registered as a hosted service and calls its approval sweep directly,
        // instead of waiting for the monitor's own loop.
        var monitor = engine.Services.GetServices<IHostedService>().OfType<StepTimeoutMonitor>().Single();
        using (var scope = engine.Services.CreateScope())
            await monitor.FailExpiredApprovalGatesAsync(scope, stepRows, engine.Get<IPipelineStepRepository>(), CancellationToken.None);
        // An expired gate can no longer be approved.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ApproveStepAsync(waiting.Id, "release-manager"));

        Assert.Equal(DeploymentStatus.Failed, (await engine.Get<IDeploymentExecutionRepository>().GetByIdAsync(execution.Id))!.Status);
        var statuses = (await jobs.GetByExecutionAsync(execution.Id)).ToDictionary(job => job.JobKey, job => job.Status);
        // The timed-out gate job is Aborted, and its dependant is Skipped rather than run.
        Assert.Equal(JobExecutionStatus.Aborted, statuses["gate"]);
        Assert.Equal(JobExecutionStatus.Skipped, statuses["deploy"]);
        Assert.Contains("Approval timed out after 1 minutes", (await stepRows.GetByIdAsync(waiting.Id))!.Log);
    }

    [Fact]
    public async Task Step_timeout_monitor_cancels_a_running_step_past_its_timeout()
    {
        await using var engine = await StartAsync();
        var pipeline = await engine.CreatePipelineAsync(null, Step("delay", new { seconds = 60 }, timeoutMinutes: 1));
        var execution = await engine.Get<IDeploymentService>().TriggerDeploymentAsync(new TriggerDeploymentRequest(pipeline.Id, "test"));
        // Backdating the running attempt by two minutes puts it past its one-minute timeout while
        // the 60-second delay is still going.
        await BackdateAsync(engine, await WaitForRunningStepAsync(engine, execution.Id), TimeSpan.FromMinutes(2));

        // A separate monitor is built from the engine's scope factory and started here, so its own
        // loop is what cancels the step.
        var monitor = new StepTimeoutMonitor(engine.Get<IServiceScopeFactory>(), NullLogger<StepTimeoutMonitor>.Instance);
        await monitor.StartAsync(CancellationToken.None);
        try
        {
            Assert.Equal(DeploymentStatus.Failed, (await engine.WaitAsync(execution.Id, seconds: 15)).Status);
        }
        finally
        {
            // Stopping in finally ensures the monitor's loop ends even when the wait or the
            // assertion fails.
            await monitor.StopAsync(CancellationToken.None);
        }
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        Assert.Equal(DeploymentStatus.Cancelled, step.Status);
        Assert.Contains("Step cancelled by System (Timeout Monitor)", step.Log);
    }

    [Fact]
    public async Task Settings_secrets_and_trigger_values_are_replaced_and_secrets_never_reach_logs_or_errors()
    {
        await using var engine = await StartAsync();
        // The placeholders mix cases (Environment.Settings and environment.settings);
        // Trigger.Branch should take main from refs/heads/main, while Trigger.Tag has no tag ref
        // to take a value from.
        var pipeline = await engine.CreatePipelineAsync("""{"greeting": "hello", "port": 8080}""",
            Step("mock", new { text = "{{Environment.Settings.greeting}}:{{environment.settings.port}} {{Trigger.Branch}} {{Environment.Secrets.token}} {{Trigger.Tag}}" }),
            Step("fs.copy", new { source = "/no/such/{{Environment.Secrets.token}}", destination = TempDirectory() }));
        // The secret is attached to the pipeline's target environment, which is where
        // {{Environment.Secrets.token}} is resolved.
        await AddSecretAsync(engine, pipeline, "token", SecretValue);

        var execution = await engine.RunAsync(pipeline.Id, new TriggerDeploymentRequest(pipeline.Id, "test", TriggerRef: "refs/heads/main"));

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var steps = await engine.StepsAsync(execution.Id);
        // Both spellings of the settings resolve, the branch is filled in, the secret is shown as
        // *** and the unresolved tag placeholder stays literal.
        Assert.Contains("[mock] hello:8080 main *** {{Trigger.Tag}}", steps[0].Log);
        // fs.copy fails on the missing source, and the path in its error is masked as well.
        Assert.Contains("/no/such/***", steps[1].Error);
        Assert.All(steps, step => Assert.DoesNotContain(SecretValue, step.Log + step.Error));
    }

    [Fact]
    public async Task Secret_changed_after_the_trigger_fails_the_run()
    {
        await using var engine = await StartAsync(start: false);
        var pipeline = await engine.CreatePipelineAsync(null, Step("mock", new { text = "{{Environment.Secrets.token}}" }));
        var secret = await AddSecretAsync(engine, pipeline, "token", SecretValue);
        var execution = await engine.Get<IDeploymentService>().TriggerDeploymentAsync(new TriggerDeploymentRequest(pipeline.Id, "test"));
        // The stored secret is replaced after the trigger, while the host has not yet run the
        // execution.
        secret.CipherText = engine.Get<ISecretCipher>().Protect("rotated");
        // The rotated value is written through the concrete in-memory repository.
        await ((InMemoryRepository<EnvironmentSecret>)engine.Get<IEnvironmentSecretRepository>()).UpdateAsync(secret);

        await engine.Host.StartAsync();

        var failed = await engine.WaitAsync(execution.Id);
        Assert.Equal(DeploymentStatus.Failed, failed.Status);
        // The run is refused before any step, and the reason is recorded in the execution's note.
        Assert.Contains("Environment secrets changed after this execution was created.", failed.Note);
        Assert.Empty(await engine.StepsAsync(execution.Id));
    }

    [Fact]
    public async Task Local_shell_step_that_references_a_secret_is_refused()
    {
        await using var engine = await StartAsync();
        var pipeline = await engine.CreatePipelineAsync(null, Step("local.shell", new { command = "echo {{Environment.Secrets.token}}" }));
        await AddSecretAsync(engine, pipeline, "token", SecretValue);

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var job = Assert.Single(await engine.Get<IDeploymentJobExecutionRepository>().GetByExecutionAsync(execution.Id));
        // The refusal is reported on the job, and no step attempt is created, so the shell never
        // runs.
        Assert.StartsWith("local.shell cannot reference environment secrets.", job.Error);
        Assert.Empty(await engine.StepsAsync(execution.Id));
    }

    private static PipelineJob Job(string key, int order, params string[] dependsOn)
        => new() { Id = Guid.NewGuid(), Key = key, Name = key, Order = order, DependsOnJson = JsonSerializer.Serialize(dependsOn) };

    private static async Task<Pipeline> CreateGraphAsync(TestEngine engine, PipelineJob[] jobs, params PipelineStep[] steps)
    {
        // The pipeline is created first because the jobs need its id; the steps already refer to
        // the jobs through the ids set when the jobs were built.
        var pipeline = await engine.CreatePipelineAsync(null, steps);
        foreach (var job in jobs)
        {
            job.PipelineId = pipeline.Id;
            await engine.Add<IPipelineJobRepository, PipelineJob>(job);
        }
        return pipeline;
    }

    private static async Task<EnvironmentSecret> AddSecretAsync(TestEngine engine, Pipeline pipeline, string name, string value)
    {
        var secret = new EnvironmentSecret
        {
            Id = Guid.NewGuid(), EnvironmentId = pipeline.TargetEnvironmentId, Name = name, CipherText = engine.Get<ISecretCipher>().Protect(value),
        };
        await engine.Add<IEnvironmentSecretRepository, EnvironmentSecret>(secret);
        return secret;
    }

    private static async Task<DeploymentStepExecution> WaitForRunningStepAsync(TestEngine engine, Guid executionId)
    {
        // Polls up to 300 times at 100 ms, about 30 seconds, and returns the first step attempt
        // found in Running.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            if ((await engine.StepsAsync(executionId)).FirstOrDefault(step => step.Status == DeploymentStatus.Running) is { } running)
                return running;
            await Task.Delay(100);
        }
        throw new TimeoutException("No step of the execution started.");
    }

    /// <summary>Moves the stored start of a step attempt into the past, as if it had run that long.</summary>
    private static async Task BackdateAsync(TestEngine engine, DeploymentStepExecution step, TimeSpan age)
    {
        // The earlier start is saved back to the repository, so a monitor reading the attempt sees
        // it as having run for the given age.
        step.StartedAt = DateTimeOffset.UtcNow - age;
        await engine.Get<IDeploymentStepExecutionRepository>().UpdateAsync(step);
    }
}
