using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Application.StoreConnectors;
using BrinoRex.WelroTor.Engine.ArtifactStorage;
using BrinoRex.WelroTor.Engine.Execution;
using BrinoRex.WelroTor.Engine.Handlers;
using BrinoRex.WelroTor.Engine.Notifications;
using BrinoRex.WelroTor.Engine.Persistence;
using BrinoRex.WelroTor.Engine.Scheduling;
using BrinoRex.WelroTor.Engine.Secrets;
using BrinoRex.WelroTor.Engine.Services;
using BrinoRex.WelroTor.Engine.StoreConnectors;
using BrinoRex.WelroTor.Engine.Workers;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.WelroTor.Engine;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the whole engine: the in-memory store, the services, scheduler, executor,
    /// handlers, notifier, store connectors, artifact store and the hosted workers. Settings come
    /// from the sections "EmbeddedRunner" and "Artifacts"; artifacts go to S3 when "Artifacts:S3"
    /// names a service URL and a bucket, else to the folder "Artifacts:Root".
    /// </summary>
    public static IServiceCollection AddWelroTorEngine(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IProjectRepository, InMemoryProjectRepository>();
        services.AddSingleton<IProjectEnvironmentRepository, InMemoryProjectEnvironmentRepository>();
        services.AddSingleton<IEnvironmentSecretRepository, InMemoryEnvironmentSecretRepository>();
        services.AddSingleton<IPipelineRepository, InMemoryPipelineRepository>();
        services.AddSingleton<IPipelineStepRepository, InMemoryPipelineStepRepository>();
        services.AddSingleton<IPipelineJobRepository, InMemoryPipelineJobRepository>();
        services.AddSingleton<IDeploymentExecutionRepository, InMemoryDeploymentExecutionRepository>();
        services.AddSingleton<IDeploymentJobExecutionRepository, InMemoryDeploymentJobExecutionRepository>();
        services.AddSingleton<IDeploymentStepExecutionRepository, InMemoryDeploymentStepExecutionRepository>();
        services.AddSingleton<IDeploymentReleaseStateRepository, InMemoryDeploymentReleaseStateRepository>();
        services.AddSingleton<INotificationChannelRepository, InMemoryNotificationChannelRepository>();
        services.AddSingleton<IServiceMonitorRepository, InMemoryServiceMonitorRepository>();
        services.AddSingleton<IStoreAccountRepository, InMemoryStoreAccountRepository>();
        services.AddSingleton<IStoreAppRepository, InMemoryStoreAppRepository>();
        services.AddSingleton<IStoreReleaseRepository, InMemoryStoreReleaseRepository>();
        services.AddSingleton<IPublisherRepository, InMemoryPublisherRepository>();
        services.AddSingleton<IExportBlacklistRepository, InMemoryExportBlacklistRepository>();
        services.AddSingleton<IRoleRepository, InMemoryRoleRepository>();
        services.AddSingleton<IUserRepository, InMemoryUserRepository>();
        services.AddSingleton<IUserRoleRepository, InMemoryUserRoleRepository>();
        services.AddSingleton<IStepTemplateRepository, InMemoryStepTemplateRepository>();

        services.AddDataProtection();
        services.AddSingleton<ISecretCipher, DataProtectionSecretCipher>();
        services.AddSingleton<IPasswordValidator, PasswordValidator>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IDeploymentService, DeploymentService>();
        services.AddSingleton<IExportService, ExportService>();
        services.AddSingleton<IFileFilterService, FileFilterService>();
        services.AddSingleton<SeedDataService>();

        services.AddSingleton(configuration.GetSection("EmbeddedRunner").Get<EmbeddedRunnerOptions>() ?? new EmbeddedRunnerOptions());
        services.AddSingleton<JobPlanner>();
        services.AddSingleton<JobScheduler>();
        services.AddSingleton<JobStepExecutor>();
        services.AddSingleton<ExecutionEnvironmentContextLoader>();
        services.AddSingleton<EnvironmentSecretResolver>();
        services.AddSingleton<SecretMaskCache>();

        var s3 = configuration.GetSection("Artifacts:S3").Get<S3ObjectStoreOptions>();
        if (!string.IsNullOrWhiteSpace(s3?.ServiceUrl) && !string.IsNullOrWhiteSpace(s3.Bucket))
        {
            services.AddSingleton(s3);
            services.AddSingleton(configuration.GetSection("Artifacts:S3").Get<S3ArtifactStoreOptions>() ?? new S3ArtifactStoreOptions());
            services.AddSingleton<IObjectStore, S3ObjectStore>();
            services.AddSingleton<IArtifactStore, S3ArtifactStore>();
        }
        else
        {
            services.AddSingleton(configuration.GetSection("Artifacts").Get<ArtifactStoreOptions>() ?? new ArtifactStoreOptions());
            services.AddSingleton<IArtifactStore, FileSystemArtifactStore>();
        }
        services.AddSingleton<ArtifactChainResolver>();

        services.AddSingleton<IDeploymentHandler, MockHandler>();
        services.AddSingleton<IDeploymentHandler, DelayHandler>();
        services.AddSingleton<IDeploymentHandler, LocalShellHandler>();
        services.AddSingleton<IDeploymentHandler, FsCopyHandler>();
        services.AddSingleton<IDeploymentHandler, FtpUploadHandler>();
        services.AddSingleton<IDeploymentHandler, SshExecHandler>();
        services.AddSingleton<IDeploymentHandler, SshScpHandler>();
        services.AddSingleton<IDeploymentHandler, DockerRunHandler>();
        services.AddSingleton<IDeploymentHandler, BlueGreenDeployHandler>();
        services.AddSingleton<IDeploymentHandler, CanaryDeployHandler>();
        services.AddSingleton<IDeploymentHandler, RollbackDeployHandler>();
        services.AddSingleton<IDeploymentHandler, BrinoRexAppPublishHandler>();
        services.AddSingleton<IDeploymentHandler, GitCheckoutHandler>();
        services.AddSingleton<IDeploymentHandler, SvnCheckoutHandler>();
        services.AddSingleton<IExternalReleaseCheckpointReporter, StepLogReleaseCheckpointReporter>();
        services.AddSingleton<IDeploymentHandlerRegistry, DeploymentHandlerRegistry>();

        services.AddSingleton<INotificationSender, EmailNotificationSender>();
        services.AddSingleton<IDeploymentNotifier, DeploymentNotifier>();

        services.AddHttpClient("store-publisher");
        services.AddSingleton<IStoreCredentialsProvider, StoreCredentialsProvider>();
        services.AddSingleton<IStorePublisherConnector, AppleAppStoreConnector>();
        services.AddSingleton<IStorePublisherConnector, GooglePlayConnector>();

        services.AddHostedService<EmbeddedRunnerWorker>();
        services.AddHostedService<StepTimeoutMonitor>();
        services.AddHostedService<ServiceMonitorWorker>();
        return services;
    }
}
