using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.ArtifactStorage;

/// <summary>
/// Storage backend for engine-run artifacts (<see cref="IArtifactStore"/>).
/// Artefakte werden ausschließlich über Backend-Schlüssel adressiert — kein absoluter Pfad.
/// </summary>
public interface IObjectStore
{
    // Daten

    Task PutAsync(string key, Stream content, CancellationToken ct);

    /// <summary>
    /// Keys are backend keys as written by PutAsync, never absolute file paths. A local path passed
    /// here does not address a local file.
    /// </summary>
    Task<Stream> OpenReadAsync(string key, CancellationToken ct);

    /// <summary>
    /// The result is every entry under the given prefix. An empty prefix therefore selects the
    /// whole store.
    /// </summary>
    Task<IReadOnlyList<ObjectEntry>> ListAsync(string prefix, CancellationToken ct);

    /// <summary>
    /// Removes every object whose key starts with the prefix. A prefix that is too short deletes
    /// other executions' artifacts as well.
    /// </summary>
    Task DeleteByPrefixAsync(string prefix, CancellationToken ct);

    // Signing

    /// <summary>
    /// Erzeugt eine presigned PUT-URL für den gegebenen Backend-Schlüssel.
    /// Ist <see cref="SupportsPresign"/> <c>false</c>, wirft <see cref="PresignPut"/> eine <see cref="NotSupportedException"/>.
    /// </summary>
    string PresignPut(string key, TimeSpan ttl);

    /// <summary>
    /// This is the read counterpart to PresignPut. The same SupportsPresign condition applies
    /// before calling it.
    /// </summary>
    string PresignGet(string key, TimeSpan ttl);

    /// <summary>Backend kann presigned URLs ausstellen.</summary>
    bool SupportsPresign { get; }
}
