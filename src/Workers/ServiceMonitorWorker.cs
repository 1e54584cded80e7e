/*
 * Polls service monitors on a fixed interval, runs each monitor's JSON-configured probes, saves
 * the resulting status on the monitor, and raises a notification when that status changes. The
 * probes are an HTTP GET, a process lookup over SSH, the latest pipeline execution, and a store
 * release state. ExecuteAsync loops and calls CheckAllAsync, which opens a DI scope per pass and
 * handles each monitor returned by GetEnabledAsync. For each monitor it first looks up a project
 * id, then calls CheckOneAsync, which folds the probe outcomes into Up, Degraded, Down or Unknown.
 * After the monitor is saved, ResolveMonitorEvent compares the old and new status to decide which
 * event, if any, is sent.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using Renci.SshNet;

namespace BrinoRex.WelroTor.Engine.Workers;

/// <summary>
/// Hosted background loop whose only shared state is the root service provider, the logger and one
/// HttpClient; all per-pass data lives in a DI scope and in local variables.
/// </summary>
public sealed class ServiceMonitorWorker : BackgroundService
{
    /// <summary>
    /// The delay runs after each pass ends, so the start of one pass and the next are 30 seconds
    /// plus the pass duration apart.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Case-insensitive binding lets camel-case JSON keys such as "probes", "pipelineId" or
    /// "stepOrder" fill the PascalCase properties of ServiceMonitorProbeConfig and Probe.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly IServiceProvider _sp;
    private readonly ILogger<ServiceMonitorWorker> _logger;
    /// <summary>
    /// Created once and shared by every HTTP probe for the worker's lifetime; per-request time
    /// limits come from a linked cancellation token in CheckHttpAsync, not from this client.
    /// </summary>
    private readonly HttpClient _http;

    public ServiceMonitorWorker(
        IServiceProvider sp,
        ILogger<ServiceMonitorWorker> logger)
    {
        _sp = sp;
        _logger = logger;
        _http = new HttpClient();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "ServiceMonitorWorker started. Poll interval: {IntervalSeconds}s",
            PollInterval.TotalSeconds);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Catching everything keeps the loop alive, so a failed pass is only logged and the
            // next one runs after the delay.
            try
            {
                await CheckAllAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Service monitor loop failed");
            }

            try
            {
                // On shutdown the delay throws TaskCanceledException; swallowing it lets the while
                // condition end the loop normally.
                await Task.Delay(PollInterval, stoppingToken);
            }
            catch (TaskCanceledException)
            {
            }
        }
    }

    private async Task CheckAllAsync(CancellationToken ct)
    {
        // The scope and every repository resolved from it are disposed when the pass returns.
        using var scope = _sp.CreateScope();

        var monitorsRepo = scope.ServiceProvider.GetRequiredService<IServiceMonitorRepository>();
        var stepRepo = scope.ServiceProvider.GetRequiredService<IPipelineStepRepository>();
        var pipelinesRepo = scope.ServiceProvider.GetRequiredService<IPipelineRepository>();
        var executionsRepo = scope.ServiceProvider.GetRequiredService<IDeploymentExecutionRepository>();
        var storeAccountsRepo = scope.ServiceProvider.GetRequiredService<IStoreAccountRepository>();
        var storeAppsRepo = scope.ServiceProvider.GetRequiredService<IStoreAppRepository>();
        var storeReleasesRepo = scope.ServiceProvider.GetRequiredService<IStoreReleaseRepository>();
        // Optional: when no notifier is registered, statuses are still saved but no events are
        // sent.
        var notifier = scope.ServiceProvider.GetService<IDeploymentNotifier>();

        IReadOnlyList<ServiceMonitor> monitors = await monitorsRepo.GetEnabledAsync(ct);
        if (monitors.Count == 0)
        {
            return;
        }

        foreach (ServiceMonitor monitor in monitors)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            // Captured before the fields below are overwritten, because ResolveMonitorEvent needs
            // the old status to detect a transition.
            ServiceMonitorStatus previousStatus = monitor.LastStatus;
            Guid? projectId = null;
            // Project lookup shares the try with the check, so if it throws, the monitor is
            // recorded as Down with that message, projectId stays null and no event is sent.
            try
            {
                projectId = await ResolveProjectIdAsync(
                    monitor,
                    pipelinesRepo,
                    storeAccountsRepo,
                    storeAppsRepo,
                    ct);

                var result = await CheckOneAsync(
                    monitor,
                    pipelinesRepo,
                    stepRepo,
                    executionsRepo,
                    storeAccountsRepo,
                    storeAppsRepo,
                    storeReleasesRepo,
                    ct);

                monitor.LastCheckedAt = result.CheckedAt;
                monitor.LastStatus = result.Status;
                monitor.LastSummary = result.Summary;
                monitor.LastDetails = result.Details;
                monitor.LastLatencyMs = result.LatencyMs;
                monitor.LastUptimeSeconds = result.UptimeSeconds;
            }
            catch (Exception ex)
            {
                // A failure of the check itself is stored as Down with the exception text; latency
                // and uptime are cleared so numbers from an earlier check are not kept.
                monitor.LastCheckedAt = DateTimeOffset.UtcNow;
                monitor.LastStatus = ServiceMonitorStatus.Down;
                monitor.LastSummary = "Monitor check failed.";
                monitor.LastDetails = ex.Message;
                monitor.LastLatencyMs = null;
                monitor.LastUptimeSeconds = null;

                _logger.LogWarning(ex, "Service monitor '{Name}' check failed", monitor.Name);
            }

            // Saved on both paths; an exception from this save or from NotifyAsync is not caught
            // here, so it ends the whole pass and the remaining monitors wait for the next one.
            await monitorsRepo.UpdateAsync(monitor, ct);

            // Events need a resolved project, so a monitor whose probes reference no found
            // pipeline or store app is saved but never notifies.
            if (notifier is not null && projectId.HasValue)
            {
                var eventKind = ResolveMonitorEvent(previousStatus, monitor.LastStatus, monitor.LastDetails);
                if (eventKind is not null)
                {
                    // Both leading ids are Guid.Empty and the source is fixed to
                    // "service-monitor"; the message is the name plus summary, for example "api:
                    // Down".
                    await notifier.NotifyAsync(new DeploymentEvent(
                        Guid.Empty,
                        Guid.Empty,
                        eventKind.Value,
                        "service-monitor",
                        $"{monitor.Name}: {monitor.LastSummary}",
                        monitor.LastCheckedAt ?? DateTimeOffset.UtcNow,
                        projectId.Value), ct);
                }
            }
        }
    }

    /// <summary>
    /// Runs probes in list order and returns Down at the first required failure; otherwise the
    /// result is Degraded if any optional probe failed, else Up. Example: a required http probe OK
    /// followed by an optional pipeline.latest FAIL gives Degraded, with two detail lines.
    /// </summary>
    private async Task<MonitorCheckResult> CheckOneAsync(
        ServiceMonitor monitor,
        IPipelineRepository pipelinesRepo,
        IPipelineStepRepository stepRepo,
        IDeploymentExecutionRepository executionsRepo,
        IStoreAccountRepository storeAccountsRepo,
        IStoreAppRepository storeAppsRepo,
        IStoreReleaseRepository storeReleasesRepo,
        CancellationToken ct)
    {
        // Malformed or empty JSON parses to zero probes, which gives Unknown below.
        ServiceMonitorProbeConfig cfg = ParseConfig(monitor.ProbesJson);
        // Taken before any probe runs, so the stored check time marks the start of the check.
        DateTimeOffset checkedAt = DateTimeOffset.UtcNow;

        if (cfg.Probes.Count == 0)
        {
            return new MonitorCheckResult(checkedAt, ServiceMonitorStatus.Unknown, "No probes configured.", null, null, null);
        }

        var detailsSb = new StringBuilder();
        bool anyOptionalFailed = false;
        // Set only by the first successful http probe; later http probes never overwrite it, and
        // other kinds never set it.
        int? latencyMs = null;
        // Each ssh.process probe overwrites this, with null on failure, so the last ssh.process
        // probe that runs decides the stored uptime.
        long? uptimeSeconds = null;

        foreach (Probe probe in cfg.Probes)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            bool probeOk;
            string probeLine;
            if (probe.Kind.Equals("http", StringComparison.OrdinalIgnoreCase))
            {
                (probeOk, probeLine) = await CheckHttpAsync(probe, ct);
                sw.Stop();

                if (probeOk && latencyMs is null)
                {
                    // The figure covers the whole CheckHttpAsync call, including timeout handling,
                    // for a probe that succeeded.
                    latencyMs = (int)sw.ElapsedMilliseconds;
                }
            }
            else if (probe.Kind.Equals("ssh.process", StringComparison.OrdinalIgnoreCase))
            {
                (probeOk, probeLine, uptimeSeconds) = await CheckSshProcessAsync(probe, pipelinesRepo, stepRepo, ct);
                sw.Stop();
            }
            else if (probe.Kind.Equals("pipeline.latest", StringComparison.OrdinalIgnoreCase))
            {
                (probeOk, probeLine) = await CheckPipelineLatestAsync(probe, pipelinesRepo, executionsRepo, ct);
                sw.Stop();
            }
            else if (probe.Kind.Equals("store.release", StringComparison.OrdinalIgnoreCase))
            {
                (probeOk, probeLine) = await CheckStoreReleaseAsync(
                    probe,
                    storeAccountsRepo,
                    storeAppsRepo,
                    storeReleasesRepo,
                    ct);
                sw.Stop();
            }
            else
            {
                // An unknown kind counts as a failure; since Required defaults to true, it makes
                // the monitor Down unless the probe is marked optional.
                probeOk = false;
                probeLine = $"Unsupported probe kind: {probe.Kind}";
            }

            // Each probe adds exactly one line, so the details list the probes in order up to the
            // point where evaluation stopped.
            detailsSb.AppendLine(probeLine);

            if (!probeOk)
            {
                // Probes after a required failure never run; the latency and uptime gathered so
                // far are still returned.
                if (probe.Required)
                {
                    return new MonitorCheckResult(
                        checkedAt,
                        ServiceMonitorStatus.Down,
                        "Down",
                        detailsSb.ToString().Trim(),
                        latencyMs,
                        uptimeSeconds);
                }

                anyOptionalFailed = true;
            }
        }

        var finalStatus = anyOptionalFailed ? ServiceMonitorStatus.Degraded : ServiceMonitorStatus.Up;
        // Here the status can only be Up or Degraded, so the summary simply names it.
        var summary = finalStatus == ServiceMonitorStatus.Up ? "Up" : "Degraded";

        return new MonitorCheckResult(
            checkedAt,
            finalStatus,
            summary,
            detailsSb.ToString().Trim(),
            latencyMs,
            uptimeSeconds);
    }

    /// <summary>
    /// Only a 2xx status counts as success; a non-2xx status gives a FAIL line, and an exception
    /// gives an ERROR line.
    /// </summary>
    private async Task<(bool Ok, string Report)> CheckHttpAsync(Probe probe, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(probe.Url))
        {
            return (false, "[http] Missing url");
        }

        // Null or values below 1 fall back to 3 seconds, so 0 becomes 3 and 10 stays 10.
        int timeoutSec = probe.TimeoutSeconds is null or < 1 ? 3 : probe.TimeoutSeconds.Value;
        try
        {
            // Cancels on worker shutdown or after the timeout, whichever comes first.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(TimeSpan.FromSeconds(timeoutSec));

            using HttpResponseMessage resp = await _http.GetAsync(probe.Url, linked.Token);
            if ((int)resp.StatusCode is >= 200 and < 300)
            {
                return (true, $"[http] OK {(int)resp.StatusCode} {probe.Url}");
            }

            return (false, $"[http] FAIL {(int)resp.StatusCode} {probe.Url}");
        }
        catch (Exception ex)
        {
            // Every exception, including timeout or shutdown cancellation, becomes a failed probe
            // line instead of propagating to CheckOneAsync.
            return (false, $"[http] ERROR {probe.Url}: {ex.Message}");
        }
    }

    /// <summary>
    /// Reuses the SSH credentials stored in a pipeline step's handler config, selected by pipeline
    /// and step order, then looks up a matching remote process and its elapsed running time.
    /// </summary>
    private async Task<(bool Ok, string Report, long? UptimeSeconds)> CheckSshProcessAsync(
        Probe probe,
        IPipelineRepository pipelinesRepo,
        IPipelineStepRepository stepRepo,
        CancellationToken ct)
    {
        if (probe.PipelineId is null && string.IsNullOrWhiteSpace(probe.PipelineKey))
        {
            return (false, "[ssh.process] Missing pipelineId/pipelineKey", null);
        }

        if (probe.StepOrder is null)
        {
            return (false, "[ssh.process] Missing stepOrder", null);
        }

        if (string.IsNullOrWhiteSpace(probe.ProcessPattern))
        {
            return (false, "[ssh.process] Missing processPattern", null);
        }

        // Only letters, digits, underscore, hyphen, dot, slash, colon, space and @ pass; for
        // example "node /srv/app/server.js" is accepted, while "app;ls" or "app*" is rejected.
        if (!_safeProcessPattern.IsMatch(probe.ProcessPattern))
        {
            return (false, "[ssh.process] Invalid processPattern", null);
        }

        // An explicit PipelineId wins; PipelineKey is looked up only when no id is set.
        Guid pipelineId = probe.PipelineId ?? Guid.Empty;

        if (probe.PipelineId is null)
        {
            Pipeline? pipeline = await pipelinesRepo.GetByKeyAsync(probe.PipelineKey!.Trim(), ct);
            if (pipeline is null)
            {
                return (false, $"[ssh.process] Pipeline not found: key={probe.PipelineKey}", null);
            }

            pipelineId = pipeline.Id;
        }

        IReadOnlyList<PipelineStep> steps = await stepRepo.GetOrderedByPipelineAsync(pipelineId, ct);
        // The step must have exactly this Order; if several steps share it, the first one in the
        // list is used.
        PipelineStep? step = steps.FirstOrDefault(s => s.Order == probe.StepOrder.Value);
        if (step is null)
        {
            return (false, $"[ssh.process] Step not found: pipelineId={pipelineId} order={probe.StepOrder}", null);
        }

        // Returns credentials only for an "ssh." handler type whose JSON has a host, a user, and a
        // key file or password.
        SshCredential? ssh = ParseSshCredentialFromHandlerConfig(step.HandlerType, step.HandlerConfigJson);
        if (ssh is null)
        {
            return (false, $"[ssh.process] Step does not contain SSH credentials: {step.HandlerType}", null);
        }

        // Used only in report text; CreateSshClient applies the same default of 22 itself.
        int port = ssh.Port ?? 22;
        // The SSH default is 5 seconds, against 3 for HTTP, and it becomes the connection timeout
        // in CreateSshClient.
        int timeoutSec = probe.TimeoutSeconds is null or < 1 ? 5 : probe.TimeoutSeconds.Value;

        try
        {
            using SshClient client = CreateSshClient(ssh, timeoutSec);
            client.Connect();

            string pattern = probe.ProcessPattern.Trim();

            // Prefer PID first. The remote shell's command line holds the pattern too, so exec
            // replaces the shell with pgrep, which never matches itself; otherwise a missing
            // process would still be found as that shell. No match prints nothing.
            string pgrepCommand = $"exec pgrep -o -f '{EscapeSingleQuotes(pattern)}'";
            string pgrepOut = await RunSshCommandAsync(client, pgrepCommand, ct);
            // With -o, pgrep prints at most the oldest matching PID; trimming removes the trailing
            // newline, and any stderr appended by RunSshCommandAsync also ends up in this text.
            string pid = pgrepOut.Trim();

            if (string.IsNullOrWhiteSpace(pid))
            {
                return (false, $"[ssh.process] NOT FOUND {ssh.Host}:{port} pattern='{pattern}'", null);
            }

            // etimes = elapsed seconds
            string etimesCommand = $"ps -o etimes= -p {pid} 2>/dev/null | tr -d ' ' || true";
            // The uptime command runs only when the output is all ASCII digits; otherwise uptime
            // stays null.
            string etimesOut = pid.All(char.IsAsciiDigit)
                ? await RunSshCommandAsync(client, etimesCommand, ct)
                : string.Empty;

            long? uptime = null;
            // Empty or non-numeric output leaves uptime null while the probe still reports OK.
            if (long.TryParse(etimesOut.Trim(), out long sec))
            {
                uptime = sec;
            }

            return (true, $"[ssh.process] OK {ssh.Host}:{port} pid={pid} pattern='{pattern}'", uptime);
        }
        catch (Exception ex)
        {
            // Connection, authentication and key-file errors all become an ERROR line, with no
            // uptime.
            return (false, $"[ssh.process] ERROR {ssh.Host}:{port}: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Finds the pipeline by id, or else by trimmed key, and judges only its most recent execution.
    /// </summary>
    private static async Task<(bool Ok, string Report)> CheckPipelineLatestAsync(
        Probe probe,
        IPipelineRepository pipelines,
        IDeploymentExecutionRepository executions,
        CancellationToken ct)
    {
        Pipeline? pipeline = null;
        if (probe.PipelineId is { } pipelineId)
        {
            pipeline = await pipelines.GetByIdAsync(pipelineId, ct);
        }
        else if (!string.IsNullOrWhiteSpace(probe.PipelineKey))
        {
            pipeline = await pipelines.GetByKeyAsync(probe.PipelineKey.Trim(), ct);
        }

        if (pipeline is null)
        {
            return (false, "[pipeline.latest] Pipeline not found");
        }

        DeploymentExecution? latest = (await executions.GetRecentByPipelineAsync(pipeline.Id, 1, ct))
            .FirstOrDefault();
        if (latest is null)
        {
            return (false, $"[pipeline.latest] No execution for {pipeline.Key}");
        }

        // The listed healthy statuses give OK; any other status gives a FAIL line that includes
        // the execution id.
        return IsPipelineHealthy(latest.Status)
            ? (true, $"[pipeline.latest] OK {pipeline.Key} {latest.Status} execution={latest.Id}")
            : (false, $"[pipeline.latest] FAIL {pipeline.Key} {latest.Status} execution={latest.Id}");
    }

    /// <summary>
    /// Finds exactly one store account for the platform, then the app and the first release that
    /// fits the expected targets. It fails when the release is not found, was never synced, is too
    /// old, or is in a state that is not expected.
    /// </summary>
    private static async Task<(bool Ok, string Report)> CheckStoreReleaseAsync(
        Probe probe,
        IStoreAccountRepository accounts,
        IStoreAppRepository apps,
        IStoreReleaseRepository releases,
        CancellationToken ct)
    {
        // Platform text must parse case-insensitively to StorePlatform, and an external app id is
        // required.
        if (string.IsNullOrWhiteSpace(probe.Platform)
            || !Enum.TryParse(probe.Platform, ignoreCase: true, out StorePlatform platform)
            || string.IsNullOrWhiteSpace(probe.ExternalAppId))
        {
            return (false, "[store.release] platform and externalAppId are required");
        }

        // Take(2) is enough to tell none, one and several matches apart; the name filter is
        // optional, trimmed and case-insensitive.
        var matchingAccounts = (await accounts.GetAllAsync(ct))
            .Where(item => item.Platform == platform
                && (string.IsNullOrWhiteSpace(probe.StoreAccountName)
                    || string.Equals(item.Name, probe.StoreAccountName.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Take(2)
            .ToList();
        if (matchingAccounts.Count == 0)
        {
            return (false, string.IsNullOrWhiteSpace(probe.StoreAccountName)
                ? $"[store.release] No {platform} account"
                : $"[store.release] No {platform} account named {probe.StoreAccountName}");
        }

        if (matchingAccounts.Count > 1)
        {
            // Ambiguity is a failure here, whereas ResolveProjectIdAsync simply takes the first
            // matching account.
            return (false, $"[store.release] Multiple {platform} accounts match; set storeAccountName");
        }

        StoreAccount account = matchingAccounts[0];
        StoreApp? app = await apps.GetByExternalAppIdAsync(account.Id, probe.ExternalAppId.Trim(), ct);
        if (app is null)
        {
            return (false, $"[store.release] App not found: {probe.ExternalAppId}");
        }

        // Blank expectations match anything, so with none set, the first release the repository
        // returns is judged.
        StoreRelease? release = (await releases.GetByStoreAppAsync(app.Id, ct))
            .FirstOrDefault(release => MatchesStoreTarget(
                release,
                probe.ExpectedVersion,
                probe.ExpectedBuildNumber,
                probe.ExpectedSubmissionId));
        if (release is null)
        {
            // Lists only the expectations that were given, for example "version=1.2 build=45";
            // TrimEnd removes the trailing space when none were given.
            string target = string.Join(" ", new[]
            {
                string.IsNullOrEmpty(probe.ExpectedVersion) ? null : $"version={probe.ExpectedVersion}",
                string.IsNullOrEmpty(probe.ExpectedBuildNumber) ? null : $"build={probe.ExpectedBuildNumber}",
                string.IsNullOrEmpty(probe.ExpectedSubmissionId) ? null : $"submission={probe.ExpectedSubmissionId}",
            }.Where(value => value is not null));
            return (false, $"[store.release] No synced target release for {app.DisplayName} {target}".TrimEnd());
        }

        // Defaults to 3600 seconds with a floor of 60, so 30 becomes 60, null becomes 3600 and
        // 7200 stays 7200.
        TimeSpan maxAge = TimeSpan.FromSeconds(Math.Max(60, probe.MaxAgeSeconds ?? 3600));
        // A release that was never synced counts as stale.
        if (release.LastSyncedAt is null
            || DateTimeOffset.UtcNow - release.LastSyncedAt.Value > maxAge)
        {
            return (false, $"[store.release] Stale release status for {app.DisplayName}");
        }

        // A null or empty list falls back to ReadyForSale and InBeta.
        List<string> expectedStates = probe.ExpectedStates is { Count: > 0 }
            ? probe.ExpectedStates
            : [StoreReleaseState.ReadyForSale.ToString(), StoreReleaseState.InBeta.ToString()];
        string state = release.State.ToString();
        // A state that is not expected is reported as WAIT but still counts as a failed probe.
        return IsStoreStateExpected(state, expectedStates)
            ? (true, $"[store.release] OK {app.DisplayName} {state} build={release.BuildNumber ?? "unknown"}")
            : (false, $"[store.release] WAIT {app.DisplayName} {state} build={release.BuildNumber ?? "unknown"}");
    }

    internal static bool IsPipelineHealthy(DeploymentStatus status)
        => status is DeploymentStatus.Succeeded
            or DeploymentStatus.SucceededWithWarnings
            or DeploymentStatus.Approved;

    /// <summary>
    /// Compares enum names ignoring case, so "readyforsale" matches ReadyForSale.
    /// </summary>
    internal static bool IsStoreStateExpected(string state, IReadOnlyList<string> expectedStates)
        => expectedStates.Any(expected => string.Equals(expected, state, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every non-blank expectation is trimmed and compared ignoring case, and all of them must
    /// match; with all three blank, any release matches.
    /// </summary>
    internal static bool MatchesStoreTarget(
        StoreRelease release,
        string? expectedVersion,
        string? expectedBuildNumber,
        string? expectedSubmissionId)
        => (string.IsNullOrWhiteSpace(expectedVersion)
            || string.Equals(release.Version, expectedVersion.Trim(), StringComparison.OrdinalIgnoreCase))
        && (string.IsNullOrWhiteSpace(expectedBuildNumber)
            || string.Equals(release.BuildNumber, expectedBuildNumber.Trim(), StringComparison.OrdinalIgnoreCase))
        && (string.IsNullOrWhiteSpace(expectedSubmissionId)
            || string.Equals(release.ExternalReleaseId, expectedSubmissionId.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Emits events only on transitions: into Down from any other status, into Up from Down or
    /// Degraded, and from Up into Degraded. For example, Down to Down, Unknown to Up, or Down to
    /// Degraded all return null.
    /// </summary>
    internal static DeploymentEventKind? ResolveMonitorEvent(
        ServiceMonitorStatus previous,
        ServiceMonitorStatus current,
        string? details)
    {
        if (current == ServiceMonitorStatus.Down && previous != ServiceMonitorStatus.Down)
        {
            // Searches the whole details text, so any probe line containing "timeout" or "timed
            // out" turns the event into MonitorTimeout, for example an Up to Down change whose
            // details read "... timed out".
            return details?.Contains("timeout", StringComparison.OrdinalIgnoreCase) == true
                || details?.Contains("timed out", StringComparison.OrdinalIgnoreCase) == true
                    ? DeploymentEventKind.MonitorTimeout
                    : DeploymentEventKind.MonitorDown;
        }

        if (current == ServiceMonitorStatus.Up
            && previous is ServiceMonitorStatus.Down or ServiceMonitorStatus.Degraded)
        {
            return DeploymentEventKind.MonitorRecovered;
        }

        if (current == ServiceMonitorStatus.Degraded && previous == ServiceMonitorStatus.Up)
        {
            return DeploymentEventKind.MonitorDegraded;
        }

        return null;
    }

    /// <summary>
    /// Scans probes in order and returns the first project id found. A pipeline reference that is
    /// not found falls through to the same probe's store fields. A store app whose project id is
    /// Guid.Empty is skipped.
    /// </summary>
    private static async Task<Guid?> ResolveProjectIdAsync(
        ServiceMonitor monitor,
        IPipelineRepository pipelines,
        IStoreAccountRepository accounts,
        IStoreAppRepository apps,
        CancellationToken ct)
    {
        ServiceMonitorProbeConfig cfg = ParseConfig(monitor.ProbesJson);
        foreach (Probe probe in cfg.Probes)
        {
            if (probe.PipelineId is { } pipelineId)
            {
                Pipeline? pipeline = await pipelines.GetByIdAsync(pipelineId, ct);
                if (pipeline is not null)
                {
                    return pipeline.ProjectId;
                }
            }
            else if (!string.IsNullOrWhiteSpace(probe.PipelineKey))
            {
                Pipeline? pipeline = await pipelines.GetByKeyAsync(probe.PipelineKey.Trim(), ct);
                if (pipeline is not null)
                {
                    return pipeline.ProjectId;
                }
            }

            if (!string.IsNullOrWhiteSpace(probe.Platform)
                && Enum.TryParse(probe.Platform, ignoreCase: true, out StorePlatform platform)
                && !string.IsNullOrWhiteSpace(probe.ExternalAppId))
            {
                // Takes the first matching account without the ambiguity check used in
                // CheckStoreReleaseAsync.
                StoreAccount? account = (await accounts.GetAllAsync(ct))
                    .FirstOrDefault(item => item.Platform == platform
                        && (string.IsNullOrWhiteSpace(probe.StoreAccountName)
                            || string.Equals(item.Name, probe.StoreAccountName.Trim(), StringComparison.OrdinalIgnoreCase)));
                if (account is not null)
                {
                    Guid? projectId = (await apps.GetByExternalAppIdAsync(account.Id, probe.ExternalAppId.Trim(), ct))?.ProjectId;
                    if (projectId is { } resolvedProjectId && resolvedProjectId != Guid.Empty)
                    {
                        return resolvedProjectId;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Anchored at both ends and requiring at least one character, so an empty pattern never
    /// passes.
    /// </summary>
    private static readonly Regex _safeProcessPattern = new("^[a-zA-Z0-9_\\-\\.\\/: @]+$", RegexOptions.Compiled);

    /// <summary>
    /// Closes the single-quoted string, emits a double-quoted quote and reopens it, so a'b becomes
    /// a'"'"'b inside '...'.
    /// </summary>
    private static string EscapeSingleQuotes(string input) => input.Replace("'", "'\"'\"'");

    /// <summary>
    /// Runs the blocking Execute on the thread pool; the token only stops the task from starting
    /// and does not abort a command that is already running.
    /// </summary>
    private static async Task<string> RunSshCommandAsync(SshClient client, string command, CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            var cmd = client.CreateCommand(command);
            var result = cmd.Execute();
            if (!string.IsNullOrWhiteSpace(cmd.Error))
            {
                // Non-blank stderr is appended after a newline, so callers see it mixed into the
                // command's output.
                return result + "\n" + cmd.Error;
            }

            return result;
        }, ct);
    }

    /// <summary>
    /// A key file is preferred when both a key file and a password are present; the returned client
    /// is not yet connected, so the caller must call Connect.
    /// </summary>
    private static SshClient CreateSshClient(SshCredential ssh, int timeoutSeconds)
    {
        ConnectionInfo info;
        if (!string.IsNullOrWhiteSpace(ssh.KeyFile))
        {
            var keyFile = new PrivateKeyFile(ssh.KeyFile);
            info = new ConnectionInfo(ssh.Host, ssh.Port ?? 22, ssh.User,
                new PrivateKeyAuthenticationMethod(ssh.User, keyFile));
        }
        else
        {
            info = new ConnectionInfo(ssh.Host, ssh.Port ?? 22, ssh.User,
                new PasswordAuthenticationMethod(ssh.User, ssh.Password));
        }

        info.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
        return new SshClient(info);
    }

    /// <summary>
    /// Returns null for empty config, a handler type without the "ssh." prefix, missing host or
    /// user, no key file or password, or JSON that fails to parse.
    /// </summary>
    private static SshCredential? ParseSshCredentialFromHandlerConfig(string handlerType, string? handlerConfigJson)
    {
        if (string.IsNullOrWhiteSpace(handlerConfigJson))
        {
            return null;
        }

        if (!handlerType.StartsWith("ssh.", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(handlerConfigJson);
            JsonElement root = doc.RootElement;

            string? host = root.TryGetProperty("host", out JsonElement hostEl) ? hostEl.GetString() : null;
            string? user = root.TryGetProperty("user", out JsonElement userEl) ? userEl.GetString() : null;
            string? keyFile = root.TryGetProperty("keyFile", out JsonElement keyEl) ? keyEl.GetString() : null;
            string? password = root.TryGetProperty("password", out JsonElement pwdEl) ? pwdEl.GetString() : null;

            int? port = null;
            // The port is taken only from a JSON number that fits an int; a string such as "2222"
            // is ignored, so the default of 22 applies.
            if (root.TryGetProperty("port", out JsonElement portEl) && portEl.ValueKind == JsonValueKind.Number
                && portEl.TryGetInt32(out int portValue))
            {
                port = portValue;
            }

            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(user))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(keyFile) && string.IsNullOrWhiteSpace(password))
            {
                return null;
            }

            return new SshCredential(host.Trim(), user.Trim(), port, keyFile?.Trim(), password?.Trim());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The JSON literal null deserializes to null and, like a parse error, yields an empty config
    /// with no probes.
    /// </summary>
    private static ServiceMonitorProbeConfig ParseConfig(string probesJson)
    {
        try
        {
            return JsonSerializer.Deserialize<ServiceMonitorProbeConfig>(probesJson, JsonOptions)
                ?? new ServiceMonitorProbeConfig();
        }
        catch
        {
            return new ServiceMonitorProbeConfig();
        }
    }

    /// <summary>
    /// Carries one check's outcome; CheckAllAsync copies each field onto the matching Last*
    /// property of the monitor.
    /// </summary>
    private sealed record MonitorCheckResult(
        DateTimeOffset CheckedAt,
        ServiceMonitorStatus Status,
        string Summary,
        string? Details,
        int? LatencyMs,
        long? UptimeSeconds);

    private sealed record SshCredential(string Host, string User, int? Port, string? KeyFile, string? Password);

    private sealed class ServiceMonitorProbeConfig
    {
        /// <summary>
        /// Defaults to an empty list, so JSON without "probes" gives zero probes and the Unknown
        /// status.
        /// </summary>
        public List<Probe> Probes { get; init; } = [];
    }

    private sealed class Probe
    {
        /// <summary>
        /// An omitted kind means an HTTP probe.
        /// </summary>
        public string Kind { get; init; } = "http";
        public string? Url { get; init; }
        /// <summary>
        /// Defaults to true, so a failing probe makes the monitor Down unless the JSON sets
        /// "required": false.
        /// </summary>
        public bool Required { get; init; } = true;

        /// <summary>
        /// Used by ssh.process and pipeline.latest, and by project lookup, with the id taking
        /// precedence over the key.
        /// </summary>
        public Guid? PipelineId { get; init; }
        public string? PipelineKey { get; init; }
        public int? StepOrder { get; init; }

        public string? ProcessPattern { get; init; }

        /// <summary>
        /// Store fields used by store.release and project lookup; Platform must name a
        /// StorePlatform value.
        /// </summary>
        public string? Platform { get; init; }
        public string? StoreAccountName { get; init; }
        public string? ExternalAppId { get; init; }
        public List<string>? ExpectedStates { get; init; }
        public string? ExpectedVersion { get; init; }
        public string? ExpectedBuildNumber { get; init; }
        public string? ExpectedSubmissionId { get; init; }
        /// <summary>
        /// Only store.release reads this, with a floor of 60 seconds and a default of 3600.
        /// </summary>
        public int? MaxAgeSeconds { get; init; }

        /// <summary>
        /// Read only by the http and ssh.process probes, whose defaults are 3 and 5 seconds.
        /// </summary>
        public int? TimeoutSeconds { get; init; }
    }
}
