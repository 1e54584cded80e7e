/*
 * Implements the "ftp.upload" deployment step, which sends a local file or directory tree to an
 * FTP server through FtpWebRequest. ExecuteAsync validates and normalizes the JSON config, logs
 * the settings, and then routes a file to UploadFileAsync or a directory to UploadDirectoryAsync.
 * UploadDirectoryAsync recurses and calls UploadFileAsync for each file. Before each upload,
 * EnsureDirectoryExistsAsync walks the remote path level by level and creates the folders the
 * server reports as missing. Every request uses its own connection, and progress and errors go to
 * the step execution log before failures are rethrown.
 */
using System;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.Handlers;

/// <summary>
/// Handler that uploads files or directories to an FTP server.
/// Supports both file and directory uploads with automatic directory creation on the remote server.
/// </summary>
public class FtpUploadHandler : IDeploymentHandler
{
    /// <summary>
    /// Shared case-insensitive options, so config keys bind regardless of letter case.
    /// </summary>
    private static readonly JsonSerializerOptions _options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Constructor-bound, so omitted keys arrive as null; Port and Passive are nullable so
    /// ExecuteAsync can fill in their defaults.
    /// </summary>
    private sealed record FtpUploadConfig(
        string Host,
        string User,
        string Password,
        string Source,
        string Destination,
        int? Port,
        bool? Passive);

    public string Type => "ftp.upload";

    public async Task ExecuteAsync(HandlerExecutionContext context, CancellationToken ct)
    {
        var cfg = ParseConfig(context.Step.HandlerConfigJson);
        if (cfg == null)
        {
            throw new InvalidOperationException(
                "ftp.upload handler requires 'host', 'user', 'password', 'source', and 'destination' in config JSON.");
        }

        if (string.IsNullOrWhiteSpace(cfg.Host))
        {
            throw new InvalidOperationException("ftp.upload handler: 'host' cannot be empty.");
        }

        if (string.IsNullOrWhiteSpace(cfg.Source))
        {
            throw new InvalidOperationException("ftp.upload handler: 'source' cannot be empty.");
        }

        if (string.IsNullOrWhiteSpace(cfg.Destination))
        {
            throw new InvalidOperationException("ftp.upload handler: 'destination' cannot be empty.");
        }

        var host = cfg.Host.Trim();
        // User and password are not validated: a missing user falls back to anonymous login with
        // an empty password.
        var user = cfg.User ?? "anonymous";
        var password = cfg.Password ?? "";
        var source = Path.GetFullPath(cfg.Source.Trim());
        // Remote paths use forward slashes and are made rooted below, so "site\www" becomes
        // "/site/www"; UploadFileAsync relies on that leading slash when it looks for the last
        // '/'.
        var destination = cfg.Destination.Trim().Replace('\\', '/');
        // Defaults are port 21 and passive mode.
        var port = cfg.Port ?? 21;
        var passive = cfg.Passive ?? true;

        // Ensure destination path is absolute (starts with /)
        if (!destination.StartsWith("/"))
        {
            destination = "/" + destination;
        }

        context.StepExecution.Log ??= string.Empty;
        if (!string.IsNullOrEmpty(context.StepExecution.Log))
        {
            context.StepExecution.Log += "\n";
        }
        context.StepExecution.Log += $"[ftp.upload] Starting FTP upload at {System.DateTimeOffset.UtcNow:u}\n";
        context.StepExecution.Log += $"[ftp.upload] Host: {host}:{port}\n";
        // Only the user name is logged; the password is not written anywhere.
        context.StepExecution.Log += $"[ftp.upload] User: {user}\n";
        context.StepExecution.Log += $"[ftp.upload] Source: {source}\n";
        context.StepExecution.Log += $"[ftp.upload] Destination: {destination}\n";
        context.StepExecution.Log += $"[ftp.upload] Passive Mode: {passive}\n";

        try
        {
            // Verify source exists
            if (!File.Exists(source) && !Directory.Exists(source))
            {
                // Thrown inside the try so the catch below logs it before it propagates.
                throw new FileNotFoundException($"Source path does not exist: {source}");
            }

            // Create FTP URI
            var ftpUri = new Uri($"ftp://{host}:{port}");
            var credential = new NetworkCredential(user, password);

            if (File.Exists(source))
            {
                // Single file upload
                await UploadFileAsync(source, destination, ftpUri, credential, passive, context, ct);
            }
            else if (Directory.Exists(source))
            {
                // Directory upload
                await UploadDirectoryAsync(source, destination, ftpUri, credential, passive, context, ct);
            }

            context.StepExecution.Log += $"[ftp.upload] Upload completed successfully at {System.DateTimeOffset.UtcNow:u}\n";
        }
        catch (Exception ex)
        {
            // After its message and any inner message are logged, the original exception is
            // rethrown with its type preserved.
            context.StepExecution.Log += $"[ftp.upload] ERROR: {ex.Message}\n";
            if (ex.InnerException != null)
            {
                context.StepExecution.Log += $"[ftp.upload] Inner Exception: {ex.InnerException.Message}\n";
            }
            throw;
        }
    }

