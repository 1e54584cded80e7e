using System.Text.Json;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Execution;
using BrinoRex.WelroTor.Engine.Secrets;

namespace BrinoRex.WelroTor.Engine.Handlers;

/// <summary>Finds the handler of a step by its HandlerType and runs it.</summary>
public sealed class DeploymentHandlerRegistry : IDeploymentHandlerRegistry
{
    /// <summary>
    /// Shorter than the executor's 5-second heartbeat window, which drops the calls inside it, so a
    /// heartbeat goes out within a second of the window's end.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);

    private readonly Dictionary<string, IDeploymentHandler> _handlers;
    private readonly IDeploymentExecutionRepository _executions;

    public DeploymentHandlerRegistry(IEnumerable<IDeploymentHandler> handlers, IDeploymentExecutionRepository executions)
    {
        _handlers = handlers.ToDictionary(handler => handler.Type, StringComparer.OrdinalIgnoreCase);
        _executions = executions;
    }

    /// <summary>
    /// Resolves the step's placeholders through <paramref name="context"/> and runs its handler,
    /// publishing progress for the job while it runs, which keeps the job's lease.
    /// A thrown failure, an unknown handler type included, becomes a failed result; cancellation of
    /// <paramref name="ct"/> is passed on. Secrets are masked in the step log and the error.
    /// </summary>
    public async Task<StepExecutionResult> ExecuteAsync(PipelineStep step, ExecutionEnvironmentContext context,
        DeploymentStepExecution stepExecution, SecretLogMasker masker, JobStepContext jobStepContext, CancellationToken ct)
    {
        try
        {
            if (!_handlers.TryGetValue(step.HandlerType, out var handler))
                throw new InvalidOperationException($"No handler is registered for step type '{step.HandlerType}'.");
            var execution = await _executions.GetByIdAsync(stepExecution.DeploymentExecutionId, ct)
                ?? throw new InvalidOperationException($"Execution {stepExecution.DeploymentExecutionId} was not found.");
            var resolved = step with
            {
                HandlerConfigJson = context.Resolve(step.HandlerConfigJson),
                AssertionsJson = context.Resolve(step.AssertionsJson),
            };
            using (var running = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                var heartbeat = HeartbeatAsync(jobStepContext, step.Name, running.Token);
                try
                {
                    await handler.ExecuteAsync(new HandlerExecutionContext(resolved, stepExecution, execution), ct);
                }
                finally
                {
                    await running.CancelAsync();
                    await heartbeat;
                }
            }
            return new StepExecutionResult(true, null, JsonSerializer.Serialize(new { handler = handler.Type, completedAt = DateTimeOffset.UtcNow }));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            stepExecution.Log += $"[{step.HandlerType}] Step failed: {ex.Message}\n";
            return new StepExecutionResult(false, masker.Mask(ex.Message), null);
        }
        finally
        {
            stepExecution.Log = masker.Mask(stepExecution.Log);
        }
    }

    /// <summary>
    /// A progress call that finds the job's lease lost cancels the step itself, through the token the
    /// handler runs with, so its failure needs no handling here.
    /// </summary>
    private static async Task HeartbeatAsync(JobStepContext jobStepContext, string stepName, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(HeartbeatInterval, ct);
                await jobStepContext.PublishProgressAsync($"Running step '{stepName}'.");
            }
        }
        catch (Exception)
        {
        }
    }
}
