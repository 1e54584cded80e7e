/*
 * Defines the records that store connectors exchange (connection test result, app lists and
 * details, release info and per-platform credentials) and the connector contract each store
 * platform implements. Connectors report a store's raw status text in StoreReleaseInfo.Status, and
 * MapStatusToState turns such text into a StoreReleaseState. StoreTestChannelPolicy turns a
 * free-form test channel into one the store accepts, or throws.
 */
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Application.StoreConnectors;

public sealed record StoreConnectionTestResult(bool Success, string Message);

public sealed record StoreAppInfo(string ExternalAppId, string Name, string? BundleId, string? IconUrl);

public sealed record StoreAppDetails(
    string ExternalAppId,
    string Name,
    string? Description,
    string? IconUrl,
    IReadOnlyDictionary<string, string>? Raw);

public sealed record StoreReleaseInfo(
    string ExternalReleaseId,
    string? Version,
    string? BuildNumber,
    string Status,
    string Channel,
    DateTimeOffset? UploadedAt,
    DateTimeOffset? SubmittedAt,
    DateTimeOffset? ReleasedAt,
    DateTimeOffset? TestingStartedAt,
    string? ErrorMessage,
    IReadOnlyDictionary<string, object?>? Metadata);

public sealed record AppleStoreCredentials(string? IssuerId, string? KeyId, string? PrivateKeyPem);

public sealed record GoogleStoreCredentials(string? ServiceAccountJson);

/// <summary>
/// Each platform's credentials sit in their own nullable part, so a reader checks the part for its
/// platform.
/// </summary>
public sealed record StoreCredentials(AppleStoreCredentials? Apple, GoogleStoreCredentials? Google);

public interface IStoreCredentialsProvider
{
    /// <summary>The account's decrypted credentials; null for an unknown account.</summary>
    Task<StoreCredentials?> GetAsync(Guid storeAccountId, CancellationToken ct = default);
}

public interface IStorePublisherConnector
{
    StorePlatform Platform { get; }
    Task<StoreConnectionTestResult> TestConnectionAsync(Guid storeAccountId, CancellationToken ct = default);
    Task<IReadOnlyList<StoreAppInfo>> ListAppsAsync(Guid storeAccountId, CancellationToken ct = default);
    Task<StoreAppDetails?> GetAppDetailsAsync(Guid storeAccountId, string externalAppId, CancellationToken ct = default);
    /// <summary>
    /// testChannel is nullable; a blank channel means "internal" under StoreTestChannelPolicy.
    /// </summary>
    Task<IReadOnlyList<StoreReleaseInfo>> GetReleasesAsync(Guid storeAccountId, string externalAppId, string? testChannel, CancellationToken ct = default);
    Task<StoreReleaseInfo?> GetReleaseStatusAsync(Guid storeAccountId, string externalAppId, string? testChannel, string externalReleaseId, CancellationToken ct = default);
    StoreReleaseState MapStatusToState(string rawStatus);
}

/// <summary>The test channels each store accepts.</summary>
public static class StoreTestChannelPolicy
{
    /// <summary>
    /// Trims and lower-cases the channel; a blank one is "internal". Google Play tracks are
    /// internal, alpha, beta and production; App Store Connect channels are internal and external.
    /// </summary>
    public static string NormalizeOrThrow(StorePlatform platform, string? testChannel)
    {
        // Example: " Beta " becomes "beta"; null, empty or whitespace become "internal".
        var channel = string.IsNullOrWhiteSpace(testChannel) ? "internal" : testChannel.Trim().ToLowerInvariant();
        // Any platform other than Google gets the two-channel list.
        string[] allowed = platform == StorePlatform.Google
            ? ["internal", "alpha", "beta", "production"]
            : ["internal", "external"];
        // Example: "alpha" on a non-Google platform throws; the message quotes the caller's raw
        // value, not the trimmed and lower-cased one.
        return allowed.Contains(channel)
            ? channel
            : throw new ArgumentException($"Unsupported {platform} test channel '{testChannel}'. Use one of: {string.Join(", ", allowed)}.", nameof(testChannel));
    }
}
