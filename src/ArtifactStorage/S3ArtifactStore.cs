/*
 * Stores artifacts as objects in an IObjectStore under keys built from the normalized prefix, the
 * execution id in "N" form, the job key and the file name. Unlike the file-system store, the
 * default job is an ordinary "default" key segment. The save methods build the key through
 * ObjectKey, which throws on unsafe job keys, measure the size locally, upload with PutAsync and
 * report the current UTC time. Listing, cleanup and recent-listing call the async store
 * synchronously through ListObjects and split keys back into execution, job and file. A download
 * first confirms the object by listing its job prefix, then returns either a presigned URL or a
 * stream opened on demand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

namespace BrinoRex.WelroTor.Engine.ArtifactStorage;

/// <summary>
/// S3/object-storage artifact store — keys
/// <c>&lt;prefix&gt;&lt;executionId&gt;/&lt;jobKey&gt;/&lt;file&gt;</c>;
/// downloads may redirect to presigned GETs. SaveDirectory zips into a
/// temp file first (S3 stores files, not folders).
/// </summary>
public sealed class S3ArtifactStore : IArtifactStore
{
    /// <summary>
    /// Every read, write, list and delete goes through this store; it is passed in and is not
    /// disposed here.
    /// </summary>
    private readonly IObjectStore _objects;
    private readonly string _prefix;
    private readonly TimeSpan _presignTtl;

    public S3ArtifactStore(IObjectStore objects, S3ArtifactStoreOptions options)
    {
        _objects = objects;
        // Normalized once here, so every key built later starts with either "" or "segment/".
        _prefix = NormalizePrefix(options.Prefix);
        // A zero or negative TTL falls back to 15 minutes; positive values are used as given.
        _presignTtl = options.PresignTtl <= TimeSpan.Zero
            ? TimeSpan.FromMinutes(15)
            : options.PresignTtl;
    }

    /// <inheritdoc />
    public Task<ArtifactInfo> SaveFileAsync(Guid executionId, string sourceFile, string name, CancellationToken ct)
        => SaveFileAsync(executionId, "default", sourceFile, name, ct);

    /// <inheritdoc />
    public async Task<ArtifactInfo> SaveFileAsync(Guid executionId, string jobKey, string sourceFile, string name, CancellationToken ct)
    {
        // Uses the same sanitizer as the file-system store, so a given name is stored under the
        // same name on both backends.
        var storedName = FileSystemArtifactStore.SanitizeName(string.IsNullOrWhiteSpace(name) ? Path.GetFileName(sourceFile) : name);
        var key = ObjectKey(executionId, jobKey, storedName);
        // The size is taken from the source file before the upload. The returned time is the
        // upload moment, not the store's LastModified.
        var size = new FileInfo(sourceFile).Length;
        await using var source = File.OpenRead(sourceFile);
        await _objects.PutAsync(key, source, ct);
        return new ArtifactInfo(storedName, size, DateTimeOffset.UtcNow);
    }

    /// <inheritdoc />
    public async Task<ArtifactInfo> SaveStreamAsync(Guid executionId, string jobKey, string name, Stream content, CancellationToken ct)
    {
        var storedName = FileSystemArtifactStore.SanitizeName(string.IsNullOrWhiteSpace(name) ? "artifact" : name);
        var key = ObjectKey(executionId, jobKey, storedName);
        // The whole stream is held in memory so its length is known before the upload.
        using var buffer = new MemoryStream();
        await content.CopyToAsync(buffer, ct);
        var size = buffer.Length;
        // Rewinding is required; without it PutAsync would start reading at the end of the buffer.
        buffer.Position = 0;
        await _objects.PutAsync(key, buffer, ct);
        return new ArtifactInfo(storedName, size, DateTimeOffset.UtcNow);
    }

    /// <inheritdoc />
    public Task<ArtifactInfo> SaveDirectoryAsync(Guid executionId, string sourceDirectory, string name, CancellationToken ct)
        => SaveDirectoryAsync(executionId, "default", sourceDirectory, name, ct);

    /// <inheritdoc />
    public async Task<ArtifactInfo> SaveDirectoryAsync(Guid executionId, string jobKey, string sourceDirectory, string name, CancellationToken ct)
    {
        var baseName = string.IsNullOrWhiteSpace(name) ? new DirectoryInfo(sourceDirectory).Name : name;
        // Naming matches the file-system store: a blank name falls back to the folder name, and
        // ".zip" is added unless already present in any case.
        var storedName = FileSystemArtifactStore.SanitizeName(
            baseName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? baseName : baseName + ".zip");
        var key = ObjectKey(executionId, jobKey, storedName);

        // S3 stores files, not folders: zip into a temp file first
        var tempZip = Path.Combine(Path.GetTempPath(), $"dc-s3-artifact-{Guid.NewGuid():N}.zip");
        try
        {
            // The temp name carries a fresh Guid, so concurrent saves do not collide; the zip is
            // built synchronously and then uploaded.
            System.IO.Compression.ZipFile.CreateFromDirectory(
                sourceDirectory, tempZip, System.IO.Compression.CompressionLevel.Fastest, includeBaseDirectory: false);
            var size = new FileInfo(tempZip).Length;
            await using var source = File.OpenRead(tempZip);
            await _objects.PutAsync(key, source, ct);
            return new ArtifactInfo(storedName, size, DateTimeOffset.UtcNow);
        }
        finally
        {
            // The temp zip is removed whether zipping or uploading succeeded, failed or was
            // cancelled.
            if (File.Exists(tempZip)) File.Delete(tempZip);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<ArtifactInfo> List(Guid executionId)
        => List(executionId, "default");

    /// <inheritdoc />
    public IReadOnlyList<ArtifactInfo> List(Guid executionId, string jobKey)
    {
        // An unsafe key gives an empty list rather than the exception ObjectKey would throw.
        if (!IsSafeJobKey(jobKey))
            return Array.Empty<ArtifactInfo>();
        // The trailing slash keeps job "lint" from matching objects under "lint2/".
        var prefix = JobPrefix(executionId, jobKey);
        var entries = ListObjects(prefix);
        // Each name is the last key segment, so an object stored deeper under the job prefix is
        // listed by its final segment only.
        return entries.Select(e => new ArtifactInfo(KeyToName(e.Key), e.Size, e.LastModified))
                      .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                      .ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<JobArtifactInfo> ListAll(Guid executionId)
    {
        var execPrefix = ExecutionPrefix(executionId);
        var entries = ListObjects(execPrefix);
        var result = new List<JobArtifactInfo>();
        foreach (var e in entries)
        {
            // Strips the execution prefix, e.g. leaving "default/a.txt", which splits into job
            // "default" and file "a.txt".
            var suffix = e.Key[execPrefix.Length..];
            var slashIdx = suffix.IndexOf('/');
            // Objects directly under the execution prefix, with no job segment, are skipped.
            if (slashIdx <= 0) continue;
            var jobKey = suffix[..slashIdx];
            // Everything after the first slash is the file name, so it can itself contain slashes.
            var fileName = suffix[(slashIdx + 1)..];
            result.Add(new JobArtifactInfo(jobKey, fileName, e.Size, e.LastModified));
        }
        return result.OrderBy(a => a.JobKey, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                     .ToList();
    }

    /// <inheritdoc />
    public Task<ArtifactDownload?> OpenDownloadAsync(Guid executionId, string name, CancellationToken ct = default)
        => OpenDownloadAsync(executionId, "default", name, ct);

    /// <inheritdoc />
    public async Task<ArtifactDownload?> OpenDownloadAsync(Guid executionId, string jobKey, string name, CancellationToken ct = default)
    {
        // Validates the same way as the file-system store and returns null for a blank or
        // unsanitized name or an unsafe job key.
        if (string.IsNullOrWhiteSpace(name)
            || name != FileSystemArtifactStore.SanitizeName(name)
            || !IsSafeJobKey(jobKey))
            return null;

        var key = ObjectKey(executionId, jobKey, name);
        // Existence is confirmed by an exact ordinal key match within the listing of the job
        // prefix.
        var entries = await _objects.ListAsync(JobPrefix(executionId, jobKey), ct);
        if (!entries.Any(e => string.Equals(e.Key, key, StringComparison.Ordinal)))
            return null;

        if (!_objects.SupportsPresign)
            return new ArtifactDownload.StreamContent(c => _objects.OpenReadAsync(key, c), "application/octet-stream");

        // The URL stays valid for the configured TTL.
        return new ArtifactDownload.RemoteUrl(_objects.PresignGet(key, _presignTtl));
    }

    /// <inheritdoc />
    public bool SupportsPresignedUpload => _objects.SupportsPresign;

    /// <inheritdoc />
    public PresignedUpload? PresignUpload(Guid executionId, string jobKey, string name)
    {
        // Returns null instead of throwing when signing is unavailable or the job key is unsafe.
        if (!_objects.SupportsPresign || !IsSafeJobKey(jobKey))
            return null;
        var sanitized = FileSystemArtifactStore.SanitizeName(string.IsNullOrWhiteSpace(name) ? "artifact" : name);
        var key = ObjectKey(executionId, jobKey, sanitized);
        // The key is returned because the sanitized name can differ from the name requested.
        return new PresignedUpload(_objects.PresignPut(key, _presignTtl), "PUT", null, key);
    }

    /// <inheritdoc />
    public int CleanupOlderThan(DateTimeOffset cutoffUtc, IReadOnlySet<Guid>? referencedExecutionIds = null)
    {
        // Group every artifact under the prefix by execution: the newest
        // LastModified of the execution's objects decides whether it is stale;
        // keys whose first segment is not an execution id are ignored.
        var newestByExecution = new Dictionary<Guid, DateTimeOffset>();
        // One listing covers the whole prefix; an empty prefix lists the entire store.
        foreach (var entry in ListObjects(_prefix))
        {
            // E.g. with prefix "artifacts/", a key "artifacts/<id>/default/a.txt" leaves
            // "<id>/default/a.txt", whose first segment is parsed.
            var suffix = entry.Key[_prefix.Length..];
            var slashIdx = suffix.IndexOf('/');
            if (slashIdx <= 0) continue;

            // Keys whose first segment is not an N-format Guid are ignored, so they are never
            // grouped or deleted.
            if (!Guid.TryParseExact(suffix[..slashIdx], "N", out var executionId))
                continue;

            // Keeps the latest LastModified seen for each execution.
            if (!newestByExecution.TryGetValue(executionId, out var newest) || entry.LastModified > newest)
                newestByExecution[executionId] = entry.LastModified;
        }

        var removed = 0;
        foreach (var (executionId, newest) in newestByExecution)
        {
            // An execution whose newest object sits exactly at the cutoff is kept.
            if (newest >= cutoffUtc)
                continue;

            // Skip executions that are still referenced
            if (referencedExecutionIds is { Count: > 0 } && referencedExecutionIds.Contains(executionId))
                continue;

            // Deletes every job's objects for this execution, blocking until done; the trailing
            // slash in the prefix limits it to this id's keys.
            _objects.DeleteByPrefixAsync(ExecutionPrefix(executionId), CancellationToken.None).GetAwaiter().GetResult();
            // Counts executions removed, not objects.
            removed++;
        }
        return removed;
    }

    /// <inheritdoc />
    public IReadOnlyList<Guid> ListRecentExecutionIds(DateTimeOffset cutoffUtc)
    {
        // Uses the same grouping as cleanup: the newest LastModified per N-format execution id.
        var newestByExecution = new Dictionary<Guid, DateTimeOffset>();
        foreach (var entry in ListObjects(_prefix))
        {
            var suffix = entry.Key[_prefix.Length..];
            var slashIdx = suffix.IndexOf('/');
            if (slashIdx <= 0) continue;

            if (!Guid.TryParseExact(suffix[..slashIdx], "N", out var executionId))
                continue;

            if (!newestByExecution.TryGetValue(executionId, out var newest) || entry.LastModified > newest)
                newestByExecution[executionId] = entry.LastModified;
        }
        // The ids are returned in dictionary order, unsorted.
        return newestByExecution.Where(kv => kv.Value >= cutoffUtc).Select(kv => kv.Key).ToList();
    }

    /// <summary>Synchronous wrapper (interface methods are sync) over the async object store.</summary>
    private IReadOnlyList<ObjectEntry> ListObjects(string prefix)
        => _objects.ListAsync(prefix, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>Execution-wide prefix covering every job folder.</summary>
    private string ExecutionPrefix(Guid executionId) => $"{_prefix}{executionId:N}/";

    /// <summary>Job folder prefix below the execution prefix.</summary>
    private string JobPrefix(Guid executionId, string jobKey)
        => ExecutionPrefix(executionId) + jobKey + "/";

    /// <summary>Object key for a job artifact; throws for unsafe job keys.</summary>
    private string ObjectKey(Guid executionId, string jobKey, string storedName)
    {
        // Throwing here keeps the save and upload paths from building keys outside the job prefix.
        if (!IsSafeJobKey(jobKey))
            throw new ArgumentException($"Unsafe job key '{jobKey}'.", nameof(jobKey));
        // E.g. "artifacts/<id>/default/log.txt".
        return JobPrefix(executionId, jobKey) + storedName;
    }

    /// <remarks>
    /// Job keys must match the sanitised form (prevents key traversal).
    /// </remarks>
    private static bool IsSafeJobKey(string? jobKey)
        => !string.IsNullOrWhiteSpace(jobKey) && jobKey == FileSystemArtifactStore.SanitizeName(jobKey);

    /// <summary>Last path segment of an object key.</summary>
    private static string KeyToName(string key)
    {
        // E.g. "a/b/c.txt" gives "c.txt"; a key with no slash is returned whole.
        var slash = key.LastIndexOf('/');
        return slash < 0 ? key : key[(slash + 1)..];
    }

    /// <summary>Normalises a configured prefix to "" or "segment/" form.</summary>
    private static string NormalizePrefix(string? prefix)
    {
        // Whitespace is trimmed first and then slashes, so " /a/b/ " becomes "a/b/", and inner
        // slashes stay.
        var p = (prefix ?? string.Empty).Trim().Trim('/');
        return p.Length == 0 ? string.Empty : p + "/";
    }
}
