namespace BrinoRex.WelroTor.Domain.Entities;

/// <summary>One recorded delivery attempt of a notification channel.</summary>
public sealed record NotificationDeliveryReceipt(
    Guid ChannelId,
    DateTimeOffset AttemptedAt,
    bool Success,
    string ReceiptJson);
