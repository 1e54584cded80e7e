// Stand-in for the maker's app publish library (BrinoRex.Publish), written from the publish
// handler's calls alone. It reads publish profiles for real; it performs no build and talks to no
// store: each action reports through the reporter that nothing was built or sent.
using System.Text.Json;
using BrinoRex.Publish.Model;
using BrinoRex.Publish.Store;

namespace BrinoRex.Publish;

public interface IPublishReporter
{
    void Info(string message);
    void Warn(string message);
    void Error(string message);
}

public sealed class AppPublishService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Reads the profile JSON file; a relative path is taken from the repository root.</summary>
    public AppPublishProfile LoadProfile(string repositoryRoot, string profilePath)
    {
        var path = Path.GetFullPath(profilePath, repositoryRoot);
        if (!File.Exists(path))
            throw new FileNotFoundException($"Publish profile '{path}' does not exist.", path);
        return JsonSerializer.Deserialize<AppPublishProfile>(File.ReadAllText(path), JsonOptions)
               ?? throw new InvalidDataException($"Publish profile '{path}' is empty.");
    }

    /// <summary>The request's version, else the profile's app.version.</summary>
    public Task<AppVersion> ResolveVersionAsync(AppPublishRequest request, CancellationToken ct)
    {
        var version = request.DisplayVersion ?? request.Profile.App.Version
            ?? throw new InvalidOperationException("The publish profile gives no app version.");
        return Task.FromResult(new AppVersion(version, request.BuildNumber));
    }

    public Task<AppPublishArtifactSet> BuildAsync(AppPublishRequest request, IPublishReporter reporter, CancellationToken ct)
    {
        reporter.Warn($"Stand-in publish library: no {AppPlatformParser.ToConfigKey(request.Platform)} build was run for {request.ProjectPath}.");
        return Task.FromResult(new AppPublishArtifactSet(request.Platform, request.Destination, []));
    }

    /// <summary>
    /// Reports the artifacts and the checkpoints an upload passes through (submission created, then
    /// committed) for the profile's application; no store is contacted, so no release id exists.
    /// </summary>
    public async Task<AppPublishArtifactSet> UploadAsync(
        AppPublishRequest request,
        AppPublishArtifactSet artifacts,
        IPublishReporter reporter,
        Func<StoreUploadCheckpoint, CancellationToken, Task> onCheckpoint,
        CancellationToken ct)
    {
        var version = await ResolveVersionAsync(request, ct);
        foreach (var artifact in artifacts.Artifacts)
            reporter.Warn($"Stand-in publish library: {artifact.Path} was not sent to a store.");
        foreach (var state in new[] { "SubmissionCreated", "Committed" })
        {
            await onCheckpoint(new StoreUploadCheckpoint(
                StoreProvider(request.Platform),
                AppPlatformParser.ToConfigKey(request.Platform),
                request.Profile.App.ApplicationId ?? request.ProjectPath,
                null,
                version.DisplayVersion,
                version.BuildNumber,
                state), ct);
        }
        return artifacts;
    }

    /// <summary>No store is contacted, so the report has no entries.</summary>
    public Task<StoreStatusReport> GetStatusAsync(
        AppPublishRequest request, string? receiptPath, string? submissionId, IPublishReporter reporter, int limit, CancellationToken ct)
    {
        reporter.Warn($"Stand-in publish library: no {StoreProvider(request.Platform)} status was read.");
        return Task.FromResult(new StoreStatusReport([]));
    }

    public Task ReleaseAsync(AppPublishProfile profile, AppPlatform platform, string repositoryRoot, IPublishReporter reporter, CancellationToken ct)
    {
        reporter.Warn($"Stand-in publish library: {profile.App.ApplicationId} was not released on {StoreProvider(platform)}.");
        return Task.CompletedTask;
    }

    private static string StoreProvider(AppPlatform platform) => platform switch
    {
        AppPlatform.Android => "GooglePlay",
        AppPlatform.Windows => "MicrosoftStore",
        _ => "AppStoreConnect",
    };
}

public static class AppPlatformParser
{
    public static AppPlatform Parse(string value) => value.Trim().ToLowerInvariant() switch
    {
        "android" => AppPlatform.Android,
        "ios" => AppPlatform.Ios,
        "maccatalyst" => AppPlatform.MacCatalyst,
        "windows" => AppPlatform.Windows,
        _ => throw new ArgumentException($"Unknown app platform '{value}'.", nameof(value)),
    };

    public static string ToConfigKey(AppPlatform platform) => platform.ToString().ToLowerInvariant();
}

public static class PublishDestinationParser
{
    public static PublishDestinationKind Parse(string value)
        => Enum.TryParse<PublishDestinationKind>(value.Trim(), ignoreCase: true, out var kind) && Enum.IsDefined(kind)
            ? kind
            : throw new ArgumentException($"Unknown publish destination '{value}'.", nameof(value));
}

public static class AppArchitectureParser
{
    private static readonly string[] Known = ["x64", "x86", "arm64", "arm"];

    /// <summary>Lower-cased, trimmed architectures; null is none and an unknown one throws.</summary>
    public static IReadOnlyList<string> ParseList(IEnumerable<string>? values)
        => values?.Select(value => value.Trim().ToLowerInvariant())
               .Select(value => Known.Contains(value) ? value : throw new ArgumentException($"Unknown architecture '{value}'.", nameof(values)))
               .ToList()
           ?? [];
}
