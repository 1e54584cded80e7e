using System.Text.Json;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Engine.Assertions;

namespace BrinoRex.WelroTor.Engine.Handlers;

/// <summary>
/// What the deployment strategies share: config parsing, slot lists and <c>{slot}</c>
/// substitution, shell commands run into the step log, and the health check, which by default
/// evaluates assertions through <see cref="StepAssertionEvaluator"/>.
/// </summary>
public abstract class DeploymentStrategyHandlerBase
{
    private const int DefaultTimeoutSeconds = 600;
    private static readonly string[] DefaultSlots = ["blue", "green"];
    private static readonly string[] StrategyHandlerTypes = ["deploy.bluegreen", "deploy.canary", "deploy.rollback"];

    private readonly StrategyShellDelegate _runShell;

    protected DeploymentStrategyHandlerBase(IDeploymentReleaseStateRepository releaseStates)
        : this(releaseStates, ShellCommandRunner.RunAsync, new StepAssertionEvaluator().EvaluateAsync)
    {
    }

    private protected DeploymentStrategyHandlerBase(
        IDeploymentReleaseStateRepository releaseStates,
        StrategyShellDelegate runShell,
        StrategyHealthDelegate checkHealth)
    {
        ReleaseStates = releaseStates;
        _runShell = runShell;
        CheckHealth = checkHealth;
    }

    protected IDeploymentReleaseStateRepository ReleaseStates { get; }

    private protected StrategyHealthDelegate CheckHealth { get; }

    /// <summary>True for the handler types only the in-process engine may run.</summary>
    public static bool IsStrategyHandler(string? handlerType)
        => StrategyHandlerTypes.Contains(handlerType, StringComparer.OrdinalIgnoreCase);

    protected static T Parse<T>(string? json, string type) => HandlerConfig.Parse<T>(json, type);

    /// <summary>The configured slots, trimmed, or blue and green; at least two distinct names are required.</summary>
    protected static IReadOnlyList<string> ResolveSlots(IReadOnlyList<string>? slots, string type)
    {
        var resolved = slots?.Where(slot => !string.IsNullOrWhiteSpace(slot)).Select(slot => slot.Trim()).ToList()
                       ?? [.. DefaultSlots];
        if (resolved.Count < 2 || resolved.Distinct(StringComparer.OrdinalIgnoreCase).Count() != resolved.Count)
            throw new InvalidOperationException($"{type} requires at least two distinct, non-empty 'slots'.");
        return resolved;
    }

    protected static bool SlotEquals(string slot, string? other) => string.Equals(slot, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>Substitutes <c>{slot}</c> in a command or assertion text.</summary>
    protected static string Sub(string text, string slot) => text.Replace("{slot}", slot, StringComparison.Ordinal);

    /// <summary>
    /// The assertions JSON with <c>{slot}</c> substituted; a single assertion object is taken as a
    /// list of one, and no assertions give an empty text, which passes.
    /// </summary>
    protected static string SlotAssertions(JsonElement? assertions, string slot)
    {
        if (assertions is not { ValueKind: JsonValueKind.Array or JsonValueKind.Object } element) return string.Empty;
        var json = element.GetRawText();
        return Sub(element.ValueKind == JsonValueKind.Object ? "[" + json + "]" : json, slot);
    }

    /// <summary>Runs one command through the shell, writing it and its output to the step log.</summary>
    protected async Task RunCommandAsync(
        string type, string command, string? shell, string? workingDirectory, int? timeoutSeconds,
        HandlerExecutionContext context, CancellationToken ct)
    {
        context.StepExecution.Log += $"[{type}] $ {command}\n";
        await _runShell(command, shell, workingDirectory, timeoutSeconds ?? DefaultTimeoutSeconds, type,
            chunk => context.StepExecution.Log += chunk, ct);
    }
}
