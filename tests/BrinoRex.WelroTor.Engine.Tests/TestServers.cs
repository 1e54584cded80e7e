using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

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

    /// <summary>A port on 127.0.0.1 that nothing listens on at the moment of the call.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs a command through bash, in <paramref name="directory"/> when given, and returns its trimmed output; a non-zero exit throws.</summary>
    public static string Shell(string command, string? directory = null)
    {
        var startInfo = new ProcessStartInfo("bash", ["-c", command])
        {
            WorkingDirectory = directory ?? string.Empty, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"'{command}' exited with {process.ExitCode}: {error}");
        return output.Result.Trim();
    }
}
