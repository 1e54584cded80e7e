/*
 * Sends a deployment event as a plain-text email over SMTP. SendAsync parses the channel's JSON
 * config, builds the message, and opens an SmtpClient on the configured host and port. It adds
 * credentials only when a non-empty secret is passed in. ParseConfig throws
 * InvalidOperationException when a required field is invalid, but falls back to defaults for bad
 * optional fields. Those exceptions, and any from building or sending the message, leave SendAsync
 * unhandled.
 */
using System.Text.Json;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.Notifications;

/// <summary>
/// SMTP settings parsed from a channel's plaintext <see cref="NotificationChannel.ConfigJson"/>:
/// <c>host</c>, optional <c>port</c> (default 25), optional <c>useSsl</c>, a <c>from</c> address,
/// a non-empty <c>to</c> recipient list, and an optional <c>username</c> used for SMTP auth
/// together with the channel's encrypted secret as the password.
/// </summary>
public sealed record EmailChannelConfig(
    string Host,
    int Port,
    bool UseSsl,
    string From,
    IReadOnlyList<string> To,
    string? Username);

/// <summary>
/// Delivers lifecycle events as a plain email over SMTP, using
/// <see cref="System.Net.Mail"/> (no third-party package). <see cref="ParseConfig"/> and
/// <see cref="BuildMessage"/> are testable without network access.
/// </summary>
public sealed class EmailNotificationSender : INotificationSender
{
    /// <summary>
    /// Used whenever "port" is absent, not a JSON number, not an Int32, or outside 1 to 65535.
    /// </summary>
    private const int DefaultSmtpPort = 25;

    public NotificationChannelKind Kind => NotificationChannelKind.Email;

    public async Task<NotificationSendResult> SendAsync(
        NotificationChannel channel, DeploymentEvent evt, string? secret, CancellationToken ct)
    {
        EmailChannelConfig config = ParseConfig(channel.ConfigJson);
        // Both the message and the client are disposed when the method returns, which is after the
        // awaited send completes.
        using var message = BuildMessage(config, evt);
        using var smtp = new System.Net.Mail.SmtpClient(config.Host, config.Port)
        {
            EnableSsl = config.UseSsl,
        };

        if (!string.IsNullOrEmpty(secret))
        {
            // With no username, or a blank one, the From address doubles as the login name.
            string userName = string.IsNullOrWhiteSpace(config.Username) ? config.From : config.Username;
            smtp.Credentials = new System.Net.NetworkCredential(userName, secret);
        }

        await smtp.SendMailAsync(message, ct);
        // SendMailAsync gives back no identifier, so ReceiptId stays null. DeliveredCount is the
        // number of configured recipients, not a count of confirmed deliveries.
        return new NotificationSendResult(
            ReceiptId: null,
            DeliveredCount: config.To.Count,
            Audience: string.Join(", ", config.To),
            IdempotentReplay: false,
            Detail: "SMTP accepted the message.");
    }

    /// <summary>Parse and validate the JSON-stored SMTP config.</summary>
    /// <exception cref="InvalidOperationException">
    /// Thrown when the config is missing, not valid JSON, or missing/empty
    /// <c>host</c>, <c>to</c>, or <c>from</c>.
    /// </exception>
    public static EmailChannelConfig ParseConfig(string configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
        {
            throw new InvalidOperationException("Email config is required.");
        }

        JsonDocument document;
        try
        {
            // JsonException is turned into InvalidOperationException so callers see one exception
            // type for every config problem.
            document = JsonDocument.Parse(configJson);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("Email config is not valid JSON.");
        }

        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException("Email config must be a JSON object.");
            }

            // A missing host and a non-string host both give null here and throw the same message
            // as a blank one; for example, "host": 25 is rejected.
            string host = GetOptionalString(root, "host")
                ?? throw new InvalidOperationException("Email config requires a non-empty 'host'.");
            if (string.IsNullOrWhiteSpace(host))
            {
                throw new InvalidOperationException("Email config requires a non-empty 'host'.");
            }

            string from = GetOptionalString(root, "from")
                ?? throw new InvalidOperationException("Email config requires a non-empty 'from' address.");
            if (string.IsNullOrWhiteSpace(from))
            {
                throw new InvalidOperationException("Email config requires a non-empty 'from' address.");
            }

            var recipients = new List<string>();
            // A "to" that is absent or not an array counts as zero recipients. Inside the array,
            // non-string or blank entries are dropped silently, the rest are trimmed, and
            // duplicates are kept.
            if (root.TryGetProperty("to", out JsonElement toElement) && toElement.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in toElement.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                    {
                        recipients.Add(item.GetString()!.Trim());
                    }
                }
            }

            if (recipients.Count == 0)
            {
                throw new InvalidOperationException("Email config requires at least one recipient in 'to'.");
            }

            // Example: 587 gives 587, "587" as a string gives 25, and 0 or 70000 gives 25.
            int port = root.TryGetProperty("port", out JsonElement portElement)
                && portElement.ValueKind == JsonValueKind.Number
                && portElement.TryGetInt32(out int parsedPort)
                && parsedPort is > 0 and <= 65535
                    ? parsedPort
                    : DefaultSmtpPort;

            // Only the JSON literal true enables SSL; "true" as a string, a number or an absent
            // property all give false.
            bool useSsl = root.TryGetProperty("useSsl", out JsonElement sslElement)
                && sslElement.ValueKind is JsonValueKind.True or JsonValueKind.False
                && sslElement.GetBoolean();

            // Host and From are trimmed, but Username is passed through untrimmed and may be
            // whitespace, which SendAsync treats as absent.
            return new EmailChannelConfig(
                Host: host.Trim(),
                Port: port,
                UseSsl: useSsl,
                From: from.Trim(),
                To: recipients,
                Username: GetOptionalString(root, "username"));
        }
    }

    /// <summary>
    /// Build the <see cref="System.Net.Mail.MailMessage"/> for an event: recipients from the
    /// config, a human-readable subject line, a plain-text body (not HTML).
    /// </summary>
    public static System.Net.Mail.MailMessage BuildMessage(EmailChannelConfig config, DeploymentEvent evt)
    {
        var message = new System.Net.Mail.MailMessage
        {
            From = new System.Net.Mail.MailAddress(config.From),
            Subject = $"[WelroTor] {evt.Kind}: execution {evt.ExecutionId.ToString("N")[..8]}",
            Body =
                $"Deployment event: {evt.Kind}\n" +
                $"Execution: {evt.ExecutionId}\n" +
                $"Pipeline: {evt.PipelineId}\n" +
                $"Triggered by: {evt.TriggeredBy}\n" +
                $"Note: {(string.IsNullOrWhiteSpace(evt.Note) ? "-" : evt.Note)}\n" +
                $"Occurred at (UTC): {evt.OccurredAt.UtcDateTime:yyyy-MM-dd HH:mm:ss}\n",
            IsBodyHtml = false,
        };

        foreach (string recipient in config.To)
        {
            message.To.Add(recipient);
        }

        return message;
    }

    /// <summary>
    /// Returns the raw string without trimming, and returns null for a missing property or any
    /// non-string value.
    /// </summary>
    private static string? GetOptionalString(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
}
