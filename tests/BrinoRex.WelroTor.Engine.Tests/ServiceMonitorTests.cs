/*
 * Integration tests that run the service monitor worker against real local endpoints: a python
 * HTTP server, an SSH host running a sleep process, stored pipeline executions and store releases,
 * and an SMTP server whose stored mails are read back. Each test builds an engine whose workers
 * stay stopped and stores monitors whose probes are serialized under a probes array. It then calls
 * PassAsync, which starts the registered worker, polls until every enabled monitor has a new
 * LastCheckedAt and the channel has enough receipts, and stops the worker. State changes such as
 * stopping the server, killing the process or adding executions happen between passes, so each
 * pass checks the state that came before it.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Domain.Entities;
using BrinoRex.WelroTor.Engine.Persistence;
using BrinoRex.WelroTor.Engine.Workers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static BrinoRex.WelroTor.Engine.Tests.TestEngine;

namespace BrinoRex.WelroTor.Engine.Tests;

/// <summary>
/// The registered <see cref="ServiceMonitorWorker"/> of an engine whose workers are left stopped:
/// each pass is one start of the worker (which checks at once), waited for and stopped.
/// </summary>
public class ServiceMonitorTests
{
    /// <summary>
    /// Comma-separated event names the email channels subscribe to; Mails reads the kind of each
    /// delivered message back from its subject.
    /// </summary>
    private const string MonitorEvents = "MonitorDown,MonitorDegraded,MonitorRecovered";

    [Fact]
    public async Task Http_probe_follows_its_server_down_and_up_again_and_mails_the_monitor_project()
    {
        // With start: false the worker runs only inside PassAsync, so each check belongs to
        // exactly one step of the test.
        await using var engine = await StartAsync(start: false);
        var pipeline = await engine.CreatePipelineAsync(null);
        // A second pipeline and channel in another project; the final assertion that this channel
        // has no receipts shows the monitor mails only the project of its own pipeline.
        var otherPipeline = await engine.CreatePipelineAsync(null);
        var recipient = Recipient();
        var channel = await AddEmailChannelAsync(engine, pipeline.ProjectId, recipient);
        var otherChannel = await AddEmailChannelAsync(engine, otherPipeline.ProjectId, Recipient());
        using var server = new HttpServer();
        await server.StartAsync();
        var monitor = await AddMonitorAsync(engine, "Shop web", new { kind = "http", url = server.Url, pipelineId = pipeline.Id });

        // No channel is given, so this pass waits only for the check itself; the mail assertion
        // below expects no mail from this first Up result.
        var up = await PassAsync(engine, monitor);
        server.Stop();
        // receipts: 1 keeps the pass open until the Down notification has a receipt, so the mail
        // exists before Mails reads the folder.
        var down = await PassAsync(engine, monitor, channel, receipts: 1);
        // HttpServer keeps its port, so the URL stored in the monitor reaches the restarted
        // process.
        await server.StartAsync();
        var recovered = await PassAsync(engine, monitor, channel, receipts: 2);

        Assert.Equal((ServiceMonitorStatus.Up, "Up", $"[http] OK 200 {server.Url}"), (up.LastStatus, up.LastSummary, up.LastDetails));
        Assert.NotNull(up.LastLatencyMs);
        Assert.Equal((ServiceMonitorStatus.Down, "Down"), (down.LastStatus, down.LastSummary));
        Assert.StartsWith($"[http] ERROR {server.Url}: ", down.LastDetails);
        Assert.Equal(ServiceMonitorStatus.Up, recovered.LastStatus);
        // Each receipt must report success; the receipt JSON becomes the failure message.
        Assert.All(await ReceiptsAsync(engine, channel), receipt => Assert.True(receipt.Success, receipt.ReceiptJson));
        var mails = Mails(recipient);
        Assert.Equal(["MonitorDown", "MonitorRecovered"], mails.Select(mail => mail.Kind));
        // mails[0] is the Down mail, whose text carries the monitor name and summary.
        Assert.Contains("Note: Shop web: Down", mails[0].Text);
        Assert.Empty(await ReceiptsAsync(engine, otherChannel));
    }

    [Fact]
    public async Task Failing_optional_probe_degrades_and_failing_required_probe_takes_the_monitor_down_without_running_later_probes()
    {
        await using var engine = await StartAsync(start: false);
        var pipeline = await engine.CreatePipelineAsync(null);
        // A succeeded execution makes the pipeline.latest probe healthy.
        await AddExecutionAsync(engine, pipeline.Id, DeploymentStatus.Succeeded, DateTimeOffset.UtcNow);
        var recipient = Recipient();
        var channel = await AddEmailChannelAsync(engine, pipeline.ProjectId, recipient);
        var healthy = new { kind = "pipeline.latest", pipelineId = pipeline.Id };
        var monitor = await AddMonitorAsync(engine, "Shop", healthy);

        var up = await PassAsync(engine, monitor);
        // The second probe has an unknown kind but required = false, so its failure only degrades
        // the monitor.
        await SetProbesAsync(engine, monitor, healthy, new { kind = "no.such.probe", required = false });
        var degraded = await PassAsync(engine, monitor, channel, receipts: 1);
        // The unknown probe now comes first and sets no required field. The Down details below
        // hold only its message, so the healthy probe after it did not run.
        await SetProbesAsync(engine, monitor, new { kind = "no.such.probe" }, healthy);
        var down = await PassAsync(engine, monitor, channel, receipts: 2);

        Assert.Equal(ServiceMonitorStatus.Up, up.LastStatus);
        Assert.Equal((ServiceMonitorStatus.Degraded, "Degraded"), (degraded.LastStatus, degraded.LastSummary));
        // Details hold one line per probe; line endings are normalized before matching.
        Assert.Matches(@"^\[pipeline\.latest\] OK .+\nUnsupported probe kind: no\.such\.probe$", degraded.LastDetails!.ReplaceLineEndings("\n"));
        Assert.Equal((ServiceMonitorStatus.Down, "Unsupported probe kind: no.such.probe"), (down.LastStatus, down.LastDetails));
        Assert.Equal(["MonitorDegraded", "MonitorDown"], Mails(recipient).Select(mail => mail.Kind));
    }

    [Fact]
    public async Task Ssh_process_probe_finds_the_process_with_the_ssh_config_of_a_step_and_misses_it_once_killed()
    {
        await using var engine = await StartAsync(start: false);
        // Step 1 authenticates with a password and no port, step 2 with a key file and port 22,
        // and step 3 is a mock step without SSH settings.
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("ssh.exec", new { host = TestServers.Host, user = TestServers.User, password = TestServers.Password, command = "true" }),
            Step("ssh.exec", new { host = TestServers.Host, port = 22, user = TestServers.User, keyFile = TestServers.KeyFile, command = "true" }),
            Step("mock", new { text = "no ssh" }));
        // The random number makes the command line unique, so the probe cannot match some other
        // sleep process on the host.
        var pattern = $"sleep 3600 {Random.Shared.Next(100_000, 1_000_000)}";
        // Slicing off "sleep " and splitting turns "sleep 3600 123456" into the arguments 3600 and
        // 123456, so the started command line equals pattern.
        using var process = Process.Start("sleep", pattern["sleep ".Length..].Split(' '))!;
        ServiceMonitor found, missed;
        Guid withoutSsh;
        try
        {
            // Both probes target the same process, one finding the pipeline by id and one by key.
            // stepOrder picks the step by its position, counting from 1.
            var monitor = await AddMonitorAsync(engine, "Worker process",
                new { kind = "ssh.process", pipelineId = pipeline.Id, stepOrder = 1, processPattern = pattern },
                new { kind = "ssh.process", pipelineKey = pipeline.Key, stepOrder = 2, processPattern = pattern });
            // stepOrder 3 points at the mock step. This monitor is enabled too, so PassAsync
            // checks it in the same pass.
            withoutSsh = await AddMonitorAsync(engine, "No ssh", new { kind = "ssh.process", pipelineId = pipeline.Id, stepOrder = 3, processPattern = pattern });
            found = await PassAsync(engine, monitor);
            process.Kill();
            await process.WaitForExitAsync();
            missed = await PassAsync(engine, monitor);
        }
        finally
        {
            // Kills the sleep process if a pass threw before the kill above.
            if (!process.HasExited) process.Kill();
        }

        Assert.Equal(ServiceMonitorStatus.Up, found.LastStatus);
        // The expected pid is the local process id, so the SSH host is this machine. Port 22 also
        // appears for step 1, which set no port.
        var line = $"[ssh.process] OK {TestServers.Host}:22 pid={process.Id} pattern='{pattern}'";
        Assert.Equal($"{line}\n{line}", found.LastDetails!.ReplaceLineEndings("\n"));
        Assert.InRange(found.LastUptimeSeconds!.Value, 0, 600);
        Assert.Equal((ServiceMonitorStatus.Down, $"[ssh.process] NOT FOUND {TestServers.Host}:22 pattern='{pattern}'"), (missed.LastStatus, missed.LastDetails));
        // PassAsync only returns once every enabled monitor was checked, so this monitor already
        // holds its result.
        Assert.Equal("[ssh.process] Step does not contain SSH credentials: mock", (await MonitorAsync(engine, withoutSsh)).LastDetails);
    }

    [Fact]
    public async Task Pipeline_latest_probe_follows_the_last_execution_of_its_pipeline()
    {
        await using var engine = await StartAsync(start: false);
        var pipeline = await engine.CreatePipelineAsync(null);
        var monitor = await AddMonitorAsync(engine, "Deploys", new { kind = "pipeline.latest", pipelineKey = pipeline.Key });

        // A pipeline with no executions yet makes the probe report Down.
        var none = await PassAsync(engine, monitor);
        // Created five minutes earlier, so the failed execution added next is the latest one.
        var succeeded = await AddExecutionAsync(engine, pipeline.Id, DeploymentStatus.Succeeded, DateTimeOffset.UtcNow.AddMinutes(-5));
        var up = await PassAsync(engine, monitor);
        var failed = await AddExecutionAsync(engine, pipeline.Id, DeploymentStatus.Failed, DateTimeOffset.UtcNow);
        var down = await PassAsync(engine, monitor);

        Assert.Equal((ServiceMonitorStatus.Down, $"[pipeline.latest] No execution for {pipeline.Key}"), (none.LastStatus, none.LastDetails));
        Assert.Equal((ServiceMonitorStatus.Up, $"[pipeline.latest] OK {pipeline.Key} Succeeded execution={succeeded}"), (up.LastStatus, up.LastDetails));
        Assert.Equal((ServiceMonitorStatus.Down, $"[pipeline.latest] FAIL {pipeline.Key} Failed execution={failed}"), (down.LastStatus, down.LastDetails));
    }

    [Fact]
    public async Task Store_release_probe_wants_a_fresh_synced_target_release_in_an_expected_state()
    {
        await using var engine = await StartAsync(start: false);
        var main = new StoreAccount { Id = Guid.NewGuid(), Name = "Main", Platform = StorePlatform.Ios };
        await engine.Add<IStoreAccountRepository, StoreAccount>(main);
        // A second Ios account makes a probe without an account name ambiguous.
        await engine.Add<IStoreAccountRepository, StoreAccount>(new StoreAccount { Id = Guid.NewGuid(), Name = "Agency", Platform = StorePlatform.Ios });
        var app = new StoreApp { Id = Guid.NewGuid(), StoreAccountId = main.Id, ExternalAppId = "com.example.shop", DisplayName = "Shop" };
        await engine.Add<IStoreAppRepository, StoreApp>(app);
        var now = DateTimeOffset.UtcNow;
        await AddReleaseAsync(engine, app.Id, "1.2", "7", StoreReleaseState.ReadyForSale, now);
        await AddReleaseAsync(engine, app.Id, "1.3", "8", StoreReleaseState.InReview, now);
        // Synced two hours ago; the probe below reports this release as stale.
        await AddReleaseAsync(engine, app.Id, "1.1", "6", StoreReleaseState.InBeta, now.AddHours(-2));
        // The account name is lowercase "main" while the account is "Main", and the probe still
        // matches it. expectedStates stays null unless a test sets it.
        object Probe(string? version, string? accountName = "main", string[]? expectedStates = null)
            => new { kind = "store.release", platform = "ios", storeAccountName = accountName, externalAppId = "com.example.shop", expectedVersion = version, expectedStates };

        var ready = await AddMonitorAsync(engine, "Ready", Probe("1.2"));
        var inReview = await AddMonitorAsync(engine, "In review", Probe("1.3"));
        var inReviewExpected = await AddMonitorAsync(engine, "In review expected", Probe("1.3", expectedStates: ["inreview"]));
        var stale = await AddMonitorAsync(engine, "Stale", Probe("1.1"));
        var missing = await AddMonitorAsync(engine, "Missing", Probe("9.9"));
        var ambiguous = await AddMonitorAsync(engine, "Ambiguous", Probe("1.2", accountName: null));
        // One pass checks every enabled monitor, so the other five are read afterwards without
        // passes of their own.
        await PassAsync(engine, ready);

        async Task<(ServiceMonitorStatus, string?)> Result(Guid monitorId)
        {
            var monitor = await MonitorAsync(engine, monitorId);
            return (monitor.LastStatus, monitor.LastDetails);
        }
        Assert.Equal((ServiceMonitorStatus.Up, "[store.release] OK Shop ReadyForSale build=7"), await Result(ready));
        // InReview is not accepted by default, so the probe reports WAIT and Down. The next
        // monitor lists "inreview" and gets Up for the same release.
        Assert.Equal((ServiceMonitorStatus.Down, "[store.release] WAIT Shop InReview build=8"), await Result(inReview));
        Assert.Equal((ServiceMonitorStatus.Up, "[store.release] OK Shop InReview build=8"), await Result(inReviewExpected));
        Assert.Equal((ServiceMonitorStatus.Down, "[store.release] Stale release status for Shop"), await Result(stale));
        Assert.Equal((ServiceMonitorStatus.Down, "[store.release] No synced target release for Shop version=9.9"), await Result(missing));
        Assert.Equal((ServiceMonitorStatus.Down, "[store.release] Multiple Ios accounts match; set storeAccountName"), await Result(ambiguous));
    }

    /// <summary>
    /// One pass of the worker: starts it, waits until every enabled monitor was checked again and
    /// <paramref name="channel"/> holds <paramref name="receipts"/> delivery receipts, and stops it.
    /// </summary>
    private static async Task<ServiceMonitor> PassAsync(TestEngine engine, Guid monitorId, Guid? channel = null, int receipts = 0)
    {
        // Snapshot of each enabled monitor's LastCheckedAt before the start, so a new check shows
        // as a changed value.
        var monitors = engine.Get<IServiceMonitorRepository>();
        var checkedBefore = (await monitors.GetEnabledAsync()).ToDictionary(monitor => monitor.Id, monitor => monitor.LastCheckedAt);
        // Exactly one ServiceMonitorWorker must be registered as a hosted service; Single throws
        // otherwise.
        var worker = engine.Services.GetServices<IHostedService>().OfType<ServiceMonitorWorker>().Single();
        await worker.StartAsync(CancellationToken.None);
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                var current = await monitors.GetEnabledAsync();
                // Every enabled monitor must show a new check, not only monitorId. With a channel,
                // the receipt count must also reach receipts; for example, receipts: 2 after one
                // Down receipt waits for the Recovered mail.
                if (current.All(monitor => monitor.LastCheckedAt != checkedBefore[monitor.Id])
                    && (channel is null || (await ReceiptsAsync(engine, channel.Value)).Count >= receipts))
                    return current.Single(monitor => monitor.Id == monitorId);
                // After 60 seconds without both conditions the pass fails instead of polling
                // forever.
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("The service monitor pass did not end.");
                await Task.Delay(100);
            }
        }
        finally
        {
            // Stopping in finally keeps the worker from running on into the next state change,
            // even when the pass throws.
            await worker.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Reads through GetEnabledAsync, so only enabled monitors are found; Single throws for any
    /// other id.
    /// </summary>
    private static async Task<ServiceMonitor> MonitorAsync(TestEngine engine, Guid monitorId)
        => (await engine.Get<IServiceMonitorRepository>().GetEnabledAsync()).Single(monitor => monitor.Id == monitorId);

    private static async Task<Guid> AddMonitorAsync(TestEngine engine, string name, params object[] probes)
    {
        // Probes are stored as {"probes":[...]}, keeping the anonymous objects' property names, so
        // kind, url and the other fields are written as given.
        var monitor = new ServiceMonitor { Id = Guid.NewGuid(), Name = name, IsEnabled = true, ProbesJson = JsonSerializer.Serialize(new { probes }) };
        await engine.Add<IServiceMonitorRepository, ServiceMonitor>(monitor);
        return monitor.Id;
    }

    private static async Task SetProbesAsync(TestEngine engine, Guid monitorId, params object[] probes)
    {
        var monitor = await MonitorAsync(engine, monitorId);
        // Replaces the whole probe list; the order of probes matters, as the required-probe test
        // shows.
        monitor.ProbesJson = JsonSerializer.Serialize(new { probes });
        await engine.Get<IServiceMonitorRepository>().UpdateAsync(monitor);
    }

    private static async Task<Guid> AddExecutionAsync(TestEngine engine, Guid pipelineId, DeploymentStatus status, DateTimeOffset createdAt)
    {
        var execution = new DeploymentExecution { Id = Guid.NewGuid(), PipelineId = pipelineId, Status = status, CreatedAt = createdAt, TriggeredBy = "test" };
        await engine.Get<IDeploymentExecutionRepository>().AddAsync(execution);
        return execution.Id;
    }

    private static Task AddReleaseAsync(TestEngine engine, Guid appId, string version, string build, StoreReleaseState state, DateTimeOffset syncedAt)
        => engine.Add<IStoreReleaseRepository, StoreRelease>(new StoreRelease
        {
            Id = Guid.NewGuid(), StoreAppId = appId, ExternalReleaseId = $"build-{build}", Version = version, BuildNumber = build, State = state, LastSyncedAt = syncedAt,
        });

    /// <summary>
    /// A unique address lets Mails pick this test's messages out of the shared mail folder.
    /// </summary>
    private static string Recipient() => $"monitor-{Guid.NewGuid():N}@example.test";

    /// <summary>An email channel of the project, subscribed to the monitor events, delivering to the local SMTP server.</summary>
    private static async Task<Guid> AddEmailChannelAsync(TestEngine engine, Guid projectId, string recipient)
    {
        // The SMTP password is stored only as cipher text from the engine's ISecretCipher.
        var channel = new NotificationChannel
        {
            Id = Guid.NewGuid(), ProjectId = projectId, Name = "Monitor mail", Kind = NotificationChannelKind.Email, Events = MonitorEvents, IsEnabled = true,
            ConfigJson = JsonSerializer.Serialize(new { host = TestServers.Host, port = TestServers.SmtpPort, from = "welrotor@example.test", to = new[] { recipient }, username = TestServers.SmtpUser }),
            SecretCipher = engine.Get<ISecretCipher>().Protect(TestServers.SmtpPassword),
        };
        await engine.Add<INotificationChannelRepository, NotificationChannel>(channel);
        return channel.Id;
    }

    private static Task<IReadOnlyList<NotificationDeliveryReceipt>> ReceiptsAsync(TestEngine engine, Guid channelId)
        => ((InMemoryNotificationChannelRepository)engine.Get<INotificationChannelRepository>()).GetReceiptsAsync(channelId);

    /// <summary>The messages the SMTP server accepted for <paramref name="recipient"/>, oldest first, with the event kind of their subject.</summary>
    private static List<(string Kind, string Text)> Mails(string recipient)
        => Directory.GetFiles(TestServers.MailDirectory, "*.eml").Order(StringComparer.Ordinal)
            .Select(File.ReadAllText)
            .Where(text => text.Contains(recipient))
            .Select(text => (Regex.Match(text, @"^Subject: \[WelroTor\] (\w+):", RegexOptions.Multiline).Groups[1].Value, text))
            .ToList();

    /// <summary>python3 -m http.server on a free port of 127.0.0.1, serving an empty folder; it can be stopped and started again on the same port.</summary>
    private sealed class HttpServer : IDisposable
    {
        /// <summary>
        /// The folder and port are chosen once per instance, so a restart serves the same URL.
        /// </summary>
        private readonly string _directory = TempDirectory();
        private readonly int _port = TestServers.FreePort();
        private Process? _process;

        public string Url => $"http://{TestServers.Host}:{_port}/";

        public async Task StartAsync()
        {
            // Output is redirected and read asynchronously, so full pipe buffers never block the
            // server.
            _process = Process.Start(new ProcessStartInfo("python3", ["-m", "http.server", "--bind", TestServers.Host, "--directory", _directory, _port.ToString()])
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
            })!;
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                // Polls until the port accepts a TCP connection. The exception filter lets the
                // SocketException escape once the deadline passes or the process has exited.
                try
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(TestServers.Host, _port);
                    return;
                }
                catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited)
                {
                    await Task.Delay(100);
                }
            }
        }

        public void Stop()
        {
            // Kills the whole process tree and waits for its exit, so the next pass finds the
            // server gone; Stop is a no-op once _process is null.
            _process?.Kill(entireProcessTree: true);
            _process?.WaitForExit();
            _process?.Dispose();
            _process = null;
        }

        /// <summary>
        /// Disposing stops the server, so a using block never leaves the python process running.
        /// </summary>
        public void Dispose() => Stop();
    }
}
