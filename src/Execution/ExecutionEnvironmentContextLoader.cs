using System.Linq;
using System.Text.Json;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Handlers;
using BrinoRex.WelroTor.Engine.Secrets;
using Microsoft.Extensions.Logging;

namespace BrinoRex.WelroTor.Engine.Execution;

/// <summary>
/// Loads pipeline context for a pipeline ID and prepares environment values for execution overlay.
/// </summary>
public sealed class ExecutionEnvironmentContextLoader
{
    private readonly IPipelineRepository _pipelines;
    private readonly IProjectEnvironmentRepository _environments;
    private readonly ILogger<ExecutionEnvironmentContextLoader> _logger;
    private readonly EnvironmentSecretResolver? _secretResolver;
    private readonly IEnvironmentSecretRepository? _environmentSecrets;

    public ExecutionEnvironmentContextLoader(
        IPipelineRepository pipelines,
        IProjectEnvironmentRepository environments,
        ILogger<ExecutionEnvironmentContextLoader> logger,
        EnvironmentSecretResolver? secretResolver = null,
        IEnvironmentSecretRepository? environmentSecrets = null)
    {
        _pipelines = pipelines;
        _environments = environments;
        _logger = logger;
        _secretResolver = secretResolver;
        _environmentSecrets = environmentSecrets;
    }

    /// <summary>
    /// Loads the environment settings and secrets for a pipeline by its ID.
    /// </summary>
    /// <param name="pipelineId">The pipeline ID.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>An ExecutionEnvironmentContext containing the scoped environment settings.</returns>
    public Task<ExecutionEnvironmentContext> LoadAsync(
        Guid pipelineId, CancellationToken ct = default)
    {
        // With no execution there is no snapshot and there are no trigger values, and every
        // readable secret is loaded.
        return LoadAsync(pipelineId, execution: null, scopedSteps: null, ct);
    }

    /// <summary>
    /// Loads execution context keyed off the immutable execution snapshot when one is present.
    /// </summary>
    /// <param name="pipelineId">The pipeline ID.</param>
    /// <param name="execution">The execution whose snapshot should be used when available.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>An ExecutionEnvironmentContext containing the scoped environment settings.</returns>
    public async Task<ExecutionEnvironmentContext> LoadAsync(
        Guid pipelineId, DeploymentExecution? execution, CancellationToken ct = default)
        => await LoadAsync(pipelineId, execution, scopedSteps: null, ct);

    /// <summary>
    /// Loads execution context keyed off the immutable execution snapshot when one is present,
    /// limiting secret loading and log masking to the secrets referenced by the scoped steps.
    /// </summary>
    /// <param name="pipelineId">The pipeline ID.</param>
    /// <param name="execution">The execution whose snapshot should be used when available.</param>
    /// <param name="scopedSteps">
    /// The steps a single worker is about to run (used by per-stage jobs). When <c>null</c>, every
    /// readable secret is loaded (whole-pipeline execution). When supplied, only the secrets those
    /// steps reference are loaded and registered with the mask.
    /// </param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>An ExecutionEnvironmentContext containing the scoped environment settings.</returns>
    public async Task<ExecutionEnvironmentContext> LoadAsync(
        Guid pipelineId, DeploymentExecution? execution, IReadOnlyList<PipelineStep>? scopedSteps,
        CancellationToken ct = default)
    {
        // When a snapshot parses, the target environment and its settings come from it rather than
        // from the current pipeline. Later edits to the pipeline or environment therefore don't
        // change what this execution runs with.
        var definitionSnapshot = ExecutionDefinitionSnapshot.TryParse(execution?.DefinitionSnapshotJson);
        Guid environmentId;
        Dictionary<string, JsonElement>? settings;
        if (definitionSnapshot is not null)
        {
            environmentId = definitionSnapshot.TargetEnvironmentId;
            settings = ParseSettings(definitionSnapshot.EnvironmentSettingsJson, environmentId);

            // The run is refused rather than run with secrets that differ from the revisions
            // recorded at creation. The check is skipped when there is no target environment or no
            // secret repository.
            if (environmentId != Guid.Empty && _environmentSecrets is not null)
            {
                var currentSecrets = await _environmentSecrets.GetByEnvironmentAsync(environmentId, ct);
                if (!definitionSnapshot.MatchesSecretRevisions(currentSecrets))
                {
                    throw new InvalidOperationException(
                        "Environment secrets changed after this execution was created. " +
                        "Create a new execution so its approval and release definition are unambiguous.");
                }
            }
        }
        else
        {
            // Only this path uses pipelineId. A missing pipeline is an error here.
            var pipeline = await _pipelines.GetByIdAsync(pipelineId, ct)
                ?? throw new InvalidOperationException($"Pipeline with ID '{pipelineId}' not found.");

            environmentId = pipeline.TargetEnvironmentId;
            // Guid.Empty means there is no target environment, so there are no settings, and no
            // secrets are loaded later either.
            if (environmentId != Guid.Empty)
            {
                var environment = await _environments.GetByIdAsync(environmentId, ct);
                // A missing environment gives null settings rather than an error.
                settings = ParseSettings(environment?.SettingsJson, environmentId);
            }
            else
            {
                settings = null;
            }
        }

        var masker = new SecretLogMasker();
        IReadOnlyDictionary<string, string>? secretValues = null;
        if (environmentId != Guid.Empty && _secretResolver is not null)
        {
            // This throwaway context carries no secret values and its own masker, so resolving
            // step inputs here cannot register anything with the masker handed to the caller.
            var scopeContext = new ExecutionEnvironmentContext(
                settings, null, BuildTriggerValues(execution), new SecretLogMasker(), _secretResolver, _logger);
            // A null scope leaves neededSecrets null, which loads every readable secret for a
            // whole-pipeline run.
            var neededSecrets = scopedSteps is null
                ? null
                : EnvironmentSecretResolver.ExtractReferencedNames(scopedSteps.SelectMany(
                    step => ResolveSecretScopeInputs(scopeContext, step)));

            secretValues = await _secretResolver.LoadAsync(environmentId, masker, neededSecrets, ct);
            // An empty result becomes null, so the context looks the same as when no resolver is
            // configured.
            if (secretValues.Count == 0) secretValues = null;
        }

        return new ExecutionEnvironmentContext(settings, secretValues, BuildTriggerValues(execution), masker, _secretResolver, _logger);
    }

