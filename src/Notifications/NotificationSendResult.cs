using System.Net.Http.Json;
using System.Text.Json;

namespace BrinoRex.WelroTor.Engine.Notifications;

/// <summary>
///   Outcome of a single dispatch attempt by a notification channel.
/// </summary>
public sealed record NotificationSendResult(
  string? ReceiptId = null,
  int?   DeliveredCount = null,
  string? Audience = null,
  bool  IdempotentReplay = false,
  string? Detail = null);
