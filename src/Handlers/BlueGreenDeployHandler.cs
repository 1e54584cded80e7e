using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.Handlers;

/// <summary>
/// Handler "deploy.bluegreen" — a build is deployed to the <strong>inactive</strong> slot and health-checked
/// there. Only then is that slot told to go live. Because nothing is switched until the standby slot checks
/// out, a failed release simply leaves the previous slot serving. That is the point of blue/green for
/// no-downtime releases and instant rollback.
/// </summary>
/// <remarks>
/// <para>
/// The handler is deployment-tool agnostic on purpose: it has no direct AWS/Azure/IIS calls. The command strings
/// in its config are plain shell commands (executed via <see cref="BrinoRex.WelroTor.Application.ICommandRunner"/>)
/// that *talk to the industry tool* — <c>aws ecs update-service ...</c>, an Azure CLI command,
/// <c>appcmd</c>, or a script calling the platform API. The pipeline's step configuration supplies the
/// slot-specific target and both commands, which lets one product support IIS, ECS/Fargate, Azure App Service,
/// or in-house deployment systems.
/// </para>
/// <para>
/// Recorded on success: the newly activated slot becomes the active slot. Whatever
/// <see cref="BrinoRex.WelroTor.Domain.DeploymentReleaseState"/> previously named as active becomes the
/// <c>PreviousSlot</c>, so a rollback can flip back to it. A failed health check never touches the release
/// state, which is what makes a red blue/green build invisible to users.
/// </para>
/// <para>
/// Config JSON shape:
/// <code>
/// {
///   "slots": ["blue", "green"],                    // optional — defaults ["blue","green"]
///   "deployCommand":   "aws ecs update-service --service {slot} ...",        // {slot} substitutes the TARGET (inactive) slot
///   "healthAssertions": { ... },                                  // optional — checked against the inactive slot before activation
///   "activateCommand": "aws elbv2 modify-listener ...",                       // {slot} again — the traffic switch
///   "rollbackCommand": "...",                                   // optional — run if the health check fails, to clean the dead slot out
///   "workingDirectory": ..., "shell": ..., "timeoutSeconds": ... // as for deploy.command
/// }
/// </code>
/// </para>
/// </remarks>
public sealed class BlueGreenDeployHandler : DeploymentStrategyHandlerBase, IDeploymentHandler
{
    public BlueGreenDeployHandler(IDeploymentReleaseStateRepository releaseStates) : base(releaseStates)
    {
    }

    internal BlueGreenDeployHandler(
        IDeploymentReleaseStateRepository releaseStates,
        StrategyShellDelegate runShell,
        StrategyHealthDelegate checkHealth) : base(releaseStates, runShell, checkHealth)
    {
    }

    public string Type => "deploy.bluegreen";

    public async Task ExecuteAsync(HandlerExecutionContext context, CancellationToken ct)
    {
        Config config = Parse<Config>(context.Step.HandlerConfigJson, Type);
        IReadOnlyList<string> slots = ResolveSlots(config.Slots, Type);

        // Both commands are checked before the release state is read or any command runs, so a
        // misconfigured step fails without touching either slot.
        if (string.IsNullOrWhiteSpace(config.DeployCommand)
            || string.IsNullOrWhiteSpace(config.ActivateCommand))
        {
            throw new InvalidOperationException(Type + " requires 'deployCommand' and 'activateCommand'.");
        }

        // The currently-live slot is whatever was last recorded; with none recorded this is a first
        // deployment and nothing is live yet, so the build goes to the first slot that is not slots[0].
        Guid pipelineId = context.Execution.PipelineId;
        DeploymentReleaseState? state = await ReleaseStates.GetByPipelineAsync(pipelineId, ct);
        // A recorded slot that is no longer in the configured list counts as no prior release. The
        // build then goes to the first slot other than slots[0], and nothing is recorded as
        // previous.
        bool hadPriorRelease = !string.IsNullOrEmpty(state?.ActiveSlot)
                               && slots.Any(s => SlotEquals(s, state!.ActiveSlot));
        string activeSlot = hadPriorRelease ? state!.ActiveSlot! : slots[0];
        // Only the first slot that differs from the active one is ever chosen, so a third slot is
        // never a target. With ["blue","green","red"], active "green" deploys to "blue" and active
        // "blue" deploys to "green".
        string inactiveSlot = slots.First(s => !SlotEquals(s, activeSlot));

        context.StepExecution.Log ??= string.Empty;
        context.StepExecution.Log += $"[{Type}] Active slot '{activeSlot}'; deploying to inactive slot '{inactiveSlot}'.\n";

        // Every command in this handler, including activate and rollback, is substituted with the
        // inactive slot and never with the live one.
        await RunCommandAsync(Type, Sub(config.DeployCommand, inactiveSlot), config.Shell, config.WorkingDirectory,
            config.TimeoutSeconds, context, ct);

        // Check the slot we are not yet serving — the whole point.
        (bool healthy, string message) = await CheckHealth.Invoke(
            SlotAssertions(config.HealthAssertions, inactiveSlot), ct);
        context.StepExecution.Log += $"[{Type}] Health check of '{inactiveSlot}': {message}\n";
        if (!healthy)
        {
            // The still-live slot has not been touched, so users are unaffected; tidy the dead slot and
            // fail the step so the pipeline goes red.
            if (!string.IsNullOrWhiteSpace(config.RollbackCommand))
            {
                // Cleanup runs only when a rollbackCommand is configured. Either way the step
                // still fails below, even if the cleanup succeeds.
                context.StepExecution.Log += $"[{Type}] Health failed; cleaning up failed slot '{inactiveSlot}' and keeping live slot '{activeSlot}'.\n";
                await RunCommandAsync(Type, Sub(config.RollbackCommand, inactiveSlot), config.Shell, config.WorkingDirectory,
                    config.TimeoutSeconds, context, ct);
            }

            throw new InvalidOperationException($"{Type}: health check on slot '{inactiveSlot}' failed: {message}");
        }

        // Healthy — now switch traffic. If this throws, the release state is still untouched, so the
        // previous slot stays recorded as live; a partial switch is the operator's to unwind.
        await RunCommandAsync(Type, Sub(config.ActivateCommand, inactiveSlot), config.Shell, config.WorkingDirectory,
            config.TimeoutSeconds, context, ct);

        // On a first release there is nothing to flip back to, so PreviousSlot is recorded as
        // null. For example, recorded active "blue" means the build deploys to "green", and then
        // active "green" and previous "blue" are recorded.
        string? previousSlot = hadPriorRelease ? activeSlot : null;
        await ReleaseStates.UpsertAsync(pipelineId, activeSlot: inactiveSlot, previousSlot: previousSlot,
            lastSuccessfulExecutionId: context.Execution.Id, ct: ct);

        context.StepExecution.Log += $"[{Type}] Activated slot '{inactiveSlot}'; it is now live (previous release on '{previousSlot ?? "none"}').\n";
    }

    internal sealed record Config(
        IReadOnlyList<string>? Slots,
        string? DeployCommand,
        string? ActivateCommand,
        JsonElement? HealthAssertions,
        string? RollbackCommand,
        string? WorkingDirectory,
        string? Shell,
        int? TimeoutSeconds);
}
