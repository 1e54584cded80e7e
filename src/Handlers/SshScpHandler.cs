/*
 * Runs one deployment step that copies a file or folder between the local machine and an SSH
 * server over SCP, driven by a JSON config. ExecuteAsync parses and validates the config, applies
 * defaults, builds a connection from a key file or a password, and connects with a fixed number of
 * attempts. It then hands the connected client to the upload or download path. Both paths run the
 * blocking SSH.NET transfers on the thread pool and time them to report sizes and speeds.
 * Progress, warnings and errors are appended to the step execution log, and the client is
 * disconnected and disposed whether the transfer succeeds or throws.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using Renci.SshNet;

namespace BrinoRex.WelroTor.Engine.Handlers;

/// <summary>
/// Deployment step handler that executes SCP (Secure Copy Protocol) file transfers over SSH.
///
/// Handler type: "ssh.scp"
///
/// Config JSON options:
/// {
///   "host": "server.example.com",       // required: SSH server hostname or IP address
///   "port": 22,                          // optional: SSH port (default: 22)
///   "user": "username",                  // required: SSH username
///   "keyFile": "path/to/private.key",    // optional: path to SSH private key file
///   "keyPassphrase": "passphrase",       // optional: passphrase for encrypted key files
///   "password": "password",              // optional: password authentication (keyFile takes precedence when both are set)
///   "operation": "upload",               // required: "upload" or "download"
///   "source": "local/path/file.txt",     // required: source file/directory path
///   "destination": "/remote/path/",      // required: destination file/directory path
///   "recursive": false,                  // optional: upload/download directories recursively (default: false)
///   "preservePermissions": false,        // optional: logged only, not applied to the transfer (default: false)
///   "timeoutSeconds": 300,               // optional: connection timeout in seconds (default: 300)
///   "retryCount": 1,                     // optional: number of connection attempts (default: 1)
///   "retryDelaySeconds": 2               // optional: delay between connection attempts in seconds (default: 2)
/// }
/// </summary>
public class SshScpHandler : IDeploymentHandler
{
    public string Type => "ssh.scp";

    /// <summary>
    /// Shared across calls; case-insensitive matching lets "Host", "host" and "HOST" all bind to
    /// the same record field.
    /// </summary>
    private static readonly JsonSerializerOptions _options = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Every field is nullable, so absent keys arrive as null and ExecuteAsync applies the
    /// defaults. Port is kept as a raw JsonElement so that both 22 and "22" deserialize. The other
    /// fields are typed, so a wrong JSON type such as "recursive": "yes" fails in ParseConfig.
    /// </summary>
    private sealed record SshScpConfig(
        string? Host,
        string? User,
        string? KeyFile,
        string? KeyPassphrase,
        string? Password,
        JsonElement? Port,
        string? Operation,
        string? Source,
        string? Destination,
        bool? Recursive,
        bool? PreservePermissions,
        int? TimeoutSeconds,
        int? RetryCount,
        int? RetryDelaySeconds);

    /// <summary>
    /// Validation runs in full before anything touches the network or the log, so a bad config
    /// throws without writing a log line. Fields are checked in the order host, user, operation,
    /// source, destination, then credentials, and only the first failure is reported.
    /// </summary>
    public async Task ExecuteAsync(HandlerExecutionContext context, CancellationToken ct)
    {
        var config = ParseConfig(context.Step.HandlerConfigJson);

        // Reached when the config text is empty, whitespace, or the JSON literal null, all of
        // which ParseConfig returns as null.
        if (config == null)
        {
            throw new InvalidOperationException(
                "ssh.scp handler requires 'host', 'user', 'operation', 'source', and 'destination' in config JSON.");
        }

        // Validate required fields
        if (string.IsNullOrWhiteSpace(config.Host))
        {
            throw new InvalidOperationException("ssh.scp handler: 'host' cannot be empty.");
        }

        if (string.IsNullOrWhiteSpace(config.User))
        {
            throw new InvalidOperationException("ssh.scp handler: 'user' cannot be empty.");
        }

        if (string.IsNullOrWhiteSpace(config.Operation))
        {
            throw new InvalidOperationException("ssh.scp handler: 'operation' cannot be empty.");
        }

        // Matching ignores case, so "Upload" passes, but the value is not trimmed first, so "
        // upload" is rejected here.
        if (config.Operation.ToLowerInvariant() != "upload" && config.Operation.ToLowerInvariant() != "download")
        {
            throw new InvalidOperationException("ssh.scp handler: 'operation' must be 'upload' or 'download'.");
        }

        if (string.IsNullOrWhiteSpace(config.Source))
        {
            throw new InvalidOperationException("ssh.scp handler: 'source' cannot be empty.");
        }

        if (string.IsNullOrWhiteSpace(config.Destination))
        {
            throw new InvalidOperationException("ssh.scp handler: 'destination' cannot be empty.");
        }

        // Determine authentication method
        if (string.IsNullOrWhiteSpace(config.KeyFile) && string.IsNullOrWhiteSpace(config.Password))
        {
            // Only the presence of a credential is checked here. Whether the key file exists and
            // loads is checked later in CreateConnectionInfo, inside the try, so that failure is
            // logged.
            throw new InvalidOperationException(
                "ssh.scp handler: either 'keyFile' or 'password' must be provided.");
        }

        // Host, user, source and destination are trimmed, so padded values still work. Operation
        // keeps only its lower-cased form for the upload comparison further down.
        var host = config.Host.Trim();
        var user = config.User.Trim();
        var operation = config.Operation.ToLowerInvariant();
        var source = config.Source.Trim();
        var destination = config.Destination.Trim();
        // An invalid port throws here, before any log line is written; ResolvePort lists the
        // accepted forms.
        var port = ResolvePort(config.Port);
        // The timeout is set on the shared ConnectionInfo below, so it governs both the SCP client
        // and the separate SSH session used for mkdir during uploads.
        var timeoutSeconds = config.TimeoutSeconds ?? 300;
        // At least one connection attempt is made, whatever retryCount says.
        var retryCount = Math.Max(config.RetryCount ?? 1, 1);
        var retryDelaySeconds = config.RetryDelaySeconds ?? 2;
        var recursive = config.Recursive ?? false;
        var preservePermissions = config.PreservePermissions ?? false;

        // Log connection details (without sensitive information)
        context.StepExecution.Log ??= string.Empty;
        // Adds a separator only when earlier output exists, so this step's block starts on a fresh
        // line without a leading blank line on an empty log.
        if (!string.IsNullOrEmpty(context.StepExecution.Log))
        {
            context.StepExecution.Log += "\n";
        }
        context.StepExecution.Log += $"[ssh.scp] Starting SCP file transfer at {DateTimeOffset.UtcNow:u}\n";
        context.StepExecution.Log += $"[ssh.scp] Host: {host}:{port}\n";
        context.StepExecution.Log += $"[ssh.scp] User: {user}\n";
        context.StepExecution.Log += $"[ssh.scp] Operation: {operation}\n";
        context.StepExecution.Log += $"[ssh.scp] Source: {source}\n";
        context.StepExecution.Log += $"[ssh.scp] Destination: {destination}\n";
        context.StepExecution.Log += $"[ssh.scp] Recursive: {recursive}\n";
        context.StepExecution.Log += $"[ssh.scp] Preserve Permissions: {preservePermissions}\n";
        context.StepExecution.Log += $"[ssh.scp] Timeout: {timeoutSeconds} seconds\n";
        context.StepExecution.Log += $"[ssh.scp] Retry Count: {retryCount}\n";
        context.StepExecution.Log += $"[ssh.scp] Retry Delay: {retryDelaySeconds} seconds\n";

        // Declared outside the try so the finally block can release it. It stays null when every
        // connection attempt fails, because ConnectWithRetryAsync disposes its own failed clients.
        ScpClient? client = null;

        try
        {
            var connectionInfo = CreateConnectionInfo(config, host, port, user, context);
            // CreateConnectionInfo returns null only when neither credential is set, which the
            // earlier check already rules out, so this branch is a guard.
            if (connectionInfo == null)
            {
                throw new InvalidOperationException("Failed to create SSH connection info.");
            }

            // Configure connection timeout
            connectionInfo.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

            // Create and connect SCP client with retry logic
            client = await ConnectWithRetryAsync(host, port, connectionInfo, retryCount, retryDelaySeconds, context, ct);

            context.StepExecution.Log += $"[ssh.scp] Connected successfully\n";

            // Perform operation
            if (operation == "upload")
            {
                // Upload also receives the ConnectionInfo because it opens a second SSH session to
                // create the remote folder; download needs only the SCP client.
                await UploadFilesAsync(client, connectionInfo, source, destination, recursive, preservePermissions, context, ct);
            }
            else
            {
                await DownloadFilesAsync(client, source, destination, recursive, preservePermissions, context, ct);
            }

            context.StepExecution.Log += $"[ssh.scp] File transfer completed successfully at {DateTimeOffset.UtcNow:u}\n";
        }
        catch (Exception ex)
        {
            // Only the top message and the direct inner message are logged; the bare throw below
            // keeps the original exception and stack trace for the caller.
            context.StepExecution.Log += $"[ssh.scp] ERROR: {ex.Message}\n";
            if (ex.InnerException != null)
            {
                context.StepExecution.Log += $"[ssh.scp] Inner Exception: {ex.InnerException.Message}\n";
            }
            throw;
        }
        finally
        {
            if (client != null)
            {
                // The disconnect line is logged only when a client was actually created, so it
                // does not appear after a failed connection.
                if (client.IsConnected)
                {
                    client.Disconnect();
                }
                client.Dispose();
                context.StepExecution.Log += $"[ssh.scp] Disconnected from SSH server\n";
            }
        }
    }

    /// <summary>
    /// Returns 22 for an absent, undefined or null port, and otherwise accepts a positive JSON
    /// number that fits in an int or a positive numeric string. For example, 2222 and "2222" both
    /// give 2222, while 0, -5, 22.5, "abc", "" and true all reach the throw at the end.
    /// </summary>
    private static int ResolvePort(JsonElement? port)
    {
        if (!port.HasValue)
        {
            return 22;
        }

        var element = port.Value;

        if (element.ValueKind == JsonValueKind.Undefined || element.ValueKind == JsonValueKind.Null)
        {
            return 22;
        }

        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var number) && number > 0)
        {
            return number;
        }

        if (element.ValueKind == JsonValueKind.String)
        {
            var text = element.GetString();
            if (!string.IsNullOrWhiteSpace(text) && int.TryParse(text, out var parsed) && parsed > 0)
            {
                return parsed;
            }
        }

        throw new InvalidOperationException("ssh.scp handler: 'port' must be a positive integer (number or numeric string).");
    }

    /// <summary>
    /// Resolves source against the process's current directory, makes sure the remote target folder
    /// exists, then uploads either one file or, only when recursive is true, a whole folder. The
    /// transfer runs inside Task.Run because the SSH.NET upload calls block; the token only stops
    /// the work before it starts.
    /// </summary>
    private async Task UploadFilesAsync(ScpClient client, ConnectionInfo connectionInfo, string source, string destination, bool recursive, bool preservePermissions, HandlerExecutionContext context, CancellationToken ct)
    {
        // Validate source path
        var sourcePath = Path.GetFullPath(source);
        // Checked before any remote work, so a missing local path fails without opening the extra
        // SSH session.
        if (!File.Exists(sourcePath) && !Directory.Exists(sourcePath))
        {
            throw new FileNotFoundException($"Source path not found: {sourcePath}");
        }

        // Ensure remote directory exists before uploading
        await EnsureRemoteDirectoryExistsAsync(connectionInfo, destination, context, ct);

        await Task.Run(() =>
        {
            if (File.Exists(sourcePath))
            {
                var fileInfo = new FileInfo(sourcePath);
                var fileName = fileInfo.Name;
                var fileSize = fileInfo.Length;

                // Determine destination path
                string remotePath;
                // A trailing slash or backslash marks destination as a folder: app.zip sent to
                // "/opt/releases/" becomes "/opt/releases/app.zip", while
                // "/opt/releases/app-v2.zip" is used as the full remote file name.
                if (destination.EndsWith("/") || destination.EndsWith("\\"))
                {
                    remotePath = destination + fileName;
                }
                else
                {
                    remotePath = destination;
                }

                // Upload file
                context.StepExecution.Log += $"[ssh.scp] Uploading file: {fileName} ({FormatFileSize(fileSize)}) -> {remotePath}\n";

                var startTime = DateTimeOffset.UtcNow;
                client.Upload(fileInfo, remotePath);
                var endTime = DateTimeOffset.UtcNow;
                var duration = endTime - startTime;
                // Bytes per second, or 0 when the clock shows no elapsed time, which avoids
                // dividing by zero; a 10485760-byte file in 4 seconds logs 2.5 MB/s.
                var transferSpeed = duration.TotalSeconds > 0 ? fileSize / duration.TotalSeconds : 0;

                context.StepExecution.Log += $"[ssh.scp] File uploaded successfully in {duration.TotalSeconds:F2}s ({FormatFileSize((long)transferSpeed)}/s)\n";
            }
            else if (Directory.Exists(sourcePath))
            {
                // Directory upload
                if (!recursive)
                {
                    throw new InvalidOperationException($"Source is a directory but 'recursive' is false. Set 'recursive' to true to upload directories.");
                }

                var directoryInfo = new DirectoryInfo(sourcePath);
                // Size and count are measured locally before the transfer, only for the log and
                // the speed figure. Both walk the whole tree, and errors while walking just lower
                // the totals.
                var totalSize = CalculateDirectorySize(directoryInfo);
                var fileCount = CountFiles(directoryInfo);

                context.StepExecution.Log += $"[ssh.scp] Uploading directory recursively: {sourcePath} -> {destination}\n";
                context.StepExecution.Log += $"[ssh.scp] Total size: {FormatFileSize(totalSize)}, Files: {fileCount}\n";

                var startTime = DateTimeOffset.UtcNow;
                // Destination is passed unchanged here, with none of the trailing-separator
                // handling used in the single-file case.
                client.Upload(directoryInfo, destination);
                var endTime = DateTimeOffset.UtcNow;
                var duration = endTime - startTime;
                var transferSpeed = duration.TotalSeconds > 0 ? totalSize / duration.TotalSeconds : 0;

                context.StepExecution.Log += $"[ssh.scp] Directory uploaded successfully in {duration.TotalSeconds:F2}s ({FormatFileSize((long)transferSpeed)}/s)\n";
            }
        }, ct);
    }

    /// <summary>
    /// Opens its own SshClient on the same ConnectionInfo, derives the folder to create from
    /// remotePath, and runs mkdir -p there. Any failure, including the connect, is logged as a
    /// warning and swallowed. The upload is therefore still attempted and reports its own error if
    /// the folder is really missing.
    /// </summary>
    private async Task EnsureRemoteDirectoryExistsAsync(ConnectionInfo connectionInfo, string remotePath, HandlerExecutionContext context, CancellationToken ct)
    {
        try
        {
            // Use SshClient to execute mkdir command first
            using var sshClient = new SshClient(connectionInfo);

            if (!sshClient.IsConnected)
            {
                context.StepExecution.Log += $"[ssh.scp] Connecting SSH client to create remote directory...\n";
                await Task.Run(() =>
                {
                    sshClient.Connect();
                }, ct);
            }

            // Determine the directory to create
            var remoteDir = remotePath.TrimEnd('/', '\\');
            // remotePath counts as a file when its last part has an extension and there is no
            // trailing separator. "/srv/app/config.json" creates "/srv/app", and both "/srv/app/"
            // and "/srv/app" create "/srv/app". A folder name with a dot, such as "/srv/app.d", is
            // taken as a file, so only "/srv" is created.
            var isFilePath = !string.IsNullOrEmpty(Path.GetExtension(remoteDir))
                             && !remotePath.EndsWith("/") && !remotePath.EndsWith("\\");
            var dirToCreate = isFilePath
                ? Path.GetDirectoryName(remoteDir)
                : remoteDir;

            // Empty when remotePath is a bare file name such as "app.zip", which has no directory
            // part, so nothing is created.
            if (string.IsNullOrEmpty(dirToCreate))
            {
                return;
            }

            // Normalize path separators
            dirToCreate = dirToCreate.Replace("\\", "/");

            context.StepExecution.Log += $"[ssh.scp] Ensuring remote directory exists: {dirToCreate}\n";

            // Execute mkdir -p command
            var mkdirCommand = $"mkdir -p '{dirToCreate.Replace("'", "'\\''")}'";
            var command = await Task.Run(() =>
            {
                var cmd = sshClient.CreateCommand(mkdirCommand);
                // A fixed 10-second cap, independent of timeoutSeconds, so a hanging mkdir cannot
                // hold the step.
                cmd.CommandTimeout = TimeSpan.FromSeconds(10);
                cmd.Execute();
                return cmd;
            }, ct);

            // mkdir -p exits 0 both when it creates the folder and when the folder already exists;
            // a non-zero status is only logged.
            if (command.ExitStatus == 0)
            {
                context.StepExecution.Log += $"[ssh.scp] Remote directory created or already exists: {dirToCreate}\n";
            }
            else
            {
                context.StepExecution.Log += $"[ssh.scp] Warning: Failed to create remote directory (exit {command.ExitStatus}): {command.Error}\n";
            }
        }
        catch (Exception ex)
        {
            context.StepExecution.Log += $"[ssh.scp] Warning: Failed to ensure remote directory exists: {ex.Message}\n";
            context.StepExecution.Log += $"[ssh.scp] Proceeding with upload anyway...\n";
        }
    }

    /// <summary>
    /// Resolves destination against the current directory and tries a single-file download first.
    /// If that throws and recursive is true, it retries the same source as a folder download into
    /// destPath; otherwise the original exception is rethrown. Because the fallback catches every
    /// exception, with recursive set the error reported is the one from the folder attempt.
    /// </summary>
    private async Task DownloadFilesAsync(ScpClient client, string source, string destination, bool recursive, bool preservePermissions, HandlerExecutionContext context, CancellationToken ct)
    {
        // Determine destination path
        var destPath = Path.GetFullPath(destination);
        // Only the parent folder of the destination is ensured. A missing destination made a
        // folder here would block the file download below; the folder download creates it itself.
        var destDir = Path.GetDirectoryName(destPath);

        // Ensure destination directory exists
        if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
        {
            Directory.CreateDirectory(destDir);
            context.StepExecution.Log += $"[ssh.scp] Created destination directory: {destDir}\n";
        }

        await Task.Run(() =>
        {
            try
            {
                // Try to download as file first; an existing folder receives it under its own name.
                var fileInfo = new FileInfo(Directory.Exists(destPath) ? Path.Combine(destPath, Path.GetFileName(source)) : destPath);
                if (fileInfo.Directory != null && !fileInfo.Directory.Exists)
                {
                    fileInfo.Directory.Create();
                }

                // The log shows destPath even when the file lands inside it: for source
                // "/var/log/app.log" and an existing folder "./logs", the file is written to
                // ./logs/app.log.
                context.StepExecution.Log += $"[ssh.scp] Downloading file: {source} -> {destPath}\n";
                var startTime = DateTimeOffset.UtcNow;
                client.Download(source, fileInfo);
                var endTime = DateTimeOffset.UtcNow;
                var duration = endTime - startTime;
                // Reports a size and speed of 0 when no file is found at the target afterwards.
                var fileSize = fileInfo.Exists ? fileInfo.Length : 0;
                var transferSpeed = duration.TotalSeconds > 0 && fileSize > 0 ? fileSize / duration.TotalSeconds : 0;
                context.StepExecution.Log += $"[ssh.scp] File downloaded successfully ({FormatFileSize(fileSize)}) in {duration.TotalSeconds:F2}s ({FormatFileSize((long)transferSpeed)}/s)\n";
            }
            catch (Exception)
            {
                // If file download fails and recursive is true, try directory
                if (recursive)
                {
                    // On the fallback, destPath is the target folder itself, not its parent, and
                    // it is created up front because the folder download writes into it.
                    var directoryInfo = new DirectoryInfo(destPath);
                    if (!directoryInfo.Exists)
                    {
                        directoryInfo.Create();
                    }

                    context.StepExecution.Log += $"[ssh.scp] Downloading directory recursively: {source} -> {destPath}\n";
                    var startTime = DateTimeOffset.UtcNow;
                    client.Download(source, directoryInfo);
                    var endTime = DateTimeOffset.UtcNow;

                    var duration = endTime - startTime;
                    // Measured on the local folder after the transfer, so any files already in
                    // destPath are counted too, which is why the figure is called an estimate.
                    var estimatedSize = CalculateDirectorySize(directoryInfo);
                    var transferSpeed = duration.TotalSeconds > 0 && estimatedSize > 0 ? estimatedSize / duration.TotalSeconds : 0;
                    context.StepExecution.Log += $"[ssh.scp] Directory downloaded successfully ({FormatFileSize(estimatedSize)}) in {duration.TotalSeconds:F2}s ({FormatFileSize((long)transferSpeed)}/s)\n";
                }
                else
                {
                    throw;
                }
            }
        }, ct);
    }

    /// <summary>
    /// Sums file lengths recursively. The try covers the whole folder, so an error such as denied
    /// access stops counting at that level and keeps what was summed so far; an error in a
    /// subfolder lowers only that subfolder's share.
    /// </summary>
    private static long CalculateDirectorySize(DirectoryInfo directoryInfo)
    {
        long size = 0;
        try
        {
            foreach (var file in directoryInfo.GetFiles())
            {
                size += file.Length;
            }
            foreach (var dir in directoryInfo.GetDirectories())
            {
                size += CalculateDirectorySize(dir);
            }
        }
        catch
        {
            // Ignore errors when calculating size
        }
        return size;
    }

    /// <summary>
    /// Counts the folder's own files first, then each subfolder recursively; an error keeps the
    /// partial count, as in CalculateDirectorySize.
    /// </summary>
    private static int CountFiles(DirectoryInfo directoryInfo)
    {
        int count = 0;
        try
        {
            count += directoryInfo.GetFiles().Length;
            foreach (var dir in directoryInfo.GetDirectories())
            {
                count += CountFiles(dir);
            }
        }
        catch
        {
            // Ignore errors when counting files
        }
        return count;
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB, then prints up to two
    /// decimals: 1536 gives "1.5 KB", 1048576 gives "1 MB", 0 gives "0 B". Values of 1024 TB or
    /// more stay in TB. The decimal separator follows the current culture.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        int order = 0;
        double size = bytes;

        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }

        return $"{size:0.##} {sizes[order]}";
    }

    /// <summary>
    /// The key file wins when both credentials are set. A missing key file throws
    /// FileNotFoundException directly. A load failure, such as a wrong passphrase, is wrapped with
    /// the original as inner exception, which ExecuteAsync also logs.
    /// </summary>
    private ConnectionInfo? CreateConnectionInfo(SshScpConfig config, string host, int port, string user, HandlerExecutionContext context)
    {
        if (!string.IsNullOrWhiteSpace(config.KeyFile))
        {
            // A relative key path resolves against the process's current directory, and the full
            // path is what gets logged.
            var keyFilePath = Path.GetFullPath(config.KeyFile.Trim());

            if (!File.Exists(keyFilePath))
            {
                throw new FileNotFoundException($"SSH key file not found: {keyFilePath}");
            }

            context.StepExecution.Log += $"[ssh.scp] Using key file authentication: {keyFilePath}\n";

            try
            {
                // Create PrivateKeyFile with optional passphrase
                PrivateKeyFile privateKeyFile;
                // A whitespace-only passphrase counts as none, so the key is opened without one.
                if (!string.IsNullOrWhiteSpace(config.KeyPassphrase))
                {
                    context.StepExecution.Log += $"[ssh.scp] Key file requires passphrase\n";
                    privateKeyFile = new PrivateKeyFile(keyFilePath, config.KeyPassphrase);
                }
                else
                {
                    privateKeyFile = new PrivateKeyFile(keyFilePath);
                }

                // Create authentication method with private key
                var authMethod = new PrivateKeyAuthenticationMethod(user, privateKeyFile);

                // Create connection info with private key authentication
                return new ConnectionInfo(host, port, user, authMethod);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to load SSH key file. Error: {ex.Message}", ex);
            }
        }
        else if (!string.IsNullOrWhiteSpace(config.Password))
        {
            context.StepExecution.Log += $"[ssh.scp] Using password authentication\n";

            var authMethod = new PasswordAuthenticationMethod(user, config.Password);
            return new ConnectionInfo(host, port, user, authMethod);
        }

        return null;
    }

    /// <summary>
    /// Makes retryCount attempts, each with a fresh ScpClient, and waits retryDelaySeconds only
    /// between attempts, never after the last. With 3 attempts and a 2-second delay, two waits add
    /// 4 seconds to connect time before the final error. The token goes to Task.Delay, so
    /// cancelling during a wait ends the loop with that cancellation instead of the wrapped error.
    /// </summary>
    private async Task<ScpClient> ConnectWithRetryAsync(
        string host,
        int port,
        ConnectionInfo connectionInfo,
        int retryCount,
        int retryDelaySeconds,
        HandlerExecutionContext context,
        CancellationToken ct)
    {
        Exception? lastException = null;

        for (var attempt = 1; attempt <= retryCount; attempt++)
        {
            ScpClient? client = null;
            try
            {
                context.StepExecution.Log += $"[ssh.scp] Connecting to {host}:{port} (attempt {attempt}/{retryCount})...\n";

                // A new client per attempt, disposed in the catch on failure, so the caller owns
                // only the one returned.
                client = new ScpClient(connectionInfo);

                await Task.Run(() =>
                {
                    client.Connect();
                }, ct);

                if (client.IsConnected)
                {
                    if (attempt > 1)
                    {
                        context.StepExecution.Log += $"[ssh.scp] Connection succeeded on attempt {attempt}\n";
                    }
                    return client;
                }

                client.Dispose();
                throw new InvalidOperationException("Failed to connect to SSH server.");
            }
            catch (Exception ex)
            {
                client?.Dispose();
                lastException = ex;

                // The final failed attempt is not logged here; its error travels in the exception
                // thrown after the loop.
                if (attempt < retryCount)
                {
                    context.StepExecution.Log += $"[ssh.scp] Connection attempt {attempt} failed: {ex.Message}\n";
                    context.StepExecution.Log += $"[ssh.scp] Retrying in {retryDelaySeconds} seconds...\n";
                    await Task.Delay(TimeSpan.FromSeconds(retryDelaySeconds), ct);
                }
            }
        }

        context.StepExecution.Log += $"[ssh.scp] All connection attempts failed\n";

        // The last attempt's error becomes the inner exception, so ExecuteAsync also logs it as
        // the inner message.
        throw new InvalidOperationException(
            $"Failed to connect to SSH server after {retryCount} attempts. Last error: {lastException?.Message}",
            lastException);
    }

    /// <summary>
    /// Returns null for empty or whitespace text and for the JSON literal null. Malformed JSON, or
    /// a field of the wrong type, becomes an InvalidOperationException carrying the parser message.
    /// </summary>
    private SshScpConfig? ParseConfig(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<SshScpConfig>(json, _options);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                $"Invalid JSON config for ssh.scp handler: {ex.Message}", ex);
        }
    }
}
