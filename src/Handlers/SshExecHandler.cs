/*
 * Runs one deployment step's shell command or bash script on a remote host over SSH, using
 * settings read from the step's JSON config. ExecuteAsync parses the config through ParseConfig
 * and validates it, then appends header lines to context.StepExecution.Log. It turns any script
 * into a single remote command line, builds key or password authentication, connects, runs the
 * command under a timeout, and throws when the exit status is nonzero. The step log is shared
 * state appended at every stage, including on failure, and the client is always disconnected and
 * disposed in the final block.
 */
using BrinoRex.WelroTor.Application;
using Renci.SshNet;
using System;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.WelroTor.Engine.Handlers;

/// <summary>
/// Handler to execute SSH commands on remote servers.
/// Expects config JSON like:
/// {
///   "host": "192.168.1.100",
///   "port": 22,
///   "user": "deploy",
///   "keyFile": "C:\\Users\\deploy\\.ssh\\id_rsa",
///   "command": "systemctl restart nginx",
///   "timeoutSeconds": 30
/// }
/// </summary>
public class SshExecHandler : IDeploymentHandler
{
    /// <summary>
    /// Case-insensitive matching lets lowercase JSON keys such as "host" or "timeoutSeconds" bind
    /// to the record's PascalCase parameters.
    /// </summary>
    private static readonly JsonSerializerOptions _options = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Handler type name; the same string prefixes every error message and log line this handler
    /// writes.
    /// </summary>
    public string Type => "ssh.exec";

    public async Task ExecuteAsync(HandlerExecutionContext context, CancellationToken ct)
    {
        // ParseConfig returns null for blank input, and deserializing the literal JSON null also
        // yields null, so the next check covers both.
        var config = ParseConfig(context.Step.HandlerConfigJson);

        if (config is null)
        {
            throw new InvalidOperationException(
                "ssh.exec handler requires 'host', 'user', and 'command' in config JSON.");
        }

        // Host and User are declared non-nullable, but JSON that omits them still leaves them
        // null, which IsNullOrWhiteSpace catches.
        if (string.IsNullOrWhiteSpace(config.Host))
        {
            throw new InvalidOperationException("ssh.exec handler: 'host' cannot be empty.");
        }

        if (string.IsNullOrWhiteSpace(config.User))
        {
            throw new InvalidOperationException("ssh.exec handler: 'user' cannot be empty.");
        }

        // Either explicit command, inline script, or script file
        var command = config.Command?.Trim();
        // Precedence is command, then scriptPath, then scriptInline; for example, with both
        // command and scriptPath set, the script path is only ignored.
        var hasCommand = !string.IsNullOrWhiteSpace(command);
        var scriptInline = config.ScriptInline;
        var scriptPath = config.ScriptPath?.Trim();
        // Lowercasing lets "Bash" pass the later shell check; the preference is only consulted
        // when a script, not a command, is run.
        var shellPref = config.Shell?.Trim().ToLowerInvariant();

        var hasScriptInline = !string.IsNullOrWhiteSpace(scriptInline);
        var hasScriptPath = !string.IsNullOrWhiteSpace(scriptPath);

        if (!hasCommand && !hasScriptInline && !hasScriptPath)
        {
            throw new InvalidOperationException(
                "ssh.exec handler: either 'command' or 'scriptInline' or 'scriptPath' must be provided.");
        }

        // When both are given, the key file wins and the password is never used (see the branch
        // order below).
        if (string.IsNullOrWhiteSpace(config.KeyFile) && string.IsNullOrWhiteSpace(config.Password))
        {
            throw new InvalidOperationException(
                "ssh.exec handler: either 'keyFile' or 'password' must be provided.");
        }

        var host = config.Host.Trim();
        var user = config.User.Trim();
        // Defaults are port 22 and 30 seconds; the same timeout governs both the connection and
        // the command run.
        var port = config.Port ?? 22;
        var timeoutSeconds = config.TimeoutSeconds ?? 30;

        // Log may start null; after coalescing, a newline separates this run from any earlier
        // text.
        context.StepExecution.Log ??= string.Empty;
        if (!string.IsNullOrEmpty(context.StepExecution.Log))
        {
            context.StepExecution.Log += "\n";
        }
        context.StepExecution.Log += $"[ssh.exec] Starting SSH command execution at {DateTimeOffset.UtcNow:u}\n";
        context.StepExecution.Log += $"[ssh.exec] Host: {host}:{port}\n";
        context.StepExecution.Log += $"[ssh.exec] User: {user}\n";
        if (hasCommand)
        {
            context.StepExecution.Log += $"[ssh.exec] Command: {command}\n";
        }
        else if (hasScriptPath)
        {
            context.StepExecution.Log += $"[ssh.exec] Script path: {scriptPath}\n";
        }
        else
        {
            // Only the length of an inline script is logged, not its body.
            context.StepExecution.Log += $"[ssh.exec] Script inline: (length {scriptInline!.Length})\n";
        }
        context.StepExecution.Log += $"[ssh.exec] Timeout: {timeoutSeconds} seconds\n";

        ConnectionInfo? connectionInfo = null;
        SshClient? client = null;

        try
        {
            // Resolve remote command string for execution
            var remoteCommand = command;

            // If explicit command not provided, construct from script (inline or file)
            if (string.IsNullOrWhiteSpace(remoteCommand))
            {
                string scriptContent;
                if (hasScriptPath)
                {
                    // Resolve path relative to current working directory
                    var fullPath = System.IO.Path.IsPathRooted(scriptPath!) ? scriptPath! : System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), scriptPath!));
                    if (!System.IO.File.Exists(fullPath))
                    {
                        throw new System.IO.FileNotFoundException($"Script file not found: {fullPath}");
                    }

                    scriptContent = await System.IO.File.ReadAllTextAsync(fullPath, ct).ConfigureAwait(false);
                }
                else
                {
                    scriptContent = scriptInline!;
                }

