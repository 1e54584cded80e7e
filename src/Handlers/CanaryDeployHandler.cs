using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.Handlers;

/// <summary>
/// Handler "deploy.canary" — a build is rolled out in operator-defined <em>batches</em>. Health is checked
/// after each batch, and a failing batch stops the rollout and runs the optional rollback command. This trades
/// blue/green's capacity cost (a whole second environment) for blast-radius limits: only one batch is changed
/// at a time, so the remaining servers keep serving throughout. Typical batches are
/// <c>{"name": "10%", "deployCommand": "... --group=a"}</c>, then <c>"50%"</c>, then <c>"100%"</c>.
/// </summary>
/// <remarks>
/// <para>
/// As with blue/green the handler is tool agnostic: the commands are plain shell text for
/// <see cref="BrinoRex.WelroTor.Application.ICommandRunner"/> that talk to the industry tool, and each
/// batch's own <c>deployCommand</c> selects the servers or group it covers. A batch is labelled in the log
/// by its <c>name</c> — a percentage, a group name, an instance id, or anything else — and unnamed batches
/// by their 1-based number as <c>batch 1</c>, <c>batch 2</c>, ...
/// </para>
/// <para>
/// <em>Intentional simplification.</em> This implementation assumes the customer's deployment tool performs
/// the batch <em>inside itself</em>: one <c>deployCommand</c> per batch is expected to roll out that
/// batch and wait for it to be serviceable/registered/running — e.g.
/// <c>aws deploy create-deployment --deployment-group-name ...</c>. The handler then checks the batch's
/// health assertions before moving on.
/// </para>
/// <para>
/// Recorded on success: the release state's active and previous slots are kept as they were, and the
/// execution is recorded as the last successful one.
/// </para>
/// <para>
/// Config JSON shape:
/// <code>
/// {
///   "batches": [
///     { "name": "10%", "deployCommand": "... --group=a", "healthAssertions": { ... } },
///     { "name": "50%", "deployCommand": "... --group=b" },
///     { "name": "100%", "deployCommand": "... --group=c" }
///   ],
///   "rollbackCommand": "...",                               // optional — run once if a batch fails, to back the canary out
///   "workingDirectory": ..., "shell": ..., "timeoutSeconds": ...
/// }
/// </code>
/// </para>
/// </remarks>
public sealed class CanaryDeployHandler : DeploymentStrategyHandlerBase, IDeploymentHandler
{
    public CanaryDeployHandler(IDeploymentReleaseStateRepository releaseStates) : base(releaseStates)
    {
    }

    internal CanaryDeployHandler(
        IDeploymentReleaseStateRepository releaseStates,
        StrategyShellDelegate runShell,
        StrategyHealthDelegate checkHealth) : base(releaseStates, runShell, checkHealth)
    {
    }

    public string Type => "deploy.canary";

    public async Task ExecuteAsync(HandlerExecutionContext context, CancellationToken ct)
    {
        Config config = Parse<Config>(context.Step.HandlerConfigJson, Type);
        // A missing 'batches' array is treated like an empty one and is rejected below.
        IReadOnlyList<Batch> batches = config.Batches ?? [];
        if (batches.Count <= 0)
        {
            throw new InvalidOperationException(Type + " requires at least one batch with a 'deployCommand'.");
        }

        // All batches are validated before the first one is rolled out. A missing command in a
        // later batch therefore fails the step before any server has been changed, not halfway
        // through the rollout.
        for (int i = 0; i < batches.Count; i++)
        {
            if (string.IsNullOrWhiteSpace(batches[i].DeployCommand))
            {
                throw new InvalidOperationException($"{Type}: {Label(batches[i], i)} is missing 'deployCommand'.");
            }
        }

        context.StepExecution.Log ??= string.Empty;
        for (int i = 0; i < batches.Count; i++)
        {
            Batch batch = batches[i];
            string label = Label(batch, i);
            context.StepExecution.Log += $"[{Type}] Rolling out {label}.\n";
            // The null-forgiving operator relies on the validation loop above.
            await RunCommandAsync(Type, batch.DeployCommand!, config.Shell, config.WorkingDirectory,
                config.TimeoutSeconds, context, ct);

            (bool healthy, string message) = await CheckHealth.Invoke(
                SlotAssertions(batch.HealthAssertions, label), ct);
            context.StepExecution.Log += $"[{Type}] Health check after {label}: {message}\n";
            if (!healthy)
            {
                // The same single rollbackCommand runs whichever batch failed. It is given no
                // batch label or substitution, so the same text runs whether batch 1 or batch 3
                // failed.
                if (!string.IsNullOrWhiteSpace(config.RollbackCommand))
                {
                    context.StepExecution.Log += $"[{Type}] {label} unhealthy; rolling back.\n";
                    await RunCommandAsync(Type, config.RollbackCommand!, config.Shell, config.WorkingDirectory,
                        config.TimeoutSeconds, context, ct);
                }

                throw new InvalidOperationException($"{Type}: {label} failed its health check: {message}");
            }
        }

        // Canary has no slots. The existing active and previous slots are written back unchanged,
        // or both null when none is recorded, so only the last successful execution moves.
        DeploymentReleaseState? state = await ReleaseStates.GetByPipelineAsync(context.Execution.PipelineId, ct);
        await ReleaseStates.UpsertAsync(context.Execution.PipelineId,
            activeSlot: state?.ActiveSlot,
            previousSlot: state?.PreviousSlot,
            lastSuccessfulExecutionId: context.Execution.Id, ct: ct);
        context.StepExecution.Log += $"[{Type}] All {batches.Count} batch(es) healthy; release recorded.\n";
    }

    /// <summary>
    /// Blank or whitespace names fall back to a 1-based number. For example, the unnamed third
    /// batch (index 2) is logged as "batch 3".
    /// </summary>
    private static string Label(Batch batch, int index) =>
        !string.IsNullOrWhiteSpace(batch.Name) ? batch.Name! : $"batch {index + 1}";

    internal sealed record Batch(string? Name, string? DeployCommand, JsonElement? HealthAssertions);

    internal sealed record Config(
        IReadOnlyList<Batch>? Batches,
        string? RollbackCommand,
        string? WorkingDirectory,
        string? Shell,
        int? TimeoutSeconds);
}
