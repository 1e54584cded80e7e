namespace BrinoRex.WelroTor.Domain;

public class Project
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? ProjectType { get; set; }
    public bool IsActive { get; set; }
}

public class ProjectEnvironment
{
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public string EnvironmentKey { get; set; } = string.Empty;
    public string? SettingsJson { get; set; }
}

/// <summary>A named secret of an environment; only its cipher-text is stored.</summary>
public class EnvironmentSecret
{
    public Guid Id { get; set; }
    public Guid EnvironmentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string CipherText { get; set; } = string.Empty;
}

public class Pipeline
{
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    /// <summary>Guid.Empty means the pipeline has no target environment.</summary>
    public Guid TargetEnvironmentId { get; set; }
    public bool IsEnabled { get; set; }
}

/// <summary>A step of a pipeline. A record so that a resolved copy can be taken with <c>with</c>.</summary>
public sealed record PipelineStep
{
    public Guid Id { get; set; }
    public Guid PipelineId { get; set; }
    /// <summary>The pipeline job the step belongs to; null in a pipeline without jobs.</summary>
    public Guid? JobId { get; set; }
    public int Order { get; set; }
    public string Name { get; set; } = string.Empty;
    public string HandlerType { get; set; } = string.Empty;
    public string? HandlerConfigJson { get; set; }
    public string? AssertionsJson { get; set; }
    public Guid? TemplateId { get; set; }
    public Guid? TemplateVersionId { get; set; }
    public int? TimeoutMinutes { get; set; }
}

/// <summary>A job of a pipeline's job graph; the JSON fields are read by JobGraphJson.</summary>
public class PipelineJob
{
    public Guid Id { get; set; }
    public Guid PipelineId { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Order { get; set; }
    public string? DependsOnJson { get; set; }
    public string? RequirementsJson { get; set; }
    public string? ArtifactInputsJson { get; set; }
    public bool RetryOnRunnerLoss { get; set; }
    public int Priority { get; set; }
    public string? PreferredLabelsJson { get; set; }
}

public class StepTemplate
{
    public Guid Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string HandlerType { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public class StepTemplateVersion
{
    public Guid Id { get; set; }
    public Guid TemplateId { get; set; }
    public string HandlerType { get; set; } = string.Empty;
    public string DefaultStepName { get; set; } = string.Empty;
    public string HandlerConfigJson { get; set; } = string.Empty;
    public string? AssertionsJson { get; set; }
    public int? TimeoutMinutes { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}
