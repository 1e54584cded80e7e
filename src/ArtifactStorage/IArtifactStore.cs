namespace BrinoRex.WelroTor.Engine.ArtifactStorage;

/// <summary>
/// Speichert von der Pipeline produzierte Artefakte (Log-Dateien, Deploy-Packages, …) so,
/// dass sie auch nach Recycle/Crash des Worker-Prozesses herunterladbar bleiben.
/// Die Artefakte werden über ein <see cref="IObjectStore"/> abgelegt, nie über einen lokalen Pfad.
/// </summary>
public interface IArtifactStore
{
    // Speichern

    /// <summary>
    /// Kopiert eine vorhandene Datei als benanntes Artefakt in die Ausführung.
    /// </summary>
    Task<ArtifactInfo> SaveFileAsync(
        Guid executionId, string sourceFile, string name, CancellationToken ct);

    /// <summary>
    /// Kopiert eine vorhandene Datei als benanntes Artefakt einer bestimmten Planungs-Phase
    /// (<paramref name="jobKey"/>) in die Ausführung.
    /// </summary>
    Task<ArtifactInfo> SaveFileAsync(
        Guid executionId, string jobKey, string sourceFile, string name, CancellationToken ct);

    /// <summary>
    /// Schreibt die Inhalte des Streams als benannte Datei der Planungs-Phase; z. B.
    /// Manifest-/Report-Dateien. Gleiche Garantie wie
    /// <see cref="SaveFileAsync(Guid, string, string, string, CancellationToken)"/>.
    /// </summary>
    Task<ArtifactInfo> SaveStreamAsync(
        Guid executionId, string jobKey, string name, Stream content, CancellationToken ct);

    /// <summary>
    /// Artefakt für ein Verzeichnis.
    /// </summary>
    Task<ArtifactInfo> SaveDirectoryAsync(
        Guid executionId, string sourceDirectory, string name, CancellationToken ct);

    /// <summary>
    /// Wie <see cref="SaveDirectoryAsync(Guid, string, string, CancellationToken)"/>, jedoch einer
    /// bestimmten Planungs-Phase (<paramref name="jobKey"/>) zugeordnet.
    /// </summary>
    Task<ArtifactInfo> SaveDirectoryAsync(
        Guid executionId, string jobKey, string sourceDirectory, string name, CancellationToken ct);

    // Zugriff

    IReadOnlyList<ArtifactInfo> List(Guid executionId);

    /// <summary>Alle Artefakte einer bestimmten Planungs-Phase (<paramref name="jobKey"/>).</summary>
    IReadOnlyList<ArtifactInfo> List(Guid executionId, string jobKey);

    /// <summary>
    /// Alle Artefakte einer Ausführung gruppiert nach Planungs-Phase.
    /// </summary>
    IReadOnlyList<JobArtifactInfo> ListAll(Guid executionId);

    /// <summary>
    /// Resolves the artifact by name alone, with no job key. Where the same name exists in several
    /// planning phases, use the jobKey overload so the intended file is chosen.
    /// </summary>
    Task<ArtifactDownload> OpenDownloadAsync(Guid executionId, string name, CancellationToken ct = default);

    /// <summary>
    /// Lädt ein Artefakt gezielt einer Planungs-Phase (<paramref name="jobKey"/>).
    /// </summary>
    Task<ArtifactDownload> OpenDownloadAsync(Guid executionId, string jobKey, string name, CancellationToken ct = default);

    // Cleanup

    /// <summary>
    /// Entfernt Artefakte, die vor <paramref name="cutoffUtc"/> aufgezeichnet wurden,
    /// und gibt die Anzahl der Löschungen zurück.
    /// </summary>
    int CleanupOlderThan(
        DateTimeOffset cutoffUtc,
        IReadOnlySet<Guid>? referencedExecutionIds = null);

    /// <summary>Ausführungs-IDs mit mindestens einem aufgezeichneten Artefakt nach dem UTC-Stichtag.</summary>
    IReadOnlyList<Guid> ListRecentExecutionIds(DateTimeOffset cutoffUtc);

    // Presigned PUT (Remote-Runner-Direct-Upload)

    /// <summary>
    /// <c>true</c>, wenn das Backend presigned PUT-URLs ausstellen kann; andernfalls wirft
    /// <see cref="PresignUpload"/> eine <see cref="NotSupportedException"/>.
    /// </summary>
    bool SupportsPresignedUpload { get; }

    /// <summary>
    /// Erstellt eine presigned PUT-URL, über die ein Remote-Runner ein Artefakt direkt
    /// ins Backend hochlädt.
    /// </summary>
    PresignedUpload PresignUpload(Guid executionId, string jobKey, string name);
}
