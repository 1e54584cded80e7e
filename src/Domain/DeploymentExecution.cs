using System.Text.Json.Serialization;

namespace BrinoRex.WelroTor.Domain;

public class DeploymentExecution
{
    public Guid Id { get; set; }
    public Guid PipelineId { get; set; }
    public DeploymentStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public string TriggeredBy { get; set; } = string.Empty;
    public string? Note { get; set; }
    public string? TriggerKind { get; set; }
    public string? TriggerRef { get; set; }
    public string? TriggerCommitSha { get; set; }
    public string? TriggerEvent { get; set; }
    public string? TriggerIdempotencyKey { get; set; }
    public string? DefinitionSnapshotJson { get; set; }
    public int? StartFromStepOrder { get; set; }
    public Guid? RootExecutionId { get; set; }
    public Guid? ParentExecutionId { get; set; }
}

/// <summary>One job of an execution, claimed and leased by a runner.</summary>
public class DeploymentJobExecution
{
    public Guid Id { get; set; }
    public Guid DeploymentExecutionId { get; set; }
    public Guid? PipelineJobId { get; set; }
    public string JobKey { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Order { get; set; }
    public string? DependsOnJson { get; set; }
    public string? RequirementsJson { get; set; }
    public string? ArtifactInputsJson { get; set; }
    public bool RetryOnRunnerLoss { get; set; }
    public int Priority { get; set; }
    public string? PreferredLabelsJson { get; set; }
    public JobExecutionStatus Status { get; set; }
    public Guid? RunnerId { get; set; }
    public string? RunnerName { get; set; }
    public DateTimeOffset? LeaseUntil { get; set; }
    /// <summary>Bumped by every checked write; a write with a stale version is refused.</summary>
    public long Version { get; set; }
    public int Attempt { get; set; }
    public Guid? SourceJobExecutionId { get; set; }
    public string? Error { get; set; }
    public string? Progress { get; set; }
    public DateTimeOffset QueuedAt { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
}

/// <summary>
/// One attempt of one step. CompletedAt is FinishedAt and Output is OutputJson under the names the
/// executor writes.
/// </summary>
public class DeploymentStepExecution
{
    public Guid Id { get; set; }
    public Guid DeploymentExecutionId { get; set; }
    public Guid PipelineStepId { get; set; }
    public Guid? JobExecutionId { get; set; }
    public int Order { get; set; }
    public DeploymentStatus Status { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public string? Log { get; set; }
    public string? Error { get; set; }
    public string? OutputJson { get; set; }

    [JsonIgnore]
    public DateTimeOffset? CompletedAt { get => FinishedAt; set => FinishedAt = value; }

    [JsonIgnore]
    public string? Output { get => OutputJson; set => OutputJson = value; }
}

/// <summary>The blue-green slots of a pipeline and its last successful release.</summary>
public class DeploymentReleaseState
{
    public Guid PipelineId { get; set; }
    public string? ActiveSlot { get; set; }
    public string? PreviousSlot { get; set; }
    public Guid? LastSuccessfulExecutionId { get; set; }
}

/// <summary>A lifecycle event; ProjectId is set when the raiser knows it, else it is found through the pipeline.</summary>
public sealed record DeploymentEvent(
    Guid ExecutionId,
    Guid PipelineId,
    DeploymentEventKind Kind,
    string TriggeredBy,
    string? Note,
    DateTimeOffset OccurredAt,
    Guid? ProjectId = null);

public static class Runner
{
    /// <summary>A runner's performance snapshot older than this counts as stale.</summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(2);
}

public sealed record RunnerPerformanceSnapshot(
    DateTimeOffset CollectedAt,
    int ProcessorCount,
    long AvailableMemoryBytes,
    long DiskFreeBytes);
