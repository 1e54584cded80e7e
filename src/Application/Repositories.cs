/*
 * Declares the storage contracts the engine reads and writes through, one interface per entity:
 * projects with their environments and secrets, pipelines with their steps and jobs, executions
 * with their job and step attempts, release slots, notification channels, monitors, store accounts
 * and apps, publishers with export blacklists, roles, users and step templates. Single lookups
 * return a nullable entity and lists come back read-only. Job execution rows have conditional
 * writes (AddRange, TryUpdate, TryClaim, ExtendLease, TryComplete) that report through a bool
 * whether their condition still held, so concurrent callers can tell when another writer got there
 * first.
 */
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Application;

public interface IProjectRepository
{
    Task<Project?> GetByKeyAsync(string key, CancellationToken ct = default);
    Task<IReadOnlyList<Project>> GetAllAsync(CancellationToken ct = default);
    Task AddAsync(Project project, CancellationToken ct = default);
}

public interface IProjectEnvironmentRepository
{
    Task<ProjectEnvironment?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<ProjectEnvironment>> GetByProjectAsync(Guid projectId, CancellationToken ct = default);
    Task AddAsync(ProjectEnvironment environment, CancellationToken ct = default);
}

public interface IEnvironmentSecretRepository
{
    /// <summary>
    /// Secrets are fetched per environment only; there is no project-wide lookup here.
    /// </summary>
    Task<IReadOnlyList<EnvironmentSecret>> GetByEnvironmentAsync(Guid environmentId, CancellationToken ct = default);
}

public interface IPipelineRepository
{
    Task<Pipeline?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// A null result is how the trigger example detects an unknown key; it reports the key and
    /// exits with 1 instead of triggering.
    /// </summary>
    Task<Pipeline?> GetByKeyAsync(string key, CancellationToken ct = default);
    Task AddAsync(Pipeline pipeline, CancellationToken ct = default);
}

public interface IPipelineStepRepository
{
    Task<PipelineStep?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// No order is stated for this list; code that runs steps needs GetOrderedByPipelineAsync,
    /// whose Id tiebreak keeps steps with equal Order in a stable sequence.
    /// </summary>
    Task<IReadOnlyList<PipelineStep>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default);
    /// <summary>The pipeline's steps ordered by Order, then Id.</summary>
    Task<IReadOnlyList<PipelineStep>> GetOrderedByPipelineAsync(Guid pipelineId, CancellationToken ct = default);
    Task AddAsync(PipelineStep step, CancellationToken ct = default);
}

public interface IPipelineJobRepository
{
    Task<PipelineJob?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PipelineJob>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default);
}

public interface IDeploymentExecutionRepository
{
    Task<DeploymentExecution?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// The key is matched within one pipeline, so the same idempotency key can recur on a different
    /// pipeline.
    /// </summary>
    Task<DeploymentExecution?> GetByIdempotencyKeyAsync(Guid pipelineId, string idempotencyKey, CancellationToken ct = default);
    /// <summary>The first execution recorded for the pipeline and trigger ref.</summary>
    Task<DeploymentExecution?> GetByPipelineAndTriggerRefAsync(Guid pipelineId, string triggerRef, CancellationToken ct = default);
    /// <summary>
    /// top caps how many executions come back.
    /// </summary>
    Task<IReadOnlyList<DeploymentExecution>> GetRecentAsync(int top, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentExecution>> GetRecentByPipelineAsync(Guid pipelineId, int top, CancellationToken ct = default);
    /// <summary>Unfinished executions (Pending, Running, Waiting), oldest first.</summary>
    Task<IReadOnlyList<DeploymentExecution>> GetSchedulableAsync(int limit, CancellationToken ct = default);
    Task AddAsync(DeploymentExecution execution, CancellationToken ct = default);
    /// <summary>
    /// Returns no success flag, unlike TryUpdateAsync on job rows, so a caller cannot learn from it
    /// whether a concurrent write came first.
    /// </summary>
    Task UpdateAsync(DeploymentExecution execution, CancellationToken ct = default);
}

public interface IDeploymentJobExecutionRepository
{
    Task<DeploymentJobExecution?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentJobExecution>> GetByExecutionAsync(Guid executionId, CancellationToken ct = default);
    /// <summary>
    /// Finds jobs by the RunnerId that a successful TryClaimAsync records.
    /// </summary>
    Task<IReadOnlyList<DeploymentJobExecution>> GetActiveByRunnerAsync(Guid runnerId, CancellationToken ct = default);
    /// <summary>Adds the rows of one execution; false, adding nothing, when that execution already has rows.</summary>
    Task<bool> AddRangeAsync(IReadOnlyList<DeploymentJobExecution> jobs, CancellationToken ct = default);
    /// <summary>Writes the job when its Version still matches the stored one, then bumps it.</summary>
    Task<bool> TryUpdateAsync(DeploymentJobExecution job, CancellationToken ct = default);
    /// <summary>Leases a Pending job to the runner.</summary>
    Task<bool> TryClaimAsync(Guid jobId, Guid runnerId, string runnerName, DateTimeOffset leaseUntil, CancellationToken ct = default);
    /// <summary>Moves the expiry of a lease the runner still holds at <paramref name="expectedLeaseUntil"/>.</summary>
    Task<bool> ExtendLeaseAsync(Guid jobId, Guid runnerId, DateTimeOffset expectedLeaseUntil, DateTimeOffset newLeaseUntil, DateTimeOffset now, CancellationToken ct = default);
    /// <summary>Finishes a running job the runner still holds.</summary>
    Task<bool> TryCompleteAsync(Guid jobId, Guid runnerId, JobExecutionStatus status, string? error, bool forceUnassign, DateTimeOffset now, CancellationToken ct = default);
    /// <summary>
    /// Takes neither a runner id nor a Version, unlike the lease and completion methods above, so
    /// it does not check who holds the job.
    /// </summary>
    Task UpdateProgressAsync(Guid jobId, string progress, DateTimeOffset now, CancellationToken ct = default);
}

public interface IDeploymentStepExecutionRepository
{
    Task<DeploymentStepExecution?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Neither an order nor a latest-attempt filter is stated here, unlike ListForJobAsync; the
    /// trigger example sorts the result by Order itself.
    /// </summary>
    Task<IReadOnlyList<DeploymentStepExecution>> GetByDeploymentAsync(Guid executionId, CancellationToken ct = default);
    /// <summary>The latest attempt of each step of the job.</summary>
    Task<IReadOnlyList<DeploymentStepExecution>> ListForJobAsync(Guid executionId, Guid jobExecutionId, CancellationToken ct = default);
    /// <summary>
    /// Takes no execution id, so the result spans every execution.
    /// </summary>
    Task<IReadOnlyList<DeploymentStepExecution>> GetRunningAsync(CancellationToken ct = default);
    /// <summary>
    /// Like GetRunningAsync, this spans every execution rather than one.
    /// </summary>
    Task<IReadOnlyList<DeploymentStepExecution>> GetWaitingApprovalAsync(CancellationToken ct = default);
    Task AddAsync(DeploymentStepExecution stepExecution, CancellationToken ct = default);
    Task UpdateAsync(DeploymentStepExecution stepExecution, CancellationToken ct = default);
}

public interface IDeploymentReleaseStateRepository
{
    Task<DeploymentReleaseState?> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default);
    /// <summary>
    /// A pipeline has one release state, addressed by pipeline id; each upsert writes the active
    /// slot, previous slot and last successful execution together.
    /// </summary>
    Task UpsertAsync(Guid pipelineId, string? activeSlot, string? previousSlot, Guid? lastSuccessfulExecutionId, CancellationToken ct = default);
}

