/*
 * Checks a git or Subversion repository out into a local folder by building command lines and
 * running them through ShellCommandRunner with the default shell, with each output line going into
 * the step log. Config values that are blank or still hold an unresolved {{...}} placeholder count
 * as unset. Every path, URL and reference put into a command is quoted as one POSIX shell word. A
 * failing or timed-out command throws, which fails the step.
 */
using BrinoRex.WelroTor.Application;

namespace BrinoRex.WelroTor.Engine.Handlers;

/// <summary>
/// <c>git.checkout</c>: clones <c>repository</c> into <c>targetPath</c>, or updates the clone already
/// there, at <c>commit</c>, else <c>tag</c>, else <c>branch</c>. <c>depth</c> above 0 makes a
/// shallow clone; <c>username</c>/<c>password</c> go into an http(s) URL and <c>sshKeyPath</c> to
/// ssh; <c>cleanCheckout</c> empties the target first and <c>cleanGitDirs</c> removes the .git
/// folders afterwards. Each git command may take <c>timeoutSeconds</c> (default 600).
/// </summary>
public sealed class GitCheckoutHandler : IDeploymentHandler
{
    public string Type => "git.checkout";

    public async Task ExecuteAsync(HandlerExecutionContext context, CancellationToken ct)
    {
        var config = HandlerConfig.Parse<Config>(context.Step.HandlerConfigJson, Type);
        var repository = HandlerConfig.Value(config.Repository) ?? throw new InvalidOperationException($"{Type} requires 'repository'.");
        var target = Path.GetFullPath(HandlerConfig.Value(config.TargetPath) ?? throw new InvalidOperationException($"{Type} requires 'targetPath'."));
        var commit = HandlerConfig.Value(config.Commit);
        // Commit wins over tag, and tag over branch: tag "v1" with branch "main" gives "v1". When
        // none is set the reference stays null, which means the remote's default branch.
        var reference = commit ?? HandlerConfig.Value(config.Tag) ?? HandlerConfig.Value(config.Branch);
        // Depth 1 gives " --depth 1", appended straight after "fetch" or "clone"; a null or 0
        // depth adds nothing.
        var depth = config.Depth > 0 ? $" --depth {config.Depth}" : string.Empty;
        var keyFile = HandlerConfig.Value(config.SshKeyPath);
        // With key file /k the prefix reads GIT_SSH_COMMAND='ssh -i '\''/k'\'' -o
        // StrictHostKeyChecking=accept-new' git, which sets the variable for that one git run
        // only.
        var git = keyFile is null
            ? "git"
            : "GIT_SSH_COMMAND=" + ShellCommandRunner.Quote($"ssh -i {ShellCommandRunner.Quote(keyFile)} -o StrictHostKeyChecking=accept-new") + " git";

        // Logs the repository as configured; the URL carrying the username and password is built
        // only later.
        context.StepExecution.Log += $"[{Type}] {repository} at {reference ?? "the default branch"} -> {target}\n";
        if (config.CleanCheckout == true && Directory.Exists(target))
            Directory.Delete(target, recursive: true);

        // A target holding a .git folder is updated in place; a removed or new target is cloned.
        if (Directory.Exists(Path.Combine(target, ".git")))
        {
            // With no reference, origin's HEAD is fetched; the existing clone's origin is used, so
            // the configured username and password play no part here.
            await RunAsync($"{git} -C {ShellCommandRunner.Quote(target)} fetch{depth} --tags origin {ShellCommandRunner.Quote(reference ?? "HEAD")}", config, context, ct);
            // Plain git is enough here, as checkout only works on the local clone; --force
            // discards local changes to tracked files.
            await RunAsync($"git -C {ShellCommandRunner.Quote(target)} checkout --force --detach FETCH_HEAD", config, context, ct);
        }
        else
        {
            var url = WithCredentials(repository, HandlerConfig.Value(config.Username), config.Password);
            // A commit is checked out after the clone, so only a tag or branch picks what is cloned.
            var branch = commit is null && reference is not null ? $" --branch {ShellCommandRunner.Quote(reference)}" : string.Empty;
            // Tag "v1" with depth 1 gives: git clone --depth 1 --branch 'v1' 'url' 'target'.
            await RunAsync($"{git} clone{depth}{branch} {ShellCommandRunner.Quote(url)} {ShellCommandRunner.Quote(target)}", config, context, ct);
            if (commit is not null)
            {
                // A shallow clone may lack the commit, so the commit is fetched at the same depth
                // first.
                if (depth.Length > 0)
                    await RunAsync($"{git} -C {ShellCommandRunner.Quote(target)} fetch{depth} origin {ShellCommandRunner.Quote(commit)}", config, context, ct);
                await RunAsync($"git -C {ShellCommandRunner.Quote(target)} checkout --detach {ShellCommandRunner.Quote(commit)}", config, context, ct);
            }
        }

        if (config.CleanGitDirs == true)
        {
            // The list is taken before deleting, so the walk does not run through folders that are
            // being removed; nested .git folders are removed too.
            foreach (var gitDir in Directory.EnumerateDirectories(target, ".git", SearchOption.AllDirectories).ToList())
                Directory.Delete(gitDir, recursive: true);
        }
        context.StepExecution.Log += $"[{Type}] Checked out into {target}\n";
    }

