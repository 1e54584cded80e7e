/*
 * Exercises the export service and the file filter through the composed engine. Checkouts read
 * from git and svn repositories built in temp folders. FTP uploads and the SSH sync script use the
 * local test servers from `TestServers`. Tests that need a real publisher either use the seeded
 * ones by ID or add a fresh one with a unique short name through `AddLocalPublisherAsync`. The
 * refusal tests check the thrown messages and also confirm that no "export" project or extra
 * pipeline was stored. The filter tests cover the built-in rules, per-publisher blacklists, and
 * the blacklist cache.
 */
using System.Runtime.Versioning;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Persistence;
using BrinoRex.WelroTor.Engine.Services;
using static BrinoRex.WelroTor.Engine.Tests.TestEngine;

namespace BrinoRex.WelroTor.Engine.Tests;

/// <summary>
/// The export service through the composed engine: checkouts from local git and svn repositories,
/// uploads to the local FTP server, the sync script over the local sshd, and the file filter.
/// </summary>
public class ExportTests
{
    /// <summary>
    /// The IDs the seed data is expected to give its two publishers. The second one has website
    /// export switched off, as the refusal test below shows by its message naming 'Test Publisher
    /// 2'.
    /// </summary>
    private static readonly Guid SeededPublisher = Guid.Parse("cccccccc-0000-0000-0000-000000000001");
    private static readonly Guid SeededPublisherWithoutWebsiteExport = Guid.Parse("cccccccc-0000-0000-0000-000000000002");

    [Fact]
    public async Task Git_checkout_lands_the_branch_tag_or_commit_in_the_target_path()
    {
        var repository = TempDirectory();
        // The repository history is: on main, "one" (tagged v1), then "two", then "three". A
        // branch named release starts from "two" and holds "release".
        TestServers.Shell("git init -q -b main && git config user.email test@example.test && git config user.name Test"
            + " && echo one > version.txt && git add . && git commit -qm one && git tag v1"
            + " && echo two > version.txt && git commit -qam two"
            + " && git checkout -qb release && echo release > version.txt && git commit -qam release"
            + " && git checkout -q main && echo three > version.txt && git commit -qam three", repository);
        // `HEAD~1` on main is the "two" commit, so the commit checkout below must produce "two".
        var secondCommit = TestServers.Shell("git rev-parse HEAD~1", repository).Trim();
        await using var engine = await StartAsync();
        await engine.Get<SeedDataService>().SeedAsync();
        var exports = engine.Get<IExportService>();
        var url = "file://" + repository;
        // Each checkout gets its own empty target, so the three results can be told apart.
        string branchTarget = TempDirectory(), tagTarget = TempDirectory(), commitTarget = TempDirectory();

        var executions = new[]
        {
            await exports.CheckoutFromGitAsync(SeededPublisher, url, branchTarget, branch: "release", depth: 1),
            await exports.CheckoutFromGitAsync(SeededPublisher, url, tagTarget, tag: "v1"),
            await exports.CheckoutFromGitAsync(SeededPublisher, url, commitTarget, commit: secondCommit, depth: 1),
        };

        // The export calls return executions before they finish, so each one is awaited through
        // the engine before any file is read.
        foreach (var execution in executions)
            Assert.Equal(DeploymentStatus.Succeeded, (await engine.WaitAsync(execution.Id)).Status);
        Assert.Equal("release\n", File.ReadAllText(Path.Combine(branchTarget, "version.txt")));
        // With `depth: 1`, git writes `.git/shallow`, so this file shows the depth was passed on.
        // The tag checkout has no depth, so no such check is made for it.
        Assert.True(File.Exists(Path.Combine(branchTarget, ".git", "shallow")));
        Assert.Equal("one\n", File.ReadAllText(Path.Combine(tagTarget, "version.txt")));
        Assert.Equal("two\n", File.ReadAllText(Path.Combine(commitTarget, "version.txt")));
        Assert.True(File.Exists(Path.Combine(commitTarget, ".git", "shallow")));
    }

