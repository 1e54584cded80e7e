/*
 * Fills the data store with default roles, users with their role links, two publishers, a catalog
 * of built-in step templates and, when no project exists, a demo set of two projects with
 * environments, pipelines and steps. SeedAsync runs the stages in a fixed order, and that order
 * matters: user seeding looks roles up by name, so roles go first. Roles, publishers and demo
 * projects are all-or-nothing, skipped whole when any row already exists. Users, role links and
 * templates are checked one by one, so a rerun on a seeded store adds only what is missing or
 * changed.
 */
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using Microsoft.Extensions.Logging;

namespace BrinoRex.WelroTor.Engine.Services;

/// <summary>
/// 种子数据服务 - 用于初始化演示数据
/// </summary>
public class SeedDataService
{
    private readonly IProjectRepository _projects;
    private readonly IProjectEnvironmentRepository _environments;
    private readonly IPipelineRepository _pipelines;
    private readonly IPipelineStepRepository _pipelineSteps;
    /// <summary>
    /// EnsureTemplateAsync uses this repository to look templates up by key, fetch the latest
    /// version, and add headers and versions; no path here edits or removes an existing template or
    /// version.
    /// </summary>
    private readonly IStepTemplateRepository _stepTemplates;
    private readonly IRoleRepository _roles;
    private readonly IUserRepository _users;
    private readonly IUserRoleRepository _userRoles;
    /// <summary>
    /// Creates users that are missing by username; the user it returns supplies the Id for the role
    /// link that follows, so creation and role assignment happen in one pass.
    /// </summary>
    private readonly IAuthService _authService;
    private readonly IPublisherRepository _publishers;
    private readonly ILogger<SeedDataService> _logger;

    /// <summary>
    /// Stores each injected dependency as given; no argument is checked here, so a null dependency
    /// fails only when the stage that uses it runs.
    /// </summary>
    public SeedDataService(
        IProjectRepository projects,
        IProjectEnvironmentRepository environments,
        IPipelineRepository pipelines,
        IPipelineStepRepository pipelineSteps,
        IStepTemplateRepository stepTemplates,
        IRoleRepository roles,
        IUserRepository users,
        IUserRoleRepository userRoles,
        IAuthService authService,
        IPublisherRepository publishers,
        ILogger<SeedDataService> logger)
    {
        _projects = projects;
        _environments = environments;
        _pipelines = pipelines;
        _pipelineSteps = pipelineSteps;
        _stepTemplates = stepTemplates;
        _roles = roles;
        _users = users;
        _userRoles = userRoles;
        _authService = authService;
        _publishers = publishers;
        _logger = logger;
    }

