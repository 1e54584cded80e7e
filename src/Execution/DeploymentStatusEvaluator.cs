using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.Execution;

/// <summary>The status of an execution without job rows, from its step attempts.</summary>
public static class DeploymentStatusEvaluator
{
    /// <summary>
    /// Only the latest attempt of each step counts (the last one recorded). Any running step makes
    /// the execution Running, then a step waiting for approval Waiting, then a pending one Pending,
    /// then a failure Failed, then a cancellation Cancelled; otherwise it Succeeded. No attempts at
    /// all is Pending.
    /// </summary>
    public static DeploymentStatus EvaluateLatestAttempts(IReadOnlyList<DeploymentStepExecution> stepExecutions)
    {
        var latest = stepExecutions.GroupBy(step => step.PipelineStepId).Select(group => group.Last().Status).ToList();
        if (latest.Count == 0) return DeploymentStatus.Pending;
        if (latest.Contains(DeploymentStatus.Running)) return DeploymentStatus.Running;
        if (latest.Contains(DeploymentStatus.Waiting)) return DeploymentStatus.Waiting;
        if (latest.Contains(DeploymentStatus.Pending)) return DeploymentStatus.Pending;
        if (latest.Contains(DeploymentStatus.Failed)) return DeploymentStatus.Failed;
        if (latest.Contains(DeploymentStatus.Cancelled)) return DeploymentStatus.Cancelled;
        return DeploymentStatus.Succeeded;
    }
}
