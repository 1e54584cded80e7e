namespace BrinoRex.WelroTor.Engine.ArtifactStorage;

/// <summary>
/// A presigned URL the archive can be uploaded to. <paramref name="Key"/> is the
/// object key it lands under; <paramref name="Method"/> is the HTTP method to use.
/// </summary>
public sealed record PresignedUpload(
    string Url,
    string Method,
    IReadOnlyDictionary<string, string> Headers,
    string Key);

/// <summary>Runtime configuration for the artifact store.</summary>
public sealed class ArtifactStoreOptions
{
    /// <summary>
    /// Root under which artifacts are stored (e.g. <c>welrotor-artifacts</c>).
    /// </summary>
    public string Root { get; set; } = "welrotor-artifacts";

    /// <summary>How many days of artifacts to retain. Default 30.</summary>
    public int RetentionDays { get; set; } = 30;
}

/// <summary>An artifact in the store — a name, its size and modification time.</summary>
public sealed record ArtifactInfo(string Name, long SizeBytes, DateTimeOffset ModifiedAt);

/// <summary>A job artifact, grouped under the job it belongs to.</summary>
public sealed record JobArtifactInfo(
    string JobKey,
    string Name,
    long SizeBytes,
    DateTimeOffset ModifiedAt);