    /// <summary>
    /// 初始化角色、用户、发布方、步骤模板以及演示项目。
    /// </summary>
    public async Task SeedAsync(CancellationToken ct = default)
    {
        // Stages run one after another, each awaited before the next starts; an exception thrown
        // in any stage propagates, and the later stages do not run.
        _logger.LogInformation("[SeedData] Starting data seeding...");

        _logger.LogInformation("[SeedData] Seeding roles...");
        // Roles must exist before SeedUsersAsync, which fetches Admin, Developer and Viewer by
        // name and skips all user seeding if any of the three is missing.
        await SeedRolesAsync(ct);
        _logger.LogInformation("[SeedData] Roles seeding completed.");

        _logger.LogInformation("[SeedData] Seeding users...");
        await SeedUsersAsync(ct);
        _logger.LogInformation("[SeedData] Users seeding completed.");

        _logger.LogInformation("[SeedData] Seeding publishers...");
        await SeedPublishersAsync(ct);
        _logger.LogInformation("[SeedData] Publishers seeding completed.");

        _logger.LogInformation("[SeedData] Seeding step templates...");
        // Templates are refreshed before the project check below, so a store that already has
        // projects still receives new or changed templates; after the early return they would only
        // be seeded on a store with no projects.
        await EnsureBuiltInStepTemplatesAsync(ct);
        _logger.LogInformation("[SeedData] Step templates seeding completed.");

        // The check covers all projects, not just the demo ones: a single project of any kind
        // skips every demo row below, including environments, pipelines and steps, and no later
        // run fills in a demo set that was only partly written.
        if ((await _projects.GetAllAsync(ct)).Any())
        {
            return;
        }

        // Demo rows use fixed Ids, and each child below copies its parent's Id into ProjectId,
        // TargetEnvironmentId or PipelineId, so parents are built and added before their children.
        var webProject = new Project
        {
            Id = Guid.Parse("11111111-1111-1111-1111-111111111111"),
            Name = "Test Web App",
            Key = "test-webapp",
            Description = "A test web application project",
            ProjectType = "Web",
            IsActive = true
        };
        await _projects.AddAsync(webProject, ct);

        // SettingsJson is passed as raw JSON text. The key dev is used again for the API project's
        // environment, so environment keys repeat across projects.
        var devEnv = new ProjectEnvironment
        {
            Id = Guid.Parse("22222222-2222-2222-2222-222222222222"),
            ProjectId = webProject.Id,
            EnvironmentName = "Development",
            EnvironmentKey = "dev",
            SettingsJson = "{\"url\": \"http://localhost:8080\"}"
        };
        await _environments.AddAsync(devEnv, ct);

        // The production environment gets no pipeline in this demo set; only devEnv is targeted
        // below.
        var prodEnv = new ProjectEnvironment
        {
            Id = Guid.Parse("33333333-3333-3333-3333-333333333333"),
            ProjectId = webProject.Id,
            EnvironmentName = "Production",
            EnvironmentKey = "prod",
            SettingsJson = "{\"url\": \"https://example.com\"}"
        };
        await _environments.AddAsync(prodEnv, ct);

        // TargetEnvironmentId ties the pipeline to devEnv; here the pipeline and its target
        // environment both belong to webProject.
        var deployPipeline = new Pipeline
        {
            Id = Guid.Parse("44444444-4444-4444-4444-444444444444"),
            ProjectId = webProject.Id,
            Name = "Deploy to Development",
            Key = "deploy-dev",
            TargetEnvironmentId = devEnv.Id,
            IsEnabled = true
        };
        await _pipelines.AddAsync(deployPipeline, ct);

        // Order gives the step sequence within the pipeline, 1 then 2. The shape of
        // HandlerConfigJson depends on HandlerType and the step: this mock step carries a text
        // field, while the API pipeline's mock step carries message and durationSeconds.
        var mockStep = new PipelineStep
        {
            Id = Guid.Parse("55555555-5555-5555-5555-555555555555"),
            PipelineId = deployPipeline.Id,
            Order = 1,
            Name = "Mock Step",
            HandlerType = "mock",
            HandlerConfigJson = "{\"text\": \"Starting deployment...\"}"
        };
        await _pipelineSteps.AddAsync(mockStep, ct);

        // The delay config holds a number of seconds, 2 here, written as a JSON number rather than
        // a string.
        var delayStep = new PipelineStep
        {
            Id = Guid.Parse("66666666-6666-6666-6666-666666666666"),
            PipelineId = deployPipeline.Id,
            Order = 2,
            Name = "Delay Step",
            HandlerType = "delay",
            HandlerConfigJson = "{\"seconds\": 2}"
        };
        await _pipelineSteps.AddAsync(delayStep, ct);

        // Second demo project, typed Service rather than Web, with a single dev environment and
        // one two-step pipeline.
        var apiProject = new Project
        {
            Id = Guid.Parse("77777777-7777-7777-7777-777777777777"),
            Name = "Test API Service",
            Key = "test-api",
            Description = "A test API service project",
            ProjectType = "Service",
            IsActive = true
        };
        await _projects.AddAsync(apiProject, ct);

        // Settings here hold a numeric port instead of the url used by the web project's
        // environments.
        var apiDevEnv = new ProjectEnvironment
        {
            Id = Guid.Parse("88888888-8888-8888-8888-888888888888"),
            ProjectId = apiProject.Id,
            EnvironmentName = "Development",
            EnvironmentKey = "dev",
            SettingsJson = "{\"port\": 5000}"
        };
        await _environments.AddAsync(apiDevEnv, ct);

        // apiPipeline targets apiDevEnv, the only environment of the API project.
        var apiPipeline = new Pipeline
        {
            Id = Guid.Parse("99999999-9999-9999-9999-999999999999"),
            ProjectId = apiProject.Id,
            Name = "Deploy API",
            Key = "deploy-api",
            TargetEnvironmentId = apiDevEnv.Id,
            IsEnabled = true
        };
        await _pipelines.AddAsync(apiPipeline, ct);

        // Runs first in the API pipeline, before the shell step with Order 2.
        var prepareStep = new PipelineStep
        {
            Id = Guid.Parse("aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa"),
            PipelineId = apiPipeline.Id,
            Order = 1,
            Name = "Prepare Deployment",
            HandlerType = "mock",
            HandlerConfigJson = "{\"message\": \"Preparing API deployment\", \"durationSeconds\": 2}"
        };
        await _pipelineSteps.AddAsync(prepareStep, ct);

        // A local.shell step gets its command text and a 30 second timeout from the config JSON;
        // the dotnet build and test templates use the same handler type.
        var commandStep = new PipelineStep
        {
            Id = Guid.Parse("bbbbbbbb-bbbb-bbbb-bbbb-bbbbbbbbbbbb"),
            PipelineId = apiPipeline.Id,
            Order = 2,
            Name = "Execute Command",
            HandlerType = "local.shell",
            HandlerConfigJson = "{\"command\": \"echo Deployment completed\", \"timeoutSeconds\": 30}"
        };
        await _pipelineSteps.AddAsync(commandStep, ct);
    }

