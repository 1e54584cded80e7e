using System.IO.Compression;
using System.Text;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.ArtifactStorage;
using Microsoft.Extensions.Logging.Abstractions;
using static BrinoRex.WelroTor.Engine.Tests.TestEngine;

namespace BrinoRex.WelroTor.Engine.Tests;

/// <summary>
/// Artifacts: the S3 object store against moto, the file-system and the S3 artifact store through the
/// same checks, and a job's artifacts handed to a later job of the pipeline, also across a retry.
/// Every S3 test has a bucket of its own, every file-system store a folder of its own.
/// </summary>
public class ArtifactTests
{
    public enum StoreKind
    {
        FileSystem,
        S3,
        /// <summary>S3ArtifactStore over an object store that signs no URLs, so downloads come as streams.</summary>
        S3WithoutPresignedUrls,
    }

    private static readonly HttpClient Http = new();

    [Fact]
    public async Task S3_settings_compose_the_S3_store_and_without_them_the_file_system_store()
    {
        await using (var plain = await StartAsync(start: false))
            Assert.IsType<FileSystemArtifactStore>(plain.Get<IArtifactStore>());

        var bucket = await CreateBucketAsync();
        await using var engine = await StartAsync(S3Settings(bucket, prefix: "/team/artifacts/"), start: false);
        var store = Assert.IsType<S3ArtifactStore>(engine.Get<IArtifactStore>());
        var executionId = Guid.NewGuid();
        await store.SaveStreamAsync(executionId, "build", "app.txt", Content("built"), CancellationToken.None);

        using var client = S3Client();
        var listed = await client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket });
        Assert.Equal($"team/artifacts/{executionId:N}/build/app.txt", Assert.Single(listed.S3Objects).Key);
    }

    [Fact]
    public async Task S3_object_store_puts_lists_reads_presigns_and_deletes_objects()
    {
        var objects = new S3ObjectStore(ObjectStoreOptions(await CreateBucketAsync()));
        var ct = CancellationToken.None;
        await objects.PutAsync("runs/one/a.txt", Content("alpha"), ct);
        await objects.PutAsync("runs/one/b.txt", Content("beta"), ct);
        await objects.PutAsync("runs/two/c.txt", Content("gamma"), ct);

        var listed = await objects.ListAsync("runs/one/", ct);
        Assert.Equal([("runs/one/a.txt", 5L), ("runs/one/b.txt", 4L)], listed.Select(entry => (entry.Key, entry.Size)).Order());
        Assert.True(await objects.ExistsAsync("runs/two/c.txt", ct));
        Assert.False(await objects.ExistsAsync("runs/two/missing.txt", ct));
        Assert.Equal("alpha", await ReadToEndAsync((await objects.OpenReadAsync("runs/one/a.txt", ct))!));
        Assert.Null(await objects.OpenReadAsync("runs/two/missing.txt", ct));

        Assert.Equal("gamma", await Http.GetStringAsync(objects.PresignGet("runs/two/c.txt", TimeSpan.FromMinutes(5))));
        using (var put = await Http.PutAsync(objects.PresignPut("runs/two/d.txt", TimeSpan.FromMinutes(5)), new StringContent("delta")))
            put.EnsureSuccessStatusCode();
        Assert.Equal("delta", await ReadToEndAsync((await objects.OpenReadAsync("runs/two/d.txt", ct))!));

        await objects.DeleteAsync("runs/two/c.txt", ct);
        await objects.DeleteAsync("runs/two/c.txt", ct);
        await objects.DeleteByPrefixAsync("runs/one/", ct);
        Assert.Equal(["runs/two/d.txt"], (await objects.ListAsync("runs/", ct)).Select(entry => entry.Key));
    }

    [Theory]
    [InlineData(StoreKind.FileSystem)]
    [InlineData(StoreKind.S3)]
    public async Task Saved_file_stream_and_zipped_directory_are_listed_per_job_and_for_the_execution(StoreKind kind)
    {
        var store = await CreateStoreAsync(kind);
        var executionId = Guid.NewGuid();
        var source = SourceDirectory();
        var ct = CancellationToken.None;

        var file = await store.SaveFileAsync(executionId, "build", Path.Combine(source, "app.txt"), "app.txt", ct);
        var directory = await store.SaveDirectoryAsync(executionId, "build", Path.Combine(source, "site"), "site", ct);
        var stream = await store.SaveStreamAsync(executionId, "deploy", "report.json", Content("{}"), ct);
        await store.SaveFileAsync(executionId, Path.Combine(source, "app.txt"), "notes.txt", ct);

        Assert.Equal([("app.txt", 5L), ("site.zip", directory.SizeBytes), ("report.json", 2L)],
            new[] { file, directory, stream }.Select(artifact => (artifact.Name, artifact.SizeBytes)));
        Assert.Equal([("app.txt", 5L), ("site.zip", directory.SizeBytes)],
            store.List(executionId, "build").Select(artifact => (artifact.Name, artifact.SizeBytes)));
        Assert.Equal(["notes.txt"], store.List(executionId).Select(artifact => artifact.Name));
        Assert.Equal(["build/app.txt", "build/site.zip", "default/notes.txt", "deploy/report.json"],
            store.ListAll(executionId).Select(artifact => $"{artifact.JobKey}/{artifact.Name}"));
    }

    [Theory]
    [InlineData(StoreKind.FileSystem)]
    [InlineData(StoreKind.S3)]
    [InlineData(StoreKind.S3WithoutPresignedUrls)]
    public async Task Download_gives_the_saved_content_as_a_local_path_a_presigned_url_or_a_stream(StoreKind kind)
    {
        var store = await CreateStoreAsync(kind);
        var executionId = Guid.NewGuid();
        var source = SourceDirectory();
        await store.SaveFileAsync(executionId, "build", Path.Combine(source, "app.txt"), "app.txt", CancellationToken.None);
        await store.SaveDirectoryAsync(executionId, "build", Path.Combine(source, "site"), "site", CancellationToken.None);

        var file = await store.OpenDownloadAsync(executionId, "build", "app.txt");

        Assert.IsType(kind switch
        {
            StoreKind.FileSystem => typeof(ArtifactDownload.LocalPath),
            StoreKind.S3 => typeof(ArtifactDownload.RemoteUrl),
            _ => typeof(ArtifactDownload.StreamContent),
        }, file);
        Assert.Equal("built", Encoding.UTF8.GetString(await ReadAsync(file!)));
        var directory = await store.OpenDownloadAsync(executionId, "build", "site.zip");
        using var zip = new ZipArchive(new MemoryStream(await ReadAsync(directory!)));
        Assert.Equal("<h1>site</h1>", await ReadToEndAsync(zip.GetEntry("index.html")!.Open()));
        Assert.Null(await store.OpenDownloadAsync(executionId, "build", "missing.txt"));
    }

    [Theory]
    [InlineData(StoreKind.FileSystem)]
    [InlineData(StoreKind.S3)]
    [InlineData(StoreKind.S3WithoutPresignedUrls)]
    public async Task Presigned_upload_is_offered_by_S3_only_and_filled_by_a_plain_PUT(StoreKind kind)
    {
        var store = await CreateStoreAsync(kind);
        var executionId = Guid.NewGuid();

        var upload = store.PresignUpload(executionId, "build", "bundle?.tar");

        Assert.Equal(kind == StoreKind.S3, store.SupportsPresignedUpload);
        if (kind != StoreKind.S3)
        {
            Assert.Null(upload);
            return;
        }
        Assert.Equal(("PUT", $"artifacts/{executionId:N}/build/bundle_.tar"), (upload.Method, upload.Key));
        using (var put = await Http.PutAsync(upload.Url, new ByteArrayContent("uploaded"u8.ToArray())))
            put.EnsureSuccessStatusCode();
        var uploaded = Assert.Single(store.List(executionId, "build"));
        Assert.Equal(("bundle_.tar", 8L), (uploaded.Name, uploaded.SizeBytes));
    }

    [Theory]
    [InlineData(StoreKind.FileSystem)]
    [InlineData(StoreKind.S3)]
    public async Task Cleanup_removes_executions_older_than_the_cutoff_except_referenced_ones(StoreKind kind)
    {
        var store = await CreateStoreAsync(kind);
        Guid old = Guid.NewGuid(), referenced = Guid.NewGuid(), recent = Guid.NewGuid();
        await store.SaveStreamAsync(old, "build", "app.txt", Content("old"), CancellationToken.None);
        await store.SaveStreamAsync(referenced, "build", "app.txt", Content("referenced"), CancellationToken.None);
        var cutoff = await PassNextWholeSecondAsync();
        await store.SaveStreamAsync(recent, "build", "app.txt", Content("recent"), CancellationToken.None);

        Assert.Equal([recent], store.ListRecentExecutionIds(cutoff));
        Assert.Equal(1, store.CleanupOlderThan(cutoff, new HashSet<Guid> { referenced }));

        Assert.Empty(store.ListAll(old));
        Assert.Single(store.ListAll(referenced));
        Assert.Single(store.ListAll(recent));
    }

    [Theory]
    [InlineData(StoreKind.FileSystem)]
    [InlineData(StoreKind.S3)]
    public async Task Unsafe_job_keys_are_refused_and_unsafe_names_stay_inside_their_job(StoreKind kind)
    {
        var store = await CreateStoreAsync(kind);
        var executionId = Guid.NewGuid();
        var source = SourceDirectory();
        var ct = CancellationToken.None;
        await store.SaveFileAsync(executionId, Path.Combine(source, "app.txt"), "app.txt", ct);

        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveFileAsync(executionId, "../build", Path.Combine(source, "app.txt"), "app.txt", ct));
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveStreamAsync(executionId, "../build", "app.txt", Content("x"), ct));
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveDirectoryAsync(executionId, "../build", Path.Combine(source, "site"), "site", ct));
        Assert.Empty(store.List(executionId, "../build"));
        Assert.Null(await store.OpenDownloadAsync(executionId, "build/..", "app.txt"));
        Assert.Null(await store.OpenDownloadAsync(executionId, "build", "../app.txt"));

        var stored = await store.SaveStreamAsync(executionId, "build", "../../escape.txt", Content("x"), ct);

        Assert.Equal("_.._escape.txt", stored.Name);
        Assert.Equal(["build/_.._escape.txt", "default/app.txt"], store.ListAll(executionId).Select(artifact => $"{artifact.JobKey}/{artifact.Name}"));
    }

    [Theory]
    [InlineData(StoreKind.FileSystem)]
    [InlineData(StoreKind.S3)]
    public async Task Second_job_finds_the_artifact_of_the_first_job_in_its_inputs(StoreKind kind)
    {
        await using var engine = await StartAsync(kind == StoreKind.S3 ? S3Settings(await CreateBucketAsync()) : null);
        var pipeline = await CreateBuildAndDeployPipelineAsync(engine, deployCondition: "true");

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Succeeded, execution.Status);
        Assert.Equal(["app.txt", "site.zip"], engine.Get<IArtifactStore>().List(execution.Id, "build").Select(artifact => artifact.Name));
    }

    [Fact]
    public async Task Retried_job_reads_the_artifact_of_the_carried_over_job_from_the_original_execution()
    {
        await using var engine = await StartAsync();
        var marker = Path.Combine(TempDirectory(), "retry-marker");
        var pipeline = await CreateBuildAndDeployPipelineAsync(engine, deployCondition: $"test -f {marker}");
        var original = await engine.RunAsync(pipeline.Id);
        Assert.Equal([DeploymentStatus.Succeeded, DeploymentStatus.Failed], (await engine.StepsAsync(original.Id)).Select(step => step.Status));
        File.WriteAllText(marker, "");

        var retry = await engine.Get<IDeploymentService>().RetryFailedJobsAsync(original.Id, "test");
        retry = await engine.WaitAsync(retry.Id);

        Assert.Equal(DeploymentStatus.Succeeded, retry.Status);
        var build = (await engine.Get<IDeploymentJobExecutionRepository>().GetByExecutionAsync(retry.Id)).Single(job => job.JobKey == "build");
        Assert.NotNull(build.SourceJobExecutionId);
        Assert.Empty(engine.Get<IArtifactStore>().List(retry.Id, "build"));
        Assert.Equal(DeploymentStatus.Succeeded, Assert.Single(await engine.StepsAsync(retry.Id)).Status);
    }

    /// <summary>
    /// Job "build" leaves app.txt and the folder site in its artifacts; job "deploy" depends on it,
    /// takes app.txt as input and fails unless <paramref name="deployCondition"/> holds and the input
    /// has the content build wrote.
    /// </summary>
    private static async Task<Pipeline> CreateBuildAndDeployPipelineAsync(TestEngine engine, string deployCondition)
    {
        Guid buildJobId = Guid.NewGuid(), deployJobId = Guid.NewGuid();
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("local.shell", new
            {
                command = "mkdir -p {{Workspace}}/artifacts/site && printf 'built by build' > {{Workspace}}/artifacts/app.txt"
                          + " && printf '<h1>site</h1>' > {{Workspace}}/artifacts/site/index.html",
            }, jobId: buildJobId),
            Step("local.shell", new
            {
                command = deployCondition + " && test \"$(cat {{Workspace}}/inputs/build/app.txt)\" = 'built by build'",
            }, jobId: deployJobId));
        await engine.Add<IPipelineJobRepository, PipelineJob>(new PipelineJob
        {
            Id = buildJobId, PipelineId = pipeline.Id, Key = "build", Name = "Build", Order = 1,
        });
        await engine.Add<IPipelineJobRepository, PipelineJob>(new PipelineJob
        {
            Id = deployJobId, PipelineId = pipeline.Id, Key = "deploy", Name = "Deploy", Order = 2,
            DependsOnJson = """["build"]""", ArtifactInputsJson = """[{"fromJob":"build","name":"app.txt"}]""",
        });
        return pipeline;
    }

    private static async Task<IArtifactStore> CreateStoreAsync(StoreKind kind) => kind switch
    {
        StoreKind.FileSystem => new FileSystemArtifactStore(
            new ArtifactStoreOptions { Root = TempDirectory() }, NullLogger<FileSystemArtifactStore>.Instance),
        StoreKind.S3 => new S3ArtifactStore(
            new S3ObjectStore(ObjectStoreOptions(await CreateBucketAsync())), new S3ArtifactStoreOptions()),
        _ => new S3ArtifactStore(
            new UnsignedObjectStore(new S3ObjectStore(ObjectStoreOptions(await CreateBucketAsync()))), new S3ArtifactStoreOptions()),
    };

    /// <summary>A folder with app.txt ("built") and site/index.html.</summary>
    private static string SourceDirectory()
    {
        var directory = TempDirectory();
        File.WriteAllText(Path.Combine(directory, "app.txt"), "built");
        Directory.CreateDirectory(Path.Combine(directory, "site"));
        File.WriteAllText(Path.Combine(directory, "site", "index.html"), "<h1>site</h1>");
        return directory;
    }

    private static async Task<string> CreateBucketAsync()
    {
        var bucket = "artifact-tests-" + Guid.NewGuid().ToString("N");
        using var client = S3Client();
        await client.PutBucketAsync(bucket);
        return bucket;
    }

    private static AmazonS3Client S3Client()
        => new(new BasicAWSCredentials("test", "test"),
            new AmazonS3Config { ServiceURL = TestServers.S3Url, ForcePathStyle = true, AuthenticationRegion = "us-east-1" });

    private static S3ObjectStoreOptions ObjectStoreOptions(string bucket)
        => new() { ServiceUrl = TestServers.S3Url, Bucket = bucket, AccessKey = "test", SecretKey = "test" };

    private static Dictionary<string, string?> S3Settings(string bucket, string? prefix = null) => new()
    {
        ["Artifacts:S3:ServiceUrl"] = TestServers.S3Url,
        ["Artifacts:S3:Bucket"] = bucket,
        ["Artifacts:S3:AccessKey"] = "test",
        ["Artifacts:S3:SecretKey"] = "test",
        ["Artifacts:S3:Region"] = "us-east-1",
        ["Artifacts:S3:ForcePathStyle"] = "true",
        ["Artifacts:S3:Prefix"] = prefix,
    };

    private static MemoryStream Content(string text) => new(Encoding.UTF8.GetBytes(text));

    private static async Task<string> ReadToEndAsync(Stream stream)
    {
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }

    private static async Task<byte[]> ReadAsync(ArtifactDownload download)
    {
        switch (download)
        {
            case ArtifactDownload.LocalPath local:
                return await File.ReadAllBytesAsync(local.Path);
            case ArtifactDownload.RemoteUrl remote:
                return await Http.GetByteArrayAsync(remote.Url);
            case ArtifactDownload.StreamContent content:
                await using (var stream = await content.OpenAsync(CancellationToken.None))
                {
                    var buffer = new MemoryStream();
                    await stream.CopyToAsync(buffer);
                    return buffer.ToArray();
                }
            default:
                throw new InvalidOperationException($"Unknown download {download}.");
        }
    }

    /// <summary>
    /// Waits until the next whole second has passed and returns it: S3 keeps modification times in
    /// whole seconds, so what was written before lies before it and what is written after does not.
    /// </summary>
    private static async Task<DateTimeOffset> PassNextWholeSecondAsync()
    {
        var now = DateTimeOffset.UtcNow;
        var next = new DateTimeOffset(now.UtcTicks - now.UtcTicks % TimeSpan.TicksPerSecond, TimeSpan.Zero).AddSeconds(1);
        await Task.Delay(next - now + TimeSpan.FromMilliseconds(100));
        return next;
    }

    /// <summary>An object store that signs no URLs, over one that does.</summary>
    private sealed class UnsignedObjectStore(IObjectStore inner) : IObjectStore
    {
        public bool SupportsPresign => false;
        public Task PutAsync(string key, Stream content, CancellationToken ct) => inner.PutAsync(key, content, ct);
        public Task<IReadOnlyList<ObjectEntry>> ListAsync(string keyPrefix, CancellationToken ct) => inner.ListAsync(keyPrefix, ct);
        public Task<bool> ExistsAsync(string key, CancellationToken ct) => inner.ExistsAsync(key, ct);
        public Task<Stream?> OpenReadAsync(string key, CancellationToken ct) => inner.OpenReadAsync(key, ct);
        public string PresignGet(string key, TimeSpan ttl) => throw new InvalidOperationException("No signing.");
        public Task DeleteAsync(string key, CancellationToken ct) => inner.DeleteAsync(key, ct);
        public Task DeleteByPrefixAsync(string keyPrefix, CancellationToken ct) => inner.DeleteByPrefixAsync(keyPrefix, ct);
    }
}
