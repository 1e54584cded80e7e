namespace BrinoRex.WelroTor.Domain;

/// <summary>
/// Status of an execution or of one step attempt. Some values carry a second name that older
/// callers read: InProgress is Running, Success is Succeeded, WaitingApproval is Waiting.
/// </summary>
public enum DeploymentStatus
{
    Pending,
    Running,
    InProgress = Running,
    Succeeded,
    Success = Succeeded,
    Failed,
    Cancelled,
    Skipped,
    Waiting,
    WaitingApproval = Waiting,
    SucceededWithWarnings,
    Approved,
}

/// <summary>
/// Status of one job of an execution. Queued (set by retry-failed-jobs) and Blocked are Pending to
/// the scheduler; Aborted (approval timeout) is a failed, terminal job.
/// </summary>
public enum JobExecutionStatus
{
    Pending,
    Queued = Pending,
    Blocked = Pending,
    Running,
    Waiting,
    Succeeded,
    Failed,
    Aborted,
    Cancelled,
    Skipped,
}

public enum DeploymentEventKind
{
    Waiting,
    Succeeded,
    Failed,
    Skipped,
    MonitorDown,
    MonitorTimeout,
    MonitorDegraded,
    MonitorRecovered,
}

public enum NotificationChannelKind
{
    Email,
}

public enum ServiceMonitorStatus
{
    Unknown,
    Up,
    Degraded,
    Down,
}

public enum StorePlatform
{
    Ios,
    Google,
}

public enum StoreReleaseState
{
    Unknown,
    Draft,
    Submitted,
    InReview,
    Approved,
    InTesting,
    InBeta,
    Released,
    Published,
    ReadyForSale,
    Rejected,
    Suspended,
    Cancelled,
}

public enum ExternalReleaseCheckpointState
{
    Submitted,
    Committed,
    PubliclyVisible,
}