    /// <summary>
    /// 确保步骤模板存在（按 templateKey 幂等创建，支持已有环境升级时补齐）。
    /// </summary>
    public async Task EnsureBuiltInStepTemplatesAsync(CancellationToken ct = default)
    {
        // Each call is keyed by template key, so reruns are idempotent, and changing any versioned
        // argument below yields a new version on the next run. The {{...}} placeholders are stored
        // as plain text; nothing in this method fills them. In this SCP template the port is a
        // quoted placeholder, while the ssh.exec templates below give port as the number 22. The
        // source path starts with buildPath/src, the folder git.checkout writes to.
        await EnsureTemplateAsync(
            key: "ssh.scp.upload",
            name: "SCP 上传到远程服务器",
            handlerType: "ssh.scp",
            description: "通过 ssh.scp 上传构建产物到远程部署目录（支持环境变量占位符）",
            defaultStepName: "Upload to Remote Server",
            handlerConfigJson: """
            {
              "host": "{{Environment.Settings.remoteHost}}",
              "user": "{{Environment.Settings.remoteUser}}",
              "keyFile": "{{Environment.Settings.remoteKeyFile}}",
              "port": "{{Environment.Settings.remotePort}}",
              "operation": "upload",
              "source": "{{Environment.Settings.buildPath}}/src/src/BrinoRex.WelroTor.Web/bin/Release/net10.0",
              "destination": "{{Environment.Settings.deployPath}}",
              "recursive": true,
              "preservePermissions": true,
              "timeoutSeconds": 300,
              "retryCount": 3,
              "retryDelaySeconds": 2
            }
            """,
            ct: ct);

        // Checks out into buildPath/src, the directory the dotnet build and test templates use as
        // workingDirectory. timeoutMinutes 10 and timeoutSeconds 600 state the same ten minutes at
        // the template level and the handler level. cleanGitDirs is false, which the description
        // ties to keeping .git for version calculation.
        await EnsureTemplateAsync(
            key: "git.checkout",
            name: "Git：Checkout 仓库",
            handlerType: "git.checkout",
            description: "从 Git 仓库检出代码到 buildPath/src；tag/webhook 触发时优先检出 Trigger.CommitSha，保留 .git 以供版本系统计算可复现版本",
            defaultStepName: "Checkout from Git",
            handlerConfigJson: """
            {
              "repository": "{{Environment.Settings.gitRepo}}",
              "targetPath": "{{Environment.Settings.buildPath}}/src",
              "commit": "{{Trigger.CommitSha}}",
              "branch": "{{Environment.Settings.gitBranch}}",
              "cleanGitDirs": false,
              "timeoutSeconds": 600
            }
            """,
            timeoutMinutes: 10,
            ct: ct);

        // This template and the two after it share the brinorex.app.publish handler and differ in
        // action and secrets. Here the action comes from environment settings, and both store API
        // credentials and Android signing material are passed. The build template passes only
        // signing material, and the upload template only store credentials. resultPath includes
        // the platform and a per-action suffix, so results from different platforms and actions
        // get distinct file names under artifacts.
        await EnsureTemplateAsync(
            key: "maui.app.publish",
            name: "MAUI：构建并发布到应用商店",
            handlerType: "brinorex.app.publish",
            description: "在匹配目标平台的 Runner 上从已检出的仓库构建并发布 MAUI 应用；版本由 publish profile（例如 Nerdbank.GitVersioning）计算，且必须由已验签 tag 与版本一致性验证保护",
            defaultStepName: "Publish MAUI App",
            handlerConfigJson: """
            {
              "action": "{{Environment.Settings.publishAction}}",
              "repositoryRoot": "{{Workspace}}/repo",
              "profile": "{{Workspace}}/repo/{{Environment.Settings.publishProfile}}",
              "project": "{{Environment.Settings.publishProject}}",
              "platform": "{{Environment.Settings.publishPlatform}}",
              "destination": "{{Environment.Settings.publishDestination}}",
              "dryRun": false,
              "releaseTag": "{{Trigger.Tag}}",
              "releaseTagPrefix": "{{Environment.Settings.releaseTagPrefix}}",
              "requireReleaseTagVersionMatch": true,
              "resultPath": "{{Workspace}}/artifacts/{{Environment.Settings.publishPlatform}}-publish.json",
              "secrets": {
                "applePrivateKey": "{{Environment.Secrets.appleApiPrivateKey}}",
                "googleServiceAccountJson": "{{Environment.Secrets.googlePlayServiceAccountJson}}",
                "microsoftClientSecret": "{{Environment.Secrets.microsoftStoreClientSecret}}",
                "androidSigningPassword": "{{Environment.Secrets.androidSigningPassword}}",
                "androidKeystoreBase64": "{{Environment.Secrets.androidKeystoreBase64}}"
              }
            }
            """,
            timeoutMinutes: 120,
            ct: ct);

        // Uses the same handler and shared fields as maui.app.publish, but the action is fixed to
        // build instead of coming from settings. The result goes to {platform}-build.json, and the
        // secrets carry only signing material.
        await EnsureTemplateAsync(
            key: "maui.app.build",
            name: "MAUI：构建应用商店制品",
            handlerType: "brinorex.app.publish",
            description: "在目标平台 Runner 上构建 MAUI 商店制品；只向 Runner 下发该平台所需的签名材料",
            defaultStepName: "Build MAUI Store Artifact",
            handlerConfigJson: """
            {
              "action": "build",
              "repositoryRoot": "{{Workspace}}/repo",
              "profile": "{{Workspace}}/repo/{{Environment.Settings.publishProfile}}",
              "project": "{{Environment.Settings.publishProject}}",
              "platform": "{{Environment.Settings.publishPlatform}}",
              "destination": "{{Environment.Settings.publishDestination}}",
              "dryRun": false,
              "releaseTag": "{{Trigger.Tag}}",
              "releaseTagPrefix": "{{Environment.Settings.releaseTagPrefix}}",
              "requireReleaseTagVersionMatch": true,
              "resultPath": "{{Workspace}}/artifacts/{{Environment.Settings.publishPlatform}}-build.json",
              "secrets": {
                "androidSigningPassword": "{{Environment.Secrets.androidSigningPassword}}",
                "androidKeystoreBase64": "{{Environment.Secrets.androidKeystoreBase64}}",
                "appleSigningP12Base64": "{{Environment.Secrets.appleSigningP12Base64}}",
                "appleSigningP12Password": "{{Environment.Secrets.appleSigningP12Password}}",
                "appleIosProvisioningProfileBase64": "{{Environment.Secrets.appleIosProvisioningProfileBase64}}",
                "appleMacCatalystProvisioningProfileBase64": "{{Environment.Secrets.appleMacCatalystProvisioningProfileBase64}}"
              }
            }
            """,
            timeoutMinutes: 120,
            ct: ct);

        // Upload step for an earlier build: artifactSearchRoot points at {{Workspace}}/inputs/
        // followed by the job named in publishArtifactJob, where the built artifact is searched
        // for. The timeout is 30 minutes, against 120 for the two templates that build. With
        // platform set to ios, for example, the result file is artifacts/ios-upload.json.
        await EnsureTemplateAsync(
            key: "maui.app.upload",
            name: "MAUI：上传既有制品到应用商店",
            handlerType: "brinorex.app.publish",
            description: "审批后上传上游构建制品；只向 Runner 下发目标商店 API 凭据，找不到制品时立即失败",
            defaultStepName: "Upload MAUI Store Artifact",
            handlerConfigJson: """
            {
              "action": "upload",
              "repositoryRoot": "{{Workspace}}/repo",
              "profile": "{{Workspace}}/repo/{{Environment.Settings.publishProfile}}",
              "project": "{{Environment.Settings.publishProject}}",
              "platform": "{{Environment.Settings.publishPlatform}}",
              "destination": "{{Environment.Settings.publishDestination}}",
              "dryRun": false,
              "artifactSearchRoot": "{{Workspace}}/inputs/{{Environment.Settings.publishArtifactJob}}",
              "releaseTag": "{{Trigger.Tag}}",
              "releaseTagPrefix": "{{Environment.Settings.releaseTagPrefix}}",
              "requireReleaseTagVersionMatch": true,
              "resultPath": "{{Workspace}}/artifacts/{{Environment.Settings.publishPlatform}}-upload.json",
              "secrets": {
                "applePrivateKey": "{{Environment.Secrets.appleApiPrivateKey}}",
                "googleServiceAccountJson": "{{Environment.Secrets.googlePlayServiceAccountJson}}",
                "microsoftClientSecret": "{{Environment.Secrets.microsoftStoreClientSecret}}"
              }
            }
            """,
            timeoutMinutes: 30,
            ct: ct);

        // Runs dotnet build in Release with incremental build disabled. The handler timeout is 600
        // seconds, ten minutes, while the template timeout is 15 minutes.
        await EnsureTemplateAsync(
            key: "local.shell.dotnet.build",
            name: "本地：dotnet build（Release）",
            handlerType: "local.shell",
            description: "在 buildPath/src 目录执行 dotnet build（Release）",
            defaultStepName: "Build Application",
            handlerConfigJson: """
            {
              "command": "dotnet build -c Release --no-incremental",
              "workingDirectory": "{{Environment.Settings.buildPath}}/src",
              "timeoutSeconds": 600
            }
            """,
            timeoutMinutes: 15,
            ct: ct);

        // --no-build makes the tests use the output of an earlier build in the same buildPath/src
        // directory, so a build step has to run before this one. The handler timeout is 900
        // seconds, 15 minutes; the template timeout is 20 minutes.
        await EnsureTemplateAsync(
            key: "local.shell.dotnet.test",
            name: "本地：dotnet test",
            handlerType: "local.shell",
            description: "在 buildPath/src 目录执行 dotnet test（默认较安静输出）",
            defaultStepName: "Run Tests",
            handlerConfigJson: """
            {
              "command": "dotnet test --no-build --verbosity quiet",
              "workingDirectory": "{{Environment.Settings.buildPath}}/src",
              "timeoutSeconds": 900
            }
            """,
            timeoutMinutes: 20,
            ct: ct);

        // ===== 可选验证步骤模板（后端已支持 Assertions；这里补齐“验证即服务”的可复用步骤）=====
        await EnsureTemplateAsync(
            key: "verify.http.get",
            name: "验证：HTTP GET 健康检查",
            handlerType: "mock",
            description: "执行后通过 Assertions 进行 HTTP 健康检查（适合验证服务是否启动成功）",
            defaultStepName: "Verify HTTP Health",
            handlerConfigJson: """
            { "text": "Verifying HTTP health..." }
            """,
            assertionsJson: """
            [
              {
                "type": "http.get",
                "url": "{{Environment.Settings.healthUrl}}",
                "expectedStatus": 200,
                "timeoutSeconds": 10
              }
            ]
            """,
            ct: ct);

        // The mock handler only emits text; the real check is in assertionsJson, a tcp.portOpen
        // assertion on remoteHost and appPort with a 5 second timeout. No timeoutMinutes is
        // passed, so the version stores null, as it does for verify.http.get.
        await EnsureTemplateAsync(
            key: "verify.tcp.port",
            name: "验证：TCP 端口可连接",
            handlerType: "mock",
            description: "执行后通过 Assertions 检测端口是否可连接（常用于服务启动后验证端口）",
            defaultStepName: "Verify TCP Port Open",
            handlerConfigJson: """
            { "text": "Verifying TCP port..." }
            """,
            assertionsJson: """
            [
              {
                "type": "tcp.portOpen",
                "host": "{{Environment.Settings.remoteHost}}",
                "port": "{{Environment.Settings.appPort}}",
                "timeoutSeconds": 5
              }
            ]
            """,
            ct: ct);

        // 远程部署链路：上传 -> 重启 -> 验证
        await EnsureTemplateAsync(
            key: "ssh.exec.restart-dotnet-app",
            name: "远程：重启 .NET 应用（bash）",
            handlerType: "ssh.exec",
            description: "通过 ssh.exec 在远程服务器用 bash 重启一个 dotnet 应用（依赖环境变量：deployPath/appDll/appPort/aspnetEnvironment）",
            defaultStepName: "Restart .NET App",
            handlerConfigJson: """
            {
              "host": "{{Environment.Settings.remoteHost}}",
              "user": "{{Environment.Settings.remoteUser}}",
              "keyFile": "{{Environment.Settings.remoteKeyFile}}",
              "port": 22,
              "timeoutSeconds": 120,
              "shell": "bash",
              "scriptInline": "set -e\ncd \"{{Environment.Settings.deployPath}}\"\nPORT=\"{{Environment.Settings.appPort}}\"\nPID=$(lsof -ti tcp:$PORT 2>/dev/null || true)\nif [ -n \"$PID\" ]; then kill $PID || true; sleep 1; kill -9 $PID || true; fi\nexport ASPNETCORE_ENVIRONMENT=\"{{Environment.Settings.aspnetEnvironment}}\"\nexport ASPNETCORE_URLS=\"http://0.0.0.0:$PORT\"\nnohup dotnet \"{{Environment.Settings.appDll}}\" > app.log 2>&1 &\nsleep 1\necho \"started pid=$! port=$PORT\"\n"
            }
            """,
            ct: ct);

        await EnsureTemplateAsync(
            key: "ssh.exec.verify-local-health",
            name: "远程：本机健康检查（curl localhost）",
            handlerType: "ssh.exec",
            description: "在远程服务器本机通过 curl/wget 访问 127.0.0.1:appPort/health（不依赖外网端口开放）",
            defaultStepName: "Verify Deployment (Local)",
            handlerConfigJson: """
            {
              "host": "{{Environment.Settings.remoteHost}}",
              "user": "{{Environment.Settings.remoteUser}}",
              "keyFile": "{{Environment.Settings.remoteKeyFile}}",
              "port": 22,
              "timeoutSeconds": 120,
              "shell": "bash",
              "scriptInline": "set -e\ncd \"{{Environment.Settings.deployPath}}\"\nPORT=\"{{Environment.Settings.appPort}}\"\nURL=\"http://127.0.0.1:$PORT/health\"\necho \"checking local health: $URL\"\nMAX_RETRIES=10\nRETRY_DELAY=3\nok=0\nfor i in $(seq 1 $MAX_RETRIES); do\n  echo \"attempt $i/$MAX_RETRIES\"\n  if command -v curl >/dev/null 2>&1; then\n    if curl -fsS --max-time 5 \"$URL\" >/dev/null 2>&1; then ok=1; break; fi\n  elif command -v wget >/dev/null 2>&1; then\n    if wget -qO- --timeout=5 \"$URL\" >/dev/null 2>&1; then ok=1; break; fi\n  else\n    echo \"ERROR: curl/wget not found\"\n    exit 1\n  fi\n  sleep $RETRY_DELAY\ndone\nif [ $ok -ne 1 ]; then\n  echo \"ERROR: local health check failed after retries\"\n  echo \"--- diagnostics ---\"\n  echo \"pwd=$(pwd)\"\n  echo \"ls -la\"\n  ls -la || true\n  echo \"--- listening ports (best-effort) ---\"\n  if command -v ss >/dev/null 2>&1; then ss -tuln | grep -E \"(:$PORT\\b)\" || true; fi\n  if command -v netstat >/dev/null 2>&1; then netstat -tuln 2>/dev/null | grep -E \"(:$PORT\\b)\" || true; fi\n  if command -v lsof >/dev/null 2>&1; then lsof -nP -iTCP:$PORT -sTCP:LISTEN || true; fi\n  echo \"--- process ---\"\n  pgrep -fal \"{{Environment.Settings.appDll}}\" || true\n  echo \"--- tail app.log ---\"\n  if [ -f app.log ]; then tail -200 app.log || true; else echo \"app.log not found\"; fi\n  exit 1\nfi\necho \"local health OK\"\n"
            }
            """,
            timeoutMinutes: 3,
            ct: ct);

        // （可选）补充常用的 ssh.exec 模板：停止/启动/确保目录
        await EnsureTemplateAsync(
            key: "ssh.exec.stop-by-port",
            name: "远程：按端口停止进程（bash）",
            handlerType: "ssh.exec",
            description: "通过 ssh.exec 在远程服务器按端口查找并停止进程（依赖环境变量：appPort）",
            defaultStepName: "Stop Process By Port",
            handlerConfigJson: """
            {
              "host": "{{Environment.Settings.remoteHost}}",
              "user": "{{Environment.Settings.remoteUser}}",
              "keyFile": "{{Environment.Settings.remoteKeyFile}}",
              "port": 22,
              "timeoutSeconds": 60,
              "shell": "bash",
              "scriptInline": "set -e\nPORT=\"{{Environment.Settings.appPort}}\"\nPID=$(lsof -ti tcp:$PORT 2>/dev/null || true)\nif [ -z \"$PID\" ]; then echo \"no process listening on port=$PORT\"; exit 0; fi\nkill $PID || true\nsleep 1\nkill -9 $PID || true\necho \"stopped pid=$PID port=$PORT\"\n"
            }
            """,
            ct: ct);

        await EnsureTemplateAsync(
            key: "ssh.exec.start-dotnet-app",
            name: "远程：启动 .NET 应用（bash）",
            handlerType: "ssh.exec",
            description: "通过 ssh.exec 在远程服务器启动一个 dotnet 应用（依赖环境变量：deployPath/appDll/appPort/aspnetEnvironment）",
            defaultStepName: "Start .NET App",
            handlerConfigJson: """
            {
              "host": "{{Environment.Settings.remoteHost}}",
              "user": "{{Environment.Settings.remoteUser}}",
              "keyFile": "{{Environment.Settings.remoteKeyFile}}",
              "port": 22,
              "timeoutSeconds": 120,
              "shell": "bash",
              "scriptInline": "set -e\ncd \"{{Environment.Settings.deployPath}}\"\nPORT=\"{{Environment.Settings.appPort}}\"\nexport ASPNETCORE_ENVIRONMENT=\"{{Environment.Settings.aspnetEnvironment}}\"\nexport ASPNETCORE_URLS=\"http://0.0.0.0:$PORT\"\nnohup dotnet \"{{Environment.Settings.appDll}}\" > app.log 2>&1 &\nsleep 1\necho \"started pid=$! port=$PORT\"\n"
            }
            """,
            ct: ct);

        // mkdir -p creates missing parent folders and succeeds when the folder already exists, so
        // this step can run on every deployment.
        await EnsureTemplateAsync(
            key: "ssh.exec.ensure-deploy-dir",
            name: "远程：确保部署目录存在（mkdir -p）",
            handlerType: "ssh.exec",
            description: "通过 ssh.exec 在远程服务器创建部署目录（依赖环境变量：deployPath）",
            defaultStepName: "Ensure Deploy Directory",
            handlerConfigJson: """
            {
              "host": "{{Environment.Settings.remoteHost}}",
              "user": "{{Environment.Settings.remoteUser}}",
              "keyFile": "{{Environment.Settings.remoteKeyFile}}",
              "port": 22,
              "timeoutSeconds": 30,
              "shell": "bash",
              "scriptInline": "set -e\nmkdir -p \"{{Environment.Settings.deployPath}}\"\necho \"ensured deployPath={{Environment.Settings.deployPath}}\"\n"
            }
            """,
            ct: ct);

        // A generic ssh.exec template whose inline script is only echo hello. Host, user, key file
        // and shell match the other ssh.exec templates; it has a 120 second handler timeout and no
        // template timeout.
        await EnsureTemplateAsync(
            key: "ssh.exec.run-bash-script",
            name: "远程：执行 bash 脚本（ssh.exec）",
            handlerType: "ssh.exec",
            description: "通过 ssh.exec 执行 scriptInline/scriptPath（默认 bash）。适合复杂逻辑放脚本里。",
            defaultStepName: "Run Remote Script",
            handlerConfigJson: """
            {
              "host": "{{Environment.Settings.remoteHost}}",
              "user": "{{Environment.Settings.remoteUser}}",
              "keyFile": "{{Environment.Settings.remoteKeyFile}}",
              "port": 22,
              "timeoutSeconds": 120,
              "shell": "bash",
              "scriptInline": "echo hello"
            }
            """,
            ct: ct);
    }

