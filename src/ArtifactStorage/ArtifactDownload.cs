namespace BrinoRex.WelroTor.Engine.ArtifactStorage;

/// <summary>How a job obtains its archive, as decided by the active artifact store.</summary>
public abstract record ArtifactDownload
{
    /// <summary>
    /// Private so only the nested records can derive from it, which keeps the three download kinds
    /// below a closed set no outside type can extend.
    /// </summary>
    private ArtifactDownload() { }

    /// <summary>A file already on the local filesystem — pass through.</summary>
    public sealed record LocalPath(string Path) : ArtifactDownload;

    /// <summary>A presigned URL — download directly.</summary>
    public sealed record RemoteUrl(string Url) : ArtifactDownload;

    /// <summary>
    /// A stream to read — proxied. <c>OpenAsync</c> may be called more than once if a
    /// caller needs a fresh stream.
    /// </summary>
    public sealed record StreamContent(
        Func<CancellationToken, Task<Stream>> OpenAsync,
        string ContentType) : ArtifactDownload;
}
