using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Secrets;

namespace BrinoRex.WelroTor.Engine.Scheduling;

public static class JobSecretTransportPolicy
{
    /// <summary>True when a step of the job references an environment secret in its config or assertions.</summary>
    public static bool RequiresSecureRunnerTransport(IReadOnlyList<PipelineStep> jobSteps)
        => jobSteps.Any(step => EnvironmentSecretResolver.ContainsSecretPlaceholders(step.HandlerConfigJson)
            || EnvironmentSecretResolver.ContainsSecretPlaceholders(step.AssertionsJson));
}

public static class RunnerTransportSecurity
{
    /// <summary>The capability in which a runner reports how its tasks reach it.</summary>
    public const string TransportKey = "runner.transport";

    /// <summary>
    /// An in-process runner receives nothing over a wire, and a remote one must report an encrypted
    /// channel; a runner that reports neither is not secure.
    /// </summary>
    public static bool IsSecure(IReadOnlyDictionary<string, string> capabilities)
        => capabilities.TryGetValue(TransportKey, out var transport)
           && (string.Equals(transport, "in-process", StringComparison.OrdinalIgnoreCase)
               || string.Equals(transport, "tls", StringComparison.OrdinalIgnoreCase));
}
