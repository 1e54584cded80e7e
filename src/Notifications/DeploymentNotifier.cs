/*
 * Routes one deployment event to the enabled channels of its project, taking the project id from
 * the event or, when that is null, from the event's pipeline. For each channel, the code checks
 * the channel's comma-separated event list and pairs the channel with the first registered sender
 * of the same kind. It then decrypts the stored secret if there is one and sends. Decryption
 * failures, send failures and successful sends each become a JSON receipt written through the
 * channel repository. A failure writing a receipt is only logged.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.Notifications;

/// <summary>
/// Deliver a deployment lifecycle event to every enabled <see cref="NotificationChannel"/>
/// subscribed to it. Channels are resolved by walking the event's project; the secret decrypted
/// from <see cref="NotificationChannel.SecretCipher"/> is handed to the matching sender
/// implementation, alongside the channel's non-secret <see cref="NotificationChannel.ConfigJson"/>.
/// </summary>
/// <remarks>
/// Delivery is best-effort: a failing channel is logged and skipped, never thrown back at the
/// caller, so a misconfigured webhook cannot fail the run that produced the event.
/// </remarks>
public sealed class DeploymentNotifier : IDeploymentNotifier
{
    /// <summary>
    /// Web defaults write camelCase names, which matches the anonymous receipt's member names, and
    /// still write properties whose value is null.
    /// </summary>
    private static readonly JsonSerializerOptions ReceiptJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly INotificationChannelRepository _channels;
    private readonly IPipelineRepository _pipelines;
    /// <summary>
    /// Copied into a list once at construction so every event scans the same senders; if two
    /// senders share a Kind, the first in registration order wins because lookup uses
    /// FirstOrDefault.
    /// </summary>
    private readonly IReadOnlyList<INotificationSender> _senders;
    private readonly ISecretCipher _cipher;
    private readonly ILogger<DeploymentNotifier> _logger;

    public DeploymentNotifier(
        INotificationChannelRepository channels,
        IPipelineRepository pipelines,
        IEnumerable<INotificationSender> senders,
        ISecretCipher cipher,
        ILogger<DeploymentNotifier> logger)
    {
        _channels = channels;
        _pipelines = pipelines;
        _senders = senders.ToList();
        _cipher = cipher;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task NotifyAsync(DeploymentEvent deploymentEvent, CancellationToken ct = default)
    {
        Guid? projectId = deploymentEvent.ProjectId;
        if (projectId is null)
        {
            // Events without a project id are resolved to their project through the pipeline.
            Pipeline? pipeline = await _pipelines.GetByIdAsync(deploymentEvent.PipelineId, ct);
            // An unknown pipeline ends the whole call with a warning, and no receipt is written
            // because no channel has been found to attach it to.
            if (pipeline is null)
            {
                _logger.LogWarning(
                    "Cannot send notification for {ExecutionId}: pipeline {PipelineId} was not found.",
                    deploymentEvent.ExecutionId, deploymentEvent.PipelineId);
                return;
            }

            projectId = pipeline.ProjectId;
        }

        // An empty result means nothing is sent and no receipts are recorded.
        IReadOnlyList<NotificationChannel> channels = await _channels.GetEnabledByProjectAsync(projectId.Value, ct);
        foreach (NotificationChannel channel in channels)
        {
            // A channel whose Events text is empty or whitespace matches no kind and never
            // receives anything.
            if (!SubscribesTo(channel.Events, deploymentEvent.Kind))
            {
                continue;
            }

            INotificationSender? sender = _senders.FirstOrDefault(s => s.Kind == channel.Kind);
            // A missing sender is only logged; unlike decryption and send failures, it leaves no
            // receipt on the channel.
            if (sender is null)
            {
                _logger.LogWarning(
                    "No notification sender registered for kind {ChannelKind}; skipping channel {ChannelName}.",
                    channel.Kind, channel.Name);
                continue;
            }

            // Channels without a stored secret reach the sender with null.
            string? secret = null;
            if (!string.IsNullOrEmpty(channel.SecretCipher))
            {
                try
                {
                    secret = _cipher.Unprotect(channel.SecretCipher);
                }
                catch (Exception ex)
                {
                    // The receipt gets a fixed message instead of the exception text; the
                    // exception itself goes only to the log.
                    DateTimeOffset decryptionAttemptedAt = DateTimeOffset.UtcNow;
                    await RecordReceiptBestEffortAsync(
                        channel, decryptionAttemptedAt, success: false, result: null,
                        error: "The stored channel secret could not be decrypted.", ct);
                    _logger.LogWarning(
                        ex,
                        "Failed to decrypt the secret of notification channel {ChannelName}; skipping it.",
                        channel.Name);
                    continue;
                }
            }

            // Captured before the send, so the receipt time marks the start of the attempt rather
            // than its end.
            DateTimeOffset deliveryAttemptedAt = DateTimeOffset.UtcNow;
            NotificationSendResult? result = null;
            Exception? failure = null;
            try
            {
                result = await sender.SendAsync(channel, deploymentEvent, secret, ct);
            }
            catch (Exception ex)
            {
                // Any exception type is held here, including cancellation, and then recorded as a
                // failed receipt with its Message as the error text.
                failure = ex;
            }

            if (failure is not null)
            {
                await RecordReceiptBestEffortAsync(
                    channel, deliveryAttemptedAt, success: false, result: null, error: failure.Message, ct);
                _logger.LogWarning(
                    failure,
                    "Failed to send {EventKind} notification via channel {ChannelName} ({ChannelKind}).",
                    deploymentEvent.Kind, channel.Name, channel.Kind);
                continue;
            }

            // Success receipts carry the sender's result fields and a null error.
            await RecordReceiptBestEffortAsync(
                channel, deliveryAttemptedAt, success: true, result, error: null, ct);
        }
    }

    /// <summary>
    /// SerializeReceipt runs inside the try as an argument, so serialization errors and repository
    /// errors alike are logged and swallowed, and the loop goes on to the next channel.
    /// </summary>
    private async Task RecordReceiptBestEffortAsync(
        NotificationChannel channel,
        DateTimeOffset attemptedAt,
        bool success,
        NotificationSendResult? result,
        string? error,
        CancellationToken ct)
    {
        try
        {
            await _channels.RecordDeliveryAsync(
                channel.Id,
                attemptedAt,
                success,
                SerializeReceipt(attemptedAt, success, result, error),
                ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to persist the delivery receipt for notification channel {ChannelName}.",
                channel.Name);
        }
    }

    /// <summary>
    /// A failed send yields success false with receiptId, deliveredCount, audience and detail
    /// written as null, while idempotentReplay is written as false rather than null when there is
    /// no result.
    /// </summary>
    internal static string SerializeReceipt(
        DateTimeOffset attemptedAt, bool success, NotificationSendResult? result, string? error) =>
        JsonSerializer.Serialize(new
        {
            attemptedAt,
            success,
            receiptId = result?.ReceiptId,
            deliveredCount = result?.DeliveredCount,
            audience = result?.Audience,
            idempotentReplay = result?.IdempotentReplay ?? false,
            detail = result?.Detail,
            error,
        }, ReceiptJsonOptions);

    /// <summary>
    /// Whether a channel's comma-separated <paramref name="events"/> allow-list contains the
    /// given event kind (case-insensitive). Empty lists match nothing.
    /// </summary>
    internal static bool SubscribesTo(string events, DeploymentEventKind kind)
    {
        if (string.IsNullOrWhiteSpace(events))
        {
            return false;
        }

        string kindName = kind.ToString();
        // Entries are trimmed and blanks dropped before comparing with the enum name. For a kind
        // named Failed, " started , FAILED ," splits into "started" and "FAILED", and the second
        // matches ignoring case.
        foreach (string entry in events.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (string.Equals(entry, kindName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