    /// <summary>
    /// 按 key 创建模板；已存在时若最新版本内容有变化则追加新版本。
    /// </summary>
    private async Task EnsureTemplateAsync(
        string key,
        string name,
        string handlerType,
        string description,
        string defaultStepName,
        string handlerConfigJson,
        string? assertionsJson = null,
        int? timeoutMinutes = null,
        CancellationToken ct = default)
    {
        // Creates a template the first time its key is seen. Otherwise it compares the five
        // versioned values with the latest version and appends a new version only when one of them
        // differs. name and description are written only on creation, so editing them in the calls
        // above does not change a template that is already stored.
        var existing = await _stepTemplates.GetByKeyAsync(key, ct);
        if (existing == null)
        {
            // The header Id is random for each creation, unlike the fixed demo Ids, so the same
            // key gets different Ids in different databases.
            var template = new StepTemplate
            {
                Id = Guid.NewGuid(),
                Key = key,
                Name = name,
                HandlerType = handlerType,
                Description = description,
                CreatedAt = DateTimeOffset.UtcNow
            };
            await _stepTemplates.AddAsync(template, ct);

            // The version carries the handler config, assertions and timeout, while the header
            // holds only identity and descriptive fields; HandlerType is stored on both.
            var firstVersion = new StepTemplateVersion
            {
                Id = Guid.NewGuid(),
                TemplateId = template.Id,
                HandlerType = handlerType,
                DefaultStepName = defaultStepName,
                HandlerConfigJson = handlerConfigJson,
                AssertionsJson = assertionsJson,
                TimeoutMinutes = timeoutMinutes,
                CreatedAt = DateTimeOffset.UtcNow,
                CreatedBy = "seed"
            };
            // The version is linked by template.Id and added after the header it points to.
            await _stepTemplates.AddVersionAsync(template.Id, firstVersion, ct);
            return;
        }

        // A header that exists but has no versions yields null here and falls through to adding a
        // version, which gives it one.
        var latest = await _stepTemplates.GetLatestVersionAsync(existing.Id, ct);
        if (latest != null)
        {
            // The comparison is ordinal, so any change in case, spacing or line breaks in the JSON
            // text counts as a change even when the JSON means the same. string.Equals is true for
            // two nulls, and int? == is true for two nulls, so templates without assertions or a
            // timeout compare equal. For example, raising git.checkout's timeoutMinutes from 10 to
            // 15 adds one version on the next run, and a later run with 15 finds it unchanged.
            var unchanged =
                string.Equals(latest.HandlerType, handlerType, StringComparison.Ordinal) &&
                string.Equals(latest.DefaultStepName, defaultStepName, StringComparison.Ordinal) &&
                string.Equals(latest.HandlerConfigJson, handlerConfigJson, StringComparison.Ordinal) &&
                string.Equals(latest.AssertionsJson, assertionsJson, StringComparison.Ordinal) &&
                latest.TimeoutMinutes == timeoutMinutes;
            if (unchanged)
            {
                return;
            }
        }

        // Earlier versions are left as they are; this one is added alongside them.
        var newVersion = new StepTemplateVersion
        {
            Id = Guid.NewGuid(),
            TemplateId = existing.Id,
            HandlerType = handlerType,
            DefaultStepName = defaultStepName,
            HandlerConfigJson = handlerConfigJson,
            AssertionsJson = assertionsJson,
            TimeoutMinutes = timeoutMinutes,
            CreatedAt = DateTimeOffset.UtcNow,
            CreatedBy = "seed"
        };
        await _stepTemplates.AddVersionAsync(existing.Id, newVersion, ct);
    }

