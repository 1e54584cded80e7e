using System.Text.RegularExpressions;
using BrinoRex.WelroTor.Application;

namespace BrinoRex.WelroTor.Engine.Services;

/// <summary>
/// Universal file filter service for deployment and export operations.
/// Filters out unwanted files (internal files, build artifacts, temporary files, VCS files).
/// </summary>
public class FileFilterService : IFileFilterService
{
    private readonly IPublisherRepository _publisherRepository;
    private readonly IExportBlacklistRepository _blacklistRepository;
    /// <summary>
    /// This cache holds one blacklist per publisher with no expiry. An entry is only set by a cache
    /// miss in GetBlacklistAsync or by UpdateBlacklistAsync. _cacheLock guards every dictionary
    /// access.
    /// </summary>
    private readonly Dictionary<Guid, List<string>> _blacklistCache = new();
    private readonly object _cacheLock = new();

    /// <summary>
    /// Constructor with DI for publisher repository and blacklist repository.
    /// </summary>
    public FileFilterService(IPublisherRepository publisherRepository, IExportBlacklistRepository blacklistRepository)
    {
        _publisherRepository = publisherRepository;
        _blacklistRepository = blacklistRepository;
    }

    // File names to exclude (case-insensitive)
    private static readonly HashSet<string> _excludedFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // VCS files
        ".htaccess",
        ".cvsignore",

        // Build artifacts
        "Thumbs.db",
        ".html",
        ".bak",

        // Internal/Log files (specific names only)
        "PAD",
        "counter",
        "counterLogs",
        "down",
        "downLogs",
        "orders",
        "serialsLogs",

