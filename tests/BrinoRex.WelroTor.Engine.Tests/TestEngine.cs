using System.Reflection;
using System.Text.Json;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Persistence;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BrinoRex.WelroTor.Engine.Tests;

/// <summary>
/// The engine composed as the start composes it, with a store of its own, a runner that polls every
/// 200 ms and a fresh artifact folder. The stand-ins under stubs/ come first on PATH.
/// </summary>
internal sealed class TestEngine : IAsyncDisposable
{
    static TestEngine()
    {
        var stubs = typeof(TestEngine).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "StubsDirectory").Value;
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    private TestEngine(IHost host) => Host = host;

    public IHost Host { get; }

    public IServiceProvider Services => Host.Services;

    /// <summary>Builds the engine; <paramref name="start"/> false leaves its workers stopped.</summary>
    public static async Task<TestEngine> StartAsync(
        IDictionary<string, string?>? settings = null, Action<IServiceCollection>? configure = null, bool start = true)
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["EmbeddedRunner:PollInterval"] = "00:00:00.2",
            ["Artifacts:Root"] = TempDirectory(),
        });
        builder.Configuration.AddInMemoryCollection(settings ?? new Dictionary<string, string?>());
        builder.Services.AddWelroTorEngine(builder.Configuration);
        configure?.Invoke(builder.Services);
        var engine = new TestEngine(builder.Build());
        if (start) await engine.Host.StartAsync();
        return engine;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Adds a row to the table behind a repository whose interface has no add of its own.</summary>
    public Task Add<TRepository, T>(T row) where TRepository : notnull where T : class
        => ((InMemoryRepository<T>)(object)Get<TRepository>()).AddAsync(row);

    /// <summary>A step of the given type and config (an object is serialized, a string taken as JSON).</summary>
    public static PipelineStep Step(string handlerType, object config, string? assertionsJson = null, Guid? jobId = null, int? timeoutMinutes = null)
        => new()
        {
            Id = Guid.NewGuid(),
            Name = handlerType,
            HandlerType = handlerType,
            HandlerConfigJson = config as string ?? JsonSerializer.Serialize(config),
            AssertionsJson = assertionsJson,
            JobId = jobId,
            TimeoutMinutes = timeoutMinutes,
        };

    /// <summary>A project with one environment of the given settings and a pipeline of the steps, ordered as given.</summary>
    public async Task<Pipeline> CreatePipelineAsync(string? settingsJson, params PipelineStep[] steps)
    {
        var project = new Project { Id = Guid.NewGuid(), Name = "Test project", Key = "project-" + Guid.NewGuid().ToString("N"), IsActive = true };
        await Get<IProjectRepository>().AddAsync(project);
        var environment = new ProjectEnvironment
        {
            Id = Guid.NewGuid(), ProjectId = project.Id, EnvironmentName = "Test", EnvironmentKey = "test", SettingsJson = settingsJson,
        };
        await Get<IProjectEnvironmentRepository>().AddAsync(environment);
        var pipeline = new Pipeline
        {
            Id = Guid.NewGuid(), ProjectId = project.Id, Name = "Test pipeline", Key = "pipeline-" + Guid.NewGuid().ToString("N"),
            TargetEnvironmentId = environment.Id, IsEnabled = true,
        };
        await Get<IPipelineRepository>().AddAsync(pipeline);
        for (var i = 0; i < steps.Length; i++)
        {
            steps[i].PipelineId = pipeline.Id;
            steps[i].Order = i + 1;
            await Get<IPipelineStepRepository>().AddAsync(steps[i]);
        }
        return pipeline;
    }

    /// <summary>Triggers the pipeline and waits for the run to end.</summary>
    public async Task<DeploymentExecution> RunAsync(Guid pipelineId, TriggerDeploymentRequest? request = null)
    {
        var execution = await Get<IDeploymentService>().TriggerDeploymentAsync(request ?? new TriggerDeploymentRequest(pipelineId, "test"));
        return await WaitAsync(execution.Id);
    }

    /// <summary>Waits until <paramref name="until"/> holds, by default until the execution is no longer Pending or Running.</summary>
    public async Task<DeploymentExecution> WaitAsync(Guid executionId, Func<DeploymentExecution, bool>? until = null, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var execution = (await Get<IDeploymentExecutionRepository>().GetByIdAsync(executionId))!;
            if (until?.Invoke(execution) ?? execution.Status is not (DeploymentStatus.Pending or DeploymentStatus.Running))
                return execution;
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Execution {executionId} is still {execution.Status}.");
            await Task.Delay(100);
        }
    }

    /// <summary>The step attempts of an execution, by step order.</summary>
    public async Task<IReadOnlyList<DeploymentStepExecution>> StepsAsync(Guid executionId)
        => (await Get<IDeploymentStepExecutionRepository>().GetByDeploymentAsync(executionId)).OrderBy(step => step.Order).ToList();

    public static string TempDirectory()
    {
        var directory = Path.Combine(Path.GetTempPath(), "welrotor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    public async ValueTask DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
    }
}