    [Fact]
    public async Task Svn_checkout_lands_the_revision_or_head_in_a_cleaned_target_path()
    {
        var root = TempDirectory();
        // The svn repository ends with revision 1 holding "one" and revision 2 holding "two".
        TestServers.Shell("svnadmin create repository && svn checkout -q file://$PWD/repository copy && cd copy"
            + " && echo one > version.txt && svn add -q version.txt && svn commit -qm one"
            + " && echo two > version.txt && svn commit -qm two", root);
        await using var engine = await StartAsync();
        await engine.Get<SeedDataService>().SeedAsync();
        var exports = engine.Get<IExportService>();
        var url = "file://" + Path.Combine(root, "repository");
        string revisionTarget = TempDirectory(), headTarget = TempDirectory();
        // A file placed in the target before the checkout must be gone afterwards. This shows the
        // target is emptied first.
        File.WriteAllText(Path.Combine(headTarget, "stale.txt"), "left over");

        var atRevision = await exports.CheckoutFromSVNAsync(SeededPublisher, url, revisionTarget, revision: "1");
        var atHead = await exports.CheckoutFromSVNAsync(SeededPublisher, url, headTarget);

        Assert.Equal(DeploymentStatus.Succeeded, (await engine.WaitAsync(atRevision.Id)).Status);
        Assert.Equal(DeploymentStatus.Succeeded, (await engine.WaitAsync(atHead.Id)).Status);
        Assert.Equal("one\n", File.ReadAllText(Path.Combine(revisionTarget, "version.txt")));
        Assert.Equal("two\n", File.ReadAllText(Path.Combine(headTarget, "version.txt")));
        Assert.False(File.Exists(Path.Combine(headTarget, "stale.txt")));
    }

    [Theory]
    [InlineData("webapp_data")]
    [InlineData("www")]
    [InlineData("www", "css/site.css")]
    public async Task Ftp_export_uploads_the_source_to_its_folder_of_the_publisher(string folder, string? listed = null)
    {
        await using var engine = await StartAsync();
        var publisher = await AddLocalPublisherAsync(engine, "Export Publisher");
        // Uploads land under the FTP root in the chosen folder, then in a subfolder named after
        // the publisher's short name. The `finally` block removes that subfolder.
        var uploaded = Path.Combine(TestServers.FtpRoot, folder, publisher.ShortName);
        try
        {
            var exports = engine.Get<IExportService>();
            // Rows with "www" use the webpage export; the "webapp_data" row uses the webapp data
            // export. The third row passes one listed file, so only `css/site.css` should be
            // uploaded.
            var execution = folder == "www"
                ? await exports.ExportWebpageAsync(publisher.Id, SourceFolder(), listed is null ? null : [listed])
                : await exports.ExportWebappDataAsync(publisher.Id, SourceFolder());

            Assert.Equal(DeploymentStatus.Succeeded, (await engine.WaitAsync(execution.Id)).Status);
            var index = Path.Combine(uploaded, "index.html");
            // When a file list is given, `index.html` must not exist on the server, which is why
            // null is expected.
            Assert.Equal(listed is null ? "<h1>home</h1>" : null, File.Exists(index) ? File.ReadAllText(index) : null);
            Assert.Equal("body {}", File.ReadAllText(Path.Combine(uploaded, "css", "site.css")));
        }
        finally
        {
            if (Directory.Exists(uploaded)) Directory.Delete(uploaded, recursive: true);
        }
    }

    [Fact]
    [SupportedOSPlatform("linux")]
    public async Task Sync_from_MI_runs_the_sync_script_of_the_publisher_over_SSH_with_its_name_quoted()
    {
        await using var engine = await StartAsync();
        // The apostrophe in the name ends up in the script path. The script only runs if the name
        // is quoted correctly on the remote command line. The GUID keeps the path unique between
        // runs.
        var publisher = await AddLocalPublisherAsync(engine, $"O'Neil Tools {Guid.NewGuid():N}");
        var script = $"/home/vhosts/bin/www/sync_up_now_{publisher.FullName}";
        var marker = Path.Combine("/tmp", $"welrotor-sync-{Guid.NewGuid():N}");
        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        File.WriteAllText(script, $"#!/bin/sh\nwhoami > {marker}\n");
        // The octal string 755 gives 493, which sets rwxr-xr-x so the SSH account can run the
        // script.
        File.SetUnixFileMode(script, (UnixFileMode)Convert.ToInt32("755", 8));
        try
        {
            var execution = await engine.Get<IExportService>().SyncFromMIAsync(publisher.Id, "www");

            Assert.Equal(DeploymentStatus.Succeeded, (await engine.WaitAsync(execution.Id)).Status);
            // The script writes `whoami` into the marker file. The test expects "welrotor", the
            // account the script ran under.
            Assert.Equal("welrotor\n", File.ReadAllText(marker));
        }
        finally
        {
            File.Delete(script);
            File.Delete(marker);
        }
    }