    /// <summary>Puts the user name and password into an http(s) URL; other URLs are returned as they are.</summary>
    private static string WithCredentials(string repository, string? username, string? password)
    {
        // Without a username, with an unparsable URL, or with a scheme not starting with http
        // (ssh, for one), the repository is returned unchanged; a password given alone is ignored.
        if (username is null || !Uri.TryCreate(repository, UriKind.Absolute, out var uri) || !uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return repository;
        // Both are percent-encoded before being set, so "p@ss" is set as "p%40ss"; a missing
        // password becomes empty.
        return new UriBuilder(uri) { UserName = Uri.EscapeDataString(username), Password = Uri.EscapeDataString(password ?? string.Empty) }.Uri.ToString();
    }

    /// <summary>
    /// The timeout applies to each command separately, so a clone followed by a fetch and a
    /// checkout may take up to three times it.
    /// </summary>
    private Task RunAsync(string command, Config config, HandlerExecutionContext context, CancellationToken ct)
        => ShellCommandRunner.RunAsync(command, null, null, config.TimeoutSeconds ?? 600, Type, chunk => context.StepExecution.Log += chunk, ct);

    private sealed record Config(
        string? Repository, string? TargetPath, string? Branch, string? Tag, string? Commit, int? Depth,
        string? Username, string? Password, string? SshKeyPath, bool? CleanCheckout, bool? CleanGitDirs, int? TimeoutSeconds);
}

/// <summary>
/// <c>svn.checkout</c>: checks <c>repository</c> out into <c>targetPath</c> at <c>revision</c>
/// (default HEAD), with <c>username</c>/<c>password</c> when given; <c>cleanCheckout</c> empties the
/// target first. The command may take <c>timeoutSeconds</c> (default 600).
/// </summary>
public sealed class SvnCheckoutHandler : IDeploymentHandler
{
    public string Type => "svn.checkout";

    public async Task ExecuteAsync(HandlerExecutionContext context, CancellationToken ct)
    {
        var config = HandlerConfig.Parse<Config>(context.Step.HandlerConfigJson, Type);
        var repository = HandlerConfig.Value(config.Repository) ?? throw new InvalidOperationException($"{Type} requires 'repository'.");
        var target = Path.GetFullPath(HandlerConfig.Value(config.TargetPath) ?? throw new InvalidOperationException($"{Type} requires 'targetPath'."));
        var revision = HandlerConfig.Value(config.Revision) ?? "HEAD";

        context.StepExecution.Log += $"[{Type}] {repository} at revision {revision} -> {target}\n";
        if (config.CleanCheckout == true && Directory.Exists(target))
            Directory.Delete(target, recursive: true);

        var username = HandlerConfig.Value(config.Username);
        // The password is used only alongside a username and is taken as given, or "" when
        // missing.
        var credentials = username is null
            ? string.Empty
            : $" --username {ShellCommandRunner.Quote(username)} --password {ShellCommandRunner.Quote(config.Password ?? string.Empty)}";
        // --non-interactive keeps svn from prompting for input.
        await ShellCommandRunner.RunAsync(
            $"svn checkout --non-interactive{credentials} -r {ShellCommandRunner.Quote(revision)} {ShellCommandRunner.Quote(repository)} {ShellCommandRunner.Quote(target)}",
            null, null, config.TimeoutSeconds ?? 600, Type, chunk => context.StepExecution.Log += chunk, ct);
    }

    private sealed record Config(
        string? Repository, string? TargetPath, string? Revision, string? Username, string? Password, bool? CleanCheckout, int? TimeoutSeconds);
}
