/*
 * Holds the deleted and failed counts of one workspace cleanup.
 */
namespace BrinoRex.WelroTor.Engine.Execution;

public sealed record WorkspaceCleanupResult(int Deleted, int Failures)
{
    public static WorkspaceCleanupResult Empty { get; } = new(0, 0);
}
