/*
 * Plain mutable entity classes for publishers, roles, users and their role links, notification
 * channels, service monitors and store accounts, apps and releases, with no behaviour of their
 * own. Rows refer to one another through Guid fields: UserRole links a user to a role, StoreApp a
 * store account and optionally a project, StoreRelease a store app. Non-nullable string properties
 * start empty rather than null. NotificationChannel and StoreAccount keep their secrets only as
 * cipher-text.
 */
namespace BrinoRex.WelroTor.Domain;

public class Publisher
{
    public Guid Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string? MiFtpHost { get; set; }
    public string? MiFtpUser { get; set; }
    public string? MiFtpPass { get; set; }
    public bool WebappCvs2TestWebsiteSwitch { get; set; }
    public bool WebappDataTestWebsite2MiSwitch { get; set; }
    public bool WebsiteTestWebsite2MiSwitch { get; set; }
    public bool WebsiteMi2WwwSwitch { get; set; }
    public bool IsImportance { get; set; }
    /// <summary>
    /// GroupId is an int, unlike the Guid references elsewhere here.
    /// </summary>
    public int GroupId { get; set; }
    public int GroupLevel { get; set; }
    public bool IsActive { get; set; }
    public string? Description { get; set; }
}

public class Role
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
}

public class User
{
    public Guid Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    /// <summary>A PBKDF2 hash with its salt and iteration count; the password itself is never kept.</summary>
    public string PasswordHash { get; set; } = string.Empty;
}

public class UserRole
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid RoleId { get; set; }
    /// <summary>
    /// Records when the link was made; nothing here removes or expires it.
    /// </summary>
    public DateTimeOffset AssignedAt { get; set; }
}

/// <summary>
/// A project's notification target. ConfigJson is plaintext; the secret (an SMTP password, say) is
/// kept only as cipher-text.
/// </summary>
public class NotificationChannel
{
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public string Name { get; set; } = string.Empty;
    public NotificationChannelKind Kind { get; set; }
    /// <summary>Comma-separated DeploymentEventKind names the channel subscribes to.</summary>
    public string Events { get; set; } = string.Empty;
    public string ConfigJson { get; set; } = string.Empty;
    /// <summary>
    /// The notification secret kept as cipher-text; ConfigJson above stays plaintext.
    /// </summary>
    public string? SecretCipher { get; set; }
    public bool IsEnabled { get; set; }
}

public class ServiceMonitor
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public string ProbesJson { get; set; } = string.Empty;
    /// <summary>
    /// LastStatus is not nullable, so a monitor never checked holds the enum's default while
    /// LastCheckedAt stays null.
    /// </summary>
    public ServiceMonitorStatus LastStatus { get; set; }
    public DateTimeOffset? LastCheckedAt { get; set; }
    public string? LastSummary { get; set; }
    public string? LastDetails { get; set; }
    public int? LastLatencyMs { get; set; }
    public long? LastUptimeSeconds { get; set; }
}

/// <summary>A store account; its credentials JSON is kept only as cipher-text.</summary>
public class StoreAccount
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public StorePlatform Platform { get; set; }
    /// <summary>
    /// IStoreCredentialsProvider.GetAsync returns these credentials decrypted, or null for an
    /// unknown account.
    /// </summary>
    public string? CredentialsCipher { get; set; }
}

public class StoreApp
{
    public Guid Id { get; set; }
    public Guid StoreAccountId { get; set; }
    /// <summary>
    /// Null when the app is not tied to a project.
    /// </summary>
    public Guid? ProjectId { get; set; }
    /// <summary>
    /// Looked up together with StoreAccountId by IStoreAppRepository.GetByExternalAppIdAsync.
    /// </summary>
    public string ExternalAppId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

public class StoreRelease
{
    public Guid Id { get; set; }
    public Guid StoreAppId { get; set; }
    public string? ExternalReleaseId { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// A string here, while ExternalReleaseCheckpoint carries the build number as an int?.
    /// </summary>
    public string? BuildNumber { get; set; }
    public StoreReleaseState State { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
}
