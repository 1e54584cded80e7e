/*
 * Implements the "fs.copy" deployment step, which copies one file or a whole directory tree on the
 * local file system. ExecuteAsync parses the step's JSON config and resolves both paths to
 * absolute form. It checks that the source exists and creates the destination's parent folder. It
 * then copies a single file itself or hands a directory to the recursive CopyDirectory. Progress
 * and every failure are appended as "[fs.copy]" lines to the shared step execution log, and
 * failures are rethrown so the step fails. All work runs synchronously before a completed task is
 * returned.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.Handlers;

/// <summary>
/// Handler that copies files or directories from a source path to a destination path.
/// Useful for copying deployment artifacts, configuration files, or any files between locations.
/// </summary>
public class FsCopyHandler : IDeploymentHandler
{
    /// <summary>
    /// Case-insensitive matching lets keys such as "source" or "Source" bind to the record's
    /// properties; one instance is shared by every call.
    /// </summary>
    private static readonly JsonSerializerOptions _options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Bound through its constructor, so a key missing from the JSON leaves that property null, and
    /// the checks in ExecuteAsync report it. A missing Overwrite means true.
    /// </summary>
    private sealed record FsCopyConfig(
        string Source, 
        string Destination,
        bool? Overwrite);

    public string Type => "fs.copy";

    public Task ExecuteAsync(HandlerExecutionContext context, CancellationToken ct)
    {
        // Null here means the config text was blank or the JSON literal null; malformed JSON has
        // already thrown inside ParseConfig.
        var cfg = ParseConfig(context.Step.HandlerConfigJson);
        if (cfg == null)
        {
            throw new InvalidOperationException(
                "fs.copy handler requires 'source' and 'destination' in config JSON.");
        }

        if (string.IsNullOrWhiteSpace(cfg.Source))
        {
            throw new InvalidOperationException("fs.copy handler: 'source' cannot be empty.");
        }

        if (string.IsNullOrWhiteSpace(cfg.Destination))
        {
            throw new InvalidOperationException("fs.copy handler: 'destination' cannot be empty.");
        }

        var source = cfg.Source.Trim();
        var destination = cfg.Destination.Trim();
        // Overwrite stays on unless the config sets it to false explicitly.
        var overwrite = cfg.Overwrite ?? true;

        // Appends to any log text already present, adding a newline first so this handler's block
        // starts on its own line.
        context.StepExecution.Log ??= string.Empty;
        if (!string.IsNullOrEmpty(context.StepExecution.Log))
        {
            context.StepExecution.Log += "\n";
        }
        context.StepExecution.Log += $"[fs.copy] Starting copy operation at {System.DateTimeOffset.UtcNow:u}\n";
        context.StepExecution.Log += $"[fs.copy] Source: {source}\n";
        context.StepExecution.Log += $"[fs.copy] Destination: {destination}\n";
        context.StepExecution.Log += $"[fs.copy] Overwrite: {overwrite}\n";

        try
        {
            // Normalize paths - handle relative paths relative to current directory
            try
            {
                // GetFullPath throws for malformed paths; the catch below reports them with the
                // untrimmed config values alongside the error.
                source = Path.GetFullPath(source);
                destination = Path.GetFullPath(destination);
            }
            catch (Exception ex)
            {
                var errorMsg = $"Invalid path format. Source: '{cfg.Source}', Destination: '{cfg.Destination}'. Error: {ex.Message}";
                context.StepExecution.Log += $"[fs.copy] ERROR: {errorMsg}\n";
                // This exception is also caught by the general handler at the end of the outer
                // try, which logs it a second time with its stack trace before rethrowing it
                // unchanged.
                throw new InvalidOperationException(errorMsg, ex);
            }

            // Check if source exists
            if (!File.Exists(source) && !Directory.Exists(source))
            {
                var errorMsg = $"Source path does not exist: {source}\n" +
                              $"Please ensure the source path exists before running the deployment.\n" +
                              $"Source (original): {cfg.Source}\n" +
                              $"Source (resolved): {source}";
                context.StepExecution.Log += $"[fs.copy] ERROR: {errorMsg}\n";
                // Carries the resolved path as its FileName; the dedicated catch below lets it
                // leave with its type intact.
                throw new FileNotFoundException(errorMsg, source);
            }

            // Ensure destination directory exists
            var destDir = Path.GetDirectoryName(destination);
            // Only the parent of the destination is created here: for "/srv/app/config.json" that
            // is "/srv/app". A directory destination itself is made later by CopyDirectory.
            // GetDirectoryName yields null for a root path, which skips this step.
            if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
            {
                try
                {
                    Directory.CreateDirectory(destDir);
                    context.StepExecution.Log += $"[fs.copy] Created destination directory: {destDir}\n";
                }
                catch (Exception ex)
                {
                    var errorMsg = $"Failed to create destination directory '{destDir}': {ex.Message}";
                    context.StepExecution.Log += $"[fs.copy] ERROR: {errorMsg}\n";
                    throw new InvalidOperationException(errorMsg, ex);
                }
            }

            // Copy file or directory
            if (File.Exists(source))
            {
                // Source is a file
                if (File.Exists(destination) && !overwrite)
                {
                    // Checked up front so the failure has a clear message rather than the I/O
                    // error File.Copy would raise; like the other InvalidOperationExceptions
                    // thrown in this try block, it is logged again by the general catch.
                    throw new InvalidOperationException(
                        $"Destination file already exists and overwrite is false: {destination}");
                }

                File.Copy(source, destination, overwrite);
                var fileInfo = new FileInfo(source);
                // The logged size is read from the source file after the copy has finished.
                context.StepExecution.Log += $"[fs.copy] Copied file ({fileInfo.Length} bytes): {source} -> {destination}\n";
            }
            else if (Directory.Exists(source))
            {
                // Source is a directory
                if (Directory.Exists(destination) && !overwrite)
                {
                    // With overwrite false an existing destination directory is rejected outright;
                    // with overwrite true the trees are merged, replacing same-named files and
                    // leaving any extra destination files in place.
                    throw new InvalidOperationException(
                        $"Destination directory already exists and overwrite is false: {destination}");
                }

                CopyDirectory(source, destination, overwrite, context);
            }

            context.StepExecution.Log += $"[fs.copy] Copy operation completed successfully at {System.DateTimeOffset.UtcNow:u}\n";
        }
        catch (FileNotFoundException notFoundEx)
        {
            // Re-throw FileNotFoundException as-is to preserve the exception type
            context.StepExecution.Log += $"[fs.copy] Operation failed: {notFoundEx.Message}\n";
            // FileNotFoundException derives from IOException, so this catch must precede the
            // IOException one for the original exception to leave unwrapped.
            throw;
        }
        catch (DirectoryNotFoundException dirEx)
        {
            // DirectoryNotFoundException is also an IOException and is caught before the general
            // I/O case so it gets its own hint.
            var errorMsg = "Directory not found: " + dirEx.Message + "\nPlease ensure all required directories exist before running the deployment.";
            context.StepExecution.Log += $"[fs.copy] ERROR: {errorMsg}\n";
            throw new InvalidOperationException(errorMsg, dirEx);
        }
        catch (UnauthorizedAccessException accessEx)
        {
            var errorMsg = "Access denied: " + accessEx.Message + "\nPlease check file permissions for source and destination paths.";
            context.StepExecution.Log += $"[fs.copy] ERROR: {errorMsg}\n";
            throw new InvalidOperationException(errorMsg, accessEx);
        }
        catch (IOException ioEx)
        {
            var errorMsg = "I/O error during copy operation: " + ioEx.Message + "\nThis may occur if the destination file is in use or there's insufficient disk space.";
            context.StepExecution.Log += $"[fs.copy] ERROR: {errorMsg}\n";
            throw new InvalidOperationException(errorMsg, ioEx);
        }
        catch (Exception ex)
        {
            // Besides unforeseen errors, this also receives the InvalidOperationExceptions thrown
            // earlier in the try block; it adds the type name and stack trace to the log and
            // rethrows the original exception.
            var errorMsg = "Unexpected error during copy operation: " + ex.GetType().Name + ": " + ex.Message;
            context.StepExecution.Log += $"[fs.copy] ERROR: {errorMsg}\n";
            if (ex.StackTrace != null)
            {
                context.StepExecution.Log += $"[fs.copy] Stack trace: {ex.StackTrace}\n";
            }
            throw;
        }

        // Reached only on success; every failure path above ends in a throw.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Recursively copies a directory and all its contents to the destination.
    /// </summary>
    private void CopyDirectory(string sourceDir, string destDir, bool overwrite, HandlerExecutionContext context)
    {
        // Create destination directory if it doesn't exist
        if (!Directory.Exists(destDir))
        {
            // CreateDirectory also builds any missing intermediate folders, so nested destinations
            // need no separate parent step.
            try
            {
                Directory.CreateDirectory(destDir);
            }
            catch (Exception ex)
            {
                var errorMsg = "Failed to create destination directory '" + destDir + "': " + ex.Message;
                context.StepExecution.Log += $"[fs.copy] ERROR: {errorMsg}\n";
                throw new InvalidOperationException(errorMsg, ex);
            }
        }

        // Every failure inside the file and subdirectory loops is converted to
        // InvalidOperationException, so the two handlers at the end only see errors from listing
        // sourceDir with GetFiles or GetDirectories.
        try
        {
            // Copy all files
            var files = Directory.GetFiles(sourceDir);
            // All files at this level are copied before any subdirectory is descended into.
            foreach (var file in files)
            {
                try
                {
                    var fileName = Path.GetFileName(file);
                    var destFile = Path.Combine(destDir, fileName);

                    // Here an existing file with overwrite false is left untouched and logged as
                    // skipped, whereas the single-file case in ExecuteAsync treats it as an error.
                    if (File.Exists(destFile) && !overwrite)
                    {
                        context.StepExecution.Log += $"[fs.copy] Skipped (exists): {destFile}\n";
                        continue;
                    }

                    File.Copy(file, destFile, overwrite);
                    var fileInfo = new FileInfo(file);
                    context.StepExecution.Log += $"[fs.copy] Copied file ({fileInfo.Length} bytes): {fileName}\n";
                }
                catch (Exception ex)
                {
                    // Each ancestor's subdirectory catch wraps this again: a failing file in
                    // src/a/b logs a file error, then subdirectory errors for b and a, each
                    // message embedding the one below, before ExecuteAsync logs the result once
                    // more.
                    var errorMsg = "Failed to copy file '" + file + "': " + ex.Message;
                    context.StepExecution.Log += $"[fs.copy] ERROR: {errorMsg}\n";
                    throw new InvalidOperationException(errorMsg, ex);
                }
            }

            // Copy all subdirectories
            var subDirs = Directory.GetDirectories(sourceDir);
            foreach (var subDir in subDirs)
            {
                try
                {
                    var dirName = Path.GetFileName(subDir);
                    var destSubDir = Path.Combine(destDir, dirName);

                    // Recursion depth follows the nesting depth of the source tree.
                    CopyDirectory(subDir, destSubDir, overwrite, context);
                }
                catch (Exception ex)
                {
                    var errorMsg = "Failed to copy subdirectory '" + subDir + "': " + ex.Message;
                    context.StepExecution.Log += $"[fs.copy] ERROR: {errorMsg}\n";
                    throw new InvalidOperationException(errorMsg, ex);
                }
            }

            // Logged after all children, so deeper directories appear in the log before their
            // parents.
            context.StepExecution.Log += $"[fs.copy] Copied directory: {Path.GetFileName(sourceDir)}\n";
        }
        catch (UnauthorizedAccessException accessEx)
        {
            var errorMsg = "Access denied while copying directory '" + sourceDir + "': " + accessEx.Message;
            context.StepExecution.Log += $"[fs.copy] ERROR: {errorMsg}\n";
            throw new InvalidOperationException(errorMsg, accessEx);
        }
        catch (IOException ioEx)
        {
            var errorMsg = "I/O error while copying directory '" + sourceDir + "': " + ioEx.Message;
            context.StepExecution.Log += $"[fs.copy] ERROR: {errorMsg}\n";
            throw new InvalidOperationException(errorMsg, ioEx);
        }
    }

    private FsCopyConfig? ParseConfig(string? json)
    {
        // Blank or missing config yields null, which ExecuteAsync reports as missing required
        // settings.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // The JSON literal null also deserializes to null; syntax errors and type mismatches
            // raise JsonException, rewrapped below with the handler name.
            return JsonSerializer.Deserialize<FsCopyConfig>(json!, _options);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                $"Invalid JSON config for fs.copy handler: {ex.Message}", ex);
        }
    }
}
