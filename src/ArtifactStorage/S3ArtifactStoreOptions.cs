using System;

namespace BrinoRex.WelroTor.Engine.ArtifactStorage;

/// <summary>
/// Artifact-store settings specific to the S3/object backend. File-system
/// artifact roots are configured elsewhere (<see cref="ArtifactStoreOptions"/>);
/// <see cref="Prefix"/> only applies when artifacts go to an <see cref="IObjectStore"/>.
/// </summary>
public sealed class S3ArtifactStoreOptions
{
    /// <summary>
    /// Key prefix for artifacts; empty stores artifacts at the bucket root.
    /// Leading/trailing slashes are normalized away.
    /// </summary>
    public string Prefix { get; set; } = "artifacts";

    /// <summary>How long presigned GET/PUT download and upload links for artifacts stay valid.</summary>
    public TimeSpan PresignTtl { get; set; } = TimeSpan.FromMinutes(15);
}