    private Dictionary<string, JsonElement>? ParseSettings(string? settingsJson, Guid environmentId)
    {
        if (string.IsNullOrWhiteSpace(settingsJson)) return null;

        try
        {
            // Clone is required because the elements would otherwise point into this document,
            // which is disposed on return.
            using var document = JsonDocument.Parse(settingsJson);
            return document.RootElement.EnumerateObject().ToDictionary(
                property => property.Name,
                property => property.Value.Clone(),
                StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            // Malformed settings, a root that is no object or keys differing only by case are
            // logged and treated as having no settings, so the run goes ahead.
            _logger.LogWarning(ex,
                "Failed to parse environment settings JSON for environment {EnvironmentId}",
                environmentId);
            return null;
        }
    }


    private static IEnumerable<string> ResolveSecretScopeInputs(
        ExecutionEnvironmentContext scopeContext, PipelineStep step)
    {
        var handlerConfig = scopeContext.Resolve(step.HandlerConfigJson);
        var assertions = scopeContext.Resolve(step.AssertionsJson);
        var requestsSecret = EnvironmentSecretResolver.ContainsSecretPlaceholders(handlerConfig)
            || EnvironmentSecretResolver.ContainsSecretPlaceholders(assertions);
        // Both checks look at the text after settings and trigger values are resolved. A step of
        // either type with any secret placeholder fails the whole load.
        if (string.Equals(step.HandlerType, "local.shell", StringComparison.OrdinalIgnoreCase) && requestsSecret)
            throw new InvalidOperationException(
                "local.shell cannot reference environment secrets. Use a typed deployment handler so secret scope and release policy remain enforceable.");
        if (string.Equals(step.HandlerType, "brinorex.app.verify", StringComparison.OrdinalIgnoreCase) && requestsSecret)
            throw new InvalidOperationException(
                "brinorex.app.verify cannot reference environment secrets. Verification builds run without signing or store credentials.");

        // The publish config goes through RestrictToPlatformSecretScope before names are
        // extracted, so only what that returns decides which secrets are loaded.
        yield return string.Equals(step.HandlerType, "brinorex.app.publish", StringComparison.OrdinalIgnoreCase)
            ? BrinoRexAppPublishHandler.RestrictToPlatformSecretScope(handlerConfig)
            : handlerConfig;
        yield return assertions;
    }

    private static IReadOnlyDictionary<string, string>? BuildTriggerValues(
        DeploymentExecution? execution)
    {
        if (execution is null) return null;

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        AddIfPresent("Kind", execution.TriggerKind);
        AddIfPresent("Ref", execution.TriggerRef);
        AddIfPresent("CommitSha", execution.TriggerCommitSha);
        AddIfPresent("Event", execution.TriggerEvent);

        if (!string.IsNullOrWhiteSpace(execution.TriggerRef))
        {
            // For example, "refs/heads/main" gives Branch "main" and "refs/tags/v1.2" gives Tag
            // "v1.2". Any other ref gives neither, and the prefix match is case-sensitive.
            AddIfPresent("Branch", execution.TriggerRef.StartsWith("refs/heads/", StringComparison.Ordinal)
                ? execution.TriggerRef["refs/heads/".Length..]
                : null);
            AddIfPresent("Tag", execution.TriggerRef.StartsWith("refs/tags/", StringComparison.Ordinal)
                ? execution.TriggerRef["refs/tags/".Length..]
                : null);
        }

        // When no trigger field has a value, null is returned rather than an empty map.
        return values.Count == 0 ? null : values;

        void AddIfPresent(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) values[key] = value;
        }
    }
}
