/*
 * Declares the trigger request record and the service contracts of the application layer:
 * starting, cancelling, retrying and approving deployments, publisher export and checkout jobs,
 * file filtering with per-publisher blacklists, password validation, user registration, secret
 * encryption and event notification. Export and checkout operations return a DeploymentExecution
 * as triggers do, so a caller can follow their progress the same way.
 */
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Application;

/// <summary>A request to start a pipeline; the trigger fields describe what started it.</summary>
public sealed record TriggerDeploymentRequest(
    Guid PipelineId,
    string TriggeredBy,
    string? Notes = null,
    string? TriggerKind = null,
    string? TriggerRef = null,
    string? TriggerCommitSha = null,
    string? TriggerEvent = null,
    string? IdempotencyKey = null,
    bool TriggerAuthenticated = false);

public interface IDeploymentService
{
    /// <summary>
    /// The returned execution may still be Pending or Running; the trigger example keeps re-reading
    /// it by Id from the repository until it is neither.
    /// </summary>
    Task<DeploymentExecution> TriggerDeploymentAsync(TriggerDeploymentRequest request, CancellationToken ct = default);
    /// <summary>
    /// top defaults to 20 and caps how many come back.
    /// </summary>
    Task<IReadOnlyList<DeploymentExecution>> GetRecentExecutionsAsync(int top = 20, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentExecution>> GetRecentExecutionsByPipelineAsync(Guid pipelineId, int top = 20, CancellationToken ct = default);
    Task<bool> CancelDeploymentAsync(Guid executionId, CancellationToken ct = default);
    /// <summary>
    /// Execution-level retries return a DeploymentExecution, whereas the step-level retry, cancel
    /// and approve actions return only a bool.
    /// </summary>
    Task<DeploymentExecution> RetryDeploymentAsync(Guid executionId, string triggeredBy, string? note = null, CancellationToken ct = default);
    Task<bool> RetryStepAsync(Guid stepExecutionId, string triggeredBy, CancellationToken ct = default);
    /// <summary>
    /// stepOrder is a step's Order value, not its Id.
    /// </summary>
    Task<DeploymentExecution> RetryFromStepAsync(Guid executionId, int stepOrder, string triggeredBy, string? note = null, CancellationToken ct = default);
    Task<DeploymentExecution> RetryFailedJobsAsync(Guid executionId, string triggeredBy, string? note = null, CancellationToken ct = default);
    Task<bool> CancelStepAsync(Guid stepExecutionId, string triggeredBy, CancellationToken ct = default);
    Task<bool> ApproveStepAsync(Guid stepExecutionId, string approvedBy, CancellationToken ct = default);
}

public interface IExportService
{
    /// <summary>
    /// triggeredBy defaults to "system" here and in the Git checkout, but to null in the three
    /// export and sync methods below.
    /// </summary>
    Task<DeploymentExecution> CheckoutFromSVNAsync(Guid publisherId, string repository, string targetPath, string? username = null,
        string? password = null, string? revision = null, string triggeredBy = "system", CancellationToken ct = default);
    /// <summary>
    /// Branch, tag, commit and depth are all optional; the contract does not say which wins when
    /// several are given.
    /// </summary>
    Task<DeploymentExecution> CheckoutFromGitAsync(Guid publisherId, string repository, string targetPath, string? branch = null,
        string? tag = null, string? commit = null, string? username = null, string? password = null, string? sshKeyPath = null,
        int? depth = null, string triggeredBy = "system", CancellationToken ct = default);
    Task<DeploymentExecution> ExportWebappDataAsync(Guid publisherId, string sourcePath, string? triggeredBy = null, CancellationToken ct = default);
    Task<DeploymentExecution> ExportWebpageAsync(Guid publisherId, string sourcePath, List<string>? fileList = null,
        string? triggeredBy = null, CancellationToken ct = default);
    Task<DeploymentExecution> SyncFromMIAsync(Guid publisherId, string syncType, string? triggeredBy = null, CancellationToken ct = default);
}

public interface IFileFilterService
{
    /// <summary>True when the path is an internal, build, temporary or VCS file, or on the publisher's blacklist.</summary>
    bool ShouldExclude(string filePath, Guid? publisherId = null);
    /// <summary>
    /// Returns a mutable List, whereas UpdateBlacklistAsync replaces the list wholesale.
    /// </summary>
    Task<List<string>> GetBlacklistAsync(Guid publisherId, CancellationToken ct = default);
    Task UpdateBlacklistAsync(Guid publisherId, List<string> paths, CancellationToken ct = default);
}

public sealed class PasswordValidationResult
{
    public bool IsValid { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = [];
    /// <summary>
    /// StrengthScore and StrengthLevel start at 0 and empty unless the validator sets them.
    /// </summary>
    public int StrengthScore { get; init; }
    public string StrengthLevel { get; init; } = string.Empty;
}

public interface IPasswordValidator
{
    PasswordValidationResult Validate(string password);
    /// <summary>
    /// A shorthand that yields only the verdict, without the Errors or strength fields of Validate.
    /// </summary>
    bool IsValid(string password);
}

public interface IAuthService
{
    /// <summary>Creates a user; refuses a password the validator rejects and a user name already taken.</summary>
    Task<User> RegisterAsync(string username, string email, string displayName, string password, CancellationToken ct = default);
}

/// <summary>Encrypts secrets at rest; Unprotect throws for cipher-text it cannot decrypt.</summary>
public interface ISecretCipher
{
    string Protect(string plaintext);
    string Unprotect(string cipherText);
}

public interface IDeploymentNotifier
{
    /// <summary>
    /// One event per call; DeploymentEvent.ProjectId may be null and is then found through the
    /// pipeline.
    /// </summary>
    Task NotifyAsync(DeploymentEvent deploymentEvent, CancellationToken ct = default);
}
