using System.Reflection;
using BrinoRex.WelroTor.Engine;
using BrinoRex.WelroTor.Engine.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// The stand-in docker CLI under stubs/ comes first on PATH: no Docker engine runs here.
var stubs = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "StubsDirectory").Value;
Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWelroTorEngine(builder.Configuration);
using var host = builder.Build();
await host.Services.GetRequiredService<SeedDataService>().SeedAsync();
await host.RunAsync();
