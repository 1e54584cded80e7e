/*
 * Carries a pipeline job's fields without its pipeline id, so a job can be held apart from its
 * pipeline; From copies them out of a PipelineJob, and ToPipelineJob builds a new PipelineJob from
 * them under a given pipeline id.
 */
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.Execution;

public sealed record ExecutionDefinitionJob(
    Guid Id,
    string Key,
    string Name,
    int Order,
    string? DependsOnJson,
    string? RequirementsJson,
    string? ArtifactInputsJson,
    bool RetryOnRunnerLoss,
    int Priority,
    string? PreferredLabelsJson)
{
    /// <summary>Copies every field of the job but its pipeline, which ToPipelineJob is given back.</summary>
    public static ExecutionDefinitionJob From(PipelineJob job)
        => new(job.Id, job.Key, job.Name, job.Order, job.DependsOnJson, job.RequirementsJson,
            job.ArtifactInputsJson, job.RetryOnRunnerLoss, job.Priority, job.PreferredLabelsJson);

    /// <summary>
    /// Each call builds a new PipelineJob, so later changes to that job leave this record
    /// untouched.
    /// </summary>
    public PipelineJob ToPipelineJob(Guid pipelineId) => new()
    {
        Id = Id,
        PipelineId = pipelineId,
        Key = Key,
        Name = Name,
        Order = Order,
        DependsOnJson = DependsOnJson,
        RequirementsJson = RequirementsJson,
        ArtifactInputsJson = ArtifactInputsJson,
        RetryOnRunnerLoss = RetryOnRunnerLoss,
        Priority = Priority,
        PreferredLabelsJson = PreferredLabelsJson
    };
}
