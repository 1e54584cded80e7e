namespace BrinoRex.WelroTor.Engine.Tests;

/// <summary>The servers tests/servers/start runs on 127.0.0.1, and where their files are.</summary>
internal static class TestServers
{
    public const string Host = "127.0.0.1";
    public const string Root = "/var/tmp/welrotor-test-servers";
    /// <summary>The system user of sshd and the FTP user.</summary>
    public const string User = "welrotor";
    public const string Password = "Welrotor-Test-1";
    public const int SmtpPort = 2525;
    public const string SmtpUser = "mailer";
    public const string SmtpPassword = "Mailer-Secret-1";
    public const string S3Url = "http://127.0.0.1:5555";

    /// <summary>The private key sshd accepts for <see cref="User"/>.</summary>
    public static string KeyFile => Path.Combine(Root, "id_rsa");

    /// <summary>The folder the FTP server serves as "/".</summary>
    public static string FtpRoot => Path.Combine(Root, "ftp");

    /// <summary>Where the SMTP server writes each message it accepts.</summary>
    public static string MailDirectory => Path.Combine(Root, "mail");
}
