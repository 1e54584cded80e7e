// Stand-in for the maker's app publish library: the model types the publish handler reads and
// writes, with only the members it uses.
namespace BrinoRex.Publish.Model;

public enum AppPlatform
{
    Android,
    Ios,
    MacCatalyst,
    Windows,
}

public enum PublishDestinationKind
{
    Store,
    Device,
    Simulator,
}

/// <summary>A secret given inline rather than through a file.</summary>
public sealed class SecretValueReference
{
    public string? Value { get; set; }
}

/// <summary>
/// A publish profile as read from its JSON file (camelCase keys):
/// <c>{"app": {...}, "build": {"platforms": {"android": {...}}}, "stores": {...}, "signing": {...}}</c>.
/// </summary>
public sealed class AppPublishProfile
{
    public AppProfile App { get; set; } = new();
    public BuildProfile Build { get; set; } = new();
    public StoresProfile Stores { get; set; } = new();
    public SigningProfile Signing { get; set; } = new();

    /// <summary>The platform's section of build.platforms, or an empty one when the profile has none.</summary>
    public PlatformProfile GetPlatformProfile(AppPlatform platform)
        => Build.Platforms.TryGetValue(AppPlatformParser.ToConfigKey(platform), out var profile) ? profile : new PlatformProfile();
}

public sealed class AppProfile
{
    public string? Project { get; set; }
    public string DefaultConfiguration { get; set; } = "Release";
    /// <summary>The store identifier of the app (package name or bundle id).</summary>
    public string? ApplicationId { get; set; }
    /// <summary>The version the profile gives the app, e.g. "1.2.3".</summary>
    public string? Version { get; set; }
}

public sealed class BuildProfile
{
    public Dictionary<string, PlatformProfile> Platforms { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class PlatformProfile
{
    public string? StoreConfiguration { get; set; }
    public string? DeviceConfiguration { get; set; }
    public string? SimulatorConfiguration { get; set; }
    public Dictionary<string, string> StoreProperties { get; set; } = new();
}

public sealed class StoresProfile
{
    public AppleStoreProfile Apple { get; set; } = new();
    public GooglePlayStoreProfile GooglePlay { get; set; } = new();
    public MicrosoftStoreProfile MicrosoftStore { get; set; } = new();
}

public sealed class AppleStoreProfile
{
    public string? PrivateKeyPath { get; set; }
    public SecretValueReference? PrivateKey { get; set; }
}

public sealed class GooglePlayStoreProfile
{
    public string ServiceAccountJsonPath { get; set; } = string.Empty;
    public SecretValueReference? ServiceAccountJson { get; set; }
}

public sealed class MicrosoftStoreProfile
{
    public string ClientSecretFile { get; set; } = string.Empty;
    public SecretValueReference? ClientSecret { get; set; }
}

public sealed class SigningProfile
{
    public AndroidSigningProfile Android { get; set; } = new();
}

public sealed class AndroidSigningProfile
{
    public string? KeystorePath { get; set; }
    public SecretValueReference? StorePassword { get; set; }
}

/// <summary>One publish run: the repository, profile and target it works on.</summary>
public sealed class AppPublishRequest
{
    public required string RepositoryRoot { get; init; }
    public required string ProjectPath { get; init; }
    public required string ProfilePath { get; init; }
    public required AppPublishProfile Profile { get; init; }
    public AppPlatform Platform { get; init; }
    public PublishDestinationKind Destination { get; init; }
    public string? Configuration { get; init; }
    public string? OutputDirectory { get; init; }
    public int? BuildNumber { get; init; }
    public string? DisplayVersion { get; init; }
    public IReadOnlyList<string> Architectures { get; init; } = [];
    public bool DryRun { get; init; }
}

/// <summary>The version a publish run builds.</summary>
public sealed record AppVersion(string DisplayVersion, int? BuildNumber);

public sealed record AppPublishArtifact(AppPlatform Platform, PublishDestinationKind Destination, string Format, string Path)
{
    public string? RuntimeIdentifier { get; init; }
    public string? Architecture { get; init; }
}

public sealed record AppPublishArtifactSet(
    AppPlatform Platform,
    PublishDestinationKind Destination,
    IReadOnlyList<AppPublishArtifact> Artifacts);
