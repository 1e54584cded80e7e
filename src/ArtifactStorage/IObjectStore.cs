using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.WelroTor.Engine.ArtifactStorage;

/// <summary>
/// Minimal key/value object store abstraction backing artifact storage.
/// <para>
/// Implementations are deliberately dumb — no WelroTor concepts, no
/// JSON, just bytes under string keys — so backends can be swapped without
/// touching the artifact logic.
/// All keys use forward slashes (<c>"artifacts/abc/run.log"</c> shape).
/// </para>
/// Storage backend for engine-run artifacts (<see cref="IArtifactStore"/>).
/// Artefakte werden ausschließlich über Backend-Schlüssel adressiert — kein absoluter Pfad.
/// </summary>
public interface IObjectStore
{
    // Signing

    /// <summary>
    /// True when <see cref="PresignGet"/> works (signing configured).
    /// Backend kann presigned URLs ausstellen.
    /// </summary>
    bool SupportsPresign { get; }

    // Daten

    /// <summary>Uploads <paramref name="content"/> to <paramref name="key"/>, replacing any existing object.</summary>
    Task PutAsync(string key, Stream content, CancellationToken ct);

    /// <summary>
    /// Lists objects whose key starts with <paramref name="keyPrefix"/> (keys relative to bucket root).
    /// The result is every entry under the given prefix. An empty prefix therefore selects the
    /// whole store.
    /// </summary>
    Task<IReadOnlyList<ObjectEntry>> ListAsync(string keyPrefix, CancellationToken ct);

    /// <summary>True when an object exists at <paramref name="key"/>.</summary>
    Task<bool> ExistsAsync(string key, CancellationToken ct);

    /// <summary>
    /// Opens a stream over an object's content; null if it doesn't exist.
    /// Keys are backend keys as written by PutAsync, never absolute file paths. A local path passed
    /// here does not address a local file.
    /// </summary>
    Task<Stream?> OpenReadAsync(string key, CancellationToken ct);

    /// <summary>
    /// Presigned GET URL for an object.
    /// This is the read counterpart to PresignPut. The same SupportsPresign condition applies
    /// before calling it.
    /// </summary>
    /// <exception cref="InvalidOperationException">Presign isn't configured (<see cref="SupportsPresign"/> is false).</exception>
    string PresignGet(string key, TimeSpan ttl);

    /// <summary>
    /// Presigned PUT URL for an object. Backends without presigning leave the
    /// default throwing implementation.
    /// Erzeugt eine presigned PUT-URL für den gegebenen Backend-Schlüssel.
    /// Ist <see cref="SupportsPresign"/> <c>false</c>, wirft <see cref="PresignPut"/> eine <see cref="NotSupportedException"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">Presign isn't configured (<see cref="SupportsPresign"/> is false).</exception>
    string PresignPut(string key, TimeSpan ttl) => throw new InvalidOperationException(
        "Presigned uploads are not supported by this object store.");

    /// <summary>Deletes an object; idempotent (no-op when missing).</summary>
    Task DeleteAsync(string key, CancellationToken ct);

    /// <summary>
    /// Deletes every object whose key starts with <paramref name="keyPrefix"/>.
    /// Removes every object whose key starts with the prefix. A prefix that is too short deletes
    /// other executions' artifacts as well.
    /// </summary>
    Task DeleteByPrefixAsync(string keyPrefix, CancellationToken ct);
}

/// <summary>An object in a store — key plus metadata, no content.</summary>
/// <remarks>
/// <paramref name="Key"/> is relative to the bucket root (e.g.
/// <c>"artifacts/abc/build.pkg.zip"</c>); <paramref name="Size"/> is the content
/// length in bytes; <paramref name="LastModified"/> is the object's last-modified
/// timestamp.
/// </remarks>
public sealed record ObjectEntry(
    string Key,
    long Size,
    DateTimeOffset LastModified);
