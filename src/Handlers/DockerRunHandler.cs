namespace BrinoRex.WelroTor.Engine.Handlers;

using System.Text.Json;
using BrinoRex.WelroTor.Application;

/// <summary>
/// Handler <c>docker.run</c> — runs a throwaway container (one-shot migration / build / tool container)
/// on the server host via the docker CLI.
/// </summary>
/// <remarks>
/// <para>
/// Deliberately minimal: it shells out to the <c>docker</c> CLI already installed on the host, with no
/// dependency on a Docker .NET client library.
/// </para>
/// <para>
/// No <c>-d</c> — the container runs attached while its live output is streamed back into the step log.
/// </para>
/// <para><b>Config (HandlerConfigJson):</b></para>
/// <code>
/// {
///   "image":        "postgres:16",            // REQUIRED — the container image
///   "command":      "psql $DATABASE_URL < a.sql", // optional — command to run inside the container
///   "args":         ["--a", "b"],             // optional — extra args appended after the image and command
///   "env":          { "X_KEY": "value" },     // optional — env vars passed with -e
///   "volumes":      ["/host:/container"],     // optional — -v bind mounts
///   "workdir":      "/app",                    // optional — -w working directory inside the container
///   "network":      "host",                    // optional — --network
///   "pull":         false,                    // optional, default false — pull before run
///   "removeAfter":  true,                     // optional, default true — pass --rm
///   "name":         "deploy-migrate",          // optional — --name
///   "timeoutSeconds": 600,                      // optional per-call ceiling, default 600
///   "shell":        "/bin/bash -c"              // optional shell override passed to the host wrapper
/// }
/// </code>
/// </remarks>
public sealed class DockerRunHandler : IDeploymentHandler
{
    /// <summary>
    /// Lets camelCase keys such as "removeAfter" bind to the PascalCase record properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly DockerShellDelegate _runShell;

    public DockerRunHandler()
        : this(ShellCommandRunner.RunAsync)
    {
    }

    /// <summary>
    /// Lets the shell runner be substituted so command rendering can run without a host docker.
    /// </summary>
    internal DockerRunHandler(DockerShellDelegate runShell)
    {
        _runShell = runShell;
    }

    public string Type => "docker.run";

    public async Task ExecuteAsync(HandlerExecutionContext context, CancellationToken ct)
    {
        Config config = Parse(context.Step.HandlerConfigJson);

        if (string.IsNullOrWhiteSpace(config.Image))
        {
            throw new InvalidOperationException($"{Type} handler requires an 'image'.");
        }

        string command = BuildCommand(config);

        context.StepExecution.Log ??= string.Empty;
        // Env values can carry credentials, so the logged command shows only their keys.
        context.StepExecution.Log += $"[{Type}] {BuildCommand(config with { Env = config.Env?.ToDictionary(e => e.Key, _ => "***") })}\n";

        // The working directory is null, and the timeout defaults to 600 seconds when not set.
        await _runShell(
            command,
            config.Shell,
            null,
            config.TimeoutSeconds ?? 600,
            Type,
            chunk => context.StepExecution.Log += chunk,
            ct);
    }

    /// <summary>
    /// Render a <c>docker run</c> command line from the handler config. Every value except the command is
    /// single-quoted (with embedded single quotes escaped) so paths and free text containing spaces survive
    /// the host wrapper's quoting rules unchanged.
    /// </summary>
    internal static string BuildCommand(Config config)
    {
        var parts = new List<string> { "docker", "run" };

        // A missing value counts as true, so --rm is passed unless "removeAfter" is explicitly
        // false.
        if (config.RemoveAfter != false)
        {
            parts.Add("--rm");
        }

        // Only an explicit true pulls; null and false both leave image resolution to docker's
        // default.
        if (config.Pull == true)
        {
            parts.Add("--pull");
            parts.Add("always");
        }

        if (config.Env is not null)
        {
            foreach ((string key, string value) in config.Env)
            {
                parts.Add("-e");
                // Key and value form one quoted token, e.g. X_KEY and "a b" become 'X_KEY=a b'.
                parts.Add(SingleQuote($"{key}={value}"));
            }
        }

        if (config.Volumes is not null)
        {
            foreach (string volume in config.Volumes)
            {
                parts.Add("-v");
                parts.Add(SingleQuote(volume));
            }
        }

        if (!string.IsNullOrWhiteSpace(config.Workdir))
        {
            parts.Add("-w");
            parts.Add(SingleQuote(config.Workdir));
        }

        if (!string.IsNullOrWhiteSpace(config.Network))
        {
            parts.Add("--network");
            parts.Add(SingleQuote(config.Network));
        }

        if (!string.IsNullOrWhiteSpace(config.Name))
        {
            parts.Add("--name");
            parts.Add(SingleQuote(config.Name));
        }

        // The image comes after every option because docker run treats everything after the image
        // as the container command and its arguments.
        parts.Add(SingleQuote(config.Image!));

        if (!string.IsNullOrWhiteSpace(config.Command))
        {
            // Added unquoted after trimming, so the host shell splits it into separate words, e.g.
            // "psql -f a.sql" becomes three arguments.
            parts.Add(config.Command.Trim());
        }

        if (config.Args is not null)
        {
            foreach (string arg in config.Args)
            {
                // Each arg stays a single word even when it contains spaces.
                parts.Add(SingleQuote(arg));
            }
        }

        return string.Join(' ', parts);
    }

    private static Config Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            // Empty config binds to all-null values, which then fail the required image check.
            return new Config(null, null, null, null, null, null, null, null, null, null, null, null);
        }

        try
        {
            // Deserialize returns null for the JSON literal null, which is reported as an empty
            // config.
            return JsonSerializer.Deserialize<Config>(json, JsonOptions)
                   ?? throw new InvalidOperationException("docker.run handler config is empty.");
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("Invalid JSON config for docker.run: " + ex.Message, ex);
        }
    }

    private static string SingleQuote(string value)
    {
        // POSIX shell escape: 'foo' with embedded single quote -> 'fo'\''o'
        var builder = new System.Text.StringBuilder(value.Length + 2);
        builder.Append('\'');
        builder.Append(value.Replace("'", "'\\''"));
        builder.Append('\'');
        return builder.ToString();
    }

    internal sealed record Config(
        string? Image,
        string? Command,
        IReadOnlyList<string>? Args,
        IReadOnlyDictionary<string, string>? Env,
        IReadOnlyList<string>? Volumes,
        string? Workdir,
        string? Network,
        bool? Pull,
        bool? RemoveAfter,
        string? Name,
        int? TimeoutSeconds,
        string? Shell);
}
