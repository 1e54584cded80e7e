using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.Notifications;

/// <summary>
/// Versendet eine Server-Benachrichtigung über einen Kanal-Typ <see cref="Kind"/>.
/// </summary>
public interface INotificationSender
{
    /// <summary>Kanal-Typ. Wird genutzt, um den passenden Sender aufzulösen.</summary>
    NotificationChannelKind Kind { get; }

    /// <summary>
    /// Versendet <paramref name="evt"/> an <paramref name="channel"/>.
    /// </summary>
    Task<NotificationSendResult> SendAsync(NotificationChannel channel, DeploymentEvent evt, string? secret, CancellationToken ct);
}