    [Fact]
    public async Task Every_export_refuses_an_unknown_publisher_before_anything_is_stored()
    {
        await using var engine = await StartAsync(start: false);
        await engine.Get<SeedDataService>().SeedAsync();
        var exports = engine.Get<IExportService>();
        var pipelineCount = (await ((InMemoryPipelineRepository)engine.Get<IPipelineRepository>()).GetAllAsync()).Count;
        var unknown = Guid.NewGuid();
        var target = TempDirectory();

        // All five export entry points are checked with the same unknown ID and must give the same
        // message.
        var exportsOfUnknown = new Func<Task>[]
        {
            () => exports.CheckoutFromGitAsync(unknown, "file:///nowhere", target),
            () => exports.CheckoutFromSVNAsync(unknown, "file:///nowhere", target),
            () => exports.ExportWebappDataAsync(unknown, target),
            () => exports.ExportWebpageAsync(unknown, target),
            () => exports.SyncFromMIAsync(unknown, "www"),
        };

        foreach (var export in exportsOfUnknown)
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(export);
            Assert.Equal($"Publisher with ID '{unknown}' not found.", error.Message);
        }
        // No "export" project and no new pipeline may exist afterwards. This shows the publisher
        // is looked up before the shared export project is created.
        Assert.Null(await engine.Get<IProjectRepository>().GetByKeyAsync("export"));
        Assert.Equal(pipelineCount, (await ((InMemoryPipelineRepository)engine.Get<IPipelineRepository>()).GetAllAsync()).Count);
    }

    [Fact]
    public async Task Each_export_refuses_a_publisher_whose_own_switch_is_off_before_anything_is_stored()
    {
        await using var engine = await StartAsync(start: false);
        await engine.Get<SeedDataService>().SeedAsync();
        var exports = engine.Get<IExportService>();
        // Each publisher has exactly one switch turned off, so each refusal is tied to its own
        // switch.
        var withoutWebappData = await AddLocalPublisherAsync(engine, "No Webapp Data", publisher => publisher.WebappDataTestWebsite2MiSwitch = false);
        var withoutSync = await AddLocalPublisherAsync(engine, "No Sync", publisher => publisher.WebsiteMi2WwwSwitch = false);
        var source = TempDirectory();

        var webappData = await Assert.ThrowsAsync<InvalidOperationException>(() => exports.ExportWebappDataAsync(withoutWebappData.Id, source));
        var webpage = await Assert.ThrowsAsync<InvalidOperationException>(() => exports.ExportWebpageAsync(SeededPublisherWithoutWebsiteExport, source));
        var sync = await Assert.ThrowsAsync<InvalidOperationException>(() => exports.SyncFromMIAsync(withoutSync.Id, "www"));

        Assert.Equal("Webapp data export is not enabled for publisher 'No Webapp Data'.", webappData.Message);
        Assert.Equal("Website export is not enabled for publisher 'Test Publisher 2'.", webpage.Message);
        Assert.Equal("MI to WWW sync is not enabled for publisher 'No Sync'.", sync.Message);
        Assert.Null(await engine.Get<IProjectRepository>().GetByKeyAsync("export"));
    }

    [Fact]
    public async Task Exports_share_one_export_project_and_environment_created_on_first_use()
    {
        // The executions are never awaited here, so the test only checks what the export calls
        // store, not whether the checkouts succeed.
        await using var engine = await StartAsync(start: false);
        await engine.Get<SeedDataService>().SeedAsync();
        var exports = engine.Get<IExportService>();

        var executions = new[]
        {
            await exports.CheckoutFromGitAsync(SeededPublisher, "file:///nowhere", TempDirectory()),
            await exports.CheckoutFromSVNAsync(SeededPublisher, "file:///nowhere", TempDirectory()),
        };

        // Both exports must point at the same single project with key "export" and the single
        // environment under it, created by whichever call came first.
        var project = Assert.Single(await engine.Get<IProjectRepository>().GetAllAsync(), project => project.Key == "export");
        var environment = Assert.Single(await engine.Get<IProjectEnvironmentRepository>().GetByProjectAsync(project.Id));
        foreach (var execution in executions)
        {
            var pipeline = (await engine.Get<IPipelineRepository>().GetByIdAsync(execution.PipelineId))!;
            Assert.Equal(project.Id, pipeline.ProjectId);
            Assert.Equal(environment.Id, pipeline.TargetEnvironmentId);
        }
    }

    [Fact]
    public async Task File_filter_excludes_built_in_names_extensions_directories_and_paths()
    {
        await using var engine = await StartAsync(start: false);
        var filter = engine.Get<IFileFilterService>();

        // These paths must be excluded. The rules shown are whole-segment matches ("DOWN" but not
        // "down.txt", "downloads" as a folder but not "downloads.txt"), and paths written with
        // backslashes are excluded like those with slashes.
        Assert.All(new[]
        {
            "site/Thumbs.db", "site/DOWN", "docs/report.tar.pre", "site/.svn/entries", "site/serials",
            "site/downloads/setup.exe", @"site\logs\today.txt", "logs/today.txt",
        }, path => Assert.True(filter.ShouldExclude(path), path));
        // These paths must be kept. The list includes a single space, which must not be excluded.
        Assert.All(new[]
        {
            "site/down.txt", "site/downloads.txt", "site/logs/index.html", "site/serials.php", "site/about.php", " ",
        }, path => Assert.False(filter.ShouldExclude(path), path));
    }

    [Fact]
    public async Task Publisher_blacklist_excludes_its_paths_and_what_lies_under_them_for_that_publisher_only()
    {
        await using var engine = await StartAsync(start: false);
        var filter = engine.Get<IFileFilterService>();
        var publisherId = Guid.NewGuid();
        await engine.Get<IExportBlacklistRepository>().ReplacePublisherBlacklistAsync(publisherId, ["img/old/", @"\private.txt"]);

        // Matching ignores case and a leading slash, and "img/old" matches without its trailing
        // slash. "img/older.png" is kept because only whole path segments match.
        Assert.True(filter.ShouldExclude("/IMG/old/x.png", publisherId));
        Assert.True(filter.ShouldExclude("img/old", publisherId));
        Assert.True(filter.ShouldExclude("private.txt", publisherId));
        Assert.False(filter.ShouldExclude("img/older.png", publisherId));
        // Without a publisher ID, or with a different one, the same path is kept. The blacklist
        // applies only to its own publisher.
        Assert.False(filter.ShouldExclude("img/old/x.png"));
        Assert.False(filter.ShouldExclude("img/old/x.png", Guid.NewGuid()));
    }

    [Fact]
    public async Task Blacklist_is_read_once_and_then_served_from_the_cache_until_UpdateBlacklistAsync_replaces_it()
    {
        await using var engine = await StartAsync(start: false);
        var filter = engine.Get<IFileFilterService>();
        var repository = engine.Get<IExportBlacklistRepository>();
        var publisherId = Guid.NewGuid();
        await repository.ReplacePublisherBlacklistAsync(publisherId, ["old/"]);
        Assert.Equal(["old/"], await filter.GetBlacklistAsync(publisherId));

        // The repository is changed directly, but the filter still returns "old/". It read the
        // list once and now serves it from its cache.
        await repository.ReplacePublisherBlacklistAsync(publisherId, ["elsewhere/"]);
        Assert.Equal(["old/"], await filter.GetBlacklistAsync(publisherId));
        Assert.True(filter.ShouldExclude("old/a.txt", publisherId));

        // `UpdateBlacklistAsync` trims each entry, turns backslashes into slashes and drops blank
        // entries, so only "new/folder" is saved. It writes to the repository and also replaces
        // the cached list, so "old/" stops matching.
        await filter.UpdateBlacklistAsync(publisherId, [@" new\folder ", "", "  "]);

        Assert.Equal(["new/folder"], await repository.GetActivePathsByPublisherAsync(publisherId));
        Assert.Equal(["new/folder"], await filter.GetBlacklistAsync(publisherId));
        Assert.True(filter.ShouldExclude("new/folder/a.txt", publisherId));
        Assert.False(filter.ShouldExclude("old/a.txt", publisherId));
    }

    /// <summary>A publisher on the local servers with every switch on, then <paramref name="change"/> applied.</summary>
    private static async Task<Publisher> AddLocalPublisherAsync(TestEngine engine, string fullName, Action<Publisher>? change = null)
    {
        // The publisher gets a new GUID both as its ID and inside its short name, so repeated runs
        // upload to separate FTP folders.
        var publisher = new Publisher
        {
            Id = Guid.NewGuid(), FullName = fullName, ShortName = "publisher-" + Guid.NewGuid().ToString("N"),
            MiFtpHost = TestServers.Host, MiFtpUser = TestServers.User, MiFtpPass = TestServers.Password,
            WebappDataTestWebsite2MiSwitch = true, WebsiteTestWebsite2MiSwitch = true, WebsiteMi2WwwSwitch = true, IsActive = true,
        };
        // `change` runs before the publisher is saved, so a switch set to false here is what the
        // export service reads.
        change?.Invoke(publisher);
        await engine.Get<IPublisherRepository>().AddAsync(publisher);
        return publisher;
    }

    /// <summary>A folder with index.html and css/site.css.</summary>
    private static string SourceFolder()
    {
        var source = TempDirectory();
        File.WriteAllText(Path.Combine(source, "index.html"), "<h1>home</h1>");
        Directory.CreateDirectory(Path.Combine(source, "css"));
        File.WriteAllText(Path.Combine(source, "css", "site.css"), "body {}");
        return source;
    }
}