    /// <summary>
    /// Uploads a single file to the FTP server.
    /// </summary>
    private async Task UploadFileAsync(
        string localFile,
        string remotePath,
        Uri ftpBaseUri,
        NetworkCredential credential,
        bool passive,
        HandlerExecutionContext context,
        CancellationToken ct)
    {
        var fileName = Path.GetFileName(localFile);
        // A destination ending in "/" is a folder that receives the file under its local name
        // ("/www/" with index.html gives "/www/index.html"); otherwise the destination is the full
        // remote file name, which allows renaming.
        var remoteFile = remotePath.EndsWith("/") ? remotePath + fileName : remotePath;
        // Everything before the last slash is the folder: "/www/index.html" gives "/www", while
        // "/index.html" gives an empty string, which EnsureDirectoryExistsAsync treats as the
        // root.
        var remoteDir = remoteFile.Substring(0, remoteFile.LastIndexOf('/'));

        // Ensure remote directory exists
        await EnsureDirectoryExistsAsync(remoteDir, ftpBaseUri, credential, passive, context, ct);

        var ftpUri = new Uri(ftpBaseUri, remoteFile);
        context.StepExecution.Log += $"[ftp.upload] Uploading file: {localFile} -> {ftpUri}\n";

        var fileInfo = new FileInfo(localFile);
        context.StepExecution.Log += $"[ftp.upload] File size: {fileInfo.Length} bytes\n";

        var request = (FtpWebRequest)WebRequest.Create(ftpUri);
        request.Credentials = credential;
        request.Method = WebRequestMethods.Ftp.UploadFile;
        // Binary mode sends the bytes unchanged, and disabling keep-alive closes the control
        // connection once this request ends.
        request.UseBinary = true;
        request.UsePassive = passive;
        request.KeepAlive = false;

        using (var fileStream = File.OpenRead(localFile))
        {
            // Declares the upload size from the opened stream.
            request.ContentLength = fileStream.Length;

            using (var requestStream = await request.GetRequestStreamAsync())
            {
                // Cancellation is honored while the file content is being streamed.
                await fileStream.CopyToAsync(requestStream, ct);
            }

            // The server replies once the data connection closes, so the request stream is
            // closed before the response is read.
            using (var response = (FtpWebResponse)await request.GetResponseAsync())
            {
                context.StepExecution.Log += $"[ftp.upload] File uploaded: {response.StatusDescription}\n";
                response.Close();
            }
        }
    }

