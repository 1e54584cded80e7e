namespace BrinoRex.WelroTor.Engine.Handlers;

using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;

/// <summary>
/// <c>deploy.rollback</c> — Flips back to the colour that was live immediately before the most recent
/// flip (the recorded <c>PreviousSlot</c>).
/// </summary>
/// <remarks>
/// The rollback target is read from the pipeline's recorded release state. If no flip has happened
/// since the last rollback (or ever), the handler errors clearly — otherwise a chain of rollbacks would
/// silently ping-pong forever.
/// </remarks>
public sealed class RollbackDeployHandler : DeploymentStrategyHandlerBase, IDeploymentHandler
{
    public RollbackDeployHandler(IDeploymentReleaseStateRepository releaseStates)
        : base(releaseStates)
    {
    }

    internal RollbackDeployHandler(
        IDeploymentReleaseStateRepository releaseStates,
        StrategyShellDelegate runShell,
        StrategyHealthDelegate checkHealth)
        : base(releaseStates, runShell, checkHealth)
    {
    }

    public string Type => "deploy.rollback";

    public async Task ExecuteAsync(HandlerExecutionContext context, CancellationToken ct)
    {
        // Parse and ResolveSlots both take the type so their errors name this handler.
        Config config = Parse<Config>(context.Step.HandlerConfigJson, Type);
        IReadOnlyList<string> slots = ResolveSlots(config.Slots, Type);

        // Checked before the release state is read, so a config error never depends on what is
        // recorded.
        if (string.IsNullOrWhiteSpace(config.ActivateCommand))
        {
            throw new InvalidOperationException(Type + " requires 'activateCommand'.");
        }

        Guid pipelineId = context.Execution.PipelineId;
        DeploymentReleaseState? state = await ReleaseStates.GetByPipelineAsync(pipelineId, ct);
        string? targetSlot = state?.PreviousSlot;
        // The recorded slot must also be one of the configured slots; a slot dropped from the
        // config since the last flip counts as no prior release.
        if (string.IsNullOrEmpty(targetSlot) || !slots.Any(s => SlotEquals(s, targetSlot)))
        {
            throw new InvalidOperationException(
                $"{Type}: no prior release to roll back to. The pipeline has not had a successful blue-green " +
                $"flip since the last rollback (recorded previous slot: '{targetSlot ?? "none"}').");
        }

        // Log may start null, and the += below would otherwise need its own null handling.
        context.StepExecution.Log ??= string.Empty;
        // state is non-null here because a non-empty targetSlot could only come from it.
        context.StepExecution.Log +=
            $"[{Type}] Rolling back from live slot '{state!.ActiveSlot}' to previous slot '{targetSlot}'.\n";

        // The optional rollback command always runs before activation, so a failure stops the flip
        // before traffic moves.
        if (!string.IsNullOrWhiteSpace(config.RollbackCommand))
        {
            await RunCommandAsync(
                Type,
                Sub(config.RollbackCommand!, targetSlot),
                config.Shell, config.WorkingDirectory, config.TimeoutSeconds, context, ct);
        }

        await RunCommandAsync(
            Type,
            Sub(config.ActivateCommand, targetSlot),
            config.Shell, config.WorkingDirectory, config.TimeoutSeconds, context, ct);

        // No previous slot is recorded, so a second rollback (before any new flip) errors.
        await ReleaseStates.UpsertAsync(pipelineId, targetSlot, null, null, ct);
        // Reached only if both commands completed, so the log never reports a slot live that was
        // not activated.
        context.StepExecution.Log += $"[{Type}] Rolled back; slot '{targetSlot}' is now live.\n";
    }

    internal sealed record Config(
        IReadOnlyList<string>? Slots,
        string? RollbackCommand,
        string? ActivateCommand,
        string? WorkingDirectory,
        string? Shell,
        int? TimeoutSeconds);
}