    /// <summary>
    /// Roles are created only when the role store is empty.
    /// </summary>
    private async Task SeedRolesAsync(CancellationToken ct)
    {
        var existingRoles = await _roles.GetAllAsync(ct);
        // A single existing role, even a custom one, skips all three defaults; if Admin, Developer
        // or Viewer is then missing, SeedUsersAsync logs a warning and seeds no users.
        if (existingRoles.Any())
        {
            _logger.LogInformation("[SeedData] Roles already exist ({Count} roles found), skipping role seeding.", existingRoles.Count);
            return;
        }

        _logger.LogInformation("[SeedData] No roles found, creating default roles...");

        // The names Admin, Developer and Viewer are what SeedUsersAsync looks roles up by and
        // checks role links against; the fixed Ids keep these roles identical in every fresh
        // database.
        var adminRole = new Role
        {
            Id = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000001"),
            Name = "Admin",
            DisplayName = "Administrator",
            Description = "Full system access"
        };
        await _roles.AddAsync(adminRole, ct);
        // Only the Admin role is logged; the other two are added without a log entry.
        _logger.LogInformation("[SeedData] Created Admin role: Name='{Name}', Id={Id}", adminRole.Name, adminRole.Id);

        var developerRole = new Role
        {
            Id = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000002"),
            Name = "Developer",
            DisplayName = "Developer",
            Description = "Can create projects, pipelines, and trigger deployments"
        };
        await _roles.AddAsync(developerRole, ct);

        var viewerRole = new Role
        {
            Id = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000003"),
            Name = "Viewer",
            DisplayName = "Viewer",
            Description = "Read-only access"
        };
        await _roles.AddAsync(viewerRole, ct);
    }

