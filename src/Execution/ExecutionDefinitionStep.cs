/*
 * Flat record copying each field of a PipelineStep, so that a step can be serialized inside the
 * snapshot and later converted back field for field, with no transformation in either direction.
 */
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.Execution;

public sealed record ExecutionDefinitionStep(
    Guid Id,
    Guid PipelineId,
    Guid? JobId,
    int Order,
    string Name,
    string HandlerType,
    string? HandlerConfigJson,
    string? AssertionsJson,
    Guid? TemplateId,
    Guid? TemplateVersionId,
    int? TimeoutMinutes)
{
    public static ExecutionDefinitionStep From(PipelineStep step)
        => new(step.Id, step.PipelineId, step.JobId, step.Order, step.Name, step.HandlerType,
            step.HandlerConfigJson, step.AssertionsJson, step.TemplateId, step.TemplateVersionId, step.TimeoutMinutes);

    /// <summary>
    /// The rebuilt step keeps its captured Id, JobId and template references, so it keeps the
    /// identity it had when captured.
    /// </summary>
    public PipelineStep ToPipelineStep() => new()
    {
        Id = Id,
        PipelineId = PipelineId,
        JobId = JobId,
        Order = Order,
        Name = Name,
        HandlerType = HandlerType,
        HandlerConfigJson = HandlerConfigJson,
        AssertionsJson = AssertionsJson,
        TemplateId = TemplateId,
        TemplateVersionId = TemplateVersionId,
        TimeoutMinutes = TimeoutMinutes
    };
}