                // This check follows the file read, so a missing script file reports
                // FileNotFoundException before any shell error.
                if (shellPref is not (null or "" or "bash"))
                {
                    // Only bash scripts are supported
                    throw new InvalidOperationException("ssh.exec handler: currently only 'bash' shell is supported for scripts.");
                }

                // Encode the script content to base64 to avoid heredoc issues
                var scriptBytes = Encoding.UTF8.GetBytes(scriptContent);
                // Base64 output uses only letters, digits, '+', '/' and '=', so it can sit inside
                // single quotes in echo without escaping.
                var scriptBase64 = Convert.ToBase64String(scriptBytes);

                // Write the decoded script to a temp file and invoke bash with that file.
                // Use a shell token that stays on a single line so SSH.NET/bash handle it reliably.
                remoteCommand = $"bash -lc \"tmp=\\$(mktemp /tmp/welrotor-sshexec-XXXXXX.sh) && echo '{scriptBase64}' | base64 --decode > \\\"\\$tmp\\\" && bash \\\"\\$tmp\\\"; rc=\\$?; rm -f \\\"\\$tmp\\\"; exit \\$rc\"";
            }

            // Build authentication methods
            if (!string.IsNullOrWhiteSpace(config.KeyFile))
            {
                // Resolve key file path
                var keyFilePath = System.IO.Path.GetFullPath(config.KeyFile.Trim());
                if (!System.IO.File.Exists(keyFilePath))
                {
                    throw new System.IO.FileNotFoundException($"SSH key file not found: {keyFilePath}");
                }

                context.StepExecution.Log += $"[ssh.exec] Using key file authentication: {keyFilePath}\n";

                try
                {
                    var privateKeyFile = new PrivateKeyFile(keyFilePath);
                    var keyAuthMethod = new PrivateKeyAuthenticationMethod(user, privateKeyFile);
                    connectionInfo = new ConnectionInfo(host, port, user, keyAuthMethod);
                }
                catch (Exception ex)
                {
                    // Any load error is wrapped; the passphrase hint is given because
                    // PrivateKeyFile is constructed without one.
                    throw new InvalidOperationException($"Failed to load SSH key file. The key file may require a passphrase. Error: {ex.Message}", ex);
                }
            }
            else if (!string.IsNullOrWhiteSpace(config.Password))
            {
                context.StepExecution.Log += "[ssh.exec] Using password authentication\n";

                var passwordAuthMethod = new PasswordAuthenticationMethod(user, config.Password);
                connectionInfo = new ConnectionInfo(host, port, user, passwordAuthMethod);
            }

            // The validation above guarantees one branch assigned connectionInfo, so this only
            // restates that invariant.
            if (connectionInfo is null)
            {
                throw new InvalidOperationException("Failed to create SSH connection info.");
            }

            connectionInfo.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

            // Connect and execute
            client = new SshClient(connectionInfo);

            context.StepExecution.Log += $"[ssh.exec] Connecting to {host}:{port}...\n";

            // Connect is synchronous and runs on the thread pool; the token only stops the task
            // from starting, not a connect already in progress.
            await Task.Run(() => client.Connect(), ct).ConfigureAwait(false);

            if (!client.IsConnected)
            {
                throw new InvalidOperationException("Failed to connect to SSH server.");
            }

            context.StepExecution.Log += "[ssh.exec] Connected successfully\n";

            // Execute the command
            context.StepExecution.Log += "[ssh.exec] Executing command...\n";

            SshCommand? sshCommand = null;
            try
            {
                // CommandTimeout bounds the remote run; as with Connect, cancellation cannot
                // interrupt Execute once it has begun.
                sshCommand = await Task.Run(() =>
                {
                    var cmd = client.CreateCommand(remoteCommand!);
                    cmd.CommandTimeout = TimeSpan.FromSeconds(timeoutSeconds);
                    cmd.Execute();
                    return cmd;
                }, ct).ConfigureAwait(false);

                // Result and Error may be null; defaulting to empty keeps the logging checks and
                // the error message simple.
                var output = sshCommand.Result ?? "";
                var errorOutput = sshCommand.Error ?? "";
                var exitStatus = sshCommand.ExitStatus;

                context.StepExecution.Log += $"[ssh.exec] Command completed with exit status: {exitStatus}\n";

                if (!string.IsNullOrEmpty(output))
                {
                    context.StepExecution.Log += $"[ssh.exec] Output:\n{output}\n";
                }

                if (!string.IsNullOrEmpty(errorOutput))
                {
                    context.StepExecution.Log += $"[ssh.exec] Error output:\n{errorOutput}\n";
                }

                if (exitStatus != 0)
                {
                    // For example, exit status 1 with stderr "permission denied" yields "Command
                    // failed with exit status 1.\nError: permission denied".
                    var errorMessage = $"Command failed with exit status {exitStatus}.";
                    if (!string.IsNullOrEmpty(errorOutput))
                    {
                        errorMessage += $"\nError: {errorOutput}";
                    }

                    throw new InvalidOperationException(errorMessage);
                }

                context.StepExecution.Log += $"[ssh.exec] Command execution completed successfully at {DateTimeOffset.UtcNow:u}\n";
            }
            finally
            {
                // The command is disposed even when the nonzero-status exception above is thrown.
                sshCommand?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Every failure inside the try, including script, key and connection errors, is
            // logged, then rethrown unchanged so the caller still sees the step fail; only one
            // level of inner exception is recorded.
            context.StepExecution.Log += $"[ssh.exec] ERROR: {ex.Message}\n";
            if (ex.InnerException is not null)
            {
                context.StepExecution.Log += $"[ssh.exec] Inner Exception: {ex.InnerException.Message}\n";
            }
            throw;
        }
        finally
        {
            // client is still null when failure happens before it is created, for example with a
            // missing script or key file, so no "Disconnected" line is logged then.
            if (client is not null)
            {
                if (client.IsConnected)
                {
                    client.Disconnect();
                }
                client.Dispose();
                context.StepExecution.Log += "[ssh.exec] Disconnected from SSH server\n";
            }
        }
    }

    /// <summary>
    /// Returns null for blank input and wraps malformed JSON in InvalidOperationException that
    /// keeps the parser's message and inner exception.
    /// </summary>
    private SshExecConfig? ParseConfig(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<SshExecConfig>(json, _options);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"Invalid JSON config for ssh.exec handler: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Positional record; System.Text.Json binds JSON properties to constructor parameters by name,
    /// and any property missing from the JSON gets null.
    /// </summary>
    private sealed record SshExecConfig(
        string Host,
        string User,
        string? KeyFile,
        string? Password,
        string? Command,
        string? ScriptInline,
        string? ScriptPath,
        string? Shell,
        int? Port,
        int? TimeoutSeconds);
}