    /// <summary>
    /// Works user by user: admin, developer and viewer are each created only if the username is
    /// missing, and each role link only if the user lacks that role, so a rerun fills gaps without
    /// duplicating anything.
    /// </summary>
    private async Task SeedUsersAsync(CancellationToken ct)
    {
        var adminRole = await _roles.GetByNameAsync("Admin", ct);
        var developerRole = await _roles.GetByNameAsync("Developer", ct);
        var viewerRole = await _roles.GetByNameAsync("Viewer", ct);

        // All three roles are required before any user is touched; one missing role stops the
        // whole stage, not just the user tied to that role.
        if (adminRole == null || developerRole == null || viewerRole == null)
        {
            _logger.LogWarning(
                "[SeedData] Roles not found. AdminRole={AdminRole}, DeveloperRole={DeveloperRole}, ViewerRole={ViewerRole}. Skipping user seeding.",
                adminRole != null, developerRole != null, viewerRole != null);
            return;
        }

        _logger.LogInformation(
            "[SeedData] All roles found. AdminRole Id={AdminRoleId}, DeveloperRole Id={DeveloperRoleId}, ViewerRole Id={ViewerRoleId}",
            adminRole.Id, developerRole.Id, viewerRole.Id);

        // An existing user is reused as is; its email, display name and password are neither
        // compared nor changed.
        var adminUser = await _users.GetByUsernameAsync("admin", ct);
        if (adminUser == null)
        {
            _logger.LogInformation("[SeedData] Admin user not found, creating new admin user...");
            // Registration goes through the auth service with the plain password; the Id of the
            // returned user feeds the role check below.
            adminUser = await _authService.RegisterAsync("admin", "admin@welrotor.local", "Administrator", "Admin123!", ct);
            _logger.LogInformation("[SeedData] Created admin user: Id={UserId}, Username={Username}", adminUser.Id, adminUser.Username);
        }
        else
        {
            _logger.LogInformation("[SeedData] Admin user already exists: Id={UserId}, Username={Username}", adminUser.Id, adminUser.Username);
        }

        // The check matches the role by name, while the link below stores adminRole.Id; both refer
        // to the role fetched at the top.
        var adminHasRole = await _userRoles.UserHasRoleAsync(adminUser.Id, "Admin", ct);
        _logger.LogInformation("[SeedData] Admin user has Admin role: {HasRole}", adminHasRole);
        if (!adminHasRole)
        {
            _logger.LogInformation("[SeedData] Assigning Admin role to admin user...");
            await _userRoles.AddAsync(new UserRole
            {
                Id = Guid.NewGuid(),
                UserId = adminUser.Id,
                RoleId = adminRole.Id,
                AssignedAt = DateTimeOffset.UtcNow
            }, ct);
            _logger.LogInformation("[SeedData] Successfully assigned Admin role to admin user.");
        }
        else
        {
            _logger.LogInformation("[SeedData] Admin user already has Admin role, skipping assignment.");
        }

        // Follows the same create-then-link pattern as admin, without the logging.
        var devUser = await _users.GetByUsernameAsync("developer", ct);
        if (devUser == null)
        {
            devUser = await _authService.RegisterAsync("developer", "developer@welrotor.local", "Developer", "Dev1234!", ct);
        }
        if (!await _userRoles.UserHasRoleAsync(devUser.Id, "Developer", ct))
        {
            await _userRoles.AddAsync(new UserRole
            {
                Id = Guid.NewGuid(),
                UserId = devUser.Id,
                RoleId = developerRole.Id,
                AssignedAt = DateTimeOffset.UtcNow
            }, ct);
        }

        // Same pattern again for the viewer account.
        var viewerUser = await _users.GetByUsernameAsync("viewer", ct);
        if (viewerUser == null)
        {
            viewerUser = await _authService.RegisterAsync("viewer", "viewer@welrotor.local", "Viewer", "View123!", ct);
        }
        if (!await _userRoles.UserHasRoleAsync(viewerUser.Id, "Viewer", ct))
        {
            await _userRoles.AddAsync(new UserRole
            {
                Id = Guid.NewGuid(),
                UserId = viewerUser.Id,
                RoleId = viewerRole.Id,
                AssignedAt = DateTimeOffset.UtcNow
            }, ct);
        }
    }

