/*
 * Keeps artifacts as plain files under the configured root, with one folder per execution id in
 * "N" form and a subfolder for each job other than "default". The save methods sanitize the name
 * and create the job folder through EnsureJobDirectory. They then write the file, zipping
 * directories first, and read its size and time back from disk. Listing and download resolve the
 * same folders through JobDirectory, which returns null for an unsafe job key, so reads report
 * nothing where saves throw. Cleanup and recent-listing judge each execution folder by the newest
 * write time found anywhere inside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace BrinoRex.WelroTor.Engine.ArtifactStorage;

/// <summary>
/// On‑disk artifact storage: one folder per execution directly under a shared
/// root. Artifacts of the "default" job go directly into the execution folder
/// (<c>&lt;root&gt;/&lt;executionId&gt;/&lt;file&gt;</c>); named jobs get their
/// own subfolder (<c>&lt;root&gt;/&lt;executionId&gt;/&lt;jobKey&gt;/&lt;file&gt;</c>).
/// </summary>
public sealed class FileSystemArtifactStore : IArtifactStore
{
    /// <summary>
    /// Root is read from the options on every call rather than copied here, so the path in use is
    /// whatever the options hold at call time.
    /// </summary>
    private readonly ArtifactStoreOptions _options;
    /// <summary>
    /// Used only by cleanup and recent-listing, to log a folder that failed while the loop carries
    /// on with the rest.
    /// </summary>
    private readonly ILogger<FileSystemArtifactStore> _logger;

    public FileSystemArtifactStore(ArtifactStoreOptions options, ILogger<FileSystemArtifactStore> logger)
    {
        _options = options;
        _logger  = logger;
    }

    /// <summary>Current artifact root directory.</summary>
    public string Root => _options.Root;

    /// <inheritdoc />
    public Task<ArtifactInfo> SaveFileAsync(Guid executionId, string sourceFile, string name, CancellationToken ct)
        => SaveFileAsync(executionId, "default", sourceFile, name, ct);

    /// <inheritdoc />
    public async Task<ArtifactInfo> SaveFileAsync(Guid executionId, string jobKey, string sourceFile, string name, CancellationToken ct)
    {
        // A blank name falls back to the source file's own name, and either name goes through
        // SanitizeName; e.g. "../out.txt" becomes ".._out.txt" and then "_out.txt" once the edge
        // dots are trimmed.
        var storedName = SanitizeName(string.IsNullOrWhiteSpace(name) ? Path.GetFileName(sourceFile) : name);
        // An unsafe job key throws ArgumentException here, before any file is opened.
        var dir        = EnsureJobDirectory(executionId, jobKey);
        var targetPath = Path.Combine(dir, storedName);

        // File.Create truncates an existing file of the same name, so saving again replaces the
        // artifact, and both streams are disposed before FileInfo reads the length.
        await using (var source = File.OpenRead(sourceFile))
        await using (var target = File.Create(targetPath))
            await source.CopyToAsync(target, ct);

        // Size and time come from the written copy, not from the source file.
        var fi = new FileInfo(targetPath);
        return new ArtifactInfo(storedName, fi.Length, fi.LastWriteTimeUtc);
    }

    /// <inheritdoc />
    public async Task<ArtifactInfo> SaveStreamAsync(Guid executionId, string jobKey, string name, Stream content, CancellationToken ct)
    {
        // With no name the stream is stored as "artifact", so two unnamed saves to the same job
        // overwrite each other.
        var storedName = SanitizeName(string.IsNullOrWhiteSpace(name) ? "artifact" : name);
        var dir        = EnsureJobDirectory(executionId, jobKey);
        var targetPath = Path.Combine(dir, storedName);

        // The content stream is read from its current position and is not disposed here; it stays
        // owned by the caller.
        await using (var target = File.Create(targetPath))
            await content.CopyToAsync(target, ct);

        var fi = new FileInfo(targetPath);
        return new ArtifactInfo(storedName, fi.Length, fi.LastWriteTimeUtc);
    }

    /// <inheritdoc />
    public Task<ArtifactInfo> SaveDirectoryAsync(Guid executionId, string sourceDirectory, string name, CancellationToken ct)
        => SaveDirectoryAsync(executionId, "default", sourceDirectory, name, ct);

    /// <inheritdoc />
    public Task<ArtifactInfo> SaveDirectoryAsync(Guid executionId, string jobKey, string sourceDirectory, string name, CancellationToken ct)
    {
        // A blank name falls back to the folder's own name, e.g. a source folder "out" becomes
        // "out.zip".
        var baseName   = string.IsNullOrWhiteSpace(name) ? new DirectoryInfo(sourceDirectory).Name : name;
        // The ".zip" check runs before sanitizing and ignores case, so "Report.ZIP" keeps its
        // suffix and gains no second one.
        var zipName    = SanitizeName(baseName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? baseName : baseName + ".zip");
        var dir        = EnsureJobDirectory(executionId, jobKey);
        var targetPath = Path.Combine(dir, zipName);

        // ZipFile.CreateFromDirectory throws if the target exists, so an earlier zip of the same
        // name is deleted first to let the save replace it.
        if (File.Exists(targetPath)) File.Delete(targetPath);
        // Entries are stored relative to the source folder. The work is synchronous, ct is not
        // observed, and the result is wrapped with Task.FromResult.
        ZipFile.CreateFromDirectory(sourceDirectory, targetPath, CompressionLevel.Fastest, includeBaseDirectory: false);

        var fi = new FileInfo(targetPath);
        return Task.FromResult(new ArtifactInfo(zipName, fi.Length, fi.LastWriteTimeUtc));
    }

    /// <inheritdoc />
    public IReadOnlyList<ArtifactInfo> List(Guid executionId)
        => List(executionId, "default");

    /// <inheritdoc />
    public IReadOnlyList<ArtifactInfo> List(Guid executionId, string jobKey)
    {
        // An unsafe key (null location) is reported as an empty list, the same as a missing
        // folder.
        var loc = JobDirectory(executionId, jobKey);
        if (loc is null || !Directory.Exists(loc))
            return Array.Empty<ArtifactInfo>();
        // EnumerateFiles is not recursive, so for the default job the named-job subfolders inside
        // the execution folder are not listed as artifacts.
        return Directory.EnumerateFiles(loc)
                        .Select(f => new FileInfo(f))
                        .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(f => new ArtifactInfo(f.Name, f.Length, f.LastWriteTimeUtc))
                        .ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<JobArtifactInfo> ListAll(Guid executionId)
    {
        // The folder name is the id formatted as 32 hex digits without dashes.
        var execDir = ExecutionDirectory(executionId);
        if (!Directory.Exists(execDir))
            return Array.Empty<JobArtifactInfo>();

        var result = new List<JobArtifactInfo>();

        // Flat files belong to the default job
        result.AddRange(Directory.EnumerateFiles(execDir)
                                  .Select(f => new FileInfo(f))
                                  .Select(f => new JobArtifactInfo("default", f.Name, f.Length, f.LastWriteTimeUtc)));

        // Per-job subfolders
        foreach (var jobDir in Directory.EnumerateDirectories(execDir))
        {
            // The job key is the folder name as found on disk; it is not checked against
            // SanitizeName here.
            var jobKey = Path.GetFileName(jobDir);
            result.AddRange(Directory.EnumerateFiles(jobDir)
                                      .Select(f => new FileInfo(f))
                                      .Select(f => new JobArtifactInfo(jobKey, f.Name, f.Length, f.LastWriteTimeUtc)));
        }

        // Sorted by job and then by name, both ignoring case; e.g. jobs "Build" and "default" come
        // out in that order.
        return result.OrderBy(a => a.JobKey, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                     .ToList();
    }

    /// <inheritdoc />
    public Task<ArtifactDownload?> OpenDownloadAsync(Guid executionId, string name, CancellationToken ct = default)
        => OpenDownloadAsync(executionId, "default", name, ct);

    /// <inheritdoc />
    public Task<ArtifactDownload?> OpenDownloadAsync(Guid executionId, string jobKey, string name, CancellationToken ct = default)
    {
        // The name must already be in sanitized form: "../x" sanitizes to "_x", differs, and
        // yields null instead of a path outside the job folder.
        if (string.IsNullOrWhiteSpace(name) || name != SanitizeName(name))
            return Task.FromResult<ArtifactDownload?>(null);   // unsafe or unknown name
        var loc = JobDirectory(executionId, jobKey);
        if (loc is null)
            return Task.FromResult<ArtifactDownload?>(null);
        var path = Path.Combine(loc, name);
        // File.Exists is false for a folder, so a subfolder with that name also yields null.
        return Task.FromResult<ArtifactDownload?>(File.Exists(path) ? new ArtifactDownload.LocalPath(path) : null);
    }

    /// <inheritdoc />
    public bool SupportsPresignedUpload => false;

    /// <inheritdoc />
    public PresignedUpload? PresignUpload(Guid executionId, string jobKey, string name) => null;

    /// <inheritdoc />
    public int CleanupOlderThan(DateTimeOffset cutoffUtc, IReadOnlySet<Guid>? referencedExecutionIds = null)
    {
        // With no root there is nothing to delete, so zero is returned.
        if (!Directory.Exists(_options.Root))
            return 0;

        var removed = 0;
        // Only immediate subfolders of the root are considered, and each has its own try so one
        // failure does not stop the others.
        foreach (var dir in Directory.EnumerateDirectories(_options.Root))
        {
            try
            {
                // Newest file inside (or the directory itself) decides whether
                // the whole execution folder is stale
                var newest = GetNewestWriteTimeUtc(dir);
                // The cutoff is converted to a UTC DateTime to match GetNewestWriteTimeUtc; a
                // folder whose newest time equals the cutoff is kept.
                if (newest >= cutoffUtc.UtcDateTime)
                    continue;

                // Skip executions that are still referenced
                if (referencedExecutionIds is { Count: > 0 }
                    && Guid.TryParseExact(Path.GetFileName(dir), "N", out var parsedId)
                    && referencedExecutionIds.Contains(parsedId))
                    continue;

                // Folders that reach this line are stale and unreferenced; a folder whose name is
                // not an N-format Guid can never match a reference, so it is deleted once stale.
                Directory.Delete(dir, recursive: true);
                // Incremented only after a delete succeeds, because an exception jumps to the
                // catch first.
                removed++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to clean up artifact folder {Folder}", dir);
            }
        }
        return removed;
    }

    /// <inheritdoc />
    public IReadOnlyList<Guid> ListRecentExecutionIds(DateTimeOffset cutoffUtc)
    {
        if (!Directory.Exists(_options.Root))
            return Array.Empty<Guid>();

        var result = new List<Guid>();
        foreach (var dir in Directory.EnumerateDirectories(_options.Root))
        {
            // Folders whose names are not N-format Guids are skipped here, although cleanup still
            // deletes them when stale.
            if (!Guid.TryParseExact(Path.GetFileName(dir), "N", out var executionId))
                continue;

            try
            {
                // A folder counts as recent when its newest time is at or after the cutoff.
                if (GetNewestWriteTimeUtc(dir) >= cutoffUtc.UtcDateTime)
                    result.Add(executionId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to inspect artifact folder {Folder}", dir);
            }
        }
        return result;
    }

    /// <summary>
    /// Walks every file at any depth and takes the latest write time, e.g. files at 10:00 and 12:00
    /// give 12:00. An empty folder falls back to its own time, so Max never sees an empty sequence.
    /// </summary>
    private static DateTime GetNewestWriteTimeUtc(string dir)
        => Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                    .Select(File.GetLastWriteTimeUtc)
                    .DefaultIfEmpty(Directory.GetLastWriteTimeUtc(dir))
                    .Max();

    /// <summary>Reduces a caller/file-supplied name to its safe file name.</summary>
    public static string SanitizeName(string name)
    {
        // Every character other than a letter, digit, space, '-', '.' or '_' becomes '_', so
        // separators vanish; e.g. "a/b:c" becomes "a_b_c".
        var chars = name.Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_' ? c : '_').ToArray();
        var sanitized = new string(chars).Trim();
        // Dots are trimmed from both ends so "." and ".." cannot name the current or parent
        // folder.
        sanitized = sanitized.Trim('.');
        // If nothing remains the name becomes "artifact"; e.g. "..." trims to an empty string and
        // maps to "artifact".
        return string.IsNullOrWhiteSpace(sanitized) ? "artifact" : sanitized;
    }

    /// <summary>Execution root directory (may or may not exist).</summary>
    private string ExecutionDirectory(Guid executionId) =>
        Path.Combine(_options.Root, executionId.ToString("N"));

    /// <summary>Job directory; null when the key is unsafe.</summary>
    /// <remarks>
    /// The "default" job reads directly from the execution folder. Named jobs
    /// live in their own subfolder and require the key to match the sanitised form
    /// (prevents path traversal).
    /// </remarks>
    private string? JobDirectory(Guid executionId, string? jobKey)
    {
        // The ordinal match means only exactly "default" maps to the execution folder; "Default"
        // passes the sanitize check below and gets its own subfolder.
        if (string.Equals(jobKey, "default", StringComparison.Ordinal))
            return ExecutionDirectory(executionId);

        // A null or blank key, or one that sanitizing would change (such as "../x"), yields null.
        if (string.IsNullOrWhiteSpace(jobKey) || jobKey != SanitizeName(jobKey))
            return null;   // unsafe key

        return Path.Combine(ExecutionDirectory(executionId), jobKey);
    }

    /// <summary>Creates (and returns) the folder for a job, refusing unsafe job keys.</summary>
    private string EnsureJobDirectory(Guid executionId, string? jobKey)
    {
        // Turns the null from JobDirectory into an ArgumentException, so the save methods never
        // write under an unsafe key.
        var dir = JobDirectory(executionId, jobKey)
                  ?? throw new ArgumentException($"Unsafe job key '{jobKey}'.", nameof(jobKey));
        // Creates any missing parent folders too, including the root and the execution folder, and
        // does nothing if they already exist.
        Directory.CreateDirectory(dir);
        return dir;
    }
}
