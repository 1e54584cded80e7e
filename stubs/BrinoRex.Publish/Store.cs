// Stand-in for the maker's app publish library: the store progress types the publish handler reads.
namespace BrinoRex.Publish.Store;

/// <summary>How far an upload to a store has got; State is "SubmissionCreated" or "Committed".</summary>
public sealed record StoreUploadCheckpoint(
    string Provider,
    string Platform,
    string ApplicationIdentifier,
    string? ExternalReleaseId,
    string? DisplayVersion,
    int? BuildNumber,
    string State);

public sealed record StoreStatusEntry(string Status, string? Detail);

public sealed record StoreStatusReport(IReadOnlyList<StoreStatusEntry> Entries);