    /// <summary>
    /// All-or-nothing like roles: any existing publisher skips both test publishers.
    /// </summary>
    private async Task SeedPublishersAsync(CancellationToken ct)
    {
        var existingPublishers = await _publishers.GetAllAsync(ct);
        if (existingPublishers.Any())
        {
            _logger.LogInformation("[SeedData] Publishers already exist ({Count} publishers found), skipping publisher seeding.", existingPublishers.Count);
            return;
        }

        _logger.LogInformation("[SeedData] No publishers found, creating test publishers...");

        // Fixed Ids. Both publishers share GroupId 1, with GroupLevel 0 and 1, and they differ in
        // IsImportance and in two of the four switch flags.
        var publisher1 = new Publisher
        {
            Id = Guid.Parse("cccccccc-0000-0000-0000-000000000001"),
            FullName = "Test Publisher 1",
            ShortName = "test-pub-1",
            MiFtpHost = "ftp.example.com",
            MiFtpUser = "ftpuser1",
            MiFtpPass = "ftppass1",
            WebappCvs2TestWebsiteSwitch = true,
            WebappDataTestWebsite2MiSwitch = true,
            WebsiteTestWebsite2MiSwitch = true,
            WebsiteMi2WwwSwitch = true,
            IsImportance = true,
            GroupId = 1,
            GroupLevel = 0,
            IsActive = true,
            Description = "Test publisher for export operations"
        };
        await _publishers.AddAsync(publisher1, ct);
        _logger.LogInformation("[SeedData] Created publisher: {FullName} ({ShortName})", publisher1.FullName, publisher1.ShortName);

        // The second publisher has two of the four switches off and IsImportance set to false.
        var publisher2 = new Publisher
        {
            Id = Guid.Parse("cccccccc-0000-0000-0000-000000000002"),
            FullName = "Test Publisher 2",
            ShortName = "test-pub-2",
            MiFtpHost = "ftp.test.com",
            MiFtpUser = "ftpuser2",
            MiFtpPass = "ftppass2",
            WebappCvs2TestWebsiteSwitch = false,
            WebappDataTestWebsite2MiSwitch = true,
            WebsiteTestWebsite2MiSwitch = false,
            WebsiteMi2WwwSwitch = true,
            IsImportance = false,
            GroupId = 1,
            GroupLevel = 1,
            IsActive = true,
            Description = "Another test publisher"
        };
        await _publishers.AddAsync(publisher2, ct);
        _logger.LogInformation("[SeedData] Created publisher: {FullName} ({ShortName})", publisher2.FullName, publisher2.ShortName);
    }
}
