/*
 * Runs each step handler end to end. Every test starts a composed engine with StartAsync and
 * builds a pipeline from anonymous config objects through Step. It runs the pipeline with
 * RunAsync, then checks the execution status, each step's Error and Log as read back through
 * StepsAsync, and the effects on disk or on the local servers. Steps come back in the order they
 * were passed, so steps[1] is the second Step. Helpers at the end build fixture repositories in
 * temporary folders. Two nested servers, a plain HTTP file server and an svnserve process, give
 * the health-check, git and svn steps something to reach.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Services;
using static BrinoRex.WelroTor.Engine.Tests.TestEngine;

namespace BrinoRex.WelroTor.Engine.Tests;

/// <summary>
/// Each step handler run inside a pipeline of the composed engine, against the servers on 127.0.0.1,
/// judged by what it did and by what its step log says.
/// </summary>
public class HandlerTests
{
    /// <summary>
    /// Two copies in one run: a single file over an existing file, then a whole folder tree into a
    /// destination whose parent folders do not exist yet.
    /// </summary>
    [Fact]
    public async Task Fs_copy_replaces_an_existing_file_and_copies_a_directory_tree_into_a_new_folder()
    {
        // With await using, the engine is disposed when the test ends. It goes last, after any
        // server declared with using further down, because disposal runs in reverse order of
        // declaration.
        await using var engine = await StartAsync();
        var root = TempDirectory();
        // Write returns the path, so the source path can be kept and also placed in the expected
        // log text.
        var source = Write(Path.Combine(root, "app.config"), "new");
        // The existing "old" file is what the first step must replace; reading "new" back
        // afterwards proves it did.
        var deployed = Write(Path.Combine(root, "deployed", "app.config"), "old");
        var site = Path.Combine(root, "site");
        Write(Path.Combine(site, "index.html"), "index");
        Write(Path.Combine(site, "css", "site.css"), "css");
        // Neither releases nor releases/1 exists yet, so the second step has to create that chain
        // before it can copy into site.
        var release = Path.Combine(root, "releases", "1", "site");
        // The first step gives no overwrite flag, and its log is expected to report Overwrite:
        // True, so the flag defaults to true. The second step sets it to false explicitly, which
        // is allowed here because release does not exist.
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("fs.copy", new { source, destination = deployed }),
            Step("fs.copy", new { source = site, destination = release, overwrite = false }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Succeeded, execution.Status);
        var steps = await engine.StepsAsync(execution.Id);
        Assert.Equal("new", File.ReadAllText(deployed));
        Assert.Contains("[fs.copy] Overwrite: True", steps[0].Log);
        // The 3 bytes are the UTF-8 length of "new", the text written to source.
        Assert.Contains($"[fs.copy] Copied file (3 bytes): {source} -> {deployed}", steps[0].Log);
        Assert.Equal("index", File.ReadAllText(Path.Combine(release, "index.html")));
        Assert.Equal("css", File.ReadAllText(Path.Combine(release, "css", "site.css")));
        // Only the immediate parent of the destination is named in this log line, not the
        // destination folder itself.
        Assert.Contains("[fs.copy] Created destination directory: " + Path.Combine(root, "releases", "1"), steps[1].Log);
        // The trailing newline pins the logged name to exactly css, the subfolder's path relative
        // to the source tree.
        Assert.Contains("[fs.copy] Copied directory: css\n", steps[1].Log);
        Assert.Contains("[fs.copy] Copy operation completed successfully", steps[1].Log);
    }

    /// <summary>
    /// Runs once with two plain files and once with two folders. In the folder case the destination
    /// folder itself exists, which is enough to stop the copy.
    /// </summary>
    [Theory]
    [InlineData("file")]
    [InlineData("directory")]
    public async Task Fs_copy_without_overwrite_fails_on_an_existing_destination(string kind)
    {
        await using var engine = await StartAsync();
        var root = TempDirectory();
        var source = Path.Combine(root, "source");
        var destination = Path.Combine(root, "destination");
        // For a file both paths are files. For a directory both paths are folders that each hold
        // an a.txt, so the same check covers both kinds.
        if (kind == "file")
        {
            Write(source, "new");
            Write(destination, "old");
        }
        else
        {
            Write(Path.Combine(source, "a.txt"), "new");
            Write(Path.Combine(destination, "a.txt"), "old");
        }
        var pipeline = await engine.CreatePipelineAsync(null, Step("fs.copy", new { source, destination, overwrite = false }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        // The kind string goes straight into the expected message, so the handler's wording must
        // name the destination as either file or directory.
        Assert.Equal($"Destination {kind} already exists and overwrite is false: {destination}", step.Error);
        Assert.Contains("[fs.copy] ERROR: ", step.Log);
        // Still reading "old" shows the refusal came before anything was written, including into
        // a.txt inside an existing folder.
        Assert.Equal("old", File.ReadAllText(kind == "file" ? destination : Path.Combine(destination, "a.txt")));
    }

    [Fact]
    public async Task Fs_copy_of_a_missing_source_fails_the_step()
    {
        await using var engine = await StartAsync();
        var root = TempDirectory();
        // Nothing is written to this path, so the source is missing from the start.
        var source = Path.Combine(root, "missing.zip");
        var pipeline = await engine.CreatePipelineAsync(null, Step("fs.copy", new { source, destination = Path.Combine(root, "out", "app.zip") }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        // StartsWith lets the message carry more text after the path; only the prefix and the path
        // are fixed.
        Assert.StartsWith("Source path does not exist: " + source, step.Error);
        Assert.Contains("[fs.copy] ERROR: Source path does not exist: " + source, step.Log);
        // The destination's parent out must not exist afterwards, so the source check runs before
        // any destination folder is created.
        Assert.False(Directory.Exists(Path.Combine(root, "out")));
    }

    /// <summary>
    /// Uploads one file and then one folder tree to the same fresh remote root over FTP, with the
    /// handler creating each missing remote folder along the way.
    /// </summary>
    [Fact]
    public async Task Ftp_upload_sends_a_file_and_a_directory_tree_and_creates_the_remote_directories()
    {
        await using var engine = await StartAsync();
        var root = TempDirectory();
        var file = Write(Path.Combine(root, "app.config"), "config");
        var site = Path.Combine(root, "site");
        Write(Path.Combine(site, "index.html"), "index");
        Write(Path.Combine(site, "css", "site.css"), "css");
        // Guid "N" formatting gives 32 hex digits with no hyphens, a folder name unique to this
        // run on the shared FTP root.
        var remote = "/" + Guid.NewGuid().ToString("N");
        // The first step's destination is a full file path under folders that do not exist. The
        // second step targets remote/site, whose parent remote the first step has already created.
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("ftp.upload", new { host = TestServers.Host, user = TestServers.User, password = TestServers.Password, source = file, destination = remote + "/config/app.config" }),
            Step("ftp.upload", new { host = TestServers.Host, user = TestServers.User, password = TestServers.Password, source = site, destination = remote + "/site" }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Succeeded, execution.Status);
        var steps = await engine.StepsAsync(execution.Id);
        // FtpRoot is the local folder the FTP server serves, so a remote path maps onto it once
        // its leading slash is trimmed.
        var uploaded = Path.Combine(TestServers.FtpRoot, remote.TrimStart('/'));
        Assert.Equal("config", File.ReadAllText(Path.Combine(uploaded, "config", "app.config")));
        Assert.Equal("index", File.ReadAllText(Path.Combine(uploaded, "site", "index.html")));
        Assert.Equal("css", File.ReadAllText(Path.Combine(uploaded, "site", "css", "site.css")));
        Assert.Contains($"[ftp.upload] Created directory: {remote}\n", steps[0].Log);
        Assert.Contains($"[ftp.upload] Created directory: {remote}/config\n", steps[0].Log);
        // The newline in this pattern rules out matches on longer paths such as remote/site. It
        // checks that the second step does not recreate the root folder the first step made.
        Assert.DoesNotContain($"Created directory: {remote}\n", steps[1].Log);
        Assert.Contains($"[ftp.upload] Created directory: {remote}/site/css\n", steps[1].Log);
        Assert.Contains("[ftp.upload] Directory uploaded: site", steps[1].Log);
        Assert.Contains("[ftp.upload] Upload completed successfully", steps[1].Log);
    }

    /// <summary>
    /// The server rejects the login, so the step fails before creating any remote folder.
    /// </summary>
    [Fact]
    public async Task Ftp_upload_with_a_wrong_password_fails_the_step()
    {
        await using var engine = await StartAsync();
        var file = Write(Path.Combine(TempDirectory(), "app.config"), "config");
        var remote = "/" + Guid.NewGuid().ToString("N");
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("ftp.upload", new { host = TestServers.Host, user = TestServers.User, password = "Wrong-Password-1", source = file, destination = remote + "/" }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        // 530 is the FTP reply code for a login that was not accepted. The test expects it to
        // reach the step error.
        Assert.Contains("530", step.Error);
        Assert.Contains("[ftp.upload] ERROR: ", step.Log);
        // The remote folder must be absent, so no upload or folder creation happened after the
        // failed login.
        Assert.False(Directory.Exists(Path.Combine(TestServers.FtpRoot, remote.TrimStart('/'))));
    }

    /// <summary>
    /// Three ways to give the work to ssh.exec: a command, an inline script and a local script
    /// file. They alternate between key-file and password authentication.
    /// </summary>
    [Fact]
    public async Task Ssh_exec_runs_a_command_an_inline_script_and_a_script_file_with_a_key_or_a_password()
    {
        await using var engine = await StartAsync();
        // The shell expands $((20 + 22)) to 42 on the remote side. Seeing 42 in the output proves
        // the file ran as a shell script and was not echoed as text.
        var scriptPath = Write(Path.Combine(TempDirectory(), "deploy.sh"), "echo script file says $((20 + 22))\n");
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("ssh.exec", new { host = TestServers.Host, user = TestServers.User, keyFile = TestServers.KeyFile, command = "echo command ran as $(whoami)" }),
            Step("ssh.exec", new { host = TestServers.Host, user = TestServers.User, password = TestServers.Password, scriptInline = "name=inline\necho script $name ran" }),
            Step("ssh.exec", new { host = TestServers.Host, user = TestServers.User, keyFile = TestServers.KeyFile, scriptPath }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Succeeded, execution.Status);
        var steps = await engine.StepsAsync(execution.Id);
        Assert.Contains("[ssh.exec] Using key file authentication: " + TestServers.KeyFile, steps[0].Log);
        Assert.Contains("[ssh.exec] Output:\ncommand ran as welrotor\n", steps[0].Log);
        Assert.Contains("[ssh.exec] Using password authentication", steps[1].Log);
        // 33 is the length of the inline script: 11 characters for name=inline, 1 for the newline
        // and 21 for the echo line.
        Assert.Contains("[ssh.exec] Script inline: (length 33)", steps[1].Log);
        Assert.Contains("[ssh.exec] Output:\nscript inline ran\n", steps[1].Log);
        // Only the script's length is logged, never its text.
        Assert.DoesNotContain("name=inline", steps[1].Log);
        Assert.Contains("[ssh.exec] Script path: " + scriptPath, steps[2].Log);
        Assert.Contains("[ssh.exec] Output:\nscript file says 42\n", steps[2].Log);
        // Each of the three steps has to log a zero exit status.
        Assert.All(steps, step => Assert.Contains("[ssh.exec] Command completed with exit status: 0", step.Log));
    }

    [Fact]
    public async Task Ssh_exec_non_zero_exit_fails_the_step_with_its_stderr()
    {
        await using var engine = await StartAsync();
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("ssh.exec", new { host = TestServers.Host, user = TestServers.User, password = TestServers.Password, scriptInline = "echo half done\necho disk full >&2\nexit 4\n" }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        // The error holds the exit status and the stderr text only. The stdout line appears in the
        // log and not in the error.
        Assert.Equal("Command failed with exit status 4.\nError: disk full\n", step.Error);
        Assert.Contains("[ssh.exec] Output:\nhalf done\n", step.Log);
        Assert.Contains("[ssh.exec] Error output:\ndisk full\n", step.Log);
    }

    /// <summary>
    /// Five scp steps in sequence: a file and a tree go up, then both come back down, and finally a
    /// file is downloaded into a folder that already exists.
    /// </summary>
    [Fact]
    public async Task Ssh_scp_uploads_and_downloads_a_file_and_a_directory_tree()
    {
        await using var engine = await StartAsync();
        var local = TempDirectory();
        var file = Write(Path.Combine(local, "app.config"), "config");
        var site = Path.Combine(local, "site");
        Write(Path.Combine(site, "index.html"), "index");
        Write(Path.Combine(site, "css", "site.css"), "css");
        // The remote root is under /tmp. The assertions read remote paths straight from the local
        // file system, so this SSH server shares the test machine's disk.
        var remote = "/tmp/welrotor-scp-" + Guid.NewGuid().ToString("N");
        var download = Path.Combine(local, "download");
        // Builds one step's config. Host, user and key file are shared, and recursive defaults to
        // false unless a step sets it.
        object Config(string operation, string source, string destination, bool recursive = false) => new
        {
            host = TestServers.Host, user = TestServers.User, keyFile = TestServers.KeyFile, operation, source, destination, recursive,
        };
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("ssh.scp", Config("upload", file, remote + "/config/")),
            Step("ssh.scp", Config("upload", site, remote + "/site", recursive: true)),
            Step("ssh.scp", Config("download", remote + "/config/app.config", Path.Combine(download, "app.config"))),
            Step("ssh.scp", Config("download", remote + "/site", Path.Combine(download, "site"), recursive: true)),
            Step("ssh.scp", Config("download", remote + "/config/app.config", Path.Combine(download, "site"))));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Succeeded, execution.Status);
        var steps = await engine.StepsAsync(execution.Id);
        Assert.Equal("config", File.ReadAllText(remote + "/config/app.config"));
        Assert.Equal("css", File.ReadAllText(remote + "/site/css/site.css"));
        Assert.Contains($"[ssh.scp] Remote directory created or already exists: {remote}/config", steps[0].Log);
        // 6 B is the length of "config".
        Assert.Contains($"[ssh.scp] Uploading file: app.config (6 B) -> {remote}/config/app.config", steps[0].Log);
        // The total is the tree's two files: "index" at 5 bytes plus "css" at 3 bytes, giving 8 B.
        Assert.Contains("[ssh.scp] Total size: 8 B, Files: 2", steps[1].Log);
        Assert.Equal("config", File.ReadAllText(Path.Combine(download, "app.config")));
        Assert.Contains("[ssh.scp] File downloaded successfully (6 B)", steps[2].Log);
        Assert.Equal("index", File.ReadAllText(Path.Combine(download, "site", "index.html")));
        Assert.Equal("css", File.ReadAllText(Path.Combine(download, "site", "css", "site.css")));
        Assert.Contains("[ssh.scp] Directory downloaded successfully (8 B)", steps[3].Log);
        Assert.Equal("config", File.ReadAllText(Path.Combine(download, "site", "app.config")));
    }

    [Fact]
    public async Task Ssh_scp_tries_to_connect_as_often_as_configured_then_fails()
    {
        await using var engine = await StartAsync();
        // FreePort returns a port nobody is listening on, so every connection attempt is refused.
        var port = TestServers.FreePort();
        var file = Write(Path.Combine(TempDirectory(), "app.config"), "config");
        var pipeline = await engine.CreatePipelineAsync(null, Step("ssh.scp", new
        {
            host = TestServers.Host, port, user = TestServers.User, password = TestServers.Password, operation = "upload",
            source = file, destination = "/tmp/welrotor-scp-" + Guid.NewGuid().ToString("N") + "/", retryCount = 2, retryDelaySeconds = 1,
        }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        Assert.StartsWith("Failed to connect to SSH server after 2 attempts. Last error: ", step.Error);
        // Each attempt logs its number out of the total before trying, and logs its failure right
        // after.
        Assert.Contains($"[ssh.scp] Connecting to 127.0.0.1:{port} (attempt 1/2)...\n[ssh.scp] Connection attempt 1 failed: ", step.Log);
        Assert.Contains("[ssh.scp] Retrying in 1 seconds...\n", step.Log);
        // After the last attempt there is no retry message; the log goes straight to the final
        // failure line.
        Assert.Contains($"[ssh.scp] Connecting to 127.0.0.1:{port} (attempt 2/2)...\n[ssh.scp] All connection attempts failed\n", step.Log);
        Assert.DoesNotContain("attempt 3", step.Log);
    }

    [Fact]
    public async Task Docker_run_runs_the_docker_command_line_and_logs_its_output()
    {
        await using var engine = await StartAsync();
        // The logged command line is expected to show the command text unquoted, and each arg, env
        // entry, volume and option value single-quoted. pull = true becomes --pull always and --rm
        // is always present.
        var pipeline = await engine.CreatePipelineAsync(null, Step("docker.run", new
        {
            image = "postgres:16", command = "psql -f migrate.sql", args = new[] { "--echo-all" },
            env = new Dictionary<string, string> { ["STAGE"] = "test" }, volumes = new[] { "/srv/sql:/sql" },
            workdir = "/sql", network = "host", name = "migrate", pull = true,
        }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Succeeded, execution.Status);
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        // The logged command hides env values, which can carry credentials; the stand-in echoes its arguments.
        Assert.Contains("[docker.run] docker run --rm --pull always -e 'STAGE=***' -v '/srv/sql:/sql' -w '/sql' --network 'host' --name 'migrate' 'postgres:16' psql -f migrate.sql '--echo-all'\n", step.Log);
        // This second line carries the real env value and no quoting, so only the handler's own
        // formatted line masks the value.
        Assert.Contains("[docker.run] docker run --rm --pull always -e STAGE=test -v /srv/sql:/sql -w /sql --network host --name migrate postgres:16 psql -f migrate.sql --echo-all\n", step.Log);
    }

    [Fact]
    public async Task Docker_run_without_an_image_fails_the_step()
    {
        await using var engine = await StartAsync();
        // The config has a command but no image.
        var pipeline = await engine.CreatePipelineAsync(null, Step("docker.run", new { command = "echo never" }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        Assert.Equal("docker.run handler requires an 'image'.", step.Error);
        // No docker run appears in the log, so the missing image is caught before any command line
        // is built or run.
        Assert.DoesNotContain("docker run", step.Log);
    }

    /// <summary>
    /// Runs the same blue-green pipeline twice. The stored release state makes the second run
    /// deploy to the slot the first run did not use.
    /// </summary>
    [Fact]
    public async Task Blue_green_deploys_to_the_inactive_slot_after_its_health_check_and_records_the_slots()
    {
        await using var engine = await StartAsync();
        var web = TempDirectory();
        // Each slot's health file contains "<slot> ok", so each slot's check passes only when its
        // own name appears in the body.
        Write(Path.Combine(web, "blue", "health"), "blue ok");
        Write(Path.Combine(web, "green", "health"), "green ok");
        using var server = new FileServer(web);
        var record = Path.Combine(TempDirectory(), "record.txt");
        // The doubled braces in these interpolated strings yield a literal {slot}. The handler is
        // expected to replace it with the slot name in the commands, the URL and bodyContains.
        var step = Step("deploy.bluegreen", new
        {
            deployCommand = $"echo deploy {{slot}} >> {record}",
            healthAssertions = new[] { new { type = "http.get", url = server.Url + "{slot}/health", bodyContains = "{slot} ok" } },
            activateCommand = $"echo activate {{slot}} >> {record}",
        });
        var pipeline = await engine.CreatePipelineAsync(null, step);

        // Both runs share one pipeline id, so the second run reads the release state the first run
        // saved.
        var first = await engine.RunAsync(pipeline.Id);
        var second = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Succeeded, first.Status);
        Assert.Equal(DeploymentStatus.Succeeded, second.Status);
        // The commands append to one record file, so its content gives the order of every deploy
        // and activate across both runs. Each deploy runs before the activate of the same slot.
        Assert.Equal("deploy green\nactivate green\ndeploy blue\nactivate blue\n", File.ReadAllText(record));
        var firstLog = Assert.Single(await engine.StepsAsync(first.Id)).Log;
        Assert.Contains("[deploy.bluegreen] Active slot 'blue'; deploying to inactive slot 'green'.", firstLog);
        Assert.Contains("[deploy.bluegreen] Health check of 'green': All assertions passed.", firstLog);
        // No state existed before the first run, so blue counts as active, green is chosen, and
        // the previous release shows as 'none'.
        Assert.Contains("[deploy.bluegreen] Activated slot 'green'; it is now live (previous release on 'none').", firstLog);
        var secondLog = Assert.Single(await engine.StepsAsync(second.Id)).Log;
        Assert.Contains("[deploy.bluegreen] Active slot 'green'; deploying to inactive slot 'blue'.", secondLog);
        Assert.Contains("[deploy.bluegreen] $ echo activate blue >> " + record, secondLog);
        var state = (await engine.Get<IDeploymentReleaseStateRepository>().GetByPipelineAsync(pipeline.Id))!;
        // After the second run the state holds active blue, previous green, and the second
        // execution's id as the last successful one.
        Assert.Equal<(string?, string?, Guid?)>(("blue", "green", second.Id), (state.ActiveSlot, state.PreviousSlot, state.LastSuccessfulExecutionId));
    }

    [Fact]
    public async Task Blue_green_unhealthy_slot_runs_the_rollback_command_and_leaves_the_release_state()
    {
        await using var engine = await StartAsync();
        // The served folder is empty, so every health URL answers 404.
        using var server = new FileServer(TempDirectory());
        var record = Path.Combine(TempDirectory(), "record.txt");
        var pipeline = await engine.CreatePipelineAsync(null, Step("deploy.bluegreen", new
        {
            deployCommand = $"echo deploy {{slot}} >> {record}",
            healthAssertions = new[] { new { type = "http.get", url = server.Url + "{slot}/health" } },
            activateCommand = $"echo activate {{slot}} >> {record}",
            rollbackCommand = $"echo clean {{slot}} >> {record}",
        }));
        var releaseStates = engine.Get<IDeploymentReleaseStateRepository>();
        var lastSuccessful = Guid.NewGuid();
        // Seeds active green and previous blue, so the run deploys to the inactive slot, blue.
        await releaseStates.UpsertAsync(pipeline.Id, "green", "blue", lastSuccessful);

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        // The error names the slot and nests the first failing assertion's message, numbered from
        // 1.
        Assert.Equal("deploy.bluegreen: health check on slot 'blue' failed: Assertion #1 (http.get) failed: Expected HTTP 200, got 404", step.Error);
        Assert.Contains("[deploy.bluegreen] Health failed; cleaning up failed slot 'blue' and keeping live slot 'green'.", step.Log);
        // activate never ran. After the failed health check only rollbackCommand ran, with {slot}
        // set to the failed slot.
        Assert.Equal("deploy blue\nclean blue\n", File.ReadAllText(record));
        var state = (await releaseStates.GetByPipelineAsync(pipeline.Id))!;
        // All three fields, including the seeded last-successful id, are unchanged, so a failed
        // deploy writes no release state.
        Assert.Equal<(string?, string?, Guid?)>(("green", "blue", lastSuccessful), (state.ActiveSlot, state.PreviousSlot, state.LastSuccessfulExecutionId));
    }

    [Fact]
    public async Task Rollback_flips_to_the_recorded_previous_slot_and_a_second_rollback_fails()
    {
        await using var engine = await StartAsync();
        var record = Path.Combine(TempDirectory(), "record.txt");
        // Both steps get the same config. The second one differs only in the state the first has
        // left behind.
        var rollback = new { rollbackCommand = $"echo prepare {{slot}} >> {record}", activateCommand = $"echo activate {{slot}} >> {record}" };
        var pipeline = await engine.CreatePipelineAsync(null, Step("deploy.rollback", rollback), Step("deploy.rollback", rollback));
        var releaseStates = engine.Get<IDeploymentReleaseStateRepository>();
        // Seeds live blue and recorded previous green, which is what the first rollback step
        // switches to.
        await releaseStates.UpsertAsync(pipeline.Id, "blue", "green", Guid.NewGuid());

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var steps = await engine.StepsAsync(execution.Id);
        Assert.Equal(DeploymentStatus.Succeeded, steps[0].Status);
        Assert.Contains("[deploy.rollback] Rolling back from live slot 'blue' to previous slot 'green'.", steps[0].Log);
        Assert.Contains("[deploy.rollback] Rolled back; slot 'green' is now live.", steps[0].Log);
        // rollbackCommand runs before activateCommand, both with {slot} set to the target slot
        // green.
        Assert.Equal("prepare green\nactivate green\n", File.ReadAllText(record));
        Assert.Equal(DeploymentStatus.Failed, steps[1].Status);
        // The first rollback cleared the recorded previous slot, so the second step has nowhere to
        // go. It fails, and that step failure fails the whole execution.
        Assert.StartsWith("deploy.rollback: no prior release to roll back to.", steps[1].Error);
        Assert.EndsWith("(recorded previous slot: 'none').", steps[1].Error);
        var state = (await releaseStates.GetByPipelineAsync(pipeline.Id))!;
        // Green stays live and the previous slot is null, shown as 'none' in the error above.
        Assert.Equal<(string?, string?)>(("green", null), (state.ActiveSlot, state.PreviousSlot));
    }

    /// <summary>
    /// Three canary batches each deploy in turn. The first two are each followed by a health check
    /// whose {slot} is the batch name.
    /// </summary>
    [Fact]
    public async Task Canary_rolls_out_its_batches_in_order_and_records_the_execution()
    {
        await using var engine = await StartAsync();
        var web = TempDirectory();
        // Each batch's health URL is the server address plus the batch name, so these two files
        // make group-a and group-b healthy.
        Write(Path.Combine(web, "group-a"), "ok");
        Write(Path.Combine(web, "group-b"), "ok");
        using var server = new FileServer(web);
        var record = Path.Combine(TempDirectory(), "record.txt");
        var health = new[] { new { type = "http.get", url = server.Url + "{slot}" } };
        var pipeline = await engine.CreatePipelineAsync(null, Step("deploy.canary", new
        {
            batches = new object[]
            {
                new { name = "group-a", deployCommand = $"echo group-a >> {record}", healthAssertions = health },
                new { name = "group-b", deployCommand = $"echo group-b >> {record}", healthAssertions = health },
                new { deployCommand = $"echo rest >> {record}" },
            },
        }));
        var releaseStates = engine.Get<IDeploymentReleaseStateRepository>();
        // Seeds a slot state so the test can check below that a successful canary leaves the slots
        // as they are.
        await releaseStates.UpsertAsync(pipeline.Id, "blue", "green", Guid.NewGuid());

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Succeeded, execution.Status);
        Assert.Equal("group-a\ngroup-b\nrest\n", File.ReadAllText(record));
        var log = Assert.Single(await engine.StepsAsync(execution.Id)).Log;
        // The third batch is rolled out right after group-b's health check. Having no assertions,
        // it logs no check of its own.
        Assert.Contains("[deploy.canary] Health check after group-b: All assertions passed.\n[deploy.canary] Rolling out batch 3.", log);
        Assert.Contains("[deploy.canary] All 3 batch(es) healthy; release recorded.", log);
        var state = (await releaseStates.GetByPipelineAsync(pipeline.Id))!;
        // Only LastSuccessfulExecutionId changes: it becomes this execution's id, while blue and
        // green stay as seeded.
        Assert.Equal<(string?, string?, Guid?)>(("blue", "green", execution.Id), (state.ActiveSlot, state.PreviousSlot, state.LastSuccessfulExecutionId));
    }

    [Fact]
    public async Task Canary_stops_at_the_first_unhealthy_batch_and_rolls_back()
    {
        await using var engine = await StartAsync();
        var web = TempDirectory();
        // Only group-a has a file, so group-b's check gets 404 and group-c is never reached.
        Write(Path.Combine(web, "group-a"), "ok");
        using var server = new FileServer(web);
        var record = Path.Combine(TempDirectory(), "record.txt");
        var health = new[] { new { type = "http.get", url = server.Url + "{slot}" } };
        var pipeline = await engine.CreatePipelineAsync(null, Step("deploy.canary", new
        {
            batches = new[]
            {
                new { name = "group-a", deployCommand = $"echo group-a >> {record}", healthAssertions = health },
                new { name = "group-b", deployCommand = $"echo group-b >> {record}", healthAssertions = health },
                new { name = "group-c", deployCommand = $"echo group-c >> {record}", healthAssertions = health },
            },
            rollbackCommand = $"echo rollback >> {record}",
        }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        Assert.Equal("deploy.canary: group-b failed its health check: Assertion #1 (http.get) failed: Expected HTTP 200, got 404", step.Error);
        Assert.Contains("[deploy.canary] group-b unhealthy; rolling back.", step.Log);
        // group-c's deploy never ran, and rollbackCommand ran once, after group-b.
        Assert.Equal("group-a\ngroup-b\nrollback\n", File.ReadAllText(record));
        // No state was seeded and the run failed, so no release state exists for the pipeline
        // afterwards.
        Assert.Null(await engine.Get<IDeploymentReleaseStateRepository>().GetByPipelineAsync(pipeline.Id));
    }

    /// <summary>
    /// Four publish actions run against one fixture repository, plus a shell step. This checks tag
    /// validation, the result manifests, and that a scoped secret is decrypted for the upload but
    /// never shown in any log.
    /// </summary>
    [Fact]
    public async Task Publish_builds_uploads_reads_the_status_and_releases_from_a_release_tag_with_scoped_secrets()
    {
        await using var engine = await StartAsync();
        var repository = CreatePublishRepository();
        Write(Path.Combine(repository, "artifacts", "app.aab"), "aab!");
        // A random value, so any appearance of it in a log can only come from this secret.
        var secret = "google-service-account-" + Guid.NewGuid().ToString("N");
        // Builds one step's config as JSON: the shared settings plus per-action extras, with a
        // separate result manifest per action. The {{Trigger.Tag}} template is filled from the
        // trigger the run is given.
        object Config(string action, object? extra = null) => Merge(new
        {
            action, repositoryRoot = repository, profile = "publish.json", platform = "android",
            releaseTag = "{{Trigger.Tag}}", resultPath = $"results/{action}.json",
        }, extra);
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("brinorex.app.publish", Config("build")),
            Step("brinorex.app.publish", Config("upload", new
            {
                artifactPaths = new[] { "artifacts/app.aab" },
                secrets = new
                {
                    googleServiceAccountJson = "{{Environment.Secrets.GoogleServiceAccountJson}}",
                    microsoftClientSecret = "{{Environment.Secrets.MicrosoftClientSecret}}",
                },
            })),
            Step("brinorex.app.publish", Config("status")),
            Step("brinorex.app.publish", Config("release")),
            Step("local.shell", new { command = "echo " + secret }));
        // The secret can only be stored after the pipeline exists, since it belongs to the
        // pipeline's target environment. Protect turns the value into cipher text through the
        // engine's own cipher.
        await engine.Add<IEnvironmentSecretRepository, EnvironmentSecret>(new EnvironmentSecret
        {
            Id = Guid.NewGuid(), EnvironmentId = pipeline.TargetEnvironmentId, Name = "GoogleServiceAccountJson",
            CipherText = engine.Get<ISecretCipher>().Protect(secret),
        });
        // Outside the scope of an Android upload: it is never decrypted, and decrypting it would fail the run.
        await engine.Add<IEnvironmentSecretRepository, EnvironmentSecret>(new EnvironmentSecret
        {
            Id = Guid.NewGuid(), EnvironmentId = pipeline.TargetEnvironmentId, Name = "MicrosoftClientSecret", CipherText = "not a cipher text",
        });

        // The tag v1.2.3 is expected to validate against the profile's 1.2.3, judging by the
        // success asserted below.
        var execution = await engine.RunAsync(pipeline.Id, TagTrigger(pipeline.Id, "v1.2.3"));

        Assert.Equal(DeploymentStatus.Succeeded, execution.Status);
        var steps = await engine.StepsAsync(execution.Id);
        Assert.Contains("[brinorex.app.publish] [info] Validated release tag 'v1.2.3' against profile version 1.2.3.", steps[0].Log);
        Assert.Contains("[brinorex.app.publish] build android build=profile version=profile dryRun=False", steps[0].Log);
        Assert.Contains("[release-checkpoint] Submitted: GooglePlay android com.example.app release=none version=1.2.3 build=none\n", steps[1].Log);
        Assert.Contains("[release-checkpoint] Committed: GooglePlay android com.example.app release=none version=1.2.3 build=none\n", steps[1].Log);
        // Pairs each of the first four steps with its action to check the manifest path each one
        // logs.
        foreach (var (step, action) in steps.Take(4).Zip(new[] { "build", "upload", "status", "release" }))
            Assert.Contains($"[brinorex.app.publish] Result manifest: {Path.Combine(repository, "results", action + ".json")}", step.Log);
        using var build = JsonDocument.Parse(File.ReadAllText(Path.Combine(repository, "results", "build.json")));
        Assert.Equal("store", build.RootElement.GetProperty("destination").GetString());
        using var upload = JsonDocument.Parse(File.ReadAllText(Path.Combine(repository, "results", "upload.json")));
        var artifact = Assert.Single(upload.RootElement.GetProperty("artifacts").EnumerateArray());
        // The artifact's size is 4, the byte length of "aab!", and its format is taken from the
        // .aab extension.
        Assert.Equal((Path.Combine(repository, "artifacts", "app.aab"), "aab", 4),
            (artifact.GetProperty("path").GetString(), artifact.GetProperty("format").GetString(), artifact.GetProperty("fileSize").GetInt32()));
        using var status = JsonDocument.Parse(File.ReadAllText(Path.Combine(repository, "results", "status.json")));
        Assert.Equal(0, status.RootElement.GetProperty("entries").GetArrayLength());
        using var release = JsonDocument.Parse(File.ReadAllText(Path.Combine(repository, "results", "release.json")));
        Assert.True(release.RootElement.GetProperty("released").GetBoolean());
        // The shell step printed the plain-text secret, and its log shows *** in its place.
        Assert.Contains("[local.shell] ***\n", steps[4].Log);
        // The secret's text appears in no step's log, the upload step included.
        Assert.All(steps, step => Assert.DoesNotContain(secret, step.Log));
    }

    [Fact]
    public async Task Publish_fails_when_the_release_tag_is_not_the_profile_version()
    {
        await using var engine = await StartAsync();
        var repository = CreatePublishRepository();
        var pipeline = await engine.CreatePipelineAsync(null, Step("brinorex.app.publish", new
        {
            action = "build", repositoryRoot = repository, profile = "publish.json", platform = "android",
            releaseTag = "{{Trigger.Tag}}", resultPath = "results/build.json",
        }));

        // The tag is one patch version ahead of the profile's 1.2.3.
        var execution = await engine.RunAsync(pipeline.Id, TagTrigger(pipeline.Id, "v1.2.4"));

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        Assert.Equal("Release tag version '1.2.4' does not match the publish profile version '1.2.3'.", step.Error);
        // No build manifest was written, so the version check runs before the build action does
        // any work.
        Assert.False(File.Exists(Path.Combine(repository, "results", "build.json")));
    }

    /// <summary>
    /// Four checkouts: a branch over authenticated HTTP, a tag with the .git folders removed, a
    /// shallow single commit, and an update of the first clone to a tag.
    /// </summary>
    [Fact]
    public async Task Git_checkout_clones_a_branch_with_credentials_a_tag_and_a_shallow_commit_and_updates_a_clone()
    {
        await using var engine = await StartAsync();
        var (origin, firstCommit) = CreateGitRepository();
        // The server's root is the folder that holds origin.git, and it asks for Basic
        // credentials.
        using var server = new FileServer(Path.GetDirectoryName(origin)!, "deployer", "Git-Secret-1");
        // Both the dumb-HTTP URL and the file URL point at the same bare repository.
        var http = server.Url + "origin.git";
        var file = "file://" + origin;
        var root = TempDirectory();
        string Target(string name) => Path.Combine(root, name);
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("git.checkout", new { repository = http, username = "deployer", password = "Git-Secret-1", targetPath = Target("feature"), branch = "feature" }),
            Step("git.checkout", new { repository = file, targetPath = Target("tag"), tag = "v1", cleanGitDirs = true }),
            Step("git.checkout", new { repository = file, targetPath = Target("commit"), commit = firstCommit, depth = 1 }),
            Step("git.checkout", new { repository = http, targetPath = Target("feature"), tag = "v1", timeoutSeconds = 60 }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Succeeded, execution.Status);
        var steps = await engine.StepsAsync(execution.Id);
        Assert.Contains($"[git.checkout] {http} at feature -> {Target("feature")}\n", steps[0].Log);
        // The only local branch is feature, so the first clone fetched just the requested branch
        // as a local head.
        Assert.Equal("feature", TestServers.Shell($"git -C {Target("feature")} for-each-ref '--format=%(refname:short)' refs/heads"));
        Assert.Equal("1\n", File.ReadAllText(Path.Combine(Target("tag"), "version.txt")));
        // cleanGitDirs is expected to remove the .git folder from the tag checkout.
        Assert.False(Directory.Exists(Path.Combine(Target("tag"), ".git")));
        Assert.Equal("1\n", File.ReadAllText(Path.Combine(Target("commit"), "version.txt")));
        Assert.Equal(firstCommit, TestServers.Shell($"git -C {Target("commit")} rev-parse HEAD"));
        // depth 1 leaves a history of exactly one commit.
        Assert.Equal("1", TestServers.Shell($"git -C {Target("commit")} rev-list --count HEAD"));
        Assert.Equal("1\n", File.ReadAllText(Path.Combine(Target("feature"), "version.txt")));
        // The updated clone now sits on the first commit, which v1 tags, with version.txt back at
        // 1.
        Assert.Equal(firstCommit, TestServers.Shell($"git -C {Target("feature")} rev-parse HEAD"));
        Assert.All(steps, step => Assert.Contains("[git.checkout] Checked out into ", step.Log));
    }

    [Fact]
    public async Task Git_checkout_with_a_wrong_password_fails_the_step()
    {
        await using var engine = await StartAsync();
        var (origin, _) = CreateGitRepository();
        using var server = new FileServer(Path.GetDirectoryName(origin)!, "deployer", "Git-Secret-1");
        var target = Path.Combine(TempDirectory(), "checkout");
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("git.checkout", new { repository = server.Url + "origin.git", username = "deployer", password = "Wrong-Secret-1", targetPath = target }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        // git exits with code 128 here, and the step error reports that exit code.
        Assert.Equal("git.checkout: command exited with code 128.", step.Error);
        Assert.Contains("Authentication failed", step.Log);
        // A failed clone leaves no target folder behind.
        Assert.False(Directory.Exists(target));
    }

    [Fact]
    public async Task Git_checkout_of_a_repository_that_never_answers_fails_after_its_timeout()
    {
        await using var engine = await StartAsync();
        // Port 0 lets the OS pick a free port. The listener is started but never accepts, so git
        // connects and then waits for an answer that never comes, until the step's timeout ends
        // it.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            var port = ((IPEndPoint)silent.LocalEndpoint).Port;
            var pipeline = await engine.CreatePipelineAsync(null, Step("git.checkout", new
            {
                repository = $"http://127.0.0.1:{port}/origin.git", targetPath = Path.Combine(TempDirectory(), "checkout"), timeoutSeconds = 2,
            }));

            var execution = await engine.RunAsync(pipeline.Id);

            Assert.Equal(DeploymentStatus.Failed, execution.Status);
            var step = Assert.Single(await engine.StepsAsync(execution.Id));
            Assert.Equal("git.checkout: command timed out after 2 seconds.", step.Error);
        }
        finally
        {
            // Stops the listener even when an assertion above throws.
            silent.Stop();
        }
    }

    [Fact]
    public async Task Svn_checkout_checks_out_a_revision_with_credentials_and_a_clean_checkout_replaces_the_target()
    {
        await using var engine = await StartAsync();
        var repository = CreateSvnRepository();
        using var server = new SvnServer(repository);
        var target = Path.Combine(TempDirectory(), "checkout");
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("svn.checkout", new { repository = server.Url, username = SvnServer.User, password = SvnServer.Password, revision = "1", targetPath = target }),
            Step("svn.checkout", new { repository = "file://" + repository, targetPath = target, cleanCheckout = true }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Succeeded, execution.Status);
        var steps = await engine.StepsAsync(execution.Id);
        Assert.Contains($"[svn.checkout] {server.Url} at revision 1 -> {target}\n", steps[0].Log);
        Assert.Contains("[svn.checkout] Checked out revision 1.", steps[0].Log);
        // With no revision given, the step logs HEAD, and the checkout reports revision 2.
        Assert.Contains($"[svn.checkout] file://{repository} at revision HEAD -> {target}\n", steps[1].Log);
        Assert.Contains("[svn.checkout] Checked out revision 2.", steps[1].Log);
        Assert.Equal("2\n", File.ReadAllText(Path.Combine(target, "version.txt")));
        Assert.Equal("file://" + repository, TestServers.Shell($"svn info --show-item url {target}"));
    }

    [Fact]
    public async Task Svn_checkout_with_a_wrong_password_fails_the_step()
    {
        await using var engine = await StartAsync();
        using var server = new SvnServer(CreateSvnRepository());
        var target = Path.Combine(TempDirectory(), "checkout");
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("svn.checkout", new { repository = server.Url, username = SvnServer.User, password = "Wrong-Secret-1", targetPath = target }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        // svn exits with code 1 here, and the step error reports it.
        Assert.Equal("svn.checkout: command exited with code 1.", step.Error);
        // The log is expected to carry the error code svn printed.
        Assert.Contains("E170001", step.Log);
        // No file was checked out, since svnserve only shows the repository to the configured
        // user.
        Assert.False(File.Exists(Path.Combine(target, "version.txt")));
    }

    /// <summary>
    /// Builds a webhook trigger for refs/tags/&lt;tag&gt;. The commit SHA is 32 hex digits from a
    /// GUID plus 8 more, 40 hex characters in all, the length of a SHA-1 commit id.
    /// </summary>
    private static TriggerDeploymentRequest TagTrigger(Guid pipelineId, string tag)
        => new(pipelineId, "ci", TriggerKind: "webhook", TriggerRef: "refs/tags/" + tag,
            TriggerCommitSha: Guid.NewGuid().ToString("N") + "0123abcd", TriggerAuthenticated: true);

    /// <summary>A repository folder with the publish profile of com.example.app 1.2.3.</summary>
    private static string CreatePublishRepository()
    {
        // The profile names version 1.2.3 and an android store configuration, which the publish
        // tests compare tags against.
        var repository = TempDirectory();
        Write(Path.Combine(repository, "publish.json"),
            """{"app":{"project":"App.csproj","applicationId":"com.example.app","version":"1.2.3"},"build":{"platforms":{"android":{"storeConfiguration":"Release"}}}}""");
        return repository;
    }

    /// <summary>The properties of both objects as one JSON object.</summary>
    private static string Merge(object first, object? second)
    {
        // Serializes the first object into a mutable JSON object. Same-named properties of the
        // second then overwrite it; for example, a second object with action "upload" would
        // replace the first's action.
        var merged = JsonSerializer.SerializeToNode(first)!.AsObject();
        if (second is not null)
            foreach (var (name, value) in JsonSerializer.SerializeToNode(second)!.AsObject().ToList())
                merged[name] = value?.DeepClone();
        return merged.ToJsonString();
    }

    /// <summary>
    /// A bare repository origin.git served as it is over dumb HTTP: v1 tags the first commit of main
    /// (version 1), main has a second (version 2) and the branch feature a third.
    /// </summary>
    private static (string Origin, string FirstCommit) CreateGitRepository()
    {
        var root = TempDirectory();
        var work = Path.Combine(root, "work");
        // Passes the author identity inline, so the commits work without any git user setting on
        // the machine.
        const string commit = "git -c user.name=Tester -c user.email=tester@example.com commit -q";
        // First commit on main with version 1, tagged v1. Its hash is read right after, before
        // later commits move HEAD.
        TestServers.Shell($"git init -q -b main {work} && cd {work} && echo 1 > version.txt && git add version.txt && {commit} -m one && git tag v1");
        var firstCommit = TestServers.Shell($"git -C {work} rev-parse HEAD");
        // Second commit on main with version 2, then the branch feature with a third commit, then
        // back to main so the bare clone's HEAD is main.
        TestServers.Shell($"cd {work} && echo 2 > version.txt && {commit} -am two && git checkout -q -b feature && echo feature > version.txt && {commit} -am three && git checkout -q main");
        var origin = Path.Combine(root, "origin.git");
        // update-server-info writes the info files that dumb-HTTP clients read to find refs.
        // Without them the plain file server could not serve the repository to git.
        TestServers.Shell($"git clone -q --bare {work} {origin} && git -C {origin} update-server-info");
        return (origin, firstCommit);
    }

    /// <summary>A repository whose version.txt reads 1 at revision 1 and 2 at revision 2.</summary>
    private static string CreateSvnRepository()
    {
        var root = TempDirectory();
        var repository = Path.Combine(root, "repository");
        var work = Path.Combine(root, "work");
        // Creates the repository, checks it out with a file URL, and commits version.txt twice, so
        // revision 1 holds 1 and revision 2 holds 2.
        TestServers.Shell($"svnadmin create {repository} && svn checkout -q file://{repository} {work} && cd {work} && echo 1 > version.txt && svn add -q version.txt && svn commit -q -m one && echo 2 > version.txt && svn commit -q -m two");
        return repository;
    }

    private static string Write(string path, string text)
    {
        // Creates every missing parent folder first, so tests can write deep paths into a fresh
        // temporary folder in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }


    /// <summary>Serves the files of a folder on 127.0.0.1, asking for Basic credentials when a user is given.</summary>
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public FileServer(string root, string? user = null, string? password = null)
        {
            // A fresh port per server, so servers in one test or in parallel tests do not collide.
            Url = $"http://127.0.0.1:{TestServers.FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The expected header is built once. Anything other than an exact string match,
            // including a missing header, counts as unauthenticated.
            var authorization = user is null ? null : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));
            // Serves requests on a background loop that is never awaited. When Dispose closes the
            // listener, GetContextAsync throws and the loop returns.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // Unescapes the URL path and places it under the root folder, so
                    // /origin.git/info/refs maps to the matching file on disk.
                    var path = Path.Combine(root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/'));
                    if (authorization is not null && context.Request.Headers["Authorization"] != authorization)
                    {
                        context.Response.StatusCode = 401;
                        // The challenge header lets clients such as git see that Basic credentials
                        // are wanted and retry with them.
                        context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"test\"");
                    }
                    else if (File.Exists(path))
                        await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
                    else
                        context.Response.StatusCode = 404;
                    // Every request, whether 401, 200 or 404, is finished here so the client gets
                    // its response.
                    context.Response.Close();
                }
            });
        }

        /// <summary>The base address, ending in a slash.</summary>
        public string Url { get; }

        /// <summary>
        /// Closing the listener ends the background loop as well as the port.
        /// </summary>
        public void Dispose() => _listener.Close();
    }

    /// <summary>svnserve on 127.0.0.1 for one repository, which it shows only to <see cref="User"/>.</summary>
    private sealed class SvnServer : IDisposable
    {
        public const string User = "deployer";
        public const string Password = "Svn-Secret-1";
        private readonly Process _process;

        public SvnServer(string repository)
        {
            // A realm of its own, so no credentials an earlier run left in svn's cache can match.
            Write(Path.Combine(repository, "conf", "svnserve.conf"),
                $"[general]\nanon-access = none\nauth-access = read\npassword-db = passwd\nrealm = {Guid.NewGuid():N}\n");
            // The passwd file holds the single user and password the server accepts.
            Write(Path.Combine(repository, "conf", "passwd"), $"[users]\n{User} = {Password}\n");
            var port = TestServers.FreePort();
            var startInfo = new ProcessStartInfo("svnserve") { RedirectStandardOutput = true, RedirectStandardError = true };
            // -r serves the repository's parent folder, so the URL has to end in the repository's
            // folder name. --foreground keeps the daemon attached to this process, so Kill in
            // Dispose stops it.
            foreach (var argument in new[] { "-d", "--foreground", "--listen-host", "127.0.0.1", "--listen-port", port.ToString(), "-r", Path.GetDirectoryName(repository)! })
                startInfo.ArgumentList.Add(argument);
            _process = Process.Start(startInfo)!;
            Url = $"svn://127.0.0.1:{port}/{Path.GetFileName(repository)}";
            // Polls the port every 100 ms until svnserve accepts. After 50 refused attempts, about
            // 5 seconds, the filter is false and the SocketException escapes the constructor.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    break;
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string Url { get; }

        public void Dispose()
        {
            // Kills the foreground server, then waits for it to exit before the process handle is
            // released.
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