public interface INotificationChannelRepository
{
    Task<IReadOnlyList<NotificationChannel>> GetEnabledByProjectAsync(Guid projectId, CancellationToken ct = default);
    /// <summary>
    /// The arguments are the four fields of a NotificationDeliveryReceipt.
    /// </summary>
    Task RecordDeliveryAsync(Guid channelId, DateTimeOffset attemptedAt, bool success, string receiptJson, CancellationToken ct = default);
}

public interface IServiceMonitorRepository
{
    /// <summary>
    /// Only enabled monitors are returned, so a disabled one never has its Last* fields refreshed
    /// through this path.
    /// </summary>
    Task<IReadOnlyList<ServiceMonitor>> GetEnabledAsync(CancellationToken ct = default);
    Task UpdateAsync(ServiceMonitor monitor, CancellationToken ct = default);
}

public interface IStoreAccountRepository
{
    Task<StoreAccount?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<StoreAccount>> GetAllAsync(CancellationToken ct = default);
}

public interface IStoreAppRepository
{
    /// <summary>
    /// The external id is matched within one store account, so the same external id can exist under
    /// another account.
    /// </summary>
    Task<StoreApp?> GetByExternalAppIdAsync(Guid storeAccountId, string externalAppId, CancellationToken ct = default);
}

public interface IStoreReleaseRepository
{
    Task<IReadOnlyList<StoreRelease>> GetByStoreAppAsync(Guid storeAppId, CancellationToken ct = default);
}

public interface IPublisherRepository
{
    Task<Publisher?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Publisher>> GetAllAsync(CancellationToken ct = default);
    Task AddAsync(Publisher publisher, CancellationToken ct = default);
}

public interface IExportBlacklistRepository
{
    /// <summary>
    /// Only active entries are returned, as bare paths.
    /// </summary>
    Task<IReadOnlyList<string>> GetActivePathsByPublisherAsync(Guid publisherId, CancellationToken ct = default);
    /// <summary>
    /// Replaces the publisher's whole list with paths rather than merging, so a path left out is no
    /// longer on it.
    /// </summary>
    Task ReplacePublisherBlacklistAsync(Guid publisherId, IReadOnlyList<string> paths, CancellationToken ct = default);
}

public interface IRoleRepository
{
    Task<IReadOnlyList<Role>> GetAllAsync(CancellationToken ct = default);
    Task<Role?> GetByNameAsync(string name, CancellationToken ct = default);
    Task AddAsync(Role role, CancellationToken ct = default);
}

public interface IUserRepository
{
    Task<User?> GetByUsernameAsync(string username, CancellationToken ct = default);
    Task AddAsync(User user, CancellationToken ct = default);
}

public interface IUserRoleRepository
{
    /// <summary>
    /// The role is matched by its Name, not its Id.
    /// </summary>
    Task<bool> UserHasRoleAsync(Guid userId, string roleName, CancellationToken ct = default);
    Task AddAsync(UserRole userRole, CancellationToken ct = default);
}

public interface IStepTemplateRepository
{
    Task<StepTemplate?> GetByKeyAsync(string key, CancellationToken ct = default);
    /// <summary>
    /// Versions are fetched by template Id, so a caller holding only a key first resolves it with
    /// GetByKeyAsync.
    /// </summary>
    Task<StepTemplateVersion?> GetLatestVersionAsync(Guid templateId, CancellationToken ct = default);
    Task AddAsync(StepTemplate template, CancellationToken ct = default);
    /// <summary>
    /// Adds a version to an existing template identified by Id.
    /// </summary>
    Task AddVersionAsync(Guid templateId, StepTemplateVersion version, CancellationToken ct = default);
}
