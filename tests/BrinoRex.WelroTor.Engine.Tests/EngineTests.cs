/*
 * Runs whole-engine scenarios through the `TestEngine` helper: seeding, running pipelines, reading
 * back the stored step records, and calling the auth service. Most tests build a pipeline, run it
 * and then check the execution status and each step's status, log and error. The seeding and
 * registration tests pass `start: false` and only call services and repositories directly.
 */
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Services;
using static BrinoRex.WelroTor.Engine.Tests.TestEngine;

namespace BrinoRex.WelroTor.Engine.Tests;

/// <summary>The engine started as a whole: seeding, the runner, the executor and the handler registry.</summary>
public class EngineTests
{
    /// <summary>
    /// The seeded "deploy-api" pipeline has at least two steps. Each step's log shows its handler's
    /// output, and shell output is prefixed with the handler type in brackets.
    /// </summary>
    [Fact]
    public async Task Seeded_demo_pipeline_runs_to_succeeded()
    {
        await using var engine = await StartAsync();
        await engine.Get<SeedDataService>().SeedAsync();
        var pipeline = (await engine.Get<IPipelineRepository>().GetByKeyAsync("deploy-api"))!;

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Succeeded, execution.Status);
        var steps = await engine.StepsAsync(execution.Id);
        Assert.All(steps, step => Assert.Equal(DeploymentStatus.Succeeded, step.Status));
        Assert.Contains("Preparing API deployment", steps[0].Log);
        Assert.Contains("[local.shell] Deployment completed", steps[1].Log);
    }

    [Fact]
    public async Task Failing_step_fails_the_execution_and_later_steps_do_not_run()
    {
        await using var engine = await StartAsync();
        // The shell command prints a line and then exits with code 3, so the first step fails.
        // Only one step record is expected, which shows that the mock step after it was never
        // started.
        var pipeline = await engine.CreatePipelineAsync(null,
            Step("local.shell", new { command = "echo before; exit 3" }),
            Step("mock", new { text = "never" }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        Assert.Equal(DeploymentStatus.Failed, step.Status);
        Assert.Equal("local.shell: command exited with code 3.", step.Error);
        Assert.Contains("[local.shell] before", step.Log);
    }

    [Fact]
    public async Task Unknown_handler_type_fails_its_step()
    {
        await using var engine = await StartAsync();
        // The execution fails at the step rather than when the pipeline is created, so an unknown
        // type is only found at run time.
        var pipeline = await engine.CreatePipelineAsync(null, Step("no.such.handler", new { }));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var step = Assert.Single(await engine.StepsAsync(execution.Id));
        Assert.Equal("No handler is registered for step type 'no.such.handler'.", step.Error);
    }

    [Fact]
    public async Task Step_assertions_run_after_the_step_with_settings_resolved_and_a_failing_one_fails_it()
    {
        await using var engine = await StartAsync();
        var directory = TempDirectory();
        // Only the pipeline settings string uses `$$` interpolation, so `{{directory}}` is filled
        // in here. The assertion strings are plain raw literals, and the engine must resolve their
        // `{{Environment.Settings.outputDirectory}}` placeholder itself.
        var pipeline = await engine.CreatePipelineAsync($$"""{"outputDirectory": "{{directory}}"}""",
            Step("mock", new { text = "checked" }, assertionsJson: """[{"type": "dir.exists", "path": "{{Environment.Settings.outputDirectory}}"}]"""),
            Step("mock", new { text = "missing" }, assertionsJson: """[{"type": "file.exists", "path": "{{Environment.Settings.outputDirectory}}/none"}]"""));

        var execution = await engine.RunAsync(pipeline.Id);

        Assert.Equal(DeploymentStatus.Failed, execution.Status);
        var steps = await engine.StepsAsync(execution.Id);
        Assert.Equal(DeploymentStatus.Succeeded, steps[0].Status);
        Assert.Contains("[assertions] All assertions passed.", steps[0].Log);
        // The error contains the resolved directory, not the placeholder. This proves settings are
        // resolved before assertions run. Assertions are numbered from 1 within each step.
        Assert.Equal($"Step assertions failed: Assertion #1 (file.exists) failed: File not found: {directory}/none", steps[1].Error);
    }

    [Fact]
    public async Task Seeding_twice_adds_nothing_the_second_time()
    {
        // Only services and repositories are used here, so no pipeline needs to run.
        await using var engine = await StartAsync(start: false);
        var seed = engine.Get<SeedDataService>();
        await seed.SeedAsync();
        var templates = engine.Get<IStepTemplateRepository>();
        var firstVersion = await templates.GetLatestVersionAsync((await templates.GetByKeyAsync("git.checkout"))!.Id);
        var admin = await engine.Get<IUserRepository>().GetByUsernameAsync("admin");

        // The second call must find the existing data. The counts below are the same as after one
        // seed, the admin password hash is unchanged, and the latest "git.checkout" template
        // version has the same ID as before.
        await seed.SeedAsync();

        Assert.Equal(2, (await engine.Get<IProjectRepository>().GetAllAsync()).Count);
        Assert.Equal(3, (await engine.Get<IRoleRepository>().GetAllAsync()).Count);
        Assert.Equal(2, (await engine.Get<IPublisherRepository>().GetAllAsync()).Count);
        // `GetAllAsync` is reached through the in-memory class rather than the interface, so this
        // test depends on the in-memory persistence being the one registered.
        Assert.Equal(3, (await ((Persistence.InMemoryUserRoleRepository)engine.Get<IUserRoleRepository>()).GetAllAsync()).Count);
        Assert.Equal(admin!.PasswordHash, (await engine.Get<IUserRepository>().GetByUsernameAsync("admin"))!.PasswordHash);
        Assert.Equal(firstVersion!.Id, (await templates.GetLatestVersionAsync(firstVersion.TemplateId))!.Id);
    }

    [Fact]
    public async Task Register_refuses_a_weak_password_and_a_taken_name_and_keeps_only_a_hash()
    {
        await using var engine = await StartAsync(start: false);
        var auth = engine.Get<IAuthService>();

        // A rejected password must leave no user behind, so validation happens before anything is
        // stored.
        var weak = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.RegisterAsync("eve", "eve@x.local", "Eve", "password"));
        Assert.Contains("uppercase", weak.Message);
        Assert.Null(await engine.Get<IUserRepository>().GetByUsernameAsync("eve"));

        var user = await auth.RegisterAsync("eve", "eve@x.local", "Eve", "Str0ng!Pass");
        // The stored value starts with the algorithm tag prefix shown and never contains the plain
        // password.
        Assert.StartsWith("PBKDF2-SHA256$100000$", user.PasswordHash);
        Assert.DoesNotContain("Str0ng!Pass", user.PasswordHash);
        // "EVE" is refused after "eve" was registered, so usernames are compared ignoring case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.RegisterAsync("EVE", "e2@x.local", "Eve", "Str0ng!Pass"));
    }
}
