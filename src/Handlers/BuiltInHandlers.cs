/*
 * Holds the mock, delay and local.shell step handlers and a reporter that writes release
 * checkpoints into the step log. Each handler reads the step's resolved config through
 * HandlerConfig.Parse, which throws on blank or invalid JSON. It then appends to the step log and
 * waits on the given token, so cancelling a step ends its wait with an exception.
 */
using BrinoRex.WelroTor.Application;

namespace BrinoRex.WelroTor.Engine.Handlers;

/// <summary><c>mock</c>: logs its <c>text</c> (or <c>message</c>) and waits <c>durationSeconds</c>.</summary>
public sealed class MockHandler : IDeploymentHandler
{
    public string Type => "mock";

    public async Task ExecuteAsync(HandlerExecutionContext context, CancellationToken ct)
    {
        var config = HandlerConfig.Parse<Config>(context.Step.HandlerConfigJson, Type);
        // Text wins over Message; when both are missing, the interpolated null leaves just "[mock]
        // " in the log.
        context.StepExecution.Log += $"[{Type}] {config.Text ?? config.Message}\n";
        // A missing, zero or negative duration compares false and skips the wait; a value of 1.5
        // waits one and a half seconds.
        if (config.DurationSeconds > 0)
            await Task.Delay(TimeSpan.FromSeconds(config.DurationSeconds.Value), ct);
    }

    private sealed record Config(string? Text, string? Message, double? DurationSeconds);
}

/// <summary><c>delay</c>: waits <c>seconds</c>.</summary>
public sealed class DelayHandler : IDeploymentHandler
{
    public string Type => "delay";

    public async Task ExecuteAsync(HandlerExecutionContext context, CancellationToken ct)
    {
        var config = HandlerConfig.Parse<Config>(context.Step.HandlerConfigJson, Type);
        // Missing or negative seconds become 0, so -3 logs "Waiting 0 second(s)." and the delay
        // ends at once.
        var seconds = Math.Max(0, config.Seconds ?? 0);
        context.StepExecution.Log += $"[{Type}] Waiting {seconds} second(s).\n";
        await Task.Delay(TimeSpan.FromSeconds(seconds), ct);
    }

    private sealed record Config(double? Seconds);
}

/// <summary>
/// <c>local.shell</c>: runs <c>command</c> on the engine's host through
/// <see cref="ShellCommandRunner"/> (<c>workingDirectory</c>, <c>shell</c>, <c>timeoutSeconds</c>,
/// default 300); a non-zero exit fails the step.
/// </summary>
public sealed class LocalShellHandler : IDeploymentHandler
{
    public string Type => "local.shell";

    public async Task ExecuteAsync(HandlerExecutionContext context, CancellationToken ct)
    {
        var config = HandlerConfig.Parse<Config>(context.Step.HandlerConfigJson, Type);
        // Checked before logging, so a blank command fails with no command line in the log.
        if (string.IsNullOrWhiteSpace(config.Command))
            throw new InvalidOperationException($"{Type} requires a 'command'.");

        context.StepExecution.Log += $"[{Type}] $ {config.Command}\n";
        // A null timeout becomes 300 seconds; a non-zero exit or a timeout is thrown and so fails
        // the step.
        await ShellCommandRunner.RunAsync(config.Command, config.Shell, config.WorkingDirectory,
            config.TimeoutSeconds ?? 300, Type, chunk => context.StepExecution.Log += chunk, ct);
    }

    private sealed record Config(string? Command, string? WorkingDirectory, string? Shell, int? TimeoutSeconds);
}

/// <summary>Records each store checkpoint a publish step reports as a line of that step's log.</summary>
public sealed class StepLogReleaseCheckpointReporter : IExternalReleaseCheckpointReporter
{
    public Task ReportAsync(HandlerExecutionContext context, ExternalReleaseCheckpoint checkpoint, CancellationToken ct)
    {
        // A missing release id, version or build is written as "none".
        context.StepExecution.Log +=
            $"[release-checkpoint] {checkpoint.State}: {checkpoint.Provider} {checkpoint.Platform} {checkpoint.ApplicationIdentifier} " +
            $"release={checkpoint.ExternalReleaseId ?? "none"} version={checkpoint.DisplayVersion ?? "none"} build={checkpoint.BuildNumber?.ToString() ?? "none"}\n";
        return Task.CompletedTask;
    }
}
