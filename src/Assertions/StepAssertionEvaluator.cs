/*
 * Checks a step's assertion list, given as a JSON array of objects, and reports pass or fail with
 * a message. EvaluateAsync validates the array shape and each entry's "type", then hands the
 * element to EvaluateOneAsync, which dispatches on the type and reads its own fields. Field names
 * are matched case-insensitively, and integer fields accept either JSON numbers or numeric
 * strings. Each network check runs under its own timeout, linked to the caller's token.
 */
using System.Net.Sockets;
using System.Text.Json;

namespace BrinoRex.WelroTor.Engine.Assertions;

/// <summary>
/// Parses and executes step assertions (PipelineStep.AssertionsJson).
/// Supported assertion types in v1:
/// - file.exists path
/// - dir.exists path
/// - tcp.portOpen host port [timeoutSeconds=5]
/// - http.get url [expectedStatus=200] [timeoutSeconds=10] [bodyContains]
/// Unknown types fail with a clear message.
/// All assertions are AND-style: the step fails on the first failing assertion.
/// </summary>
public sealed class StepAssertionEvaluator
{
    private readonly HttpClient _http;

    /// <summary>
    /// With no client supplied, a private HttpClient is created, and its own Timeout setting still
    /// applies alongside the per-assertion timeout.
    /// </summary>
    public StepAssertionEvaluator(HttpClient? httpClient = null)
    {
        _http = httpClient ?? new HttpClient();
    }

    public async Task<(bool Passed, string Message)> EvaluateAsync(string? assertionsJson, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(assertionsJson))
            return (true, "No assertions.");

        // Declared outside the try so a parse failure returns before the document exists, while a
        // parsed document is always disposed by the using block below.
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(assertionsJson);
        }
        catch (JsonException ex)
        {
            return (false, "Invalid AssertionsJson: " + ex.Message);
        }

        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return (false, "AssertionsJson must be a JSON array.");

            // Numbering is 1-based, so the third array element is reported as "Assertion #3".
            var idx = 0;
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                idx++;
                if (element.ValueKind != JsonValueKind.Object)
                    return (false, $"Assertion #{idx} must be an object.");

                if (!TryGetString(element, "type", out var type) || string.IsNullOrWhiteSpace(type))
                    return (false, $"Assertion #{idx} missing required field: type");

                // The property name "type" is found case-insensitively, but its value must match a
                // case exactly, so "File.Exists" reaches the default branch.
                var (ok, message) = await EvaluateOneAsync(type, element, ct);
                if (!ok)
                    return (false, $"Assertion #{idx} ({type}) failed: {message}");
            }
        }

        return (true, "All assertions passed.");
    }

    private async Task<(bool, string)> EvaluateOneAsync(string type, JsonElement obj, CancellationToken ct)
    {
        switch (type)
        {
            case "file.exists":
            {
                if (!TryGetString(obj, "path", out var path) || string.IsNullOrWhiteSpace(path))
                    return (false, "Missing path");
                // The message is built even on success and is ignored by EvaluateAsync when the
                // flag is true.
                return (File.Exists(path), "File not found: " + path);
            }
            case "dir.exists":
            {
                if (!TryGetString(obj, "path", out var path) || string.IsNullOrWhiteSpace(path))
                    return (false, "Missing path");
                return (Directory.Exists(path), "Directory not found: " + path);
            }
            case "tcp.portOpen":
            {
                if (!TryGetString(obj, "host", out var host) || string.IsNullOrWhiteSpace(host))
                    return (false, "Missing host");
                if (!TryGetInt(obj, "port", out var port) || port <= 0)
                    return (false, "Missing/invalid port");
                // Missing, zero, negative or unparsable values fall back to 5, for example
                // "timeoutSeconds": "abc" gives 5.
                var timeoutSeconds = TryGetInt(obj, "timeoutSeconds", out var t) && t > 0 ? t : 5;

                using var tcp = new TcpClient();
                // The linked source ends on the caller's cancellation or on the timeout, and both
                // surface as OperationCanceledException, reported as a connection failure.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

                try
                {
                    await tcp.ConnectAsync(host, port, cts.Token);
                    return (true, "OK");
                }
                catch (Exception ex) when (ex is SocketException or OperationCanceledException)
                {
                    return (false, $"Cannot connect to {host}:{port} within {timeoutSeconds}s");
                }
            }
            case "http.get":
            {
                if (!TryGetString(obj, "url", out var url) || string.IsNullOrWhiteSpace(url))
                    return (false, "Missing url");
                var expectedStatus = TryGetInt(obj, "expectedStatus", out var es) && es > 0 ? es : 200;
                var timeoutSeconds = TryGetInt(obj, "timeoutSeconds", out var ts) && ts > 0 ? ts : 10;
                string? bodyContains = null;
                // Only a string value is taken, and any other JSON kind leaves it null, which
                // skips the body check.
                TryGetString(obj, "bodyContains", out bodyContains);

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

                try
                {
                    using var resp = await _http.GetAsync(url, cts.Token);
                    var status = (int)resp.StatusCode;
                    if (status != expectedStatus)
                        return (false, $"Expected HTTP {expectedStatus}, got {status}");

                    // The body is read only when a non-empty substring is required, and is
                    // compared ignoring case.
                    if (!string.IsNullOrEmpty(bodyContains))
                    {
                        var body = await resp.Content.ReadAsStringAsync(cts.Token);
                        if (!body.Contains(bodyContains, StringComparison.OrdinalIgnoreCase))
                            return (false, "Body does not contain: " + bodyContains);
                    }
                    return (true, "OK");
                }
                catch (OperationCanceledException)
                {
                    return (false, $"HTTP GET timeout after {timeoutSeconds}s");
                }
                catch (Exception ex)
                {
                    return (false, "HTTP GET error: " + ex.Message);
                }
            }
            default:
                return (false, "Unknown assertion type: " + type);
        }
    }

    private static bool TryGetString(JsonElement obj, string name, out string? value)
    {
        value = null;
        if (!TryGetPropertyCaseInsensitive(obj, name, out var v))
            return false;
        if (v.ValueKind != JsonValueKind.String)
            return false;
        value = v.GetString();
        return true;
    }

    /// <summary>
    /// A number must fit in Int32, so 5.5 or 3000000000 returns false. A string goes through
    /// int.TryParse, for example "8080" gives 8080.
    /// </summary>
    private static bool TryGetInt(JsonElement obj, string name, out int value)
    {
        value = 0;
        if (!TryGetPropertyCaseInsensitive(obj, name, out var v))
            return false;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out value))
            return true;
        if (v.ValueKind == JsonValueKind.String)
        {
            var s = v.GetString();
            if (!string.IsNullOrWhiteSpace(s) && int.TryParse(s, out value))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Scans properties in document order and returns the first whose name matches ignoring case,
    /// so among "Port" and "port" the earlier one wins.
    /// </summary>
    private static bool TryGetPropertyCaseInsensitive(JsonElement obj, string name, out JsonElement value)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }
        value = default;
        return false;
    }
}
