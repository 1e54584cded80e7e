using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Execution;
using BrinoRex.WelroTor.Engine.Secrets;

namespace BrinoRex.WelroTor.Application;

/// <summary>
/// What a handler works on: the step with its placeholders resolved, the step attempt whose Log it
/// appends to, and the execution.
/// </summary>
public sealed record HandlerExecutionContext(
    PipelineStep Step,
    DeploymentStepExecution StepExecution,
    DeploymentExecution Execution);

/// <summary>Runs one kind of step; a failure is thrown.</summary>
public interface IDeploymentHandler
{
    string Type { get; }
    Task ExecuteAsync(HandlerExecutionContext context, CancellationToken ct);
}

public interface IDeploymentHandlerRegistry
{
    Task<StepExecutionResult> ExecuteAsync(PipelineStep step, ExecutionEnvironmentContext context,
        DeploymentStepExecution stepExecution, SecretLogMasker masker, JobStepContext jobStepContext, CancellationToken ct);
}

/// <summary>A store release that a publish step has started, as far as it got.</summary>
public sealed record ExternalReleaseCheckpoint(
    string Provider,
    string Platform,
    string ApplicationIdentifier,
    string? ExternalReleaseId,
    string? DisplayVersion,
    int? BuildNumber,
    ExternalReleaseCheckpointState State);

public interface IExternalReleaseCheckpointReporter
{
    Task ReportAsync(HandlerExecutionContext context, ExternalReleaseCheckpoint checkpoint, CancellationToken ct);
}
