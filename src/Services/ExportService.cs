/*
 * Turns each export request for a publisher into a one-off deployment. It loads the publisher and,
 * for the upload and sync methods, checks that publisher's switch for that kind of export. It then
 * finds or creates the shared project keyed "export" and saves a new pipeline in that project,
 * aimed at the project's first environment. Next it saves one or more steps whose handler type and
 * JSON settings describe the work, which is a checkout, an FTP upload or a remote command. Finally
 * it hands the pipeline to the deployment service and returns the execution that call produces.
 * Every call saves new pipeline and step records; none is looked up or reused.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.Services;

/// <summary>
/// Service for export operations using the unified deployment pipeline.
/// </summary>
public class ExportService : IExportService
{
    /// <summary>
    /// Repositories for the publisher, project, environment, pipeline and step records that the
    /// export methods read and write, plus the deployment service that is handed each saved
    /// pipeline.
    /// </summary>
    private readonly IPublisherRepository _publisherRepository;
    private readonly IPipelineRepository _pipelineRepository;
    private readonly IPipelineStepRepository _pipelineStepRepository;
    private readonly IDeploymentService _deploymentService;
    private readonly IProjectRepository _projectRepository;
    private readonly IProjectEnvironmentRepository _environmentRepository;
    private readonly ILogger<ExportService> _logger;

    public ExportService(
        IPublisherRepository publisherRepository,
        IPipelineRepository pipelineRepository,
        IPipelineStepRepository pipelineStepRepository,
        IDeploymentService deploymentService,
        IProjectRepository projectRepository,
        IProjectEnvironmentRepository environmentRepository,
        ILogger<ExportService> logger)
    {
        _publisherRepository = publisherRepository;
        _pipelineRepository = pipelineRepository;
        _pipelineStepRepository = pipelineStepRepository;
        _deploymentService = deploymentService;
        _projectRepository = projectRepository;
        _environmentRepository = environmentRepository;
        _logger = logger;
    }

    /// <summary>
    /// Export SVN checkout operation.
    /// </summary>
    public async Task<DeploymentExecution> CheckoutFromSVNAsync(
        Guid publisherId,
        string repository,
        string targetPath,
        string? username = null,
        string? password = null,
        string? revision = null,
        string triggeredBy = "system",
        CancellationToken ct = default)
    {
        // The publisher is loaded and checked before the export project is fetched, so an unknown
        // ID throws without creating any records.
        var publisher = await _publisherRepository.GetByIdAsync(publisherId, ct);
        if (publisher == null)
            throw new InvalidOperationException($"Publisher with ID '{publisherId}' not found.");

        var exportProject = await GetOrCreateExportProjectAsync(ct);
        // Only the first environment returned is used. If the export project exists but has no
        // environment, the call throws before any pipeline is saved.
        var targetEnvironment = (await _environmentRepository.GetByProjectAsync(exportProject.Id, ct)).FirstOrDefault()
            ?? throw new InvalidOperationException("Export project must have at least one environment.");

        // The Key ends in a new GUID in N format, 32 hex digits with no hyphens, so repeated
        // checkouts for the same publisher each get a distinct key, e.g. svn_checkout_acme_
        // followed by those digits.
        var pipeline = new Pipeline
        {
            Id = Guid.NewGuid(),
            ProjectId = exportProject.Id,
            Name = $"SVN Checkout - {publisher.FullName}",
            Key = $"svn_checkout_{publisher.ShortName}_{Guid.NewGuid():N}",
            TargetEnvironmentId = targetEnvironment.Id,
            IsEnabled = true
        };
        // The pipeline is saved first because the step below points at its Id, and both are saved
        // before the deployment is triggered.
        await _pipelineRepository.AddAsync(pipeline, ct);

        // A null revision is sent as HEAD, and cleanCheckout is always true here. With the default
        // serializer options, a null username or password is written as JSON null. The anonymous
        // type's member names become the JSON keys, e.g. targetPath.
        var step = new PipelineStep
        {
            Id = Guid.NewGuid(),
            PipelineId = pipeline.Id,
            Order = 1,
            Name = "SVN Checkout",
            HandlerType = "svn.checkout",
            HandlerConfigJson = JsonSerializer.Serialize(new
            {
                repository,
                targetPath,
                username,
                password,
                revision = revision ?? "HEAD",
                cleanCheckout = true
            })
        };
        await _pipelineStepRepository.AddAsync(step, ct);

        var request = new TriggerDeploymentRequest(
            PipelineId: pipeline.Id,
            TriggeredBy: triggeredBy,
            Notes: $"SVN checkout for {publisher.FullName} from {repository}"
        );
        // Notes carries the publisher name and repository along with the request. For the two
        // checkout methods, triggeredBy defaults to system in the signature rather than in the
        // body.
        return await _deploymentService.TriggerDeploymentAsync(request, ct);
    }

    /// <summary>
    /// Export Git checkout operation.
    /// </summary>
    public async Task<DeploymentExecution> CheckoutFromGitAsync(
        Guid publisherId,
        string repository,
        string targetPath,
        string? branch = null,
        string? tag = null,
        string? commit = null,
        string? username = null,
        string? password = null,
        string? sshKeyPath = null,
        int? depth = null,
        string triggeredBy = "system",
        CancellationToken ct = default)
    {
        var publisher = await _publisherRepository.GetByIdAsync(publisherId, ct);
        if (publisher == null)
            throw new InvalidOperationException($"Publisher with ID '{publisherId}' not found.");

        var exportProject = await GetOrCreateExportProjectAsync(ct);
        var targetEnvironment = (await _environmentRepository.GetByProjectAsync(exportProject.Id, ct)).FirstOrDefault()
            ?? throw new InvalidOperationException("Export project must have at least one environment.");

        // The project lookup and pipeline setup match the SVN checkout; only the name, the key
        // prefix and the step settings differ.
        var pipeline = new Pipeline
        {
            Id = Guid.NewGuid(),
            ProjectId = exportProject.Id,
            Name = $"Git Checkout - {publisher.FullName}",
            Key = $"git_checkout_{publisher.ShortName}_{Guid.NewGuid():N}",
            TargetEnvironmentId = targetEnvironment.Id,
            IsEnabled = true
        };
        await _pipelineRepository.AddAsync(pipeline, ct);

        // The defaults differ from the SVN step. Branch falls back to main even when a tag or
        // commit is given, a null depth is sent as 0, and cleanCheckout is false. All three of
        // branch, tag and commit are passed on as given.
        var step = new PipelineStep
        {
            Id = Guid.NewGuid(),
            PipelineId = pipeline.Id,
            Order = 1,
            Name = "Git Checkout",
            HandlerType = "git.checkout",
            HandlerConfigJson = JsonSerializer.Serialize(new
            {
                repository,
                targetPath,
                branch = branch ?? "main",
                tag,
                commit,
                username,
                password,
                sshKeyPath,
                depth = depth ?? 0,
                cleanCheckout = false
            })
        };
        await _pipelineStepRepository.AddAsync(step, ct);

        var request = new TriggerDeploymentRequest(
            PipelineId: pipeline.Id,
            TriggeredBy: triggeredBy,
            Notes: $"Git checkout for {publisher.FullName} from {repository}"
        );
        return await _deploymentService.TriggerDeploymentAsync(request, ct);
    }

    /// <summary>
    /// Export webapp data operation.
    /// </summary>
    public async Task<DeploymentExecution> ExportWebappDataAsync(
        Guid publisherId,
        string sourcePath,
        string? triggeredBy = null,
        CancellationToken ct = default)
    {
        var publisher = await _publisherRepository.GetByIdAsync(publisherId, ct);
        if (publisher == null)
            throw new InvalidOperationException($"Publisher with ID '{publisherId}' not found.");

        // The switch is checked before the export project is touched, so a publisher with this
        // export switched off leaves no new records.
        if (!publisher.WebappDataTestWebsite2MiSwitch)
            throw new InvalidOperationException($"Webapp data export is not enabled for publisher '{publisher.FullName}'.");

        var exportProject = await GetOrCreateExportProjectAsync(ct);
        var targetEnvironment = (await _environmentRepository.GetByProjectAsync(exportProject.Id, ct)).FirstOrDefault()
            ?? throw new InvalidOperationException("Export project must have at least one environment.");

        var pipeline = new Pipeline
        {
            Id = Guid.NewGuid(),
            ProjectId = exportProject.Id,
            Name = $"Export Webapp Data - {publisher.FullName}",
            Key = $"export_webapp_{publisher.ShortName}_{Guid.NewGuid():N}",
            TargetEnvironmentId = targetEnvironment.Id,
            IsEnabled = true
        };
        await _pipelineRepository.AddAsync(pipeline, ct);

        // The FTP host and credentials come from the publisher record. The upload goes into a
        // per-publisher folder, e.g. ShortName acme gives /webapp_data/acme/.
        var step = new PipelineStep
        {
            Id = Guid.NewGuid(),
            PipelineId = pipeline.Id,
            Order = 1,
            Name = "FTP Upload to MI",
            HandlerType = "ftp.upload",
            HandlerConfigJson = JsonSerializer.Serialize(new
            {
                host = publisher.MiFtpHost,
                user = publisher.MiFtpUser,
                password = publisher.MiFtpPass,
                source = sourcePath,
                destination = $"/webapp_data/{publisher.ShortName}/"
            })
        };
        await _pipelineStepRepository.AddAsync(step, ct);

        // A null triggeredBy becomes system here, whereas the checkout methods default it in their
        // signatures.
        var request = new TriggerDeploymentRequest(
            PipelineId: pipeline.Id,
            TriggeredBy: triggeredBy ?? "system",
            Notes: $"Export webapp data for {publisher.FullName}"
        );
        return await _deploymentService.TriggerDeploymentAsync(request, ct);
    }

    /// <summary>
    /// Export webpage operation.
    /// </summary>
    public async Task<DeploymentExecution> ExportWebpageAsync(
        Guid publisherId,
        string sourcePath,
        List<string>? fileList = null,
        string? triggeredBy = null,
        CancellationToken ct = default)
    {
        var publisher = await _publisherRepository.GetByIdAsync(publisherId, ct);
        if (publisher == null)
            throw new InvalidOperationException($"Publisher with ID '{publisherId}' not found.");

        // This is gated by the website switch, which is separate from the webapp data switch
        // checked by the method above.
        if (!publisher.WebsiteTestWebsite2MiSwitch)
            throw new InvalidOperationException($"Website export is not enabled for publisher '{publisher.FullName}'.");

        var exportProject = await GetOrCreateExportProjectAsync(ct);
        var targetEnvironment = (await _environmentRepository.GetByProjectAsync(exportProject.Id, ct)).FirstOrDefault()
            ?? throw new InvalidOperationException("Export project must have at least one environment.");

        var pipeline = new Pipeline
        {
            Id = Guid.NewGuid(),
            ProjectId = exportProject.Id,
            Name = $"Export Webpage - {publisher.FullName}",
            Key = $"export_webpage_{publisher.ShortName}_{Guid.NewGuid():N}",
            TargetEnvironmentId = targetEnvironment.Id,
            IsEnabled = true
        };
        await _pipelineRepository.AddAsync(pipeline, ct);

        // This is the same upload as the webapp data export, but into the web root, e.g. ShortName
        // "acme" gives "/www/acme/". A file list uploads only those files, each in one step to its
        // own place under the web root, e.g. "css/site.css" to "/www/acme/css/site.css".
        var files = fileList is { Count: > 0 } ? fileList : [""];
        for (var i = 0; i < files.Count; i++)
        {
            // Backslashes become slashes and leading slashes are dropped, so the name joins both
            // paths as a relative part, e.g. \css\site.css becomes css/site.css. A rooted name
            // would make Path.Combine return the file name alone and give the destination a double
            // slash.
            var file = files[i].Replace('\\', '/').TrimStart('/');
            // Order counts up from 1 in list order, e.g. the third file in the list gets Order 3.
            var step = new PipelineStep
            {
                Id = Guid.NewGuid(),
                PipelineId = pipeline.Id,
                Order = i + 1,
                Name = "FTP Upload to MI",
                HandlerType = "ftp.upload",
                HandlerConfigJson = JsonSerializer.Serialize(new
                {
                    host = publisher.MiFtpHost,
                    user = publisher.MiFtpUser,
                    password = publisher.MiFtpPass,
                    source = Path.Combine(sourcePath, file),
                    destination = $"/www/{publisher.ShortName}/{file}"
                })
            };
            await _pipelineStepRepository.AddAsync(step, ct);
        }

        var request = new TriggerDeploymentRequest(
            PipelineId: pipeline.Id,
            TriggeredBy: triggeredBy ?? "system",
            Notes: $"Export webpage for {publisher.FullName}"
        );
        return await _deploymentService.TriggerDeploymentAsync(request, ct);
    }

    /// <summary>
    /// Sync from MI (copy from MI to WWW).
    /// </summary>
    public async Task<DeploymentExecution> SyncFromMIAsync(
        Guid publisherId,
        string syncType,
        string? triggeredBy = null,
        CancellationToken ct = default)
    {
        var publisher = await _publisherRepository.GetByIdAsync(publisherId, ct);
        if (publisher == null)
            throw new InvalidOperationException($"Publisher with ID '{publisherId}' not found.");

        // This is gated by the MI to WWW switch. syncType is not checked against any list here; it
        // goes straight into the step name, the notes and the command path.
        if (!publisher.WebsiteMi2WwwSwitch)
            throw new InvalidOperationException($"MI to WWW sync is not enabled for publisher '{publisher.FullName}'.");

        var exportProject = await GetOrCreateExportProjectAsync(ct);
        var targetEnvironment = (await _environmentRepository.GetByProjectAsync(exportProject.Id, ct)).FirstOrDefault()
            ?? throw new InvalidOperationException("Export project must have at least one environment.");

        var pipeline = new Pipeline
        {
            Id = Guid.NewGuid(),
            ProjectId = exportProject.Id,
            Name = $"Sync from MI - {publisher.FullName}",
            Key = $"sync_mi_{publisher.ShortName}_{Guid.NewGuid():N}",
            TargetEnvironmentId = targetEnvironment.Id,
            IsEnabled = true
        };
        await _pipelineRepository.AddAsync(pipeline, ct);

        // The ssh.exec step is given the publisher's FTP host, user and password. The command path
        // is built from syncType and the publisher's full name, e.g. web and Acme give
        // '/home/vhosts/bin/web/sync_up_now_Acme' once quoted as one word.
        var step = new PipelineStep
        {
            Id = Guid.NewGuid(),
            PipelineId = pipeline.Id,
            Order = 1,
            Name = $"Sync {syncType} from MI",
            HandlerType = "ssh.exec",
            HandlerConfigJson = JsonSerializer.Serialize(new
            {
                host = publisher.MiFtpHost,
                user = publisher.MiFtpUser,
                password = publisher.MiFtpPass,
                command = QuoteShellArgument($"/home/vhosts/bin/{syncType}/sync_up_now_{publisher.FullName}")
            })
        };
        await _pipelineStepRepository.AddAsync(step, ct);

        var request = new TriggerDeploymentRequest(
            PipelineId: pipeline.Id,
            TriggeredBy: triggeredBy ?? "system",
            Notes: $"Sync {syncType} from MI for {publisher.FullName}"
        );
        return await _deploymentService.TriggerDeploymentAsync(request, ct);
    }

    /// <summary>
    /// Wraps a value in single quotes so a remote shell treats it as one literal word.
    /// </summary>
    private static string QuoteShellArgument(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>
    /// Retrieves the dedicated "Export" project, creating it with a "Default" environment if it doesn't exist.
    /// </summary>
    private async Task<Project> GetOrCreateExportProjectAsync(CancellationToken ct)
    {
        // The export project is found by its key, export. Every export method shares this project
        // and its first environment.
        var exportProject = await _projectRepository.GetByKeyAsync("export", ct);
        if (exportProject != null)
            return exportProject;

        // The project is created only when the lookup finds nothing, together with a Default
        // environment, so the callers' first-environment lookup has something to return. A project
        // with this key that has no environments is returned as it is, and the callers then throw.
        exportProject = new Project
        {
            Id = Guid.NewGuid(),
            Name = "Export Operations",
            Key = "export",
            Description = "Temporary project for export operations",
            ProjectType = "Export",
            IsActive = true
        };

        await _projectRepository.AddAsync(exportProject, ct);

        var exportEnvironment = new ProjectEnvironment
        {
            Id = Guid.NewGuid(),
            ProjectId = exportProject.Id,
            EnvironmentName = "Default",
            EnvironmentKey = "default"
        };
        // The environment is saved after the project because it refers to the project's Id.
        await _environmentRepository.AddAsync(exportEnvironment, ct);

        _logger.LogInformation("Created Export project for export operations");
        return exportProject;
    }
}
