/*
 * Captures a pipeline's steps, jobs, target environment settings and environment secrets as a
 * versioned JSON string, and rebuilds domain steps and jobs from that JSON later. CaptureAsync
 * reads the repositories, sorts each list into a stable order and serializes the record. TryParse
 * reverses this and accepts only the current schema version. MatchesSecretRevisions lets a caller
 * check whether the captured secrets still agree with the repository's present ones.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.Execution;

/// <summary>
/// Immutable definition of a run. Secrets carry only a hash of the repository
/// cipher-text, used for equality checks against the current secrets.
/// </summary>
public sealed record ExecutionDefinitionSnapshot(
    int SchemaVersion,
    Guid TargetEnvironmentId,
    string? EnvironmentSettingsJson,
    IReadOnlyList<ExecutionDefinitionStep> Steps,
    IReadOnlyList<ExecutionDefinitionJob> Jobs,
    IReadOnlyList<ExecutionDefinitionSecret> Secrets)
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching. Serialize and Deserialize
    /// share this one instance so that a round trip reads back what was written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static async Task<string?> CaptureAsync(
        Pipeline pipeline,
        IPipelineStepRepository steps,
        IPipelineJobRepository? jobs,
        IProjectEnvironmentRepository? environments,
        IEnvironmentSecretRepository? environmentSecrets,
        CancellationToken ct = default)
    {
        // The steps repository is required, but if any of the other three repositories is missing,
        // no snapshot is captured and null is returned.
        if (jobs is null || environments is null || environmentSecrets is null) return null;
        var pipelineSteps = await steps.GetByPipelineAsync(pipeline.Id, ct).ConfigureAwait(false);
        var pipelineJobs = await jobs.GetByPipelineAsync(pipeline.Id, ct).ConfigureAwait(false);
        ProjectEnvironment? environment = null;
        IReadOnlyList<EnvironmentSecret> environmentSecretList = [];
        // Guid.Empty means no target environment, so the settings stay null and the secret list
        // stays empty.
        if (pipeline.TargetEnvironmentId != Guid.Empty)
        {
            environment = await environments.GetByIdAsync(pipeline.TargetEnvironmentId, ct).ConfigureAwait(false);
            environmentSecretList = await environmentSecrets.GetByEnvironmentAsync(pipeline.TargetEnvironmentId, ct).ConfigureAwait(false);
        }

        // Steps and jobs sort by Order, then by Id, so two steps that both have Order 1 always
        // come out in the same sequence; secrets sort by name, ignoring case.
        var snapshot = new ExecutionDefinitionSnapshot(
            CurrentSchemaVersion,
            pipeline.TargetEnvironmentId,
            environment?.SettingsJson,
            pipelineSteps.OrderBy(step => step.Order).ThenBy(step => step.Id).Select(ExecutionDefinitionStep.From).ToList(),
            pipelineJobs.OrderBy(job => job.Order).ThenBy(job => job.Id).Select(ExecutionDefinitionJob.From).ToList(),
            environmentSecretList.OrderBy(secret => secret.Name, StringComparer.OrdinalIgnoreCase).Select(ExecutionDefinitionSecret.From).ToList());
        return JsonSerializer.Serialize(snapshot, JsonOptions);
    }

    public static ExecutionDefinitionSnapshot? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var snapshot = JsonSerializer.Deserialize<ExecutionDefinitionSnapshot>(json, JsonOptions);
            // A parsed snapshot whose SchemaVersion is not 1, for example 2, is rejected with
            // null, the same result as malformed JSON.
            return snapshot is not null && snapshot.SchemaVersion == CurrentSchemaVersion ? snapshot : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Steps keep the PipelineId they were captured with, while jobs take theirs from the caller.
    /// </summary>
    public IReadOnlyList<PipelineStep> ToPipelineSteps()
        => Steps.Select(step => step.ToPipelineStep()).ToList();

    public IReadOnlyList<PipelineJob> ToPipelineJobs(Guid pipelineId)
        => Jobs.Select(job => job.ToPipelineJob(pipelineId)).ToList();

    /// <summary>
    /// Compara nombres (sin distinguir mayúsculas) y hashes exactos de los
    /// secretos; un número distinto de secretos también hace que falle.
    /// </summary>
    public bool MatchesSecretRevisions(IReadOnlyList<EnvironmentSecret> currentSecrets)
    {
        if (Secrets.Count != currentSecrets.Count) return false;
        // ToDictionary throws if two current secrets share a name that differs only in case.
        var current = currentSecrets.ToDictionary(secret => secret.Name, secret => ExecutionDefinitionSecret.Hash(secret.CipherText), StringComparer.OrdinalIgnoreCase);
        // Example: captured "ApiKey" with hash H matches a current "apikey" only if that secret's
        // cipher-text hashes to exactly H.
        return Secrets.All(secret => current.TryGetValue(secret.Name, out var hash) && string.Equals(secret.CipherTextHash, hash, StringComparison.Ordinal));
    }
}
