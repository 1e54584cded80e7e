/*
 * Runs the engine inside this script's process with warning-level logging, seeds it, looks up the
 * pipeline named by the single argument and triggers one execution of it. It then polls the
 * execution by its Id every half second until it is neither Pending nor Running. It prints each
 * step attempt in Order with its status, any error and its log. The exit code is 0 only for
 * Succeeded, 1 for an unknown key or any other final status, and 2 for a wrong argument count.
 */
#:project ../src/BrinoRex.WelroTor.Engine.csproj
#:property PublishAot=false
// The README's example: a caller that starts the engine in this process, seeds it, triggers the
// pipeline whose key is given, waits for the run to end and prints each step's status and log.
//   dotnet run examples/trigger.cs -- deploy-dev
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine;
using BrinoRex.WelroTor.Engine.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run examples/trigger.cs -- <pipelineKey>");
    return 2;
}

var builder = Host.CreateApplicationBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddWelroTorEngine(builder.Configuration);
using var host = builder.Build();
var services = host.Services;
// Seeding comes before the key lookup so that a seeded pipeline can be found; the host is not
// started yet.
await services.GetRequiredService<SeedDataService>().SeedAsync();

var pipeline = await services.GetRequiredService<IPipelineRepository>().GetByKeyAsync(args[0]);
if (pipeline is null)
{
    Console.Error.WriteLine($"No pipeline has the key '{args[0]}'.");
    return 1;
}

// The host is started only once the key has matched, so an unknown key returns 1 without starting
// it.
await host.StartAsync();
var execution = await services.GetRequiredService<IDeploymentService>()
    .TriggerDeploymentAsync(new TriggerDeploymentRequest(pipeline.Id, "example", $"Triggered by examples/trigger.cs"));
var executions = services.GetRequiredService<IDeploymentExecutionRepository>();
// A Waiting execution also leaves this loop and is reported with that status.
while (execution.Status is DeploymentStatus.Pending or DeploymentStatus.Running)
{
    await Task.Delay(500);
    execution = (await executions.GetByIdAsync(execution.Id))!;
}

foreach (var step in (await services.GetRequiredService<IDeploymentStepExecutionRepository>().GetByDeploymentAsync(execution.Id)).OrderBy(s => s.Order))
{
    Console.WriteLine($"--- step {step.Order}: {step.Status}{(step.Error is null ? "" : $" ({step.Error})")}");
    Console.Write(step.Log);
}
Console.WriteLine($"Pipeline '{pipeline.Key}', execution {execution.Id}: {execution.Status}");
await host.StopAsync();
return execution.Status == DeploymentStatus.Succeeded ? 0 : 1;
