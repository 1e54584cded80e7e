/*
 * Checks the engine's standalone rules by calling each rule class directly with inline data. The
 * rules cover runner work roots, capability and resource requirements, cron schedules, password
 * scoring, step assertions, docker command building, publish secret scoping and release tags,
 * definition snapshots, email channel config and messages, event subscription, and monitor status
 * transitions. Most tests are plain calls. The snapshot tests start a TestEngine only for its
 * repositories, and the assertion tests open a loopback TCP listener or HTTP server on a free
 * port. Requirement, Json and Sha256Hex build the JSON and hash inputs that several groups share.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Domain;
using BrinoRex.WelroTor.Engine.Assertions;
using BrinoRex.WelroTor.Engine.Execution;
using BrinoRex.WelroTor.Engine.Handlers;
using BrinoRex.WelroTor.Engine.Notifications;
using BrinoRex.WelroTor.Engine.Scheduling;
using BrinoRex.WelroTor.Engine.Services;
using BrinoRex.WelroTor.Engine.Workers;
using static BrinoRex.WelroTor.Domain.DeploymentEventKind;
using static BrinoRex.WelroTor.Domain.ServiceMonitorStatus;
using static BrinoRex.WelroTor.Engine.Tests.TestEngine;

namespace BrinoRex.WelroTor.Engine.Tests;

/// <summary>The self-contained rules of the engine, each through its own class.</summary>
public class RuleTests
{
    /// <summary>
    /// Serializes one requirement as a one-element array. For example, Requirement("os", "exists",
    /// null) gives [{"key":"os","op":"exists","value":null}], the shape both requirement matchers
    /// read.
    /// </summary>
    private static string Requirement(string key, string op, string? value)
        => JsonSerializer.Serialize(new[] { new { key, op, value } });

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes. Snapshot secrets are compared as this hash of
    /// their cipher text rather than as the cipher text itself.
    /// </summary>
    private static string Sha256Hex(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    // RunnerWorkRootContract.IsSafe

    [Theory]
    [InlineData("windows", @"C:\w")]
    [InlineData("linux", "/opt/runner_1/work-dir.x")]
    [InlineData("linux", "$HOME/work")]
    [InlineData("macos", "/Users/me/My Work")]
    public void Work_root_of_a_form_its_system_allows_is_safe(string operatingSystem, string value)
        => Assert.True(RunnerWorkRootContract.IsSafe(operatingSystem, value));

    /// <summary>
    /// These forms are refused: blank values or a leading space, any "..", an operating system name
    /// not in lower case, a bare drive or filesystem root, a UNC share, and $HOME with nothing
    /// after it. Also refused are a variable past the start, a relative path, and a space on
    /// Windows or Linux, although macOS accepts a space in the case above.
    /// </summary>
    [Theory]
    [InlineData("linux", "   ")]
    [InlineData("linux", " /work")]
    [InlineData("linux", "/a..b")]
    [InlineData("Windows", @"C:\w")]
    [InlineData("windows", @"C:\")]
    [InlineData("windows", @"\\server\w")]
    [InlineData("windows", @"C:\my work")]
    [InlineData("linux", "/")]
    [InlineData("linux", "$HOME/")]
    [InlineData("linux", "/work/$USER")]
    [InlineData("linux", "work")]
    [InlineData("linux", "/my work")]
    public void Work_root_outside_its_system_rules_is_refused(string operatingSystem, string value)
        => Assert.False(RunnerWorkRootContract.IsSafe(operatingSystem, value));

    [Fact]
    public void Work_root_may_reach_512_characters_but_not_exceed_them()
    {
        // The limit counts the whole string. "/" plus 511 letters is 512 characters and passes;
        // one more letter makes 513 and fails.
        Assert.True(RunnerWorkRootContract.IsSafe("linux", "/" + new string('a', 511)));
        Assert.False(RunnerWorkRootContract.IsSafe("linux", "/" + new string('a', 512)));
    }

    // RunnerCapabilityMatcher.Matches

    private static readonly Dictionary<string, string> Capabilities = new()
    {
        ["os"] = " Linux ",
        ["os.description"] = "Ubuntu 24.04 LTS",
    };

    /// <summary>
    /// Empty requirements match anything, and malformed JSON matches nothing. Keys, operators and
    /// equals/contains values are trimmed and compared ignoring case, so " LINUX " equals " Linux
    /// ". A missing key fails exists, and fails equals even against an empty value, but passes
    /// notEquals. An unknown operator such as greaterThan fails, and every listed requirement must
    /// hold. A runner.* key passes here even though the capabilities lack it.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("{", false)]
    [InlineData("""[{"key":"  ","op":"exists"}]""", false)]
    [InlineData("""[{"key":" os ","op":" EXISTS "}]""", true)]
    [InlineData("""[{"key":"docker","op":"exists"}]""", false)]
    [InlineData("""[{"key":"os","op":"equals","value":" LINUX "}]""", true)]
    [InlineData("""[{"key":"docker","op":"equals","value":""}]""", false)]
    [InlineData("""[{"key":"docker","op":"notEquals","value":"yes"}]""", true)]
    [InlineData("""[{"key":"os","op":"notEquals","value":"linux"}]""", false)]
    [InlineData("""[{"key":"os.description","op":"contains","value":" ubuntu "}]""", true)]
    [InlineData("""[{"key":"os","op":"greaterThan","value":"a"}]""", false)]
    [InlineData("""[{"key":"os","op":"exists"},{"key":"docker","op":"exists"}]""", false)]
    [InlineData("""[{"key":"RUNNER.CPU-COUNT","op":"versionAtLeast","value":"64"}]""", true)]
    public void Capability_requirements_must_all_hold_by_their_operator(string requirementsJson, bool expected)
        => Assert.Equal(expected, RunnerCapabilityMatcher.Matches(requirementsJson, Capabilities));

    /// <summary>
    /// The capability may list several versions separated by ';' or ','. One value at least as high
    /// as the required version is enough, so 8.0.400;10.0.100 meets 10.0 while 8.0.400, 9.0.100
    /// does not. Components compare as numbers, so 9.10 beats 9.9, and 10 meets 10.0.0. 10rc1 and
    /// 10.x still meet 10 and 10.0. A value starting with v on either side fails, as does a blank
    /// requirement.
    /// </summary>
    [Theory]
    [InlineData("8.0.400;10.0.100", "10.0", true)]
    [InlineData("8.0.400, 9.0.100", "10.0", false)]
    [InlineData("10", "10.0.0", true)]
    [InlineData("9.10", "9.9", true)]
    [InlineData("10rc1", "10", true)]
    [InlineData("10.x", "10.0", true)]
    [InlineData("v10", "1", false)]
    [InlineData("10", "v1", false)]
    [InlineData("10", " ", false)]
    public void Capability_version_at_least_compares_numeric_components_of_any_listed_value(string capability, string required, bool expected)
    {
        var capabilities = new Dictionary<string, string> { ["tool.versions"] = capability };

        // The required version uses the same requirement shape, built by Requirement, on the key
        // tool.versions.
        Assert.Equal(expected, RunnerCapabilityMatcher.Matches(Requirement("tool.versions", "versionAtLeast", required), capabilities));
    }

    // RunnerResourceRequirementMatcher.Matches

    private static readonly DateTimeOffset Now = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);

    /// <summary>Four processors, 1.5 MiB of memory and 10240 MiB of disk, collected a minute ago.</summary>
    private static readonly RunnerPerformanceSnapshot Fresh = new(Now.AddMinutes(-1), 4, 1_572_864, 10_240L * 1024 * 1024);

    /// <summary>
    /// Fresh holds 1,572,864 bytes of memory, which is 1.5 MiB and is read as 1 whole MiB, so it
    /// equals 1 but fails at least 2. A processor count of 4 meets 4 but not 5, and disk reads
    /// exactly 10240 MiB. Resource keys match ignoring case. A non-resource key such as os passes
    /// untouched, contains fails for runner.cpu-count, and "+4" is not read as 4.
    /// </summary>
    [Theory]
    [InlineData("os", "equals", "windows", true)]
    [InlineData("runner.cpu-count", "versionAtLeast", "4", true)]
    [InlineData("runner.cpu-count", "versionAtLeast", "5", false)]
    [InlineData("runner.available-memory-mib", "versionAtLeast", "2", false)]
    [InlineData("runner.available-memory-mib", "equals", "1", true)]
    [InlineData("runner.disk-free-mib", "notEquals", "10240", false)]
    [InlineData("RUNNER.DISK-FREE-MIB", "exists", null, true)]
    [InlineData("runner.cpu-count", "contains", "4", false)]
    [InlineData("runner.cpu-count", "equals", "+4", false)]
    public void Resource_requirements_are_read_from_the_snapshot_in_whole_mebibytes(string key, string op, string? value, bool expected)
        => Assert.Equal(expected, RunnerResourceRequirementMatcher.Matches(Requirement(key, op, value), Fresh, Now));

    /// <summary>
    /// A requirements document that does not parse fails the match instead of passing it.
    /// </summary>
    [Fact]
    public void Malformed_resource_requirements_match_no_runner()
        => Assert.False(RunnerResourceRequirementMatcher.Matches("{", Fresh, Now));

    [Fact]
    public void Performance_snapshot_as_old_as_the_online_window_is_stale()
    {
        var requirements = Requirement("runner.cpu-count", "exists", null);

        // A snapshot counts only while it is younger than Runner.OnlineWindow. One tick younger
        // passes; exactly the window's age fails.
        Assert.True(RunnerResourceRequirementMatcher.Matches(requirements, Fresh with { CollectedAt = Now - Runner.OnlineWindow + TimeSpan.FromTicks(1) }, Now));
        Assert.False(RunnerResourceRequirementMatcher.Matches(requirements, Fresh with { CollectedAt = Now - Runner.OnlineWindow }, Now));
    }

    [Fact]
    public void Missing_performance_snapshot_fails_only_resource_requirements()
    {
        // Without a snapshot, a requirement on an ordinary key such as os still passes, while
        // runner.cpu-count fails even for exists.
        Assert.True(RunnerResourceRequirementMatcher.Matches(Requirement("os", "exists", null), null, Now));
        Assert.False(RunnerResourceRequirementMatcher.Matches(Requirement("runner.cpu-count", "exists", null), null, Now));
    }

    [Fact]
    public void Negative_resource_reading_counts_as_unknown()
    {
        // A reading of -1 is treated as no reading, so even exists fails for the processor count
        // and the memory key.
        var negative = Fresh with { ProcessorCount = -1, AvailableMemoryBytes = -1 };

        Assert.False(RunnerResourceRequirementMatcher.Matches(Requirement("runner.cpu-count", "exists", null), negative, Now));
        Assert.False(RunnerResourceRequirementMatcher.Matches(Requirement("runner.available-memory-mib", "exists", null), negative, Now));
    }

    // CronSchedule

    [Fact]
    public void Cron_next_occurrence_is_strictly_after_the_given_time()
    {
        var after = new DateTimeOffset(2025, 3, 10, 10, 15, 0, TimeSpan.Zero);

        Assert.True(CronSchedule.TryGetNextOccurrence(" */15 * * * * ", after, out var next));

        Assert.Equal(new DateTimeOffset(2025, 3, 10, 10, 30, 0, TimeSpan.Zero), next);
    }

    [Fact]
    public void Cron_schedule_is_searched_in_utc_and_answered_with_offset_zero()
    {
        // 10:00 at +02:00 is 08:00 UTC, so "0 9 * * *" next fires at 09:00 UTC the same day. 09:00
        // local time would already be past.
        var after = new DateTimeOffset(2025, 3, 10, 10, 0, 0, TimeSpan.FromHours(2));

        Assert.True(CronSchedule.TryGetNextOccurrence("0 9 * * *", after, out var next));

        // DateTime equality compares only the clock value, so the offset is checked separately
        // below.
        Assert.Equal(new DateTime(2025, 3, 10, 9, 0, 0), next.DateTime);
        Assert.Equal(TimeSpan.Zero, next.Offset);
    }

    /// <summary>
    /// These are refused: blank text, plain words, a six-field expression, and minute 60, which
    /// lies outside 0–59. Both IsValid and TryGetNextOccurrence refuse each of them.
    /// </summary>
    [Theory]
    [InlineData("   ")]
    [InlineData("not a cron")]
    [InlineData("0 0 * * * *")]
    [InlineData("60 * * * *")]
    public void Blank_and_unparsable_cron_expressions_are_invalid(string expression)
    {
        Assert.False(CronSchedule.IsValid(expression));
        Assert.False(CronSchedule.TryGetNextOccurrence(expression, DateTimeOffset.UtcNow, out _));
    }

    /// <summary>
    /// February 30 never exists, so no occurrence is found and false comes back.
    /// </summary>
    [Fact]
    public void Cron_expression_that_never_occurs_has_no_next_occurrence()
        => Assert.False(CronSchedule.TryGetNextOccurrence("0 0 30 2 *", DateTimeOffset.UtcNow, out _));

    [Fact]
    public void Cron_expression_is_trimmed_before_it_is_parsed()
        => Assert.True(CronSchedule.IsValid("  0 9 * * 1-5  "));

    // PasswordValidator.Validate

    private readonly PasswordValidator _validator = new();

    [Fact]
    public void Blank_password_returns_only_the_required_error()
    {
        // A blank password gets only the required error, with no class or length errors added, and
        // it scores 0.
        var result = _validator.Validate("   ");

        Assert.False(result.IsValid);
        Assert.Equal(["Password is required."], result.Errors);
        Assert.Equal(0, result.StrengthScore);
        Assert.Equal("Weak", result.StrengthLevel);
    }

    /// <summary>
    /// The cases fit 15 points per character class present (lower, upper, digit, special) plus
    /// length points: 20 for 8 characters, 30 for 12 and 40 for 16. So abcdefgh scores 20 + 15 =
    /// 35. Sixteen tildes earn only the 40 length points, since a tilde is in no class. Abcdef1!
    /// scores 20 + 4 × 15 = 80. The levels here are 35 Weak, 40 Medium, 60 Strong, and 80 or 100
    /// VeryStrong.
    /// </summary>
    [Theory]
    [InlineData("abcdefgh", 35, "Weak")]
    [InlineData("~~~~~~~~~~~~~~~~", 40, "Medium")]
    [InlineData("abcdefghijKL", 60, "Strong")]
    [InlineData("Abcdef1!", 80, "VeryStrong")]
    [InlineData("Abcdefghijklmn1!", 100, "VeryStrong")]
    public void Password_score_adds_length_and_character_class_points_and_sets_the_level(string password, int score, string level)
    {
        var result = _validator.Validate(password);

        Assert.Equal(score, result.StrengthScore);
        Assert.Equal(level, result.StrengthLevel);
    }

    [Fact]
    public void Short_password_loses_the_length_points_and_is_invalid()
    {
        // Seven characters earn no length points, so the 60 comes from the four classes alone, and
        // the only error is the length one.
        var result = _validator.Validate("Abcde1!");

        Assert.False(result.IsValid);
        Assert.Equal(["Password must be at least 8 characters long."], result.Errors);
        Assert.Equal(60, result.StrengthScore);
    }

    [Fact]
    public void Password_gets_an_error_for_each_missing_character_class()
    {
        // A hyphen counts as special, so the three missing-class errors appear in the order
        // lowercase, uppercase, digit.
        var result = _validator.Validate("--------");

        Assert.False(result.IsValid);
        Assert.Equal(
        [
            "Password must contain at least one lowercase letter.",
            "Password must contain at least one uppercase letter.",
            "Password must contain at least one digit.",
        ], result.Errors);
    }

    [Fact]
    public void Space_tilde_and_backtick_are_not_special_password_characters()
    {
        // Upper, lower and digit are present, but space, tilde and backtick are outside the listed
        // special set, so only the special-character error remains.
        var result = _validator.Validate("Abcdef1 ~`");

        Assert.Equal(["Password must contain at least one special character (!@#$%^&*()_+-=[]{}|;':\",./<>?)."], result.Errors);
    }

    [Fact]
    public void Password_may_reach_128_characters_and_a_longer_one_keeps_its_score_but_is_invalid()
    {
        // Four class characters plus 124 letters make exactly 128 and pass; with 125 letters the
        // length becomes 129.
        Assert.True(_validator.Validate("Aa1!" + new string('a', 124)).IsValid);

        var result = _validator.Validate("Aa1!" + new string('a', 125));

        Assert.False(result.IsValid);
        Assert.Equal(["Password must not exceed 128 characters."], result.Errors);
        // The overlong password keeps its full 100 points; only its validity and the single length
        // error change.
        Assert.Equal(100, result.StrengthScore);
    }

    // StepAssertionEvaluator.EvaluateAsync

    private readonly StepAssertionEvaluator _evaluator = new();

    /// <summary>
    /// Serializes the arguments as one JSON array, with one element per assertion object.
    /// </summary>
    private static string Json(params object[] assertions) => JsonSerializer.Serialize(assertions);

    /// <summary>
    /// Blank input passes with "No assertions.". Otherwise the document must be an array of
    /// objects, each with a type. Type names are case-sensitive, so File.Exists is unknown, while
    /// file.exists is recognized and then fails on its empty path. Messages number assertions from
    /// 1 and name the type, and port 0 counts as invalid.
    /// </summary>
    [Theory]
    [InlineData("  ", true, "No assertions.")]
    [InlineData("{}", false, "AssertionsJson must be a JSON array.")]
    [InlineData("[1]", false, "Assertion #1 must be an object.")]
    [InlineData("""[{"path":"/"}]""", false, "Assertion #1 missing required field: type")]
    [InlineData("""[{"type":"File.Exists","path":"/"}]""", false, "Assertion #1 (File.Exists) failed: Unknown assertion type: File.Exists")]
    [InlineData("""[{"type":"file.exists","path":""}]""", false, "Assertion #1 (file.exists) failed: Missing path")]
    [InlineData("""[{"type":"tcp.portOpen","port":80}]""", false, "Assertion #1 (tcp.portOpen) failed: Missing host")]
    [InlineData("""[{"type":"tcp.portOpen","host":"127.0.0.1","port":0}]""", false, "Assertion #1 (tcp.portOpen) failed: Missing/invalid port")]
    [InlineData("""[{"type":"http.get"}]""", false, "Assertion #1 (http.get) failed: Missing url")]
    public async Task Assertion_document_and_field_errors_fail_with_their_message(string assertionsJson, bool passed, string message)
        => Assert.Equal((passed, message), await _evaluator.EvaluateAsync(assertionsJson, CancellationToken.None));

    [Fact]
    public async Task Assertions_that_are_not_json_fail_with_the_parser_message()
    {
        // The parser's own message follows the fixed prefix, so only the prefix is checked.
        var (passed, message) = await _evaluator.EvaluateAsync("[{", CancellationToken.None);

        Assert.False(passed);
        Assert.StartsWith("Invalid AssertionsJson: ", message);
    }

    [Fact]
    public async Task File_and_directory_that_exist_pass_with_field_names_in_any_case()
    {
        var directory = TempDirectory();
        var file = Path.Combine(directory, "app.dll");
        await File.WriteAllTextAsync(file, "x");

        // The first object spells its field PATH, which shows that field names match ignoring
        // case, unlike type values.
        var result = await _evaluator.EvaluateAsync(
            Json(new Dictionary<string, object> { ["type"] = "file.exists", ["PATH"] = file }, new { type = "dir.exists", path = directory }),
            CancellationToken.None);

        Assert.Equal((true, "All assertions passed."), result);
    }

    [Fact]
    public async Task Assertions_stop_at_the_first_failure_and_number_it_from_one()
    {
        var directory = TempDirectory();
        var missing = Path.Combine(directory, "missing");

        // Evaluation stops at the failing #2, so the unknown type in #3 causes no error.
        var result = await _evaluator.EvaluateAsync(
            Json(new { type = "dir.exists", path = directory }, new { type = "file.exists", path = missing }, new { type = "no.such.type" }),
            CancellationToken.None);

        // The failure text carries the full path that was not found.
        Assert.Equal((false, "Assertion #2 (file.exists) failed: File not found: " + missing), result);
    }

    [Fact]
    public async Task Open_tcp_port_passes_with_the_port_given_as_a_string()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;

            var result = await _evaluator.EvaluateAsync(
                Json(new { type = "tcp.portOpen", host = "127.0.0.1", port = port.ToString() }), CancellationToken.None);

            Assert.Equal((true, "All assertions passed."), result);
        }
        finally
        {
            // The listener is stopped in finally, so its port is released even when the assertion
            // fails.
            listener.Stop();
        }
    }

    /// <summary>
    /// A timeoutSeconds of 0 and the fraction 2.5 both fall back to 5 seconds, while the string "7"
    /// is read as 7. The message names the seconds actually used.
    /// </summary>
    [Theory]
    [InlineData("0", 5)]
    [InlineData("2.5", 5)]
    [InlineData("\"7\"", 7)]
    public async Task Closed_tcp_port_fails_naming_the_timeout_or_its_fallback(string timeoutJson, int seconds)
    {
        // No listener is opened on this port, so the connection attempt cannot succeed.
        var port = TestServers.FreePort();

        var result = await _evaluator.EvaluateAsync(
            $$"""[{"type":"tcp.portOpen","host":"127.0.0.1","port":{{port}},"timeoutSeconds":{{timeoutJson}}}]""", CancellationToken.None);

        Assert.Equal((false, $"Assertion #1 (tcp.portOpen) failed: Cannot connect to 127.0.0.1:{port} within {seconds}s"), result);
    }

    /// <summary>
    /// The body "Hello World" contains "HELLO world", so bodyContains ignores case. expectedStatus
    /// 404 accepts the 404 for /missing, while expectedStatus 0 falls back to 200 and fails. /slow
    /// answers after three seconds, beyond the one-second timeout.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"http.get","url":"{base}/","bodyContains":"HELLO world"}""", true, "All assertions passed.")]
    [InlineData("""{"type":"http.get","url":"{base}/missing","expectedStatus":404}""", true, "All assertions passed.")]
    [InlineData("""{"type":"http.get","url":"{base}/missing","expectedStatus":0}""", false, "Assertion #1 (http.get) failed: Expected HTTP 200, got 404")]
    [InlineData("""{"type":"http.get","url":"{base}/","bodyContains":"goodbye"}""", false, "Assertion #1 (http.get) failed: Body does not contain: goodbye")]
    [InlineData("""{"type":"http.get","url":"{base}/slow","timeoutSeconds":1}""", false, "Assertion #1 (http.get) failed: HTTP GET timeout after 1s")]
    public async Task Http_get_checks_status_then_body_within_the_timeout(string assertion, bool passed, string message)
    {
        // Each case starts its own server on a fresh port, and {base} is replaced by its address.
        using var server = LoopbackHttpServer.Start();

        var result = await _evaluator.EvaluateAsync("[" + assertion.Replace("{base}", server.BaseUrl) + "]", CancellationToken.None);

        Assert.Equal((passed, message), result);
    }

    [Fact]
    public async Task Http_get_to_a_closed_port_fails_as_an_error()
    {
        // Nothing listens on the port, so the failure is reported as an HTTP GET error; the
        // details after the prefix are not checked.
        var (passed, message) = await _evaluator.EvaluateAsync(
            Json(new { type = "http.get", url = $"http://127.0.0.1:{TestServers.FreePort()}/" }), CancellationToken.None);

        Assert.False(passed);
        Assert.StartsWith("Assertion #1 (http.get) failed: HTTP GET error: ", message);
    }

    /// <summary>Answers "Hello World" on 127.0.0.1: 404 for /missing, 200 for anything else, /slow after three seconds.</summary>
    private sealed class LoopbackHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        private LoopbackHttpServer()
        {
            // HttpListener prefixes must end with a slash, so BaseUrl is kept without one and the
            // slash is added when registering.
            BaseUrl = $"http://127.0.0.1:{TestServers.FreePort()}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // The accept loop runs in the background and starts each answer without awaiting it,
            // so a /slow request does not hold up the next one.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening) _ = AnswerAsync(await _listener.GetContextAsync());
            });
        }

        public string BaseUrl { get; }

        public static LoopbackHttpServer Start() => new();

        private static async Task AnswerAsync(HttpListenerContext context)
        {
            var path = context.Request.Url!.AbsolutePath;
            if (path == "/slow") await Task.Delay(TimeSpan.FromSeconds(3));
            context.Response.StatusCode = path == "/missing" ? 404 : 200;
            // Closing with the body sends the bytes and ends the response; the 404 answer gets the
            // same body too.
            context.Response.Close(Encoding.UTF8.GetBytes("Hello World"), willBlock: false);
        }

        /// <summary>
        /// Closing the listener ends the accept loop, since IsListening turns false or the pending
        /// GetContextAsync fails.
        /// </summary>
        public void Dispose() => _listener.Close();
    }

    // DockerRunHandler.BuildCommand

    [Fact]
    public void Docker_run_without_options_removes_the_container_and_skips_blank_ones()
    {
        // Blank Command, Workdir and Network add nothing, and RemoveAfter left null still adds
        // --rm. The image is single-quoted.
        var config = new DockerRunHandler.Config(
            Image: "alpine:3", Command: "  ", Args: null, Env: null, Volumes: null, Workdir: " ", Network: "",
            Pull: false, RemoveAfter: null, Name: null, TimeoutSeconds: null, Shell: null);

        Assert.Equal("docker run --rm 'alpine:3'", DockerRunHandler.BuildCommand(config));
    }

    [Fact]
    public void Docker_run_options_come_before_the_quoted_image_and_the_command_stays_unquoted()
    {
        // RemoveAfter false drops --rm, and Pull true adds --pull always. Options follow in the
        // order env, volume, workdir, network, name. Each value is single-quoted, with an embedded
        // quote written as '\'', so it's becomes 'it'\''s'. The command is trimmed and placed
        // unquoted after the image, followed by each arg quoted.
        var config = new DockerRunHandler.Config(
            Image: "postgres:16", Command: "  psql -f a.sql  ", Args: ["--a", "b c"],
            Env: new Dictionary<string, string> { ["X_KEY"] = "a b" }, Volumes: ["/host dir:/data"], Workdir: "/app",
            Network: "host", Pull: true, RemoveAfter: false, Name: "it's", TimeoutSeconds: 60, Shell: null);

        Assert.Equal(
            @"docker run --pull always -e 'X_KEY=a b' -v '/host dir:/data' -w '/app' --network 'host' --name 'it'\''s' 'postgres:16' psql -f a.sql '--a' 'b c'",
            DockerRunHandler.BuildCommand(config));
    }

    // BrinoRexAppPublishHandler.RestrictToPlatformSecretScope

    private const string RejectedPlatform = "brinorex.app.publish must resolve a valid platform before environment secrets can be decrypted.";

    /// <summary>
    /// There are ten secret names. Nine are each kept by some action and platform in the cases
    /// below; Unrelated is kept by none.
    /// </summary>
    private static readonly string[] AllSecrets =
    [
        "androidSigningPassword", "AndroidKeystoreBase64", "AppleSigningP12Base64", "AppleSigningP12Password",
        "AppleIosProvisioningProfileBase64", "AppleMacCatalystProvisioningProfileBase64", "GoogleServiceAccountJson",
        "ApplePrivateKey", "MicrosoftClientSecret", "Unrelated",
    ];

    /// <summary>
    /// Property names (Action, PLATFORM, Secrets) and their trimmed values are read ignoring case,
    /// so " Build " with ANDROID keeps the two Android signing secrets. Build keeps the platform's
    /// signing secrets, and none for windows. Upload, status and release each keep one credential
    /// here. Kept secrets stay in their original order, and other properties such as profile are
    /// untouched.
    /// </summary>
    [Theory]
    [InlineData(" Build ", "ANDROID", "androidSigningPassword,AndroidKeystoreBase64")]
    [InlineData("build", "ios", "AppleSigningP12Base64,AppleSigningP12Password,AppleIosProvisioningProfileBase64")]
    [InlineData("build", "maccatalyst", "AppleSigningP12Base64,AppleSigningP12Password,AppleMacCatalystProvisioningProfileBase64")]
    [InlineData("build", "windows", "")]
    [InlineData("upload", "android", "GoogleServiceAccountJson")]
    [InlineData("status", "maccatalyst", "ApplePrivateKey")]
    [InlineData("release", "windows", "MicrosoftClientSecret")]
    public void Publish_config_keeps_only_the_secrets_of_its_action_and_platform(string action, string platform, string kept)
    {
        // The values are unresolved {{Environment.Secrets.*}} placeholders, since the scope is cut
        // before environment secrets are decrypted.
        var config = new JsonObject
        {
            ["Action"] = action,
            ["PLATFORM"] = platform,
            ["profile"] = "app.json",
            ["Secrets"] = new JsonObject(AllSecrets.Select(name => KeyValuePair.Create(name, (JsonNode?)JsonValue.Create("{{Environment.Secrets." + name + "}}")))),
        };

        // The restricted config comes back as JSON text and is parsed again so it can be
        // inspected.
        var restricted = JsonNode.Parse(BrinoRexAppPublishHandler.RestrictToPlatformSecretScope(config.ToJsonString()))!.AsObject();

        // RemoveEmptyEntries turns the empty list of the windows build case into no expected
        // names.
        Assert.Equal(kept.Split(',', StringSplitOptions.RemoveEmptyEntries), restricted["Secrets"]!.AsObject().Select(secret => secret.Key));
        Assert.Equal("app.json", (string?)restricted["profile"]);
    }

    /// <summary>
    /// With no secrets property, or one that is null, the input string comes back exactly, spacing
    /// included.
    /// </summary>
    [Theory]
    [InlineData("""{ "action": "build",  "platform": "android" }""")]
    [InlineData("""{ "action": "upload", "platform": "ios", "secrets": null }""")]
    public void Publish_config_without_secrets_is_returned_unchanged(string handlerConfigJson)
        => Assert.Equal(handlerConfigJson, BrinoRexAppPublishHandler.RestrictToPlatformSecretScope(handlerConfigJson));

    /// <summary>
    /// Each case lacks a literal action or platform. The input is blank or not an object, a value
    /// is missing, blank or null, or a value is an unresolved {{...}} template. All of them get the
    /// same message.
    /// </summary>
    [Theory]
    [InlineData(" ")]
    [InlineData("[]")]
    [InlineData("""{"platform":"android"}""")]
    [InlineData("""{"action":" ","platform":"android"}""")]
    [InlineData("""{"action":"{{environment.action}}","platform":"android"}""")]
    [InlineData("""{"action":"build","platform":null}""")]
    [InlineData("""{"action":"build","platform":"{{Environment.Platform}}"}""")]
    public void Publish_config_without_a_literal_action_and_platform_is_refused(string handlerConfigJson)
    {
        var exception = Assert.Throws<InvalidOperationException>(() => BrinoRexAppPublishHandler.RestrictToPlatformSecretScope(handlerConfigJson));

        Assert.Equal(RejectedPlatform, exception.Message);
    }

    [Fact]
    public void Publish_config_with_an_unsupported_action_and_platform_is_refused()
    {
        // Deploy is not a known action, and the message quotes action and platform as given.
        var exception = Assert.Throws<InvalidOperationException>(
            () => BrinoRexAppPublishHandler.RestrictToPlatformSecretScope("""{"action":"Deploy","platform":"android","secrets":{}}"""));

        Assert.Equal("Unsupported brinorex.app.publish action/platform 'Deploy/android' while computing secret scope.", exception.Message);
    }

    [Fact]
    public void Publish_secrets_that_are_not_an_object_are_refused()
    {
        var exception = Assert.Throws<InvalidOperationException>(
            () => BrinoRexAppPublishHandler.RestrictToPlatformSecretScope("""{"action":"build","platform":"android","secrets":["AndroidKeystoreBase64"]}"""));

        // Secrets given as an array are refused, even though the name inside would belong to
        // build/android.
        Assert.Equal("brinorex.app.publish secrets must be a JSON object before environment secrets can be decrypted.", exception.Message);
    }

    [Fact]
    public void Malformed_publish_config_is_reported_as_invalid()
    {
        // Truncated JSON is wrapped in InvalidOperationException, with the parser's JsonException
        // kept as the inner exception.
        var exception = Assert.Throws<InvalidOperationException>(() => BrinoRexAppPublishHandler.RestrictToPlatformSecretScope("{\"action\":"));

        Assert.IsAssignableFrom<JsonException>(exception.InnerException);
    }

    // BrinoRexAppPublishHandler.ValidateReleaseTagVersion

    [Theory]
    [InlineData("refs/tags/app-v1.2.3", "app-", "1.2.3")]
    [InlineData(" REFS/TAGS/APP-V1.2.3 ", " app- ", "1.2.3")]
    [InlineData("1.2.3", null, "1.2.3")]
    public void Release_tag_naming_the_profile_version_passes(string releaseTag, string? releaseTagPrefix, string displayVersion)
        => BrinoRexAppPublishHandler.ValidateReleaseTagVersion(releaseTag, releaseTagPrefix, displayVersion);

    /// <summary>
    /// A missing tag, or one still holding a {{...}} template, is refused. The tag must start with
    /// the prefix, and one leading v after it is dropped, so app-vv1.2.3 leaves v1.2.3, which does
    /// not match. Versions compare case-sensitively, and a missing profile version prints as ''.
    /// The passing cases above show refs/tags/ stripped, and tag and prefix trimmed and matched
    /// ignoring case.
    /// </summary>
    [Theory]
    [InlineData(null, null, "1.2.3", "A tag-triggered release requires releaseTag to resolve from Trigger.Tag.")]
    [InlineData("{{trigger.Tag}}", null, "1.2.3", "A tag-triggered release requires releaseTag to resolve from Trigger.Tag.")]
    [InlineData("v1.2.3", "app-", "1.2.3", "Release tag 'v1.2.3' must start with configured prefix 'app-'.")]
    [InlineData("app-vv1.2.3", "app-", "1.2.3", "Release tag version 'v1.2.3' does not match the publish profile version '1.2.3'.")]
    [InlineData("v1.2.3-RC1", null, "1.2.3-rc1", "Release tag version '1.2.3-RC1' does not match the publish profile version '1.2.3-rc1'.")]
    [InlineData("v1.2.3", null, null, "Release tag version '1.2.3' does not match the publish profile version ''.")]
    public void Release_tag_not_naming_the_profile_version_is_refused(string? releaseTag, string? releaseTagPrefix, string? displayVersion, string message)
    {
        var exception = Assert.Throws<InvalidOperationException>(
            () => BrinoRexAppPublishHandler.ValidateReleaseTagVersion(releaseTag, releaseTagPrefix, displayVersion));

        Assert.Equal(message, exception.Message);
    }

    // ExecutionDefinitionSnapshot

    private static async Task<string?> CaptureAsync(TestEngine engine, Pipeline pipeline, bool withSecrets = true)
        => await ExecutionDefinitionSnapshot.CaptureAsync(
            pipeline, engine.Get<IPipelineStepRepository>(), engine.Get<IPipelineJobRepository>(),
            engine.Get<IProjectEnvironmentRepository>(), withSecrets ? engine.Get<IEnvironmentSecretRepository>() : null);

    [Fact]
    public async Task Snapshot_orders_the_definition_and_keeps_only_secret_hashes()
    {
        // With start: false the engine provides its repositories without starting, which is all
        // these snapshot tests need.
        await using var engine = await StartAsync(start: false);
        var environment = new ProjectEnvironment { Id = Guid.NewGuid(), EnvironmentKey = "test", SettingsJson = """{"region":"eu"}""" };
        await engine.Get<IProjectEnvironmentRepository>().AddAsync(environment);
        var pipeline = new Pipeline { Id = Guid.NewGuid(), TargetEnvironmentId = environment.Id };
        var jobId = Guid.NewGuid();
        var last = Step("mock", "{}", jobId: jobId) with { PipelineId = pipeline.Id, Order = 2 };
        // Steps are ordered by Order, then by Id. tiedLow and tiedHigh share Order 1, and
        // tiedLow's Id ends in 1, so the expected order is tiedLow, tiedHigh, last.
        var tiedHigh = Step("mock", "{}") with { Id = new Guid("00000000-0000-0000-0000-000000000002"), PipelineId = pipeline.Id, Order = 1 };
        var tiedLow = Step("local.shell", "{}", "[]", jobId, 5) with
        {
            Id = new Guid("00000000-0000-0000-0000-000000000001"), PipelineId = pipeline.Id, Order = 1, TemplateId = Guid.NewGuid(), TemplateVersionId = Guid.NewGuid(),
        };
        foreach (var step in new[] { last, tiedHigh, tiedLow }) await engine.Get<IPipelineStepRepository>().AddAsync(step);
        // Jobs are added deploy first, yet they come back ordered by Order as build, deploy.
        var deploy = new PipelineJob
        {
            Id = Guid.NewGuid(), PipelineId = pipeline.Id, Key = "deploy", Name = "Deploy", Order = 2, DependsOnJson = "[\"build\"]", RequirementsJson = "[]",
            ArtifactInputsJson = "[]", RetryOnRunnerLoss = true, Priority = 3, PreferredLabelsJson = "[\"fast\"]",
        };
        var build = new PipelineJob { Id = Guid.NewGuid(), PipelineId = pipeline.Id, Key = "build", Order = 1 };
        await engine.Add<IPipelineJobRepository, PipelineJob>(deploy);
        await engine.Add<IPipelineJobRepository, PipelineJob>(build);
        // Secrets are added Gamma then beta. The snapshot lists them as beta, Gamma, ordered by
        // name ignoring case, each as the hash of its cipher text.
        foreach (var name in new[] { "Gamma", "beta" })
            await engine.Add<IEnvironmentSecretRepository, EnvironmentSecret>(new() { Id = Guid.NewGuid(), EnvironmentId = environment.Id, Name = name, CipherText = "cipher-" + name });

        // TryParse must accept exactly what CaptureAsync writes.
        var json = await CaptureAsync(engine, pipeline);
        var snapshot = ExecutionDefinitionSnapshot.TryParse(json);

        Assert.NotNull(snapshot);
        // The cipher texts themselves must not appear anywhere in the captured JSON.
        Assert.DoesNotContain("cipher-", json);
        Assert.Equal(ExecutionDefinitionSnapshot.CurrentSchemaVersion, snapshot.SchemaVersion);
        Assert.Equal(environment.Id, snapshot.TargetEnvironmentId);
        Assert.Equal(environment.SettingsJson, snapshot.EnvironmentSettingsJson);
        // Steps rebuilt from the snapshot compare equal to the stored records, template ids
        // included.
        Assert.Equal([tiedLow, tiedHigh, last], snapshot.ToPipelineSteps());
        Assert.Equal(["build", "deploy"], snapshot.Jobs.Select(job => job.Key));
        // With strict comparison, every property must match in both directions, not only those of
        // the expected jobs.
        Assert.Equivalent(new[] { build, deploy }, snapshot.ToPipelineJobs(pipeline.Id), strict: true);
        Assert.Equal([new ExecutionDefinitionSecret("beta", Sha256Hex("cipher-beta")), new ExecutionDefinitionSecret("Gamma", Sha256Hex("cipher-Gamma"))], snapshot.Secrets);
    }

    [Fact]
    public async Task Pipeline_without_a_target_environment_captures_no_settings_and_no_secrets()
    {
        await using var engine = await StartAsync(start: false);
        // An environment and a secret are stored under Guid.Empty, yet a pipeline with no target
        // set picks up neither of them.
        await engine.Get<IProjectEnvironmentRepository>().AddAsync(new ProjectEnvironment { Id = Guid.Empty, SettingsJson = "{}" });
        await engine.Add<IEnvironmentSecretRepository, EnvironmentSecret>(new EnvironmentSecret { Id = Guid.NewGuid(), EnvironmentId = Guid.Empty, Name = "Stray", CipherText = "x" });

        var snapshot = ExecutionDefinitionSnapshot.TryParse(await CaptureAsync(engine, new Pipeline { Id = Guid.NewGuid() }));

        Assert.NotNull(snapshot);
        Assert.Null(snapshot.EnvironmentSettingsJson);
        Assert.Empty(snapshot.Secrets);
    }

    [Fact]
    public async Task Snapshot_is_not_taken_without_every_repository()
    {
        await using var engine = await StartAsync(start: false);

        // Without the secret repository no snapshot is taken, and null comes back.
        Assert.Null(await CaptureAsync(engine, new Pipeline { Id = Guid.NewGuid() }, withSecrets: false));
    }

    /// <summary>
    /// TryParse returns null for null input, malformed JSON or a schema version other than the
    /// current one; here 2 is refused and 1 parses.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("{", false)]
    [InlineData("""{"schemaVersion":2,"targetEnvironmentId":"00000000-0000-0000-0000-000000000000","steps":[],"jobs":[],"secrets":[]}""", false)]
    [InlineData("""{"schemaVersion":1,"targetEnvironmentId":"00000000-0000-0000-0000-000000000000","steps":[],"jobs":[],"secrets":[]}""", true)]
    public void Only_a_well_formed_snapshot_of_the_current_schema_parses(string? json, bool parses)
        => Assert.Equal(parses, ExecutionDefinitionSnapshot.TryParse(json) is not null);

    /// <summary>
    /// Names match ignoring case (ALPHA, Beta). A changed cipher text, a different name or an extra
    /// secret each break the match, so both sets must correspond one to one.
    /// </summary>
    [Theory]
    [InlineData("ALPHA=a;Beta=b", true)]
    [InlineData("alpha=a;beta=changed", false)]
    [InlineData("alpha=a;delta=b", false)]
    [InlineData("alpha=a;beta=b;gamma=c", false)]
    public void Secret_revisions_match_by_name_ignoring_case_and_by_exact_hash(string current, bool matches)
    {
        // The snapshot holds alpha and beta as hashes of the cipher texts a and b.
        var snapshot = new ExecutionDefinitionSnapshot(1, Guid.NewGuid(), null, [], [],
            [new ExecutionDefinitionSecret("alpha", Sha256Hex("a")), new ExecutionDefinitionSecret("beta", Sha256Hex("b"))]);
        // Each name=cipher pair becomes a secret whose cipher text is hashed for the comparison.
        var secrets = current.Split(';').Select(pair => pair.Split('='))
            .Select(pair => new EnvironmentSecret { Id = Guid.NewGuid(), Name = pair[0], CipherText = pair[1] }).ToList();

        Assert.Equal(matches, snapshot.MatchesSecretRevisions(secrets));
    }

    // EmailNotificationSender and DeploymentNotifier.SubscribesTo

    private const string RequiredEmailFields = "\"host\":\"smtp.local\",\"from\":\"deploy@x.local\",\"to\":[\"ops@x.local\"]";

    [Fact]
    public void Email_config_is_trimmed_and_keeps_only_non_blank_string_recipients()
    {
        // Host and from are trimmed. Of the to entries, the blank string and the number 5 are
        // dropped and the rest are trimmed.
        var config = EmailNotificationSender.ParseConfig(
            """{"host":" smtp.local ","port":587,"useSsl":true,"from":" deploy@x.local ","to":[" ops@x.local ","",5,"dev@x.local"],"username":"mailer"}""");

        Assert.Equal("smtp.local", config.Host);
        Assert.Equal(587, config.Port);
        Assert.True(config.UseSsl);
        Assert.Equal("deploy@x.local", config.From);
        Assert.Equal(["ops@x.local", "dev@x.local"], config.To);
        Assert.Equal("mailer", config.Username);
    }

    /// <summary>
    /// Only a JSON integer from 1 to 65535 is kept; 0, 65536, 587.5 and the string "587" all become
    /// 25.
    /// </summary>
    [Theory]
    [InlineData("65535", 65535)]
    [InlineData("0", 25)]
    [InlineData("65536", 25)]
    [InlineData("587.5", 25)]
    [InlineData("\"587\"", 25)]
    public void Email_port_other_than_a_json_integer_from_1_to_65535_falls_back_to_25(string portJson, int port)
        => Assert.Equal(port, EmailNotificationSender.ParseConfig($"{{{RequiredEmailFields},\"port\":{portJson}}}").Port);

    /// <summary>
    /// The string "true" is not a JSON boolean, so SSL stays off.
    /// </summary>
    [Fact]
    public void Only_a_json_boolean_enables_email_ssl()
        => Assert.False(EmailNotificationSender.ParseConfig($"{{{RequiredEmailFields},\"useSsl\":\"true\"}}").UseSsl);

    /// <summary>
    /// A host that is a number or blank is refused with the same message. A to list holding only a
    /// blank string and null counts as having no recipient.
    /// </summary>
    [Theory]
    [InlineData(" ", "Email config is required.")]
    [InlineData("{", "Email config is not valid JSON.")]
    [InlineData("[]", "Email config must be a JSON object.")]
    [InlineData("""{"host":25,"from":"deploy@x.local","to":["ops@x.local"]}""", "Email config requires a non-empty 'host'.")]
    [InlineData("""{"host":" ","from":"deploy@x.local","to":["ops@x.local"]}""", "Email config requires a non-empty 'host'.")]
    [InlineData("""{"host":"smtp.local","to":["ops@x.local"]}""", "Email config requires a non-empty 'from' address.")]
    [InlineData("""{"host":"smtp.local","from":"deploy@x.local","to":[" ",null]}""", "Email config requires at least one recipient in 'to'.")]
    public void Incomplete_email_config_is_refused(string configJson, string message)
        => Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => EmailNotificationSender.ParseConfig(configJson)).Message);

    [Fact]
    public void Email_message_is_plain_text_with_the_event_in_utc()
    {
        var config = new EmailChannelConfig("smtp.local", 25, false, "deploy@x.local", ["ops@x.local", "dev@x.local"], null);
        var executionId = Guid.Parse("1234abcd-5678-90ef-1234-567890abcdef");
        var pipelineId = Guid.NewGuid();
        var occurredAt = new DateTimeOffset(2025, 3, 10, 12, 30, 45, TimeSpan.FromHours(2));

        // A blank note is written as "-", and the subject uses the first eight hex digits of the
        // execution id, 1234abcd.
        using var message = EmailNotificationSender.BuildMessage(config, new DeploymentEvent(executionId, pipelineId, Failed, "alice", "  ", occurredAt));

        Assert.Equal("deploy@x.local", message.From!.Address);
        Assert.Equal(["ops@x.local", "dev@x.local"], message.To.Select(address => address.Address));
        Assert.Equal("[WelroTor] Failed: execution 1234abcd", message.Subject);
        Assert.False(message.IsBodyHtml);
        // Body lines end in \n only. The event time 12:30:45 at +02:00 is written as 10:30:45 UTC.
        Assert.Equal(
            $"Deployment event: Failed\nExecution: {executionId}\nPipeline: {pipelineId}\nTriggered by: alice\nNote: -\nOccurred at (UTC): 2025-03-10 10:30:45\n",
            message.Body);
    }

    [Fact]
    public void Malformed_email_recipient_throws_before_any_connection()
    {
        // An address that cannot be parsed is rejected with FormatException while the message is
        // built, with no SMTP connection involved.
        var config = new EmailChannelConfig("smtp.local", 25, false, "deploy@x.local", ["not an address"], null);

        Assert.Throws<FormatException>(() => EmailNotificationSender.BuildMessage(
            config, new DeploymentEvent(Guid.NewGuid(), Guid.NewGuid(), Succeeded, "alice", null, DateTimeOffset.UtcNow)));
    }

    /// <summary>
    /// Names are split on commas, trimmed and compared ignoring case. A partial name like Fail does
    /// not match, a semicolon is not a separator, and a blank list subscribes to nothing.
    /// </summary>
    [Theory]
    [InlineData(" failed ,Succeeded", Failed, true)]
    [InlineData("Succeeded,Fail", Failed, false)]
    [InlineData("Succeeded;Failed", Failed, false)]
    [InlineData("  ", Failed, false)]
    public void Channel_subscribes_to_the_kinds_named_in_its_comma_separated_list(string events, DeploymentEventKind kind, bool subscribes)
        => Assert.Equal(subscribes, DeploymentNotifier.SubscribesTo(events, kind));

    // ServiceMonitorWorker.ResolveMonitorEvent

    [Theory]
    [InlineData(Up, Down, "Connection refused", MonitorDown)]
    [InlineData(Unknown, Down, "probe TIMEOUT after 5s", MonitorTimeout)]
    [InlineData(Degraded, Down, "request Timed Out", MonitorTimeout)]
    [InlineData(Down, Down, "timeout", null)]
    [InlineData(Down, Up, null, MonitorRecovered)]
    [InlineData(Degraded, Up, null, MonitorRecovered)]
    [InlineData(Unknown, Up, null, null)]
    [InlineData(Up, Degraded, null, MonitorDegraded)]
    [InlineData(Down, Degraded, null, null)]
    public void Monitor_status_transition_raises_its_event(ServiceMonitorStatus previous, ServiceMonitorStatus current, string? details, DeploymentEventKind? expected)
        => Assert.Equal(expected, ServiceMonitorWorker.ResolveMonitorEvent(previous, current, details));
}
