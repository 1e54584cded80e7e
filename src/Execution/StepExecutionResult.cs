using BrinoRex.WelroTor.Engine.ArtifactStorage;

namespace BrinoRex.WelroTor.Engine.Execution;

/// <summary>The outcome of one step: Error is set on failure, Output is the step's result JSON.</summary>
public sealed record StepExecutionResult(bool Success, string? Error, string? Output);

/// <summary>What a step may use of the job it runs in.</summary>
public sealed record JobStepContext(
    Guid JobId,
    Guid DeploymentExecutionId,
    TimeSpan JobLeaseTtl,
    ArtifactChainResolver? ArtifactResolver,
    Func<string, Task> PublishProgressAsync);