        // Internal directories as files
        "_notes"
    };

    // Directory names to exclude
    private static readonly HashSet<string> _excludedDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // VCS
        "CVS",
        ".CVS",
        ".svn",

        // Working directories
        "partime_logs.jalviren",
        "serials",
        "_notes"
    };

    // Paths to exclude (case-insensitive, forward slashes)
    // IMPORTANT: Use trailing slash for directory exclusions to prevent false matches with files
    // Example: "/downloads/" matches directory "/downloads/file.txt" but NOT file "/downloads.txt"
    private static readonly HashSet<string> _excludedPathSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        // Directory exclusions (must end with / to be treated as directories, not file names)
        "/client_reg/",
        "/downloads/",
        "/newsletter/",
        "/wdata/",
        "/xdata/",
        "/pad/",
        "/logs/",
        "/cache/",
        "/configs/",
        "/templates_c/",

        // Specific log/data directories
        "/counter_logs/",
        "/down_logs/",
        "/serials_logs/",
        "/get_logs/",
        "/update_logs/",
        "/used_logs/",
        "/verify_logs/",
        "/refund_logs/",

        // Internal specific directories
        "/trialpay_crack/",
        "/txtdb/"
    };

    // File extensions to exclude (case-insensitive)
    private static readonly HashSet<string> _excludedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".itdevpdf",
        ".pre"
    };

    /// <inheritdoc />
    public bool ShouldExclude(string filePath, Guid? publisherId = null)
    {
        // Null, empty or whitespace-only paths are never excluded.
        if (string.IsNullOrWhiteSpace(filePath))
            return false;

        // Normalize path separators to forward slashes for comparison
        var normalizedPath = filePath.Replace('\\', '/');

        // Check 1: Filename exclusion (without extension for specific files like "down", "counter", "serialsLogs")
        var fileName = Path.GetFileName(normalizedPath);
        // This matches the whole last segment, extension included, so "site/down" is excluded but
        // "site/down.txt" is not.
        if (_excludedFileNames.Contains(fileName))
            return true;

        // Check 2: Extension exclusion (.itdevpdf, .pre)
        var extension = Path.GetExtension(normalizedPath);
        // GetExtension returns only the last extension with its dot, e.g. "a.tar.pre" gives
        // ".pre".
        if (!string.IsNullOrEmpty(extension) && _excludedExtensions.Contains(extension))
            return true;

        // Check 3: Directory name exclusion (CVS, .svn, serials, _notes)
        var pathSegments = normalizedPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in pathSegments)
        {
            // Every segment is checked, the file name included, so both "x/.svn/entries" and
            // "x/serials" are excluded.
            if (_excludedDirectoryNames.Contains(segment))
                return true;
        }

        // Check 4: Path segment exclusion (/downloads/, /logs/, etc.)
        // IMPORTANT: Use StringComparison.OrdinalIgnoreCase for path matching
        foreach (var excludedSegment in _excludedPathSegments)
        {
            // A leading slash lets a relative path's first folder match, e.g. "logs/today.txt".
            if (("/" + normalizedPath).Contains(excludedSegment, StringComparison.OrdinalIgnoreCase))
            {
                // Additional check: for directory exclusions (ending with /),
                // ensure fileName is not exactly "index.html" or "index.htm"
                if (excludedSegment.EndsWith("/", StringComparison.OrdinalIgnoreCase) &&
                    (fileName.Equals("index.html", StringComparison.OrdinalIgnoreCase) ||
                     fileName.Equals("index.htm", StringComparison.OrdinalIgnoreCase)))
                {
                    // Every path segment ends with "/", so index.html and index.htm are never
                    // excluded by this check. Checks 1-3 and the blacklist can still exclude them.
                    continue; // Don't exclude index files
                }
                return true;
            }
        }

        // Check 5: Publisher-specific blacklist from database
        if (publisherId.HasValue)
        {
            // This blocks on the async lookup. The first call for a publisher reads the repository
            // and later calls use the cache.
            var blacklist = GetBlacklistSync(publisherId.Value);
            if (blacklist.Any())
            {
                // Normalize file path for blacklist comparison
                var normalizedFilePath = normalizedPath;
                // A leading slash is added so "img/a.png" and "/img/a.png" compare the same
                // against blacklist entries.
                if (!normalizedFilePath.StartsWith("/")) normalizedFilePath = "/" + normalizedFilePath;

                // Check if filePath matches any blacklisted path (case-insensitive prefix match)
                foreach (var blacklistPath in blacklist)
                {
                    // Normalize blacklist path
                    var normalizedBlacklistPath = blacklistPath.Trim().Replace('\\', '/');

                    // Ensure the blacklist path starts with / for consistent comparison
                    if (!normalizedBlacklistPath.StartsWith("/")) normalizedBlacklistPath = "/" + normalizedBlacklistPath;

                    // Remove trailing slash from blacklist path for comparison
                    var blacklistPathWithoutTrailingSlash = normalizedBlacklistPath.TrimEnd('/');

                    // Match if:
                    // 1. File path equals blacklist path (case-insensitive)
                    // 2. File path is under blacklist path (starts with blacklist path + /)
                    if (normalizedFilePath.Equals(normalizedBlacklistPath, StringComparison.OrdinalIgnoreCase) ||
                        normalizedFilePath.Equals(blacklistPathWithoutTrailingSlash, StringComparison.OrdinalIgnoreCase) ||
                        normalizedFilePath.StartsWith(blacklistPathWithoutTrailingSlash + "/", StringComparison.OrdinalIgnoreCase))
                    {
                        // For example, the entry "img/old/" excludes "/img/old" and
                        // "/IMG/old/x.png" but not "/img/older.png".
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <inheritdoc />
    public async Task<List<string>> GetBlacklistAsync(Guid publisherId, CancellationToken ct = default)
    {
        lock (_cacheLock)
        {
            // The lock is released before the await, so it is never held across I/O. Two
            // concurrent misses both query the repository and the first write is kept. The cached
            // list instance itself is returned.
            if (_blacklistCache.TryGetValue(publisherId, out var blacklist))
                return blacklist;
        }

        var paths = (await _blacklistRepository.GetActivePathsByPublisherAsync(publisherId, ct)).ToList();

        lock (_cacheLock)
        {
            // A list cached during the read, e.g. by UpdateBlacklistAsync, is newer and is kept.
            if (!_blacklistCache.TryAdd(publisherId, paths))
                paths = _blacklistCache[publisherId];
        }

        return paths;
    }

    /// <inheritdoc />
    public async Task UpdateBlacklistAsync(Guid publisherId, List<string> paths, CancellationToken ct = default)
    {
        // Blank entries are dropped, and the rest are trimmed with backslashes turned into forward
        // slashes. No leading slash is added, because ShouldExclude adds it when comparing.
        var normalizedPaths = paths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim().Replace('\\', '/'))
            .ToList();

        // The repository is written first, so if it throws, the cache keeps the previous list.
        await _blacklistRepository.ReplacePublisherBlacklistAsync(publisherId, normalizedPaths, ct);

        lock (_cacheLock)
        {
            _blacklistCache[publisherId] = normalizedPaths;
        }
    }

    private List<string> GetBlacklistSync(Guid publisherId)
    {
        var task = GetBlacklistAsync(publisherId);
        // Wait rethrows a repository failure wrapped in an AggregateException.
        task.Wait();
        return task.Result;
    }
}
