/*
 * Connects the store-publishing layer to the App Store Connect REST API for iOS accounts. The
 * network calls load the account's stored credentials, sign a short-lived ES256 JWT with them, and
 * send bearer-authenticated GET requests through the named "store-publisher" HTTP client. App
 * listing and app detail calls map the JSON:API `data` payload into app records. Release queries
 * first resolve one or more numeric app ids, then fetch recent builds with their pre-release
 * versions and ask a per-build beta-details endpoint for a TestFlight state. Status lookups reuse
 * that full listing, and raw status strings are translated into the shared release-state enum.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using BrinoRex.WelroTor.Application.StoreConnectors;
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.StoreConnectors;

public sealed class AppleAppStoreConnector : IStorePublisherConnector
{
    // API Key (JWT ES256) – generation.
    // Apps: /v1/apps
    // Builds: /v1/builds, /v1/builds/{id}/betaBuildDetails

    private readonly IHttpClientFactory _httpFactory;
    /// <summary>
    /// Credentials are fetched from this provider on every call and nothing is cached in the
    /// connector, so changed keys apply to the next request.
    /// </summary>
    private readonly IStoreCredentialsProvider _creds;

    public AppleAppStoreConnector(
        IHttpClientFactory httpFactory,
        IStoreCredentialsProvider creds)
    {
        _httpFactory = httpFactory;
        _creds = creds;
    }

    /// <summary>
    /// GetReleasesAsync validates the test channel against this same platform value.
    /// </summary>
    public StorePlatform Platform => StorePlatform.Ios;

    public async Task<StoreConnectionTestResult> TestConnectionAsync(Guid storeAccountId, CancellationToken ct = default)
    {
        // Any failure becomes a failed result carrying the exception message instead of
        // propagating, including missing credentials, HTTP errors, JSON parse errors and
        // cancellation.
        try
        {
            var apps = await ListAppsAsync(storeAccountId, ct);
            // The count covers only the single page of at most 200 apps that ListAppsAsync
            // requests.
            return new StoreConnectionTestResult(true, $"OK. Visible apps: {apps.Count}.");
        }
        catch (Exception ex)
        {
            return new StoreConnectionTestResult(false, ex.Message);
        }
    }

    public async Task<IReadOnlyList<StoreAppInfo>> ListAppsAsync(Guid storeAccountId, CancellationToken ct = default)
    {
        var creds = await _creds.GetAsync(storeAccountId, ct);
        if (creds?.Apple == null)
            throw new InvalidOperationException("Apple credentials are not configured. Please configure Issuer ID, Key ID, and Private Key in the account settings.");

        // This check gives callers a message that points at account settings; CreateJwt repeats
        // the check for the other entry points, which skip it.
        if (string.IsNullOrWhiteSpace(creds.Apple.IssuerId) ||
            string.IsNullOrWhiteSpace(creds.Apple.KeyId) ||
            string.IsNullOrWhiteSpace(creds.Apple.PrivateKeyPem))
        {
            throw new InvalidOperationException("Apple credentials are incomplete. Please ensure Issuer ID, Key ID, and Private Key are all configured.");
        }

        var jwt = CreateJwt(creds.Apple);

        var http = _httpFactory.CreateClient("store-publisher");
        // One page is requested and pagination links in the response are not followed, so only the
        // first 200 apps are seen.
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.appstoreconnect.apple.com/v1/apps?limit=200");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

        using var resp = await http.SendAsync(req, ct);
        // The body is read before the status check so that an error message can include the
        // payload Apple returned.
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Apple API error: {(int)resp.StatusCode} {resp.ReasonPhrase}. {body}");

        using var doc = JsonDocument.Parse(body);

        // A response without a `data` array yields an empty list rather than an error.
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            return Array.Empty<StoreAppInfo>();

        var list = new List<StoreAppInfo>();
        foreach (var item in data.EnumerateArray())
        {
            var id = item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
            var name = item.TryGetProperty("attributes", out var attrs) && attrs.TryGetProperty("name", out var nameEl)
                ? nameEl.GetString()
                : null;

            // Entries without an id are skipped, and a missing name falls back to the id: an app
            // with id "123" and no attributes is listed with the name "123".
            if (string.IsNullOrWhiteSpace(id)) continue;
            list.Add(new StoreAppInfo(id, name ?? id, null, null));
        }

        return list;
    }

    public async Task<StoreAppDetails?> GetAppDetailsAsync(Guid storeAccountId, string externalAppId, CancellationToken ct = default)
    {
        // No completeness check runs here; blank credential fields make CreateJwt throw "Apple
        // credentials are incomplete."
        var creds = await _creds.GetAsync(storeAccountId, ct);
        if (creds?.Apple == null)
            throw new InvalidOperationException("Apple credentials are not configured.");

        var jwt = CreateJwt(creds.Apple);

        var http = _httpFactory.CreateClient("store-publisher");
        using var req = new HttpRequestMessage(HttpMethod.Get, $"https://api.appstoreconnect.apple.com/v1/apps/{externalAppId}");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

        using var resp = await http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        
        if (!resp.IsSuccessStatusCode)
        {
            // A 404 is reported as null, meaning the app is not visible to this account, rather
            // than as an exception.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return null;
            throw new InvalidOperationException($"Apple API error: {(int)resp.StatusCode} {resp.ReasonPhrase}. {body}");
        }

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        if (!root.TryGetProperty("data", out var data))
            return null;

        var attrs = data.TryGetProperty("attributes", out var attrsEl) ? attrsEl : default;
        var name = attrs.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
        var bundleId = attrs.TryGetProperty("bundleId", out var bundleEl) ? bundleEl.GetString() : null;

        // bundleId is stored only when present; sku is stored whenever the property exists, with a
        // null value stored as an empty string.
        var metadata = new Dictionary<string, string>();
        if (bundleId != null) metadata["bundleId"] = bundleId;
        if (attrs.TryGetProperty("sku", out var skuEl)) metadata["sku"] = skuEl.GetString() ?? "";

        // As in ListAppsAsync, a missing name falls back to the external id.
        return new StoreAppDetails(externalAppId, name ?? externalAppId, bundleId, null, metadata);
    }

    public async Task<IReadOnlyList<StoreReleaseInfo>> GetReleasesAsync(
        Guid storeAccountId,
        string externalAppId,
        string testChannel,
        CancellationToken ct = default)
    {
        // The channel is validated first, so a bad channel throws before any credential lookup or
        // network work.
        StoreTestChannelPolicy.NormalizeOrThrow(StorePlatform.Ios, testChannel);

        var creds = await _creds.GetAsync(storeAccountId, ct);
        if (creds?.Apple == null)
            throw new InvalidOperationException("Apple credentials are not configured.");

        var jwt = CreateJwt(creds.Apple);
        var http = _httpFactory.CreateClient("store-publisher");
        var results = new List<StoreReleaseInfo>();

        // A bundle id can resolve to several numeric app ids; builds from each are appended to the
        // results in resolution order.
        foreach (var appId in await ResolveAppIdsAsync(http, jwt, externalAppId, ct))
        {
            // Requests the 25 most recently uploaded builds (sort=-uploadedDate) with their
            // pre-release versions side-loaded under `included`; %5B and %5D are the encoded
            // brackets of filter[app].
            using var req = new HttpRequestMessage(
                HttpMethod.Get,
                $"https://api.appstoreconnect.apple.com/v1/builds?filter%5Bapp%5D={Uri.EscapeDataString(appId)}&include=preReleaseVersion&limit=25&sort=-uploadedDate");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

            using var resp = await http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                // A 404 for one app id skips that app instead of failing the whole listing.
                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                    continue;
                throw new InvalidOperationException($"Apple API error: {(int)resp.StatusCode} {resp.ReasonPhrase}. {body}");
            }

            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                continue;

            // Maps each pre-release version id to its version string and platform, so each build
            // can be joined to them without an extra request.
            var preReleaseVersions = new Dictionary<string, (string? VersionString, string? Platform)>(StringComparer.Ordinal);
            if (doc.RootElement.TryGetProperty("included", out var included) && included.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in included.EnumerateArray())
                {
                    // Only included resources of type preReleaseVersions are kept; a repeated id
                    // overwrites the earlier entry.
                    if (!string.Equals(GetString(item, "type"), "preReleaseVersions", StringComparison.Ordinal))
                        continue;

                    var id = GetString(item, "id");
                    if (string.IsNullOrWhiteSpace(id))
                        continue;

                    // Without attributes, default(JsonElement) is passed on; GetString sees a
                    // non-object and returns null, so both parts of the tuple become null.
                    var attrs = item.TryGetProperty("attributes", out var attrsEl) ? attrsEl : default;
                    preReleaseVersions[id] = (GetString(attrs, "version"), GetString(attrs, "platform"));
                }
            }

            foreach (var item in data.EnumerateArray())
            {
                var id = item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(id))
                    continue;

                var attrs = item.TryGetProperty("attributes", out var attrsEl) ? attrsEl : default;
                // Per this mapping, the build's own `version` attribute is the build number, while
                // the version string comes from the linked pre-release version.
                var buildNumber = GetString(attrs, "version");
                var processingState = GetString(attrs, "processingState") ?? "UNKNOWN";
                var uploadedAt = ParseDate(attrs, "uploadedDate");
                // Follows relationships.preReleaseVersion.data.id, yielding null when any link in
                // the chain is missing.
                string? preReleaseVersionId =
                    item.TryGetProperty("relationships", out var relationships)
                    && relationships.TryGetProperty("preReleaseVersion", out var preReleaseRel)
                    && preReleaseRel.TryGetProperty("data", out var preReleaseData)
                        ? GetString(preReleaseData, "id")
                        : null;
                // Blank ids were never stored, so a build without the relationship finds no entry
                // and versionInfo stays the default tuple with both parts null.
                preReleaseVersions.TryGetValue(preReleaseVersionId ?? string.Empty, out var versionInfo);

                // This costs one extra request per build, so a full page of 25 builds adds 25
                // calls per app id.
                var buildState = await GetBetaBuildStateAsync(http, jwt, id, ct);
                // The beta state wins when present. For example, processingState "VALID" with beta
                // state "IN_BETA_TESTING" yields "IN_BETA_TESTING" (InTesting); if the beta call
                // fails, "VALID" stays and maps to Released.
                var normalizedState = string.IsNullOrWhiteSpace(buildState) ? processingState : buildState;

                var metadata = new Dictionary<string, object?>();
                if (versionInfo.Platform != null)
                    metadata["platform"] = versionInfo.Platform;
                // The raw processing state is always kept in metadata, even when the beta state
                // replaced it as the reported status.
                metadata["processingState"] = processingState;

                // The upload time fills the ninth argument only when the normalized state is
                // IN_BETA_TESTING. An INVALID processing state adds the fixed error message
                // whatever the beta state is.
                results.Add(new StoreReleaseInfo(
                    id,
                    versionInfo.VersionString,
                    buildNumber,
                    normalizedState,
                    "TestFlight internal",
                    uploadedAt,
                    null,
                    null,
                    string.Equals(normalizedState, "IN_BETA_TESTING", StringComparison.OrdinalIgnoreCase)
                        ? uploadedAt
                        : null,
                    ErrorMessage: string.Equals(processingState, "INVALID", StringComparison.OrdinalIgnoreCase)
                        ? "App Store Connect marked this build invalid."
                        : null,
                    Metadata: metadata));
            }
        }

        return results;
    }

    private static async Task<IReadOnlyList<string>> ResolveAppIdsAsync(HttpClient http, string jwt, string externalAppId, CancellationToken ct)
    {
        // All-digit input is used directly as an App Store Connect app id without a lookup; any
        // other input is handled as a bundle id.
        if (externalAppId.All(char.IsDigit))
            return [externalAppId];

        // Lets the server filter apps by bundle id, returning at most 10 matches.
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"https://api.appstoreconnect.apple.com/v1/apps?filter%5BbundleId%5D={Uri.EscapeDataString(externalAppId)}&limit=10");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

        using var response = await http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // A 404 here yields no ids, so GetReleasesAsync returns an empty list for this input.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return Array.Empty<string>();
            throw new InvalidOperationException($"Apple API error: {(int)response.StatusCode} {response.ReasonPhrase}. {body}");
        }

        using var document = JsonDocument.Parse(body);
        // Ids from the server-side filter are used as returned, without comparing bundle ids
        // again.
        var appIds = ReadAppIds(document.RootElement, externalAppId, requireBundleIdMatch: false);
        if (appIds.Count > 0)
            return appIds;

        // If the filter matched nothing, the first 200 apps are scanned for an exact,
        // case-sensitive bundle id match; unlike the first request, a 404 here throws.
        using var fallbackRequest = new HttpRequestMessage(
            HttpMethod.Get,
            "https://api.appstoreconnect.apple.com/v1/apps?limit=200");
        fallbackRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

        using var fallbackResponse = await http.SendAsync(fallbackRequest, ct);
        var fallbackBody = await fallbackResponse.Content.ReadAsStringAsync(ct);
        if (!fallbackResponse.IsSuccessStatusCode)
            throw new InvalidOperationException($"Apple API error: {(int)fallbackResponse.StatusCode} {fallbackResponse.ReasonPhrase}. {fallbackBody}");

        using var fallbackDocument = JsonDocument.Parse(fallbackBody);
        return ReadAppIds(fallbackDocument.RootElement, externalAppId, requireBundleIdMatch: true);
    }

    /// <summary>
    /// Returns the ids in `data`, optionally keeping only entries whose attributes.bundleId equals
    /// externalAppId ordinally. Blank ids are dropped, and Cast only narrows the nullable type
    /// after that filter.
    /// </summary>
    private static List<string> ReadAppIds(JsonElement root, string externalAppId, bool requireBundleIdMatch)
    {
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            return [];

        return data.EnumerateArray()
            .Where(item =>
            {
                if (!requireBundleIdMatch)
                    return true;

                return item.TryGetProperty("attributes", out var attrs)
                       && string.Equals(GetString(attrs, "bundleId"), externalAppId, StringComparison.Ordinal);
            })
            .Select(item => item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Cast<string>()
            .ToList();
    }

    public async Task<StoreReleaseInfo?> GetReleaseStatusAsync(
        Guid storeAccountId,
        string externalAppId,
        string testChannel,
        string externalReleaseId,
        CancellationToken ct = default)
    {
        // Re-runs the whole listing and matches the build id case-insensitively, so a build
        // outside the 25 most recent per app id yields null.
        var releases = await GetReleasesAsync(storeAccountId, externalAppId, testChannel, ct);
        return releases.FirstOrDefault(r => string.Equals(r.ExternalReleaseId, externalReleaseId, StringComparison.OrdinalIgnoreCase));
    }

    public StoreReleaseState MapStatusToState(string rawStatus)
    {
        // Upper-casing makes matching case-insensitive, and a null status falls to the discard arm
        // as Unknown. For example, "valid" becomes "VALID" and maps to Released; App Store version
        // states and build or beta states share one table.
        return rawStatus?.ToUpperInvariant() switch
        {
            "PREPARE_FOR_SUBMISSION" or "DEVELOPER_REJECTED" => StoreReleaseState.Submitted,
            "WAITING_FOR_REVIEW" or "WAITING_FOR_EXPORT_COMPLIANCE" or "PROCESSING" or "IN_REVIEW" => StoreReleaseState.InReview,
            "READY_TO_SUBMIT" => StoreReleaseState.Approved,
            "PENDING_DEVELOPER_RELEASE" => StoreReleaseState.Released,
            "READY_FOR_SALE" or "VALID" => StoreReleaseState.Released,
            "REJECTED" or "METADATA_REJECTED" or "INVALID" => StoreReleaseState.Rejected,
            "IN_BETA_TESTING" or "APPROVED" => StoreReleaseState.InTesting,
            "EXPIRED" or "DEVELOPER_REMOVED_FROM_SALE" => StoreReleaseState.Cancelled,
            _ => StoreReleaseState.Unknown
        };
    }

    /// <summary>
    /// The key id goes into the header and the issuer into the payload. The token lives ten
    /// minutes: if iat is t seconds, exp is t + 600.
    /// </summary>
    private static string CreateJwt(AppleStoreCredentials creds)
    {
        if (string.IsNullOrWhiteSpace(creds.IssuerId) ||
            string.IsNullOrWhiteSpace(creds.KeyId) ||
            string.IsNullOrWhiteSpace(creds.PrivateKeyPem))
        {
            throw new InvalidOperationException("Apple credentials are incomplete.");
        }

        // The EC key exists only for signing and is disposed when the method returns; PEM text it
        // cannot read makes ImportFromPem throw, which surfaces through the caller.
        using var ec = ECDsa.Create();
        ec.ImportFromPem(creds.PrivateKeyPem.AsSpan());

        var now = DateTimeOffset.UtcNow;
        var header = new Dictionary<string, object?>
        {
            ["alg"] = "ES256",
            ["kid"] = creds.KeyId,
            ["typ"] = "JWT"
        };

        var payload = new Dictionary<string, object?>
        {
            ["iss"] = creds.IssuerId,
            ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = now.AddMinutes(10).ToUnixTimeSeconds(),
            ["aud"] = "appstoreconnect-v1"
        };

        // Encoding and signing of the header and payload are left to JwtUtils with the imported
        // key.
        return JwtUtils.CreateEs256Jwt(header, payload, ec);
    }

    private static async Task<string?> GetBetaBuildStateAsync(HttpClient http, string jwt, string buildId, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"https://api.appstoreconnect.apple.com/v1/builds/{Uri.EscapeDataString(buildId)}/betaBuildDetails");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

        using var response = await http.SendAsync(request, ct);
        // Any non-success status yields null, so GetReleasesAsync falls back to the build's
        // processing state.
        if (!response.IsSuccessStatusCode)
            return null;

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!document.RootElement.TryGetProperty("data", out var data) ||
            !data.TryGetProperty("attributes", out var attrs))
        {
            return null;
        }

        // The internal TestFlight state wins; the external state is used only when the internal
        // one is missing or not a string.
        return GetString(attrs, "internalBuildState") ?? GetString(attrs, "externalBuildState");
    }

    /// <summary>
    /// Returns null for non-object elements (including default), missing properties, and values
    /// that are not strings, such as numbers or JSON null.
    /// </summary>
    private static string? GetString(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A missing or unparsable value gives null instead of throwing, so builds without an upload
    /// date still appear in the listing.
    /// </summary>
    private static DateTimeOffset? ParseDate(JsonElement element, string property) =>
        DateTimeOffset.TryParse(GetString(element, property), out var value) ? value : null;
}
