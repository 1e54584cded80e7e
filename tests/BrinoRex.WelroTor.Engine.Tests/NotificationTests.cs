/*
 * Drives whole runs on a started test engine and checks two outputs: the delivery receipts that
 * the in-memory channel repository records for each channel, and the .eml files written by the
 * local SMTP test server. Each test creates a pipeline and adds email channels built by
 * EmailChannel. The SMTP password is protected with the engine's own ISecretCipher. The test then
 * runs the pipeline and polls with ReceiptsAsync before reading mail. MailsTo finds a channel's
 * mail through a random recipient address and undoes quoted-printable encoding, so plain text can
 * be searched.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Domain.Entities;
using BrinoRex.WelroTor.Engine.Persistence;
using static BrinoRex.WelroTor.Engine.Tests.TestEngine;

namespace BrinoRex.WelroTor.Engine.Tests;

/// <summary>
/// Lifecycle events of runs delivered by the registered notifier to email channels, through the
/// local SMTP server; every delivery leaves a receipt on its channel.
/// </summary>
public class NotificationTests
{
    [Fact]
    public async Task Email_channel_gets_one_authenticated_mail_per_subscribed_run_event_and_other_channels_none()
    {
        await using var engine = await StartAsync();
        // While the marker file exists, the shell step's `test -f` succeeds. Deleting it later
        // makes the same pipeline fail on its second run.
        var marker = Path.Combine(TempDirectory(), "succeed");
        File.WriteAllText(marker, "");
        var pipeline = await engine.CreatePipelineAsync(null, Step("local.shell", new { command = $"test -f {marker}" }));
        var cipher = engine.Get<ISecretCipher>();
        var unsubscribedRecipient = NewRecipient();
        // This channel listens only to Waiting and Skipped, so neither the Succeeded nor the
        // Failed event of these runs should reach it.
        var unsubscribed = EmailChannel(pipeline.ProjectId, unsubscribedRecipient, "Waiting,Skipped", cipher.Protect(TestServers.SmtpPassword));
        var recipient = NewRecipient();
        var channel = EmailChannel(pipeline.ProjectId, recipient, "Succeeded,Failed", cipher.Protect(TestServers.SmtpPassword));
        await engine.Add<INotificationChannelRepository, NotificationChannel>(unsubscribed);
        await engine.Add<INotificationChannelRepository, NotificationChannel>(channel);

        var succeeded = await engine.RunAsync(pipeline.Id);
        // Waiting for the first receipt before the second run means the later count of 2 can only
        // be reached by the failed run's event.
        await ReceiptsAsync(engine, channel.Id, 1);
        File.Delete(marker);
        var failed = await engine.RunAsync(pipeline.Id);
        var receipts = await ReceiptsAsync(engine, channel.Id, 2);

        Assert.Equal(DeploymentStatus.Succeeded, succeeded.Status);
        Assert.Equal(DeploymentStatus.Failed, failed.Status);
        Assert.All(receipts, receipt => Assert.True(receipt.Success, receipt.ReceiptJson));
        var mails = MailsTo(recipient);
        Assert.Equal(2, mails.Count);
        foreach (var (execution, kind) in new[] { (succeeded, "Succeeded"), (failed, "Failed") })
        {
            // The subject carries the first eight hex digits of the execution id in "N" form,
            // which has no hyphens. There must be exactly one such mail per run.
            var mail = Assert.Single(mails, mail => mail.Contains($"Subject: [WelroTor] {kind}: execution {execution.Id.ToString("N")[..8]}"));
            // The mail file must begin with this header, which shows the message was sent after
            // logging in as the configured SMTP user.
            Assert.StartsWith($"X-Authenticated-User: {TestServers.SmtpUser}\r\n", mail);
            Assert.Contains($"Execution: {execution.Id}", mail);
            Assert.Contains($"Pipeline: {pipeline.Id}", mail);
            Assert.Contains("Triggered by: test", mail);
        }
        Assert.Empty(MailsTo(unsubscribedRecipient));
        // Having no receipt at all shows that the unsubscribed channel was filtered out before any
        // delivery was attempted.
        Assert.Empty(await ((InMemoryNotificationChannelRepository)engine.Get<INotificationChannelRepository>()).GetReceiptsAsync(unsubscribed.Id));
    }

    [Fact]
    public async Task Undecryptable_secret_and_unreachable_server_leave_failed_receipts_while_the_run_ends_and_later_channels_still_get_mail()
    {
        await using var engine = await StartAsync();
        var pipeline = await engine.CreatePipelineAsync(null, Step("mock", new { text = "deployed" }));
        var cipher = engine.Get<ISecretCipher>();
        // This value is not output of the cipher, so decrypting the stored secret fails for this
        // channel.
        var undecryptable = EmailChannel(pipeline.ProjectId, NewRecipient(), "Succeeded", "not-a-cipher-text");
        // A port with no listener makes sending fail for this channel, even though its secret
        // decrypts.
        var unreachable = EmailChannel(pipeline.ProjectId, NewRecipient(), "Succeeded", cipher.Protect(TestServers.SmtpPassword), TestServers.FreePort());
        var recipient = NewRecipient();
        var working = EmailChannel(pipeline.ProjectId, recipient, "Succeeded", cipher.Protect(TestServers.SmtpPassword));
        foreach (var channel in new[] { undecryptable, unreachable, working })
            await engine.Add<INotificationChannelRepository, NotificationChannel>(channel);

        var execution = await engine.RunAsync(pipeline.Id);
        // The test waits on the working channel first; it is added last, so its mail shows that
        // the earlier failures did not stop delivery.
        var delivered = Assert.Single(await ReceiptsAsync(engine, working.Id, 1));

        Assert.Equal(DeploymentStatus.Succeeded, execution.Status);
        Assert.True(delivered.Success);
        Assert.Single(MailsTo(recipient));
        var decryptionFailure = Assert.Single(await ReceiptsAsync(engine, undecryptable.Id, 1));
        Assert.False(decryptionFailure.Success);
        Assert.Equal("The stored channel secret could not be decrypted.", Error(decryptionFailure));
        var sendFailure = Assert.Single(await ReceiptsAsync(engine, unreachable.Id, 1));
        Assert.False(sendFailure.Success);
        // Only the presence of an error is checked here, not its text.
        Assert.False(string.IsNullOrEmpty(Error(sendFailure)));
    }

    /// <summary>
    /// A fresh random address per channel lets MailsTo tell this test's mails apart from others in
    /// the same mail directory.
    /// </summary>
    private static string NewRecipient() => $"{Guid.NewGuid():N}@example.test";

    private static NotificationChannel EmailChannel(Guid projectId, string recipient, string events, string secretCipher, int port = TestServers.SmtpPort)
        => new()
        {
            Id = Guid.NewGuid(), ProjectId = projectId, Name = "Mail " + recipient, Kind = NotificationChannelKind.Email, Events = events,
            ConfigJson = JsonSerializer.Serialize(new
            {
                host = TestServers.Host, port, from = "welrotor@example.test", to = new[] { recipient }, username = TestServers.SmtpUser,
            }),
            SecretCipher = secretCipher, IsEnabled = true,
        };

    /// <summary>Waits until the channel has at least <paramref name="count"/> receipts, since events are sent after the run's status is stored.</summary>
    private static async Task<IReadOnlyList<NotificationDeliveryReceipt>> ReceiptsAsync(TestEngine engine, Guid channelId, int count)
    {
        // The cast gives access to GetReceiptsAsync, which the repository interface is not used
        // for here.
        var channels = (InMemoryNotificationChannelRepository)engine.Get<INotificationChannelRepository>();
        // The repository is polled every 100 ms for up to 60 s. The method returns as soon as the
        // count is reached, so it may return more receipts than asked for.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            var receipts = await channels.GetReceiptsAsync(channelId);
            if (receipts.Count >= count) return receipts;
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Channel {channelId} has {receipts.Count} of {count} receipts.");
            await Task.Delay(100);
        }
    }

    /// <summary>The mails the SMTP server accepted for <paramref name="recipient"/>, their quoted-printable text decoded.</summary>
    private static List<string> MailsTo(string recipient)
        => Directory.GetFiles(TestServers.MailDirectory, "*.eml").Select(File.ReadAllText).Where(mail => mail.Contains(recipient))
            .Select(mail => Regex.Replace(mail.Replace("=\r\n", ""), "=([0-9A-F]{2})", code => ((char)Convert.ToByte(code.Groups[1].Value, 16)).ToString()))
            .ToList();

    /// <summary>
    /// Reads the "error" string from the receipt's JSON; the receipt must contain that property.
    /// </summary>
    private static string? Error(NotificationDeliveryReceipt receipt)
        => JsonDocument.Parse(receipt.ReceiptJson).RootElement.GetProperty("error").GetString();
}
