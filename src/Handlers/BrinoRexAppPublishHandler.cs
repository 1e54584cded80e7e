/*
 * Runs one deployment step that builds, uploads, checks store status for, or releases an app
 * through AppPublishService, driven by a JSON handler config. ExecuteAsync parses the config,
 * loads the publish profile from the repository root, and overlays any inline secrets onto that
 * profile before building the single request that every action uses. The secret overlay is
 * disposed when ExecuteAsync returns. Status checks can poll until required values appear, and
 * uploads send checkpoints to an optional reporter. On macOS, Apple signing secrets go into a
 * temporary keychain guarded by a cross-process lock file, and the user's keychain settings are
 * restored afterward.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.Publish;
using BrinoRex.Publish.Model;
using BrinoRex.Publish.Store;

namespace BrinoRex.WelroTor.Engine.Handlers;

/// <summary>
/// The checkpoint reporter is optional. When it is null, uploads still record checkpoints locally
/// but never report them, and the failure path that re-reports the last checkpoint is skipped.
/// </summary>
public sealed class BrinoRexAppPublishHandler(IExternalReleaseCheckpointReporter? releaseCheckpoints = null) : IDeploymentHandler
{
    /// <summary>
    /// Serves as the handler's Type and as the bracketed prefix on every log line and exception
    /// message that this class writes.
    /// </summary>
    public const string HandlerType = "brinorex.app.publish";
    private readonly IExternalReleaseCheckpointReporter? _releaseCheckpoints = releaseCheckpoints;

    /// <summary>
    /// Web defaults bind camelCase JSON names case-insensitively. These options are shared by Parse
    /// for reading the config and by ExecuteAsync for writing the indented result manifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public string Type => HandlerType;

    /// <summary>
    /// Keeps only the secrets that the configured action and platform need.
    /// </summary>
    public static string RestrictToPlatformSecretScope(string handlerConfigJson)
    {
        // A blank config is rejected with the same message as an unresolved platform, so callers
        // get one consistent error before any secret is decrypted.
        if (string.IsNullOrWhiteSpace(handlerConfigJson))
            throw new InvalidOperationException($"{HandlerType} must resolve a valid platform before environment secrets can be decrypted.");

        try
        {
            // Both action and platform must be present, non-blank string values with no unresolved
            // {{Environment.}} placeholder. The secret scope depends on their final values, so an
            // unresolved value cannot be used to pick it.
            if (System.Text.Json.Nodes.JsonNode.Parse(handlerConfigJson) is not System.Text.Json.Nodes.JsonObject config
                || !TryGetProperty(config, "action", out var actionNode)
                || actionNode?.GetValue<string>() is not { } actionText
                || string.IsNullOrWhiteSpace(actionText)
                || HasEnvironmentPlaceholder(actionText)
                || !TryGetProperty(config, "platform", out var platformNode)
                || platformNode?.GetValue<string>() is not { } platformText
                || string.IsNullOrWhiteSpace(platformText)
                || HasEnvironmentPlaceholder(platformText))
            {
                throw new InvalidOperationException($"{HandlerType} must resolve a valid platform before environment secrets can be decrypted.");
            }

            // Values are trimmed and lower-cased so that "Build" and " ANDROID " select the same
            // allow-list as "build" and "android".
            var action = actionText.Trim().ToLowerInvariant();
            var platform = platformText.Trim().ToLowerInvariant();
            // Chooses the secret names this action needs on this platform. For example, ("upload",
            // "ios") keeps only ApplePrivateKey. ("build", "windows") keeps nothing, so every
            // supplied secret is stripped. Any other pair, such as "deploy" or "linux", throws.
            HashSet<string> allowed = (action, platform) switch
            {
                ("build", "android") => new(StringComparer.OrdinalIgnoreCase) { "AndroidSigningPassword", "AndroidKeystoreBase64" },
                ("build", "ios") => new(StringComparer.OrdinalIgnoreCase) { "AppleSigningP12Base64", "AppleSigningP12Password", "AppleIosProvisioningProfileBase64" },
                ("build", "maccatalyst") => new(StringComparer.OrdinalIgnoreCase) { "AppleSigningP12Base64", "AppleSigningP12Password", "AppleMacCatalystProvisioningProfileBase64" },
                ("build", "windows") => new(StringComparer.OrdinalIgnoreCase),
                ("upload" or "status" or "release", "android") => new(StringComparer.OrdinalIgnoreCase) { "GoogleServiceAccountJson" },
                ("upload" or "status" or "release", "ios" or "maccatalyst") => new(StringComparer.OrdinalIgnoreCase) { "ApplePrivateKey" },
                ("upload" or "status" or "release", "windows") => new(StringComparer.OrdinalIgnoreCase) { "MicrosoftClientSecret" },
                _ => throw new InvalidOperationException($"Unsupported {HandlerType} action/platform '{actionText}/{platformText}' while computing secret scope.")
            };

            // A missing or null secrets property means there is nothing to narrow, so the original
            // string is returned as given rather than re-serialized.
            if (!TryGetProperty(config, "secrets", out var secretsNode) || secretsNode is null)
                return handlerConfigJson;
            if (secretsNode is not System.Text.Json.Nodes.JsonObject secrets)
                throw new InvalidOperationException($"{HandlerType} secrets must be a JSON object before environment secrets can be decrypted.");

            // Iterates over a snapshot because removing entries from a JsonObject while
            // enumerating it directly is not allowed. For example, with build/android,
            // {"AndroidSigningPassword":..,"ApplePrivateKey":..} keeps only
            // AndroidSigningPassword, compared case-insensitively.
            foreach (var secret in secrets.ToList()) if (!allowed.Contains(secret.Key)) secrets.Remove(secret.Key);
            return config.ToJsonString();
        }
        catch (JsonException exception)
        {
            // Malformed JSON becomes an InvalidOperationException, so callers handle one exception
            // type for every scope failure.
            throw new InvalidOperationException($"Invalid {HandlerType} config while computing the environment secret scope.", exception);
        }
    }

    /// <summary>
    /// Verifies the release tag refers to the version resolved from the publish profile.
    /// </summary>
    public static void ValidateReleaseTagVersion(string? releaseTag, string? releaseTagPrefix, string? displayVersion)
    {
        // A missing tag, or one still holding an unresolved {{Trigger. template, means the step
        // was not started from a tag, so it cannot be checked against the profile.
        var tag = releaseTag?.Trim();
        if (string.IsNullOrWhiteSpace(tag) || tag.StartsWith("{{Trigger.", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("A tag-triggered release requires releaseTag to resolve from Trigger.Tag.");

        // Trace: "refs/tags/app-v1.2.3" with prefix "app-" becomes "app-v1.2.3", then "v1.2.3",
        // then "1.2.3". That value must equal displayVersion exactly.
        if (tag.StartsWith("refs/tags/", StringComparison.OrdinalIgnoreCase))
            tag = tag["refs/tags/".Length..];

        var prefix = releaseTagPrefix?.Trim();
        if (!string.IsNullOrWhiteSpace(prefix))
        {
            // The prefix is matched ignoring case, but the final version comparison below is
            // ordinal and case-sensitive.
            if (!tag.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Release tag '{tag}' must start with configured prefix '{prefix}'.");
            tag = tag[prefix.Length..];
        }
        // Only one leading "v" or "V" is removed, so "vv1.0" is compared as "v1.0".
        if (tag.StartsWith("v", StringComparison.OrdinalIgnoreCase)) tag = tag[1..];

        if (!string.Equals(tag, displayVersion, StringComparison.Ordinal))
            throw new InvalidOperationException($"Release tag version '{tag}' does not match the publish profile version '{displayVersion}'.");
    }

    public async Task ExecuteAsync(HandlerExecutionContext context, CancellationToken ct)
    {
        // Parse rejects missing required fields and turns unresolved optional placeholders into
        // nulls before anything touches the file system.
        var config = Parse(context.Step.HandlerConfigJson);
        var repositoryRoot = Path.GetFullPath(config.RepositoryRoot);
        if (!Directory.Exists(repositoryRoot))
            throw new DirectoryNotFoundException($"Repository root '{repositoryRoot}' does not exist on this runner.");

        // The profile is loaded first because ApplySecrets rewrites its credential settings in
        // place, and CreateRequest then captures that same mutated profile.
        var service = new AppPublishService();
        var profile = service.LoadProfile(repositoryRoot, config.Profile);
        // Keeps temporary keystores and any Apple signing keychain alive for the whole action.
        // They are removed when the method exits, whether it succeeds or throws.
        using var secretScope = ApplySecrets(profile, config.Secrets);
        var request = CreateRequest(config, repositoryRoot, profile);
        var reporter = new StepReporter(context);
        var action = config.Action.Trim().ToLowerInvariant();
        // Only build and upload are tied to a tag. The version is resolved from the request, so
        // the tag is checked against what will actually be built or uploaded.
        if (action is "build" or "upload")
        {
            var version = await service.ResolveVersionAsync(request, ct);
            ValidateReleaseTagVersion(config.ReleaseTag, config.ReleaseTagPrefix, version.DisplayVersion);
            reporter.Info($"Validated release tag '{config.ReleaseTag}' against profile version {version.DisplayVersion}.");
        }
        // The log may start as null. It is initialised before appending so that the first line is
        // not lost.
        context.StepExecution.Log ??= string.Empty;
        // Fields not set in the config are logged as "profile", meaning the publish profile
        // supplies them.
        context.StepExecution.Log += $"[{HandlerType}] {action} {AppPlatformParser.ToConfigKey(request.Platform)} build={request.BuildNumber?.ToString() ?? "profile"} version={request.DisplayVersion ?? "profile"} dryRun={request.DryRun}\n";

        object result;
        switch (action)
        {
            case "build":
                result = CreateArtifactResult(action, await service.BuildAsync(request, reporter, ct));
                break;
            case "upload":
            {
                // Holds the most recent checkpoint from the upload so the failure path can
                // re-report that release if the upload throws later.
                ExternalReleaseCheckpoint? latestCheckpoint = null;

                // Called by UploadAsync at each stage. It converts the store checkpoint, parsing
                // its state text, and forwards it to the reporter when one is present.
                async Task OnCheckpointAsync(StoreUploadCheckpoint checkpoint, CancellationToken checkpointCt)
                {
                    latestCheckpoint = new ExternalReleaseCheckpoint(
                        checkpoint.Provider,
                        checkpoint.Platform,
                        checkpoint.ApplicationIdentifier,
                        checkpoint.ExternalReleaseId,
                        checkpoint.DisplayVersion,
                        checkpoint.BuildNumber,
                        ParseCheckpointState(checkpoint.State));

                    if (_releaseCheckpoints is not null)
                        await _releaseCheckpoints.ReportAsync(context, latestCheckpoint, checkpointCt);
                }

                try
                {
                    // Uploads only existing artifacts. ResolveUploadArtifacts throws before any
                    // upload starts if no artifacts are given or one is missing.
                    var artifacts = await service.UploadAsync(
                        request,
                        ResolveUploadArtifacts(config.ArtifactPaths, config.ArtifactSearchRoot, request),
                        reporter,
                        OnCheckpointAsync,
                        ct);

                    // Only reached if UploadAsync returns normally. Any exception goes to the
                    // filter below.
                    result = CreateArtifactResult(action, artifacts);
                }
                catch when (_releaseCheckpoints is not null && latestCheckpoint is not null)
                {
                    // The cleanup is deliberately outside the caller's cancellation token.
                    await _releaseCheckpoints.ReportAsync(
                        context,
                        latestCheckpoint with { State = ExternalReleaseCheckpointState.PubliclyVisible },
                        CancellationToken.None);
                    // After the last checkpoint has been re-reported as publicly visible, the
                    // original exception is rethrown unchanged so the step still fails. Without a
                    // reporter or a checkpoint, the filter is false and the exception passes
                    // through untouched.
                    throw;
                }
                break;
            }
            case "status":
            {
                // Clamps the entry count. A missing value gives 10, 0 becomes 1, and 500 becomes
                // 100.
                var statusLimit = Math.Clamp(config.StatusLimit ?? 10, 1, 100);
                var pollingOptions = ResolveStatusPollingOptions(config.StatusTimeoutSeconds, config.StatusPollIntervalSeconds);
                // The lambda receives a per-poll token, so each call can be cut off at the polling
                // deadline and not only by the step's own token.
                result = await PollStatusUntilRequiredAsync(
                    pollCancellation => service.GetStatusAsync(
                        request,
                        config.ReceiptPath,
                        config.SubmissionId,
                        reporter,
                        statusLimit,
                        pollCancellation),
                    config.RequiredStatusValues,
                    pollingOptions,
                    reporter,
                    ct);
                break;
            }
            case "release":
                // Release works directly from the profile and platform. It uses no artifacts or
                // version, so no tag check runs for it.
                await service.ReleaseAsync(
                    profile,
                    request.Platform,
                    repositoryRoot,
                    reporter,
                    ct);
                result = new
                {
                    action,
                    platform = AppPlatformParser.ToConfigKey(request.Platform),
                    released = true
                };
                break;
            default:
                // Any unknown action ends up here. It is only reached after the profile load,
                // secret overlay and log line above have already run.
                throw new InvalidOperationException($"{HandlerType} action must be build, upload, status, or release.");
        }
        if (!string.IsNullOrWhiteSpace(config.ResultPath))
        {
            // A relative result path is resolved against the repository root, not the process's
            // working directory. The parent directories are created if needed.
            var resultPath = Path.GetFullPath(config.ResultPath, repositoryRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(resultPath)!);
            await File.WriteAllTextAsync(resultPath, JsonSerializer.Serialize(result, JsonOptions), ct);
            context.StepExecution.Log += $"[{HandlerType}] Result manifest: {resultPath}\n";
        }
    }

    /// <summary>
    /// Checks each required field for both blankness and an unresolved {{Environment.}}
    /// placeholder. A template left unfilled in a required field is an error.
    /// </summary>
    static Config Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new InvalidOperationException($"{HandlerType} requires handler config JSON.");

        try
        {
            var config = JsonSerializer.Deserialize<Config>(json, JsonOptions);
            if (config is null
                || string.IsNullOrWhiteSpace(config.Action)
                || string.IsNullOrWhiteSpace(config.RepositoryRoot)
                || string.IsNullOrWhiteSpace(config.Profile)
                || string.IsNullOrWhiteSpace(config.Platform)
                || HasEnvironmentPlaceholder(config.Action)
                || HasEnvironmentPlaceholder(config.RepositoryRoot)
                || HasEnvironmentPlaceholder(config.Profile)
                || HasEnvironmentPlaceholder(config.Platform))
            {
                throw new InvalidOperationException($"{HandlerType} requires action, repositoryRoot, profile, and platform.");
            }

            // Optional text fields behave differently: an unresolved placeholder simply becomes
            // null. For example, Destination "{{Environment.Target}}" becomes null, and
            // CreateRequest then defaults it to "store". Each secret is treated the same way, so
            // an unresolved secret counts as absent.
            return config with
            {
                Project = NullIfPlaceholder(config.Project),
                Destination = NullIfPlaceholder(config.Destination),
                Configuration = NullIfPlaceholder(config.Configuration),
                OutputDirectory = NullIfPlaceholder(config.OutputDirectory),
                ArtifactSearchRoot = NullIfPlaceholder(config.ArtifactSearchRoot),
                ReceiptPath = NullIfPlaceholder(config.ReceiptPath),
                SubmissionId = NullIfPlaceholder(config.SubmissionId),
                ResultPath = NullIfPlaceholder(config.ResultPath),
                Secrets = config.Secrets is null ? null : config.Secrets with
                {
                    ApplePrivateKey = NullIfPlaceholder(config.Secrets.ApplePrivateKey),
                    GoogleServiceAccountJson = NullIfPlaceholder(config.Secrets.GoogleServiceAccountJson),
                    MicrosoftClientSecret = NullIfPlaceholder(config.Secrets.MicrosoftClientSecret),
                    AndroidSigningPassword = NullIfPlaceholder(config.Secrets.AndroidSigningPassword),
                    AndroidKeystoreBase64 = NullIfPlaceholder(config.Secrets.AndroidKeystoreBase64),
                    AppleSigningP12Base64 = NullIfPlaceholder(config.Secrets.AppleSigningP12Base64),
                    AppleSigningP12Password = NullIfPlaceholder(config.Secrets.AppleSigningP12Password),
                    AppleIosProvisioningProfileBase64 = NullIfPlaceholder(config.Secrets.AppleIosProvisioningProfileBase64),
                    AppleMacCatalystProvisioningProfileBase64 = NullIfPlaceholder(config.Secrets.AppleMacCatalystProvisioningProfileBase64),
                },
            };
        }
        catch (JsonException exception)
        {
            // JSON syntax and type errors are wrapped with the handler name, and the parser's
            // message is kept.
            throw new InvalidOperationException($"Invalid {HandlerType} config: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// Returns null for any string that still holds an {{Environment.}} marker anywhere, ignoring
    /// case. Other strings, and null, pass through unchanged.
    /// </summary>
    private static string? NullIfPlaceholder(string? value) =>
        value?.Contains("{{Environment.", StringComparison.OrdinalIgnoreCase) == true ? null : value;

    private static bool HasEnvironmentPlaceholder(string value) =>
        value.Contains("{{Environment.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Searches keys case-insensitively and returns the first match. This keeps the scope check in
    /// line with Parse, whose Web defaults also bind names regardless of case.
    /// </summary>
    private static bool TryGetProperty(System.Text.Json.Nodes.JsonObject value, string name, out System.Text.Json.Nodes.JsonNode? property)
    {
        foreach (var candidate in value)
        {
            if (string.Equals(candidate.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                property = candidate.Value;
                return true;
            }
        }

        property = null;
        return false;
    }

    private static AppPublishRequest CreateRequest(Config config, string repositoryRoot, AppPublishProfile profile)
    {
        var platform = AppPlatformParser.Parse(config.Platform);
        // A missing destination means a store build. An unknown text value is left to the parser
        // to reject.
        var destination = PublishDestinationParser.Parse(config.Destination ?? "store");
        // A project from the handler config wins over the profile's project. The method throws
        // only when neither one names a project.
        var project = string.IsNullOrWhiteSpace(config.Project) ? profile.App.Project : config.Project;
        if (string.IsNullOrWhiteSpace(project))
            throw new InvalidOperationException("The MAUI project path is missing from both handler config and publish profile.");

        var platformProfile = profile.GetPlatformProfile(platform);
        var configuration = config.Configuration;
        // Picks the build configuration in order: the explicit config value, then the platform
        // profile's value for the chosen destination, then the app's default configuration below.
        if (string.IsNullOrWhiteSpace(configuration))
        {
            configuration = destination switch
            {
                PublishDestinationKind.Store => platformProfile.StoreConfiguration,
                PublishDestinationKind.Device => platformProfile.DeviceConfiguration,
                PublishDestinationKind.Simulator => platformProfile.SimulatorConfiguration,
                _ => null
            };
        }

        return new AppPublishRequest
        {
            RepositoryRoot = repositoryRoot,
            ProjectPath = project,
            ProfilePath = config.Profile,
            Profile = profile,
            Platform = platform,
            Destination = destination,
            Configuration = string.IsNullOrWhiteSpace(configuration) ? profile.App.DefaultConfiguration : configuration,
            OutputDirectory = string.IsNullOrWhiteSpace(config.OutputDirectory) ? null : Path.GetFullPath(config.OutputDirectory, repositoryRoot),
            BuildNumber = config.BuildNumber,
            DisplayVersion = config.DisplayVersion,
            Architectures = AppArchitectureParser.ParseList(config.Architectures),
            DryRun = config.DryRun ?? false
        };
    }

    internal static AppPublishArtifactSet ResolveUploadArtifacts(
        IEnumerable<string>? artifactPaths,
        string? artifactSearchRoot,
        AppPublishRequest request)
    {
        // Blank entries are dropped first, so a list of empty strings counts as no explicit paths
        // and allows search-root discovery.
        var explicitPaths = artifactPaths?.Where(path => !string.IsNullOrWhiteSpace(path)).ToList() ?? [];
        // Explicit paths always take priority. The search root is only scanned when no usable
        // explicit path was given.
        var candidates = explicitPaths.Count == 0 && !string.IsNullOrWhiteSpace(artifactSearchRoot)
            ? [.. DiscoverInputArtifacts(artifactSearchRoot, request)]
            : explicitPaths;

        if (candidates.Count == 0)
            throw new InvalidOperationException($"{HandlerType} upload requires artifactPaths or artifactSearchRoot; implicit rebuild is not allowed.");

        // Relative paths resolve against the repository root, and every one must exist before any
        // upload begins.
        var resolvedPaths = candidates
            .Select(path => Path.GetFullPath(path, request.RepositoryRoot))
            .ToList();
        // Accepts directories as well as files so that bundle directories can be uploaded.
        var missing = resolvedPaths.FirstOrDefault(path => !File.Exists(path) && !Directory.Exists(path));
        if (missing is not null)
            throw new FileNotFoundException($"Upload artifact '{missing}' does not exist; implicit rebuild is not allowed.", missing);

        // Derives each artifact's format. "Out/App.AAB" gives "aab", "Build/My.app" gives "app",
        // and a directory with no extension gives an empty format.
        var artifacts = resolvedPaths.Select(path => new AppPublishArtifact(
            request.Platform,
            request.Destination,
            path.EndsWith(".app", StringComparison.OrdinalIgnoreCase) ? "app" : Path.GetExtension(path).TrimStart('.').ToLowerInvariant(),
            path)).ToList();
        return new AppPublishArtifactSet(request.Platform, request.Destination, artifacts);
    }

    internal static IReadOnlyList<string> DiscoverInputArtifacts(string searchRoot, AppPublishRequest request)
    {
        var root = Path.GetFullPath(searchRoot, request.RepositoryRoot);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException($"Artifact input root '{root}' does not exist.");

        // Only zip files directly in the root are expanded, each into .expanded/<zip name>. An
        // existing folder of that name is reused without re-extracting, so a changed zip with the
        // same name is not unpacked again.
        foreach (var zip in Directory.EnumerateFiles(root, "*.zip", SearchOption.TopDirectoryOnly))
        {
            var expanded = Path.Combine(root, ".expanded", Path.GetFileNameWithoutExtension(zip));
            if (!Directory.Exists(expanded))
            {
                Directory.CreateDirectory(expanded);
                System.IO.Compression.ZipFile.ExtractToDirectory(zip, expanded, overwriteFiles: false);
            }
        }

        // Picks the store package extensions for each platform. Platforms not listed, such as Mac
        // Catalyst, cannot use discovery and must pass explicit artifact paths.
        var extensions = request.Platform switch
        {
            AppPlatform.Android => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".aab" },
            AppPlatform.Ios => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".ipa" },
            AppPlatform.Windows => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".msix", ".msixupload", ".appxupload" },
            _ => throw new InvalidOperationException($"Artifact input discovery is not supported for platform '{AppPlatformParser.ToConfigKey(request.Platform)}'.")
        };
        // Searches recursively, which also covers the .expanded folders created above. Sorting
        // ignoring case gives a stable order across runs.
        var artifacts = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(path => extensions.Contains(Path.GetExtension(path)))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (artifacts.Count == 0)
            throw new FileNotFoundException($"No {AppPlatformParser.ToConfigKey(request.Platform)} store artifact was found under '{root}'.");
        return artifacts;
    }

    /// <summary>
    /// Builds the manifest that gets serialized. The destination is lower-cased, and fileSize is
    /// null for directory artifacts such as .app bundles.
    /// </summary>
    private static object CreateArtifactResult(string action, AppPublishArtifactSet artifacts) => new
    {
        action,
        platform = AppPlatformParser.ToConfigKey(artifacts.Platform),
        destination = artifacts.Destination.ToString().ToLowerInvariant(),
        artifacts = artifacts.Artifacts.Select(artifact => new
        {
            path = artifact.Path,
            format = artifact.Format,
            runtimeIdentifier = artifact.RuntimeIdentifier,
            architecture = artifact.Architecture,
            fileSize = File.Exists(artifact.Path) ? new FileInfo(artifact.Path).Length : (long?)null
        })
    };

    /// <summary>
    /// Clamps the timeout to 30–7200 seconds, default 1500, and the interval to 5–300 seconds,
    /// default 15. A requested 10-second timeout becomes 30 seconds, and a 1-second interval
    /// becomes 5 seconds.
    /// </summary>
    internal static StatusPollingOptions ResolveStatusPollingOptions(int? timeoutSeconds, int? pollIntervalSeconds) =>
        new(
            TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds ?? 1500, 30, 7200)),
            TimeSpan.FromSeconds(Math.Clamp(pollIntervalSeconds ?? 15, 5, 300)));

    /// <summary>
    /// Matches state text after trimming and ignoring case. "SubmissionCreated" maps to Submitted
    /// and "committed" to Committed. Null and every other value map to PubliclyVisible.
    /// </summary>
    internal static ExternalReleaseCheckpointState ParseCheckpointState(string? value)
    {
        if (value?.Trim().ToLowerInvariant() == "submissioncreated")
            return ExternalReleaseCheckpointState.Submitted;
        return value?.Trim().ToLowerInvariant() == "committed"
            ? ExternalReleaseCheckpointState.Committed
            : ExternalReleaseCheckpointState.PubliclyVisible;
    }

    internal static async Task<StoreStatusReport> PollStatusUntilRequiredAsync(
        Func<CancellationToken, Task<StoreStatusReport>> getStatusAsync,
        IReadOnlyList<string>? requiredValues,
        StatusPollingOptions options,
        IPublishReporter reporter,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(getStatusAsync);
        ArgumentNullException.ThrowIfNull(reporter);

        // With no required values there is nothing to wait for, so one status call is made and
        // returned as it is.
        if (requiredValues is not { Count: > 0 })
            return await getStatusAsync(cancellationToken);

        // Only a zero or negative timeout, or a negative interval, is rejected. Values from
        // ResolveStatusPollingOptions always pass this check.
        if (options.Timeout <= TimeSpan.Zero || options.Interval < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options), "Status polling timeout and interval must be non-negative, with a positive timeout.");

        var startedAt = DateTimeOffset.UtcNow;
        var deadline = startedAt.Add(options.Timeout);
        reporter.Info(
            $"Polling store status until required values are observed or the deadline {deadline:u} is reached " +
            $"(timeout {options.Timeout.TotalSeconds:0} seconds).");

        // Counts completed waits and is used only in progress messages.
        var poll = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var timeRemaining = deadline - DateTimeOffset.UtcNow;
            if (timeRemaining <= TimeSpan.Zero)
                throw CreateStatusTimeout(requiredValues, observed: null, options.Timeout);

            StoreStatusReport report;
            // Links the caller's token to a per-poll timer set to the time left, so a single slow
            // call cannot run past the overall deadline.
            using (var pollCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                pollCancellation.CancelAfter(timeRemaining);
                try
                {
                    report = await getStatusAsync(pollCancellation.Token);
                }
                catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // A cancellation caused only by the per-poll timer becomes a timeout error. If
                    // the caller's own token was cancelled, the filter is false and
                    // OperationCanceledException propagates as is.
                    throw CreateStatusTimeout(requiredValues, observed: null, options.Timeout, exception);
                }
            }

            // Success needs every required value to be observed, not just one of them.
            var missing = GetMissingRequiredStatusValues(report, requiredValues);
            if (missing.Count == 0)
                return report;

            var observed = GetObservedStatuses(report);
            // Stops early only when every distinct observed status looks like a failure. A mix
            // such as "Processing" and "Rejected" keeps polling until the deadline.
            if (observed.Count > 0 && observed.All(IsTerminalFailureStatus))
            {
                throw new InvalidOperationException(
                    $"Store status reached a terminal failure state before required values were observed. " +
                    $"Required: {string.Join(", ", requiredValues)}. Observed: {string.Join(", ", observed)}.");
            }

            // Rechecked after the call, because the call itself may have used up the remaining
            // time.
            timeRemaining = deadline - DateTimeOffset.UtcNow;
            if (timeRemaining <= TimeSpan.Zero)
                throw CreateStatusTimeout(requiredValues, observed, options.Timeout);

            poll++;
            // Waits one interval, or less near the deadline. With a 40-second timeout and a
            // 15-second interval, polls happen near 0, 15 and 30 seconds, then a roughly 10-second
            // wait, and then the next pass times out.
            var delay = options.Interval <= timeRemaining ? options.Interval : timeRemaining;
            reporter.Info(
                $"Store status is still processing (poll {poll}); waiting {delay.TotalSeconds:0} seconds. " +
                $"Missing: {string.Join(", ", missing)}. Observed: {FormatObservedStatuses(observed)}.");
            await Task.Delay(delay, cancellationToken);
        }
    }

    /// <summary>Returns required status values that are not present in the latest report.</summary>
    internal static IReadOnlyList<string> GetMissingRequiredStatusValues(
        StoreStatusReport report,
        IReadOnlyList<string>? requiredValues)
    {
        // Returns an empty list when nothing is required, which the poller reads as already
        // satisfied.
        if (requiredValues is not { Count: > 0 })
            return Array.Empty<string>();

        var observed = GetObservedStatuses(report);
        // Required values are trimmed and compared ignoring case, and blank ones are ignored.
        // Required ["Ready ", "published"] with observed ["READY"] returns ["published"].
        return requiredValues
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Where(value => !observed.Contains(value.Trim(), StringComparer.OrdinalIgnoreCase))
            .Select(value => value.Trim())
            .ToArray();
    }

    /// <summary>
    /// Collects the distinct non-blank entry statuses, ignoring case. A report with no statuses
    /// gives an empty list, which never counts as a terminal failure.
    /// </summary>
    private static IReadOnlyList<string> GetObservedStatuses(StoreStatusReport report) =>
        report.Entries
            .Select(entry => entry.Status)
            .Where(status => !string.IsNullOrWhiteSpace(status))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Uses substring matching, ignoring case. "Rejected", "INVALID_BINARY", "UploadFailed",
    /// "ServerError" and "Cancelled" all count as failures.
    /// </summary>
    private static bool IsTerminalFailureStatus(string status)
    {
        var trimmed = status.Trim();
        return trimmed.Contains("reject", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("invalid", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("failed", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("error", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("cancel", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Used both before and after a poll. When the deadline passes before any report arrives,
    /// "none" is shown as the last observed value.
    /// </summary>
    private static TimeoutException CreateStatusTimeout(
        IReadOnlyList<string> requiredValues,
        IReadOnlyList<string>? observed,
        TimeSpan timeout,
        Exception? innerException = null) =>
        new(
            $"Store status did not reach required values ({string.Join(", ", requiredValues)}) " +
            $"within {timeout.TotalSeconds:0} seconds. Last observed: {FormatObservedStatuses(observed)}.",
            innerException);

    private static string FormatObservedStatuses(IReadOnlyList<string>? observed) =>
        observed is { Count: > 0 }
            ? string.Join(", ", observed)
            : "none";

    /// <summary>
    /// Holds the total polling deadline and the wait between polls.
    /// </summary>
    internal readonly record struct StatusPollingOptions(TimeSpan Timeout, TimeSpan Interval);

    /// <summary>
    /// When the config has no secrets block, the profile is left exactly as loaded. Any secrets
    /// block, even an empty one, switches every store credential to inline-only.
    /// </summary>
    private static IDisposable ApplySecrets(AppPublishProfile profile, PublishSecrets? secrets)
    {
        if (secrets is null)
            return EmptyDisposable.Instance;

        // Collects what must be cleaned up. It is disposed in reverse order by
        // CompositeDisposable, so the Apple session is torn down before the temporary keystore
        // directory.
        var resources = new List<IDisposable>();

        // The handler secrets, when present, explicitly define the credential source. Clear
        // profile/default credential file references so they cannot bypass the inline secret.
        profile.Stores.Apple.PrivateKeyPath = null;
        profile.Stores.Apple.PrivateKey = null;
        // The Google Play and Microsoft Store file paths are reset to an empty string, while the
        // Apple key path is set to null.
        profile.Stores.GooglePlay.ServiceAccountJsonPath = string.Empty;
        profile.Stores.GooglePlay.ServiceAccountJson = null;
        profile.Stores.MicrosoftStore.ClientSecretFile = string.Empty;
        profile.Stores.MicrosoftStore.ClientSecret = null;
        profile.Signing.Android.KeystorePath = null;

        // Each credential below is set only when its secret is non-empty. A store whose secret is
        // missing is left with no credential at all.
        if (!string.IsNullOrEmpty(secrets.ApplePrivateKey))
        {
            profile.Stores.Apple.PrivateKey = new SecretValueReference { Value = secrets.ApplePrivateKey };
        }

        if (!string.IsNullOrEmpty(secrets.GoogleServiceAccountJson))
        {
            profile.Stores.GooglePlay.ServiceAccountJsonPath = string.Empty;
            profile.Stores.GooglePlay.ServiceAccountJson = new SecretValueReference { Value = secrets.GoogleServiceAccountJson };
        }

        if (!string.IsNullOrEmpty(secrets.MicrosoftClientSecret))
        {
            profile.Stores.MicrosoftStore.ClientSecretFile = string.Empty;
            profile.Stores.MicrosoftStore.ClientSecret = new SecretValueReference { Value = secrets.MicrosoftClientSecret };
        }

        if (!string.IsNullOrEmpty(secrets.AndroidSigningPassword))
        {
            profile.Signing.Android.StorePassword = new SecretValueReference { Value = secrets.AndroidSigningPassword };
        }

        if (!string.IsNullOrEmpty(secrets.AndroidKeystoreBase64))
        {
            // The decoded keystore gets its own private directory under the temp path with a
            // unique name, so parallel steps do not share one file. Invalid Base64 throws
            // FormatException here.
            var directory = BrinoRex.WelroTor.Engine.Secrets.SecureSecretFile.CreatePrivateDirectory(Path.Combine(
                Path.GetTempPath(),
                "brinorex-welrotor-publish",
                Guid.NewGuid().ToString("N")));
            var keystorePath = Path.Combine(directory, "android.keystore");
            BrinoRex.WelroTor.Engine.Secrets.SecureSecretFile.WriteAllBytes(
                keystorePath,
                Convert.FromBase64String(secrets.AndroidKeystoreBase64));
            profile.Signing.Android.KeystorePath = keystorePath;
            resources.Add(new TemporaryDirectory(directory));
        }

        // Any Apple signing material starts a session. AppleSigningSession.Create requires both
        // the P12 and its password, so sending only a provisioning profile fails.
        if (!string.IsNullOrEmpty(secrets.AppleSigningP12Base64) ||
            !string.IsNullOrEmpty(secrets.AppleIosProvisioningProfileBase64) ||
            !string.IsNullOrEmpty(secrets.AppleMacCatalystProvisioningProfileBase64))
        {
            var appleSession = AppleSigningSession.Create(secrets);
            ApplyAppleCodesignIdentity(profile, appleSession.SigningIdentity, appleSession.KeychainPath);
            resources.Add(appleSession);
        }

        // Returns the shared no-op instance when nothing needs cleanup.
        return resources.Count == 0 ? EmptyDisposable.Instance : new CompositeDisposable(resources);
    }

    /// <summary>
    /// Points the iOS and Mac Catalyst store builds at the imported keychain signing identity.
    /// </summary>
    internal static void ApplyAppleCodesignIdentity(
        AppPublishProfile profile,
        string signingIdentity,
        string keychainPath)
    {
        // Only platforms that already have a build entry in the profile get the identity. A
        // missing "ios" or "maccatalyst" entry is skipped, not created.
        ArgumentException.ThrowIfNullOrWhiteSpace(signingIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(keychainPath);

        foreach (var platformName in new[] { "ios", "maccatalyst" })
        {
            if (!profile.Build.Platforms.TryGetValue(platformName, out var platformProfile))
                continue;
            // Setting both keys sends store builds to the exact identity hash and the temporary
            // keychain, rather than relying on the keychain search order.
            platformProfile.StoreProperties["CodesignKey"] = signingIdentity;
            platformProfile.StoreProperties["CodesignKeychain"] = keychainPath;
        }
    }

    /// <summary>
    /// Forms "codesign --force --keychain &lt;keychain&gt; --sign &lt;identity&gt; &lt;probe&gt;".
    /// --force replaces any signature the probe file already carries.
    /// </summary>
    internal static IReadOnlyList<string> BuildAppleCodesignProbeArguments(
        string signingIdentity,
        string keychainPath,
        string probePath) =>
        ["--force", "--keychain", keychainPath, "--sign", signingIdentity, probePath];

    /// <summary>
    /// Every session directory lives under the same brinorex-welrotor-signing folder where the
    /// preference lock file is kept.
    /// </summary>
    internal static string BuildAppleSigningDirectory(string userProfile, string sessionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userProfile);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        return Path.Combine(userProfile, "Library", "Keychains", "brinorex-welrotor-signing", sessionId);
    }

    /// <summary>
    /// Imports a Base64 Apple Distribution P12 into an ephemeral keychain and installs its optional
    /// provisioning profiles.
    /// </summary>
    private sealed class AppleSigningSession : IDisposable
    {
        /// <summary>
        /// Set once from the constructor. Dispose deletes this directory recursively.
        /// </summary>
        private string? _directory;
        public string KeychainPath { get; }
        public string SigningIdentity { get; }
        /// <summary>
        /// The user keychain search list and default keychain captured before any change. Dispose
        /// puts them back.
        /// </summary>
        private readonly IReadOnlyList<string> _originalKeychains;
        private readonly string? _originalDefaultKeychain;
        /// <summary>
        /// Paths of provisioning profile files written for this session. Each one is deleted on
        /// dispose.
        /// </summary>
        private readonly IReadOnlyList<string> _installedProfiles;
        /// <summary>
        /// Owned by the session once Create succeeds, and released last in Dispose.
        /// </summary>
        private readonly AppleKeychainPreferenceLock _preferenceLock;

        public AppleSigningSession(
            string directory,
            string keychainPath,
            string signingIdentity,
            IReadOnlyList<string> originalKeychains,
            string? originalDefaultKeychain,
            IReadOnlyList<string> installedProfiles,
            AppleKeychainPreferenceLock preferenceLock)
        {
            _directory = directory;
            KeychainPath = keychainPath;
            SigningIdentity = signingIdentity;
            _originalKeychains = originalKeychains;
            _originalDefaultKeychain = originalDefaultKeychain;
            _installedProfiles = installedProfiles;
            _preferenceLock = preferenceLock;
        }

        /// <summary>
        /// Takes the lock before reading or changing any keychain settings, so two sessions cannot
        /// interleave their edits and then restore each other's state.
        /// </summary>
        public static AppleSigningSession Create(PublishSecrets secrets)
        {
            if (!OperatingSystem.IsMacOS())
                throw new PlatformNotSupportedException("Apple signing credentials can only be installed on a macOS runner.");

            if (string.IsNullOrEmpty(secrets.AppleSigningP12Base64) ||
                string.IsNullOrEmpty(secrets.AppleSigningP12Password))
            {
                throw new InvalidOperationException("Apple signing requires both appleSigningP12Base64 and appleSigningP12Password secrets.");
            }

            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var preferenceLock = AppleKeychainPreferenceLock.Acquire(userProfile);
            var committed = false;
            var directory = BrinoRex.WelroTor.Engine.Secrets.SecureSecretFile.CreatePrivateDirectory(
                BuildAppleSigningDirectory(userProfile, Guid.NewGuid().ToString("N")));
            var keychain = Path.Combine(directory, "signing.keychain-db");
            var p12 = Path.Combine(directory, "signing.p12");
            // The keychain password is random: 24 random bytes shown as 48 hex characters, used
            // only inside this session.
            var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            IReadOnlyList<string> originalKeychains = [];
            string? originalDefaultKeychain = null;
            var installedProfiles = new List<string>();

            try
            {
                // The original search list and default keychain are read before anything is
                // written, so the catch block can restore them.
                originalKeychains = ParseKeychainList(RunSecurity(["list-keychains", "-d", "user"]));
                originalDefaultKeychain = ParseDefaultKeychain(RunSecurity(["default-keychain", "-d", "user"]));
                BrinoRex.WelroTor.Engine.Secrets.SecureSecretFile.WriteAllBytes(
                    p12,
                    Convert.FromBase64String(secrets.AppleSigningP12Base64));
                // Creates the keychain, sets its lock settings, unlocks it, and imports the P12
                // with the signing tools allowed access.
                RunSecurity(["create-keychain", "-p", password, keychain]);
                RunSecurity(["set-keychain-settings", "-lut", "21600", keychain]);
                RunSecurity(["unlock-keychain", "-p", password, keychain]);
                RunSecurity(["import", p12, "-k", keychain, "-P", secrets.AppleSigningP12Password,
                    "-A",
                    "-T", "/usr/bin/codesign",
                    "-T", "/usr/bin/productbuild",
                    "-T", "/usr/bin/productsign"]);
                // Sets the key partition list so that codesign can use the private key without a
                // prompt. This needs the keychain password created above.
                RunSecurity(["set-key-partition-list", "-S", "apple-tool:,apple:,codesign:",
                    "-s", "-k", password, keychain]);

                // Puts the new keychain first in the user search list and keeps the original
                // keychains after it.
                var keychainSearchList = new List<string>
                {
                    "list-keychains", "-d", "user", "-s", keychain
                };
                keychainSearchList.AddRange(originalKeychains);
                RunSecurity(keychainSearchList);
                RunSecurity(["default-keychain", "-d", "user", "-s", keychain]);

                // Lists only valid code-signing identities in the new keychain, and takes the
                // 40-hex-digit hash of the first line naming an "Apple Distribution:" certificate.
                var identities = RunSecurity(["find-identity", "-v", "-p", "codesigning", keychain]);
                var match = Regex.Match(identities, "(?m)^\\s*\\d+\\)\\s+(?<hash>[0-9A-F]{40})\\s+\"Apple Distribution:[^\"]+\"");
                if (!match.Success)
                {
                    throw new InvalidOperationException(
                        "The imported Apple signing certificate is not a valid Apple Distribution identity. " +
                        "Ensure the P12 contains its private key and the macOS runner has Apple's WWDR intermediate certificate.");
                }
                var signingIdentity = match.Groups["hash"].Value;
                // Signs a throwaway file with that identity, so a keychain that cannot really sign
                // fails here and not in the middle of the build.
                VerifyCodesignIdentity(signingIdentity, keychain, directory);

                InstallProfile(secrets.AppleIosProvisioningProfileBase64, ".mobileprovision", installedProfiles);
                InstallProfile(secrets.AppleMacCatalystProvisioningProfileBase64, ".provisionprofile", installedProfiles);

                var session = new AppleSigningSession(
                    directory,
                    keychain,
                    signingIdentity,
                    originalKeychains,
                    originalDefaultKeychain,
                    installedProfiles,
                    preferenceLock);
                // Marks that the lock now belongs to the returned session, so the finally block
                // does not release it.
                committed = true;
                return session;
            }
            catch
            {
                // On any failure, undoes everything done so far using best-effort calls, then
                // rethrows. This runs before the finally block, so the lock is still held while
                // the settings are restored.
                RestoreKeychainPreferences(originalKeychains, originalDefaultKeychain);
                TryRunSecurity(["delete-keychain", keychain]);
                foreach (var profile in installedProfiles) TryDelete(profile);
                TryDeleteDirectory(directory);
                throw;
            }
            finally
            {
                // Releases the lock only when no session took ownership of it.
                if (!committed) preferenceLock.Dispose();
            }
        }

        public void Dispose()
        {
            try
            {
                // Restores the settings, deletes the keychain, and removes files. These calls
                // swallow their own errors, and the lock is released in the finally block either
                // way.
                RestoreKeychainPreferences(_originalKeychains, _originalDefaultKeychain);
                TryRunSecurity(["delete-keychain", KeychainPath]);
                foreach (var profile in _installedProfiles) TryDelete(profile);
                TryDeleteDirectory(_directory!);
            }
            finally
            {
                _preferenceLock.Dispose();
            }
        }

        /// <summary>
        /// An empty profile is skipped. Otherwise the file is written under a unique name in the
        /// user's Provisioning Profiles folder and recorded for deletion later.
        /// </summary>
        private static void InstallProfile(string? base64, string extension, ICollection<string> installedProfiles)
        {
            if (string.IsNullOrEmpty(base64))
                return;

            var profileDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "MobileDevice",
                "Provisioning Profiles");
            Directory.CreateDirectory(profileDirectory);
            var path = Path.Combine(profileDirectory, $"brinorex-welrotor-{Guid.NewGuid():N}{extension}");
            File.WriteAllBytes(path, Convert.FromBase64String(base64));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            installedProfiles.Add(path);
        }

        /// <summary>
        /// Pulls every double-quoted path out of the security tool's output, dropping blanks and
        /// exact duplicates. The original order is kept, so the search list can be rebuilt as it
        /// was.
        /// </summary>
        private static IReadOnlyList<string> ParseKeychainList(string output) =>
            Regex.Matches(output, "\"(?<path>[^\"]+)\"")
                .Select(match => match.Groups["path"].Value)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.Ordinal)
                .ToList();

        /// <summary>
        /// Returns null when the output contains no quoted path.
        /// </summary>
        private static string? ParseDefaultKeychain(string output) =>
            ParseKeychainList(output).SingleOrDefault();

        /// <summary>
        /// Passes each argument through ArgumentList, so values such as paths with spaces go
        /// through without shell quoting.
        /// </summary>
        private static string RunSecurity(IReadOnlyList<string> arguments)
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = "/usr/bin/security",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            foreach (var argument in arguments)
                process.StartInfo.ArgumentList.Add(argument);

            process.Start();
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            // A process still running after 30 seconds, or one that exits non-zero, is treated as
            // a failure. The message names the first argument, which is the security subcommand,
            // and includes stderr, or stdout if stderr is empty.
            if (!process.WaitForExit(30_000) || process.ExitCode != 0)
            {
                try { process.Kill(entireProcessTree: true); } catch { /* Exited after the deadline. */ }
                var failedCommand = arguments.FirstOrDefault() ?? "command";
                var detail = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                throw new InvalidOperationException($"Apple signing credential setup failed during security {failedCommand}: {detail.Trim()}");
            }

            return stdout;
        }

        /// <summary>
        /// /usr/bin/true is copied into the session directory so that the test signature never
        /// touches the system binary.
        /// </summary>
        private static void VerifyCodesignIdentity(string signingIdentity, string keychainPath, string directory)
        {
            var trueBinary = "/usr/bin/true";
            var probe = Path.Combine(directory, "codesign-probe");
            if (!File.Exists(trueBinary))
                throw new InvalidOperationException("Apple signing preflight could not locate /usr/bin/true on this runner.");

            try
            {
                File.Copy(trueBinary, probe, overwrite: true);
                var arguments = BuildAppleCodesignProbeArguments(signingIdentity, keychainPath, probe);
                RunCodesign(arguments);
            }
            finally
            {
                // The probe is deleted whether signing succeeds or fails. The session directory is
                // removed later in any case.
                TryDelete(probe);
            }
        }

        /// <summary>
        /// Uses the same launch, 30-second wait and error handling as RunSecurity, but calls
        /// codesign and discards its output on success.
        /// </summary>
        private static void RunCodesign(IReadOnlyList<string> arguments)
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = "/usr/bin/codesign",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            foreach (var argument in arguments)
                process.StartInfo.ArgumentList.Add(argument);

            process.Start();
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            if (!process.WaitForExit(30_000) || process.ExitCode != 0)
            {
                try { process.Kill(entireProcessTree: true); } catch { /* Exited after the deadline. */ }
                var detail = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                throw new InvalidOperationException($"Apple signing credential preflight failed during codesign: {detail.Trim()}");
            }
        }

        /// <summary>
        /// Restores the default keychain before the search list. Each step is skipped when nothing
        /// was captured, so a failure before capture changes nothing.
        /// </summary>
        private static void RestoreKeychainPreferences(IReadOnlyList<string> keychains, string? defaultKeychain)
        {
            if (!string.IsNullOrWhiteSpace(defaultKeychain))
            {
                TryRunSecurity(["default-keychain", "-d", "user", "-s", defaultKeychain]);
            }

            if (keychains.Count > 0)
            {
                var arguments = new List<string> { "list-keychains", "-d", "user", "-s" };
                arguments.AddRange(keychains);
                TryRunSecurity(arguments);
            }
        }

        /// <summary>
        /// Used only on cleanup paths, where one failing command must not stop the remaining steps.
        /// </summary>
        private static void TryRunSecurity(IReadOnlyList<string> arguments)
        {
            try { RunSecurity(arguments); } catch { /* Best-effort cleanup. */ }
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); } catch { /* Best-effort cleanup. */ }
        }

        private static void TryDeleteDirectory(string path)
        {
            try { Directory.Delete(path, recursive: true); } catch { /* Best-effort cleanup. */ }
        }
    }

    /// <summary>
    /// Serializes keychain preference mutations across processes.
    /// </summary>
    private sealed class AppleKeychainPreferenceLock : IDisposable
    {
        /// <summary>
        /// Retries every 250 ms for up to 20 minutes (1,200,000 ms) before giving up.
        /// </summary>
        private const int RetryDelayMilliseconds = 250;
        private const int TimeoutMilliseconds = 20 * 60 * 1000;
        private FileStream? _stream;

        public AppleKeychainPreferenceLock(FileStream stream)
        {
            _stream = stream;
        }

        public static AppleKeychainPreferenceLock Acquire(string userProfile)
        {
            // Uses the same folder that holds the session directories, created with private
            // permissions.
            var root = BrinoRex.WelroTor.Engine.Secrets.SecureSecretFile.CreatePrivateDirectory(
                Path.Combine(userProfile, "Library", "Keychains", "brinorex-welrotor-signing"));
            var path = Path.Combine(root, ".keychain-preferences.lock");
            var deadline = Environment.TickCount64 + TimeoutMilliseconds;
            while (true)
            {
                try
                {
                    // FileShare.None makes the open exclusive across processes, so the next holder
                    // waits until this stream is closed. DeleteOnClose removes the lock file when
                    // it is released.
                    var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
                    return new AppleKeychainPreferenceLock(stream);
                }
                catch (IOException) when (Environment.TickCount64 < deadline)
                {
                    Thread.Sleep(RetryDelayMilliseconds);
                }
            }
        }

        public void Dispose()
        {
            _stream?.Dispose();
        }
    }

    /// <summary>
    /// Disposes resources in reverse order of addition, last acquired first released.
    /// </summary>
    private sealed class CompositeDisposable(IReadOnlyList<IDisposable> resources) : IDisposable
    {
        public void Dispose()
        {
            for (var i = resources.Count - 1; i >= 0; i--)
                resources[i].Dispose();
        }
    }

    private sealed class TemporaryDirectory(string path) : IDisposable
    {
        public void Dispose()
        {
            // Removal is best-effort. A leftover directory does not mask the step's own result.
            try { Directory.Delete(path, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Shared no-op used when there is nothing to clean up, so callers can always use a using
    /// statement.
    /// </summary>
    private sealed class EmptyDisposable : IDisposable
    {
        public static readonly EmptyDisposable Instance = new();
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Bound from the handler config JSON using Web defaults. Any missing property stays null, and
    /// Parse later checks the four required ones.
    /// </summary>
    private sealed record Config(
        string Action,
        string RepositoryRoot,
        string Profile,
        string Platform,
        string? Project,
        string? Destination,
        string? Configuration,
        string? OutputDirectory,
        int? BuildNumber,
        string? DisplayVersion,
        string[]? Architectures,
        bool? DryRun,
        string[]? ArtifactPaths,
        string? ArtifactSearchRoot,
        string? ReceiptPath,
        string? SubmissionId,
        int? StatusLimit,
        string[]? RequiredStatusValues,
        int? StatusTimeoutSeconds,
        int? StatusPollIntervalSeconds,
        string? ResultPath,
        string? ReleaseTag,
        string? ReleaseTagPrefix,
        PublishSecrets? Secrets);

    /// <summary>
    /// Every property is optional. Parse sets unresolved placeholders to null, and ApplySecrets
    /// ignores empty values.
    /// </summary>
    private sealed record PublishSecrets(
        string? ApplePrivateKey,
        string? GoogleServiceAccountJson,
        string? MicrosoftClientSecret,
        string? AndroidSigningPassword,
        string? AndroidKeystoreBase64,
        string? AppleSigningP12Base64,
        string? AppleSigningP12Password,
        string? AppleIosProvisioningProfileBase64,
        string? AppleMacCatalystProvisioningProfileBase64);

    /// <summary>
    /// Sends publish messages to the step log, with the handler prefix and level in brackets on
    /// each line.
    /// </summary>
    private sealed class StepReporter(HandlerExecutionContext context) : IPublishReporter
    {
        public void Info(string message) => Append(context, "info", message);
        public void Warn(string message) => Append(context, "warn", message);
        public void Error(string message) => Append(context, "error", message);

        private static void Append(HandlerExecutionContext context, string level, string message)
        {
            // The log may start as null, so it is initialised before each append.
            context.StepExecution.Log ??= string.Empty;
            context.StepExecution.Log += $"[{HandlerType}] [{level}] {message}\n";
        }
    }
}