    /// <summary>
    /// Recursively uploads a directory to the FTP server.
    /// </summary>
    private async Task UploadDirectoryAsync(
        string localDir,
        string remoteDir,
        Uri ftpBaseUri,
        NetworkCredential credential,
        bool passive,
        HandlerExecutionContext context,
        CancellationToken ct)
    {
        // Ensure remote directory exists
        await EnsureDirectoryExistsAsync(remoteDir, ftpBaseUri, credential, passive, context, ct);

        // Upload all files in the directory
        var files = Directory.GetFiles(localDir);
        foreach (var file in files)
        {
            var fileName = Path.GetFileName(file);
            // Built without a trailing slash, so UploadFileAsync treats it as the exact remote
            // file name.
            var remoteFile = remoteDir.EndsWith("/") ? remoteDir + fileName : remoteDir + "/" + fileName;
            // Each upload re-runs the directory check for its parent folder, so
            // "/www/css/site.css" costs listing requests for "/www" and "/www/css" before its
            // content is sent.
            await UploadFileAsync(file, remoteFile, ftpBaseUri, credential, passive, context, ct);
        }

        // Recursively upload subdirectories
        var dirs = Directory.GetDirectories(localDir);
        foreach (var dir in dirs)
        {
            var dirName = Path.GetFileName(dir);
            var remoteSubDir = remoteDir.EndsWith("/") ? remoteDir + dirName : remoteDir + "/" + dirName;
            // Recursion depth follows the local tree's nesting.
            await UploadDirectoryAsync(dir, remoteSubDir, ftpBaseUri, credential, passive, context, ct);
        }

        // Logged after subdirectories finish, so nested folders are reported before their parents.
        context.StepExecution.Log += $"[ftp.upload] Directory uploaded: {Path.GetFileName(localDir)}\n";
    }

    /// <summary>
    /// Ensures a directory exists on the FTP server, creating it if necessary.
    /// </summary>
    private async Task EnsureDirectoryExistsAsync(
        string remoteDir,
        Uri ftpBaseUri,
        NetworkCredential credential,
        bool passive,
        HandlerExecutionContext context,
        CancellationToken ct)
    {
        // The root is not probed or created.
        if (string.IsNullOrEmpty(remoteDir) || remoteDir == "/")
        {
            return;
        }

        // Split path and create each level
        var parts = remoteDir.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        var currentPath = "";

        foreach (var part in parts)
        {
            currentPath += "/" + part;
            var dirUri = new Uri(ftpBaseUri, currentPath);

            try
            {
                // Try to list the directory to see if it exists
                var request = (FtpWebRequest)WebRequest.Create(dirUri);
                request.Credentials = credential;
                request.Method = WebRequestMethods.Ftp.ListDirectory;
                request.UsePassive = passive;
                request.KeepAlive = false;

                using (var response = (FtpWebResponse)await request.GetResponseAsync())
                {
                    response.Close();
                }
            }
            catch (WebException ex) when ((ex.Response as FtpWebResponse)?.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
            {
                // Directory doesn't exist, create it
                var createRequest = (FtpWebRequest)WebRequest.Create(dirUri);
                // Only a 550 reply (ActionNotTakenFileUnavailable) to the listing leads here; any
                // other WebException propagates and fails the upload, as does a failing
                // MakeDirectory.
                createRequest.Credentials = credential;
                createRequest.Method = WebRequestMethods.Ftp.MakeDirectory;
                createRequest.UsePassive = passive;
                createRequest.KeepAlive = false;

                using (var response = (FtpWebResponse)await createRequest.GetResponseAsync())
                {
                    context.StepExecution.Log += $"[ftp.upload] Created directory: {currentPath}\n";
                    response.Close();
                }
            }
        }
    }

    private FtpUploadConfig? ParseConfig(string? json)
    {
        // Blank or missing config yields null, which ExecuteAsync reports as missing required
        // settings.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // The JSON literal null also returns null; syntax errors and type mismatches raise
            // JsonException, rewrapped below with the handler name.
            return JsonSerializer.Deserialize<FtpUploadConfig>(json!, _options);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                $"Invalid JSON config for ftp.upload handler: {ex.Message}", ex);
        }
    }
}
