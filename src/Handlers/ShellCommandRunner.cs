using System.Diagnostics;

namespace BrinoRex.WelroTor.Engine.Handlers;

/// <summary>Runs a command through a shell on this host, streaming its output into a step log.</summary>
public static class ShellCommandRunner
{
    /// <summary>
    /// Runs <paramref name="command"/> through <paramref name="shellPref"/> ("/bin/sh -c" when
    /// blank; a shell named without arguments gets "-c", or "/c" for cmd). Every line of standard
    /// output and error reaches <paramref name="logAppend"/> as "[prefix] line\n", one at a time.
    /// Throws <see cref="TimeoutException"/> after <paramref name="timeoutSeconds"/> and
    /// <see cref="InvalidOperationException"/> on a non-zero exit code; the process tree is killed on
    /// timeout and cancellation.
    /// </summary>
    public static async Task RunAsync(
        string command, string? shellPref, string? workingDirectory,
        int timeoutSeconds, string logPrefix, Action<string> logAppend, CancellationToken ct)
    {
        string[] shell = string.IsNullOrWhiteSpace(shellPref)
            ? (OperatingSystem.IsWindows() ? ["cmd.exe", "/c"] : ["/bin/sh", "-c"])
            : shellPref.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (shell.Length == 1)
            shell = [shell[0], Path.GetFileNameWithoutExtension(shell[0]).Equals("cmd", StringComparison.OrdinalIgnoreCase) ? "/c" : "-c"];

        var startInfo = new ProcessStartInfo(shell[0])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = string.IsNullOrWhiteSpace(workingDirectory) ? string.Empty : workingDirectory,
        };
        foreach (var argument in shell.Skip(1)) startInfo.ArgumentList.Add(argument);
        startInfo.ArgumentList.Add(command);

        using var process = new Process { StartInfo = startInfo };
        var gate = new object();
        DataReceivedEventHandler append = (_, e) =>
        {
            if (e.Data is null) return;
            lock (gate) logAppend($"[{logPrefix}] {e.Data}\n");
        };
        process.OutputDataReceived += append;
        process.ErrorDataReceived += append;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds)));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"{logPrefix}: command timed out after {timeoutSeconds} seconds.");
        }

        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{logPrefix}: command exited with code {process.ExitCode}.");
    }

    /// <summary>Quotes a value as one POSIX shell word: a'b becomes 'a'\''b'.</summary>
    internal static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";
}
