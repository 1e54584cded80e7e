/*
 * Backs each application repository interface with an in-process table built on
 * InMemoryRepository, and adds each interface's lookups as filters over Query, whose results are
 * copies. Job-execution writes that must check stored state first, such as claims, lease
 * extensions, completions and version-checked updates, run both the check and the change inside
 * Write. So they happen under the table's lock, and a refused check leaves the row untouched. Key,
 * name and username lookups ignore case, while idempotency keys, trigger refs and external app ids
 * compare ordinally. Delivery receipts and export blacklists sit in their own locked collections
 * outside the table base.
 */
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Domain.Entities;

namespace BrinoRex.WelroTor.Engine.Persistence;

/// <summary>
/// When more than one project matches the key ignoring case, the first one Query returns wins; null
/// when none matches.
/// </summary>
public sealed class InMemoryProjectRepository() : InMemoryRepository<Project>(row => row.Id), IProjectRepository
{
    public Task<Project?> GetByKeyAsync(string key, CancellationToken ct = default)
        => Task.FromResult(Query(row => string.Equals(row.Key, key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault());
}

public sealed class InMemoryProjectEnvironmentRepository() : InMemoryRepository<ProjectEnvironment>(row => row.Id), IProjectEnvironmentRepository
{
    public Task<IReadOnlyList<ProjectEnvironment>> GetByProjectAsync(Guid projectId, CancellationToken ct = default)
        => Task.FromResult(Query(row => row.ProjectId == projectId));
}

public sealed class InMemoryEnvironmentSecretRepository() : InMemoryRepository<EnvironmentSecret>(row => row.Id), IEnvironmentSecretRepository
{
    public Task<IReadOnlyList<EnvironmentSecret>> GetByEnvironmentAsync(Guid environmentId, CancellationToken ct = default)
        => Task.FromResult(Query(row => row.EnvironmentId == environmentId));
}

public sealed class InMemoryPipelineRepository() : InMemoryRepository<Pipeline>(row => row.Id), IPipelineRepository
{
    public Task<Pipeline?> GetByKeyAsync(string key, CancellationToken ct = default)
        => Task.FromResult(Query(row => string.Equals(row.Key, key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault());
}

public sealed class InMemoryPipelineStepRepository() : InMemoryRepository<PipelineStep>(row => row.Id), IPipelineStepRepository
{
    public Task<IReadOnlyList<PipelineStep>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default)
        => Task.FromResult(Query(row => row.PipelineId == pipelineId));

    /// <summary>
    /// Sorted by Order with Id as tie-break, so steps sharing an Order come back in the same order
    /// on every call; for example, two steps at Order 2 always sort by their Guid.
    /// </summary>
    public Task<IReadOnlyList<PipelineStep>> GetOrderedByPipelineAsync(Guid pipelineId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<PipelineStep>>(
            Query(row => row.PipelineId == pipelineId).OrderBy(row => row.Order).ThenBy(row => row.Id).ToList());
}

public sealed class InMemoryPipelineJobRepository() : InMemoryRepository<PipelineJob>(row => row.Id), IPipelineJobRepository
{
    public Task<IReadOnlyList<PipelineJob>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default)
        => Task.FromResult(Query(row => row.PipelineId == pipelineId));
}

public sealed class InMemoryDeploymentExecutionRepository() : InMemoryRepository<DeploymentExecution>(row => row.Id), IDeploymentExecutionRepository
{
    /// <summary>
    /// The idempotency key is scoped to a pipeline and compared ordinally, so the same key under
    /// another pipeline, or in other casing, is a different trigger.
    /// </summary>
    public Task<DeploymentExecution?> GetByIdempotencyKeyAsync(Guid pipelineId, string idempotencyKey, CancellationToken ct = default)
        => Task.FromResult(Query(row => row.PipelineId == pipelineId && row.TriggerIdempotencyKey == idempotencyKey).FirstOrDefault());

    /// <summary>
    /// Returns the earliest-created execution for the trigger ref, or null when there is none;
    /// later executions with the same ref are never returned here.
    /// </summary>
    public Task<DeploymentExecution?> GetByPipelineAndTriggerRefAsync(Guid pipelineId, string triggerRef, CancellationToken ct = default)
        => Task.FromResult(Query(row => row.PipelineId == pipelineId && row.TriggerRef == triggerRef).MinBy(row => row.CreatedAt));

    /// <summary>
    /// Newest first across all pipelines; a top of zero or less gives an empty list.
    /// </summary>
    public Task<IReadOnlyList<DeploymentExecution>> GetRecentAsync(int top, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<DeploymentExecution>>(Query(_ => true).OrderByDescending(row => row.CreatedAt).Take(top).ToList());

    public Task<IReadOnlyList<DeploymentExecution>> GetRecentByPipelineAsync(Guid pipelineId, int top, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<DeploymentExecution>>(
            Query(row => row.PipelineId == pipelineId).OrderByDescending(row => row.CreatedAt).Take(top).ToList());

    /// <summary>
    /// Oldest first, so when limit cuts the list the longest-waiting unfinished executions are
    /// scheduled before newer ones; finished statuses never appear.
    /// </summary>
    public Task<IReadOnlyList<DeploymentExecution>> GetSchedulableAsync(int limit, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<DeploymentExecution>>(
            Query(row => row.Status is DeploymentStatus.Pending or DeploymentStatus.Running or DeploymentStatus.Waiting)
                .OrderBy(row => row.CreatedAt).Take(limit).ToList());
}

public sealed class InMemoryDeploymentJobExecutionRepository() : InMemoryRepository<DeploymentJobExecution>(row => row.Id), IDeploymentJobExecutionRepository
{
    public Task<IReadOnlyList<DeploymentJobExecution>> GetByExecutionAsync(Guid executionId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<DeploymentJobExecution>>(Query(row => row.DeploymentExecutionId == executionId).OrderBy(row => row.Order).ToList());

    /// <summary>
    /// Only jobs still Running count as active, so a job the runner has completed drops out even
    /// though its RunnerId stays set.
    /// </summary>
    public Task<IReadOnlyList<DeploymentJobExecution>> GetActiveByRunnerAsync(Guid runnerId, CancellationToken ct = default)
        => Task.FromResult(Query(row => row.RunnerId == runnerId && row.Status == JobExecutionStatus.Running));

    /// <summary>
    /// All or nothing: the batch is refused when the list is empty or when any stored job already
    /// belongs to the first job's execution. The check and the adds share the lock, so a second
    /// caller creating the same execution's jobs, even in a race, gets false and adds nothing.
    /// </summary>
    public Task<bool> AddRangeAsync(IReadOnlyList<DeploymentJobExecution> jobs, CancellationToken ct = default)
        => Task.FromResult(jobs.Count > 0 && AddAll(jobs, row => row.DeploymentExecutionId == jobs[0].DeploymentExecutionId));

    /// <summary>
    /// Optimistic concurrency: the write is refused unless the stored Version still equals the
    /// caller's. For example, two callers read Version 3; the first stores Version 4, and the
    /// second then sees 4 against 3 and gets false.
    /// </summary>
    public Task<bool> TryUpdateAsync(DeploymentJobExecution job, CancellationToken ct = default)
        => Task.FromResult(Write(job.Id, stored =>
        {
            if (stored.Version != job.Version) return null;
            // The caller's copy takes the new version, as an ORM updates a row version it wrote.
            job.Version++;
            return job;
        }));

    /// <summary>
    /// Claims only a Pending job, so of two runners racing for it exactly one gets true; the other
    /// finds it Running and is refused.
    /// </summary>
    public Task<bool> TryClaimAsync(Guid jobId, Guid runnerId, string runnerName, DateTimeOffset leaseUntil, CancellationToken ct = default)
        => Task.FromResult(Write(jobId, stored =>
        {
            if (stored.Status != JobExecutionStatus.Pending) return null;
            stored.Status = JobExecutionStatus.Running;
            stored.RunnerId = runnerId;
            stored.RunnerName = runnerName;
            stored.LeaseUntil = leaseUntil;
            stored.StartedAt ??= DateTimeOffset.UtcNow;
            // Bumping Version makes any TryUpdateAsync built on the row as it was before the claim
            // fail.
            stored.Version++;
            return stored;
        }));

    /// <summary>
    /// Compare-and-set on the lease: the runner must still hold the job and pass the LeaseUntil it
    /// last saw, so an extension based on a stale lease value is refused instead of overwriting a
    /// newer one.
    /// </summary>
    public Task<bool> ExtendLeaseAsync(Guid jobId, Guid runnerId, DateTimeOffset expectedLeaseUntil, DateTimeOffset newLeaseUntil,
        DateTimeOffset now, CancellationToken ct = default)
        => Task.FromResult(Write(jobId, stored =>
        {
            if (!HeldBy(stored, runnerId) || stored.LeaseUntil != expectedLeaseUntil) return null;
            stored.LeaseUntil = newLeaseUntil;
            stored.Version++;
            return stored;
        }));

    /// <summary>
    /// Only the runner holding a Running job can finish it, and the status passed in is stored as
    /// given. RunnerId stays set, and the lease is cleared only when forceUnassign is true.
    /// </summary>
    public Task<bool> TryCompleteAsync(Guid jobId, Guid runnerId, JobExecutionStatus status, string? error, bool forceUnassign,
        DateTimeOffset now, CancellationToken ct = default)
        => Task.FromResult(Write(jobId, stored =>
        {
            if (!HeldBy(stored, runnerId)) return null;
            stored.Status = status;
            stored.Error = error;
            stored.FinishedAt = now;
            if (forceUnassign) stored.LeaseUntil = null;
            stored.Version++;
            return stored;
        }));

    /// <summary>
    /// Progress is written with no status, runner or version check and without bumping Version, so
    /// it never makes a concurrent TryUpdateAsync fail; a missing job is ignored silently.
    /// </summary>
    public Task UpdateProgressAsync(Guid jobId, string progress, DateTimeOffset now, CancellationToken ct = default)
    {
        Write(jobId, stored =>
        {
            stored.Progress = progress;
            return stored;
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// A job counts as held only while it is Running under this runner, so a completed, reclaimed
    /// or unclaimed job fails the check.
    /// </summary>
    private static bool HeldBy(DeploymentJobExecution job, Guid runnerId)
        => job.Status == JobExecutionStatus.Running && job.RunnerId == runnerId;
}

public sealed class InMemoryDeploymentStepExecutionRepository() : InMemoryRepository<DeploymentStepExecution>(row => row.Id), IDeploymentStepExecutionRepository
{
    public Task<IReadOnlyList<DeploymentStepExecution>> GetByDeploymentAsync(Guid executionId, CancellationToken ct = default)
        => Task.FromResult(Query(row => row.DeploymentExecutionId == executionId));

    /// <summary>
    /// One row per pipeline step of the job: rows are grouped by step in the order Query returns
    /// them and the last of each group is kept, which is the most recently added attempt of that
    /// step.
    /// </summary>
    public Task<IReadOnlyList<DeploymentStepExecution>> ListForJobAsync(Guid executionId, Guid jobExecutionId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<DeploymentStepExecution>>(
            Query(row => row.DeploymentExecutionId == executionId && row.JobExecutionId == jobExecutionId)
                .GroupBy(row => row.PipelineStepId).Select(attempts => attempts.Last()).ToList());

    public Task<IReadOnlyList<DeploymentStepExecution>> GetRunningAsync(CancellationToken ct = default)
        => Task.FromResult(Query(row => row.Status == DeploymentStatus.Running));

    public Task<IReadOnlyList<DeploymentStepExecution>> GetWaitingApprovalAsync(CancellationToken ct = default)
        => Task.FromResult(Query(row => row.Status == DeploymentStatus.Waiting));
}

/// <summary>
/// Keyed by PipelineId rather than a row Id, so each pipeline has at most one release state and
/// GetByPipelineAsync is a plain key lookup.
/// </summary>
public sealed class InMemoryDeploymentReleaseStateRepository() : InMemoryRepository<DeploymentReleaseState>(row => row.PipelineId), IDeploymentReleaseStateRepository
{
    public Task<DeploymentReleaseState?> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default) => GetByIdAsync(pipelineId, ct);

    /// <summary>
    /// Put replaces the whole row, so a null argument clears the stored field and callers must pass
    /// every value they want kept. For example, after a row with ActiveSlot set, an upsert with a
    /// null activeSlot stores null.
    /// </summary>
    public Task UpsertAsync(Guid pipelineId, string? activeSlot, string? previousSlot, Guid? lastSuccessfulExecutionId, CancellationToken ct = default)
    {
        Put(new DeploymentReleaseState
        {
            PipelineId = pipelineId,
            ActiveSlot = activeSlot,
            PreviousSlot = previousSlot,
            LastSuccessfulExecutionId = lastSuccessfulExecutionId,
        });
        return Task.CompletedTask;
    }
}

public sealed class InMemoryNotificationChannelRepository() : InMemoryRepository<NotificationChannel>(row => row.Id), INotificationChannelRepository
{
    /// <summary>
    /// Receipts live beside the channel table under their own lock and are never removed, so the
    /// list only grows.
    /// </summary>
    private readonly List<NotificationDeliveryReceipt> _receipts = [];

    public Task<IReadOnlyList<NotificationChannel>> GetEnabledByProjectAsync(Guid projectId, CancellationToken ct = default)
        => Task.FromResult(Query(row => row.ProjectId == projectId && row.IsEnabled));

    public Task RecordDeliveryAsync(Guid channelId, DateTimeOffset attemptedAt, bool success, string receiptJson, CancellationToken ct = default)
    {
        lock (_receipts) _receipts.Add(new NotificationDeliveryReceipt(channelId, attemptedAt, success, receiptJson));
        return Task.CompletedTask;
    }

    /// <summary>Every delivery receipt of the channel, oldest first.</summary>
    public Task<IReadOnlyList<NotificationDeliveryReceipt>> GetReceiptsAsync(Guid channelId, CancellationToken ct = default)
    {
        // Filtering keeps append order, and a new list is returned so later appends do not change
        // what the caller holds.
        lock (_receipts) return Task.FromResult<IReadOnlyList<NotificationDeliveryReceipt>>(_receipts.Where(receipt => receipt.ChannelId == channelId).ToList());
    }
}

public sealed class InMemoryServiceMonitorRepository() : InMemoryRepository<ServiceMonitor>(row => row.Id), IServiceMonitorRepository
{
    public Task<IReadOnlyList<ServiceMonitor>> GetEnabledAsync(CancellationToken ct = default) => Task.FromResult(Query(row => row.IsEnabled));
}

public sealed class InMemoryStoreAccountRepository() : InMemoryRepository<StoreAccount>(row => row.Id), IStoreAccountRepository;

public sealed class InMemoryStoreAppRepository() : InMemoryRepository<StoreApp>(row => row.Id), IStoreAppRepository
{
    public Task<StoreApp?> GetByExternalAppIdAsync(Guid storeAccountId, string externalAppId, CancellationToken ct = default)
        => Task.FromResult(Query(row => row.StoreAccountId == storeAccountId && row.ExternalAppId == externalAppId).FirstOrDefault());
}

public sealed class InMemoryStoreReleaseRepository() : InMemoryRepository<StoreRelease>(row => row.Id), IStoreReleaseRepository
{
    public Task<IReadOnlyList<StoreRelease>> GetByStoreAppAsync(Guid storeAppId, CancellationToken ct = default)
        => Task.FromResult(Query(row => row.StoreAppId == storeAppId));
}

public sealed class InMemoryPublisherRepository() : InMemoryRepository<Publisher>(row => row.Id), IPublisherRepository;

/// <summary>
/// Not built on the table base: each publisher maps to a list of paths, all under one lock.
/// </summary>
public sealed class InMemoryExportBlacklistRepository : IExportBlacklistRepository
{
    private readonly Dictionary<Guid, List<string>> _paths = new();

    public Task<IReadOnlyList<string>> GetActivePathsByPublisherAsync(Guid publisherId, CancellationToken ct = default)
    {
        // The list is copied on the way in and on the way out, so neither the caller's list nor a
        // returned one aliases the stored paths; an unknown publisher gets an empty list.
        lock (_paths) return Task.FromResult<IReadOnlyList<string>>(_paths.TryGetValue(publisherId, out var paths) ? [.. paths] : []);
    }

    public Task ReplacePublisherBlacklistAsync(Guid publisherId, IReadOnlyList<string> paths, CancellationToken ct = default)
    {
        // The new list replaces the old one whole; an empty list clears the publisher's paths but
        // keeps its entry.
        lock (_paths) _paths[publisherId] = [.. paths];
        return Task.CompletedTask;
    }
}

public sealed class InMemoryRoleRepository() : InMemoryRepository<Role>(row => row.Id), IRoleRepository
{
    public Task<Role?> GetByNameAsync(string name, CancellationToken ct = default)
        => Task.FromResult(Query(row => string.Equals(row.Name, name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault());
}

public sealed class InMemoryUserRepository() : InMemoryRepository<User>(row => row.Id), IUserRepository
{
    public Task<User?> GetByUsernameAsync(string username, CancellationToken ct = default)
        => Task.FromResult(Query(row => string.Equals(row.Username, username, StringComparison.OrdinalIgnoreCase)).FirstOrDefault());
}

public sealed class InMemoryUserRoleRepository(IRoleRepository roles) : InMemoryRepository<UserRole>(row => row.Id), IUserRoleRepository
{
    /// <summary>
    /// The role name is resolved through the roles repository and so matches ignoring case; an
    /// unknown role gives false without scanning the user's assignments.
    /// </summary>
    public async Task<bool> UserHasRoleAsync(Guid userId, string roleName, CancellationToken ct = default)
        => await roles.GetByNameAsync(roleName, ct) is { } role && Query(row => row.UserId == userId && row.RoleId == role.Id).Count > 0;
}

public sealed class InMemoryStepTemplateRepository() : InMemoryRepository<StepTemplate>(row => row.Id), IStepTemplateRepository
{
    /// <summary>
    /// Template versions live in a separate table of the same kind, so they are copied in and out
    /// like the templates.
    /// </summary>
    private readonly VersionTable _versions = new();

    public Task<StepTemplate?> GetByKeyAsync(string key, CancellationToken ct = default)
        => Task.FromResult(Query(row => string.Equals(row.Key, key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault());

    /// <summary>
    /// Latest means the last one added for the template in Query order, not the highest version
    /// value.
    /// </summary>
    public Task<StepTemplateVersion?> GetLatestVersionAsync(Guid templateId, CancellationToken ct = default)
        => Task.FromResult(_versions.ByTemplate(templateId).LastOrDefault());

    public Task AddVersionAsync(Guid templateId, StepTemplateVersion version, CancellationToken ct = default)
        => _versions.AddAsync(version, ct);

    private sealed class VersionTable() : InMemoryRepository<StepTemplateVersion>(row => row.Id)
    {
        public IReadOnlyList<StepTemplateVersion> ByTemplate(Guid templateId) => Query(row => row.TemplateId == templateId);
    }
}
