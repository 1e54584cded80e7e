/*
 * Reads and describes Google Play apps and their release tracks through the Android Publisher REST
 * API, authenticating with a service-account key. Every public read first trades a signed RS256
 * JWT for an OAuth access token, then opens a temporary edit, reads from it and deletes it in a
 * finally block. Tokens are not cached, so each call makes a fresh token request. All HTTP traffic
 * goes through the "store-publisher" named client, and JwtUtils builds the compact JWT string that
 * the token request carries.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrinoRex.WelroTor.Application.StoreConnectors;
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.StoreConnectors;

/// <summary>
/// Each edit-based read follows the same order: token, then CreateEditAsync, then reads under that
/// edit id, then TryDeleteEditAsync. An edit id is only used within the call that created it.
/// </summary>
public sealed class GooglePlayConnector : IStorePublisherConnector
{
    /// <summary>
    /// Source of the "store-publisher" HttpClient used for both the token endpoint and the API
    /// calls.
    /// </summary>
    private readonly IHttpClientFactory _httpFactory;
    /// <summary>
    /// Supplies per-account credentials; only the Google service-account JSON is read here.
    /// </summary>
    private readonly IStoreCredentialsProvider _creds;

    public GooglePlayConnector(IHttpClientFactory httpFactory, IStoreCredentialsProvider creds)
    {
        _httpFactory = httpFactory;
        _creds = creds;
    }

    public StorePlatform Platform => StorePlatform.Google;

    /// <summary>
    /// Acquiring a token is the whole check, so a bad key, a bad service-account JSON or a rejected
    /// token request each fail it. The exception message becomes the result text instead of being
    /// rethrown.
    /// </summary>
    public async Task<StoreConnectionTestResult> TestConnectionAsync(Guid storeAccountId, CancellationToken ct = default)
    {
        try
        {
            _ = await GetAccessTokenAsync(storeAccountId, ct);
            return new StoreConnectionTestResult(true, "OK. Access token acquired.");
        }
        catch (Exception ex)
        {
            return new StoreConnectionTestResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Returns an empty list at once, with no token request or network call.
    /// </summary>
    public Task<IReadOnlyList<StoreAppInfo>> ListAppsAsync(Guid storeAccountId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<StoreAppInfo>>(Array.Empty<StoreAppInfo>());

    public async Task<StoreAppDetails?> GetAppDetailsAsync(Guid storeAccountId, string externalAppId, CancellationToken ct = default)
    {
        var accessToken = await GetAccessTokenAsync(storeAccountId, ct);
        // The edit must exist before the details resource can be read, and the finally block below
        // deletes it whether the read succeeds or throws.
        var editId = await CreateEditAsync(externalAppId, accessToken, ct);
        try
        {
            using var doc = await SendJsonAsync(HttpMethod.Get, BuildEditUrl(externalAppId, editId, "details"), accessToken, null, ct);
            // A missing or blank title falls back to the package name. For example, with no
            // "title" and id "com.example.app", the reported name is "com.example.app".
            var title = doc.RootElement.TryGetProperty("title", out var titleProp) ? titleProp.GetString() : null;
            return new StoreAppDetails(
                ExternalAppId: externalAppId,
                Name: string.IsNullOrWhiteSpace(title) ? externalAppId : title!,
                Description: null,
                IconUrl: null,
                Raw: null);
        }
        finally
        {
            await TryDeleteEditAsync(externalAppId, editId, accessToken, ct);
        }
    }

    /// <summary>
    /// The track name comes from the normalized test channel. Each release in that track becomes
    /// one StoreReleaseInfo, in the order the API returns them.
    /// </summary>
    public async Task<IReadOnlyList<StoreReleaseInfo>> GetReleasesAsync(
        Guid storeAccountId,
        string externalAppId,
        string? testChannel,
        CancellationToken ct = default)
    {
        // Runs before any network call, so a channel that the policy rejects throws without
        // requesting a token.
        var track = StoreTestChannelPolicy.NormalizeOrThrow(StorePlatform.Google, testChannel);
        var accessToken = await GetAccessTokenAsync(storeAccountId, ct);
        var editId = await CreateEditAsync(externalAppId, accessToken, ct);
        try
        {
            using var doc = await SendJsonAsync(HttpMethod.Get, BuildEditUrl(externalAppId, editId, $"tracks/{Uri.EscapeDataString(track)}"), accessToken, null, ct);
            // A track with no "releases" array yields an empty list rather than an error.
            if (!doc.RootElement.TryGetProperty("releases", out var releases) || releases.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<StoreReleaseInfo>();
            }

            var list = new List<StoreReleaseInfo>();
            foreach (var release in releases.EnumerateArray())
            {
                var status = release.TryGetProperty("status", out var statusProp) ? statusProp.GetString() : "unknown";
                var versionName = release.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : null;
                // Version codes may come back as JSON strings or numbers. Strings are taken as-is
                // and other kinds as their raw JSON text, and blank entries are dropped.
                var versionCodes = release.TryGetProperty("versionCodes", out var codesProp) && codesProp.ValueKind == JsonValueKind.Array
                    ? codesProp.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() : item.GetRawText())
                        .Where(item => !string.IsNullOrWhiteSpace(item))
                        .Cast<string>()
                        .ToList()
                    : new List<string>();

                // The release id is synthetic: track plus the comma-joined codes. Track "internal"
                // with codes 41 and 42 gives "internal:41,42", and a release without codes gives
                // "internal:". GetReleaseStatusAsync matches on this exact form.
                var releaseId = $"{track}:{string.Join(',', versionCodes)}";
                var raw = new Dictionary<string, object?>();
                // userFraction and releaseNotes are kept only as raw JSON text, and only when
                // present.
                if (release.TryGetProperty("userFraction", out var fractionProp))
                {
                    raw["userFraction"] = fractionProp.GetRawText();
                }
                if (release.TryGetProperty("releaseNotes", out var notesProp))
                {
                    raw["releaseNotes"] = notesProp.GetRawText();
                }
                // The last version code stands in as the build number, "42" in the example above,
                // or null when there are none. A null status is reported as "unknown".
                list.Add(new StoreReleaseInfo(releaseId, versionName, versionCodes.LastOrDefault(), status ?? "unknown", track, null, null, null, null, null, raw));
            }
            return list;
        }
        finally
        {
            await TryDeleteEditAsync(externalAppId, editId, accessToken, ct);
        }
    }

    public async Task<StoreReleaseInfo?> GetReleaseStatusAsync(
        Guid storeAccountId,
        string externalAppId,
        string? testChannel,
        string externalReleaseId,
        CancellationToken ct = default)
    {
        var releases = await GetReleasesAsync(storeAccountId, externalAppId, testChannel, ct);
        // Performs a full GetReleasesAsync, with a new token and edit, and compares ids
        // case-insensitively. It returns null when no release matches.
        return releases.FirstOrDefault(item => string.Equals(item.ExternalReleaseId, externalReleaseId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Upper-cases first, so "draft" and "DRAFT" map alike. A null or unlisted status maps to
    /// Unknown.
    /// </summary>
    public StoreReleaseState MapStatusToState(string rawStatus)
        => rawStatus?.ToUpperInvariant() switch
        {
            "DRAFT" => StoreReleaseState.Draft,
            "IN_REVIEW" or "PENDING_REVIEW" => StoreReleaseState.InReview,
            "REJECTED" => StoreReleaseState.Rejected,
            "PUBLISHED" or "COMPLETED" or "ACTIVE" => StoreReleaseState.Approved,
            "HALTED" or "UNPUBLISHED" => StoreReleaseState.Suspended,
            "ROLLING_OUT" or "INPROGRESS" => StoreReleaseState.Published,
            _ => StoreReleaseState.Unknown
        };

    /// <summary>
    /// Implements the OAuth service-account flow. It signs a JWT with the key from the
    /// service-account JSON and posts it as a jwt-bearer assertion to the token endpoint.
    /// </summary>
    private async Task<string> GetAccessTokenAsync(Guid storeAccountId, CancellationToken ct)
    {
        var creds = await _creds.GetAsync(storeAccountId, ct);
        if (creds?.Google == null || string.IsNullOrWhiteSpace(creds.Google.ServiceAccountJson))
        {
            throw new InvalidOperationException("Google Play credentials are not configured.");
        }

        using var serviceDoc = JsonDocument.Parse(creds.Google.ServiceAccountJson);
        var root = serviceDoc.RootElement;
        var clientEmail = root.TryGetProperty("client_email", out var emailProp) ? emailProp.GetString() : null;
        var privateKeyPem = root.TryGetProperty("private_key", out var keyProp) ? keyProp.GetString() : null;
        // When the JSON has no token_uri, the standard Google token endpoint is used. The same
        // value is the JWT audience and the POST target.
        var tokenUri = root.TryGetProperty("token_uri", out var tokenProp) ? tokenProp.GetString() : "https://oauth2.googleapis.com/token";
        if (string.IsNullOrWhiteSpace(clientEmail) || string.IsNullOrWhiteSpace(privateKeyPem))
        {
            throw new InvalidOperationException("Google service account JSON is missing client_email/private_key.");
        }

        // The assertion is valid from now for 30 minutes: exp equals iat plus 1800 seconds.
        var now = DateTimeOffset.UtcNow;
        var header = new Dictionary<string, object?> { ["alg"] = "RS256", ["typ"] = "JWT" };
        var claims = new Dictionary<string, object?>
        {
            ["iss"] = clientEmail,
            ["scope"] = "https://www.googleapis.com/auth/androidpublisher",
            ["aud"] = tokenUri,
            ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = now.AddMinutes(30).ToUnixTimeSeconds()
        };

        using var rsa = RSA.Create();
        // Expects a PEM-encoded private key. A malformed key throws here, before any HTTP request.
        rsa.ImportFromPem(privateKeyPem.AsSpan());
        var jwt = JwtUtils.CreateRs256Jwt(header, claims, rsa);

        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
            ["assertion"] = jwt
        });
        using var req = new HttpRequestMessage(HttpMethod.Post, tokenUri);
        req.Content = form;
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        var client = _httpFactory.CreateClient("store-publisher");
        using var resp = await client.SendAsync(req, ct);
        var payload = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            // The response body is included in the message so the token endpoint's error details
            // reach the caller.
            throw new InvalidOperationException($"Google token error: {(int)resp.StatusCode} {resp.ReasonPhrase}. {payload}");
        }

        using var doc = JsonDocument.Parse(payload);
        if (!doc.RootElement.TryGetProperty("access_token", out var accessToken))
        {
            throw new InvalidOperationException("Google token response does not contain access_token.");
        }

        // A JSON null access_token throws here as well.
        return accessToken.GetString() ?? throw new InvalidOperationException("Google access_token is empty.");
    }

    /// <summary>
    /// Posts an empty JSON object to open an edit and returns its id. A missing or null id throws.
    /// </summary>
    private async Task<string> CreateEditAsync(string packageName, string accessToken, CancellationToken ct)
    {
        using var doc = await SendJsonAsync(
            HttpMethod.Post,
            $"https://androidpublisher.googleapis.com/androidpublisher/v3/applications/{Uri.EscapeDataString(packageName)}/edits",
            accessToken,
            "{}",
            ct);

        if (!doc.RootElement.TryGetProperty("id", out var idProp))
        {
            throw new InvalidOperationException("Google Play edit response does not contain id.");
        }

        return idProp.GetString() ?? throw new InvalidOperationException("Google Play edit id is empty.");
    }

    /// <summary>
    /// The package name and edit id are escaped, but the resource is not, so callers escape any
    /// variable part of it themselves.
    /// </summary>
    private static string BuildEditUrl(string packageName, string editId, string resource)
        => $"https://androidpublisher.googleapis.com/androidpublisher/v3/applications/{Uri.EscapeDataString(packageName)}/edits/{Uri.EscapeDataString(editId)}/{resource}";

    /// <summary>
    /// The caller owns and must dispose the returned document. A non-success status throws with the
    /// status code and body.
    /// </summary>
    private async Task<JsonDocument> SendJsonAsync(HttpMethod method, string url, string accessToken, string? content, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (content is not null)
        {
            request.Content = new StringContent(content, Encoding.UTF8, "application/json");
        }

        var client = _httpFactory.CreateClient("store-publisher");
        using var response = await client.SendAsync(request, ct);
        var payload = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Google Play API error: {(int)response.StatusCode} {response.ReasonPhrase}. {payload}");
        }

        // An empty body is parsed as "{}", so callers can probe properties without a null check.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(payload) ? "{}" : payload);
    }

    /// <summary>
    /// Any failure in deleting the edit is swallowed, including cancellation, so cleanup never
    /// replaces the result or exception of the read it follows.
    /// </summary>
    private async Task TryDeleteEditAsync(string packageName, string editId, string accessToken, CancellationToken ct)
    {
        try
        {
            // An empty resource leaves a trailing slash. Trimming it makes the DELETE target the
            // edit itself, and its response status is not checked.
            using var request = new HttpRequestMessage(HttpMethod.Delete, BuildEditUrl(packageName, editId, string.Empty).TrimEnd('/'));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            var client = _httpFactory.CreateClient("store-publisher");
            using var response = await client.SendAsync(request, ct);
        }
        catch
        {
        }
    }
}

/// <summary>
/// Builds compact JWTs: base64url header, base64url payload and base64url signature, joined by
/// dots.
/// </summary>
internal static class JwtUtils
{
    /// <summary>
    /// Same layout as the RS256 version but signed with ECDSA over SHA-256, using the signature
    /// format that ECDsa.SignData returns by default.
    /// </summary>
    public static string CreateEs256Jwt(Dictionary<string, object?> header, Dictionary<string, object?> payload, ECDsa key)
    {
        var headerJson = JsonSerializer.Serialize(header);
        var payloadJson = JsonSerializer.Serialize(payload);
        var headerSegment = Base64UrlEncode(Encoding.UTF8.GetBytes(headerJson));
        var payloadSegment = Base64UrlEncode(Encoding.UTF8.GetBytes(payloadJson));
        var unsigned = $"{headerSegment}.{payloadSegment}";
        var signature = key.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256);
        return $"{unsigned}.{Base64UrlEncode(signature)}";
    }

    public static string CreateRs256Jwt(Dictionary<string, object?> header, Dictionary<string, object?> payload, RSA key)
    {
        var headerJson = JsonSerializer.Serialize(header);
        var payloadJson = JsonSerializer.Serialize(payload);
        var headerSegment = Base64UrlEncode(Encoding.UTF8.GetBytes(headerJson));
        var payloadSegment = Base64UrlEncode(Encoding.UTF8.GetBytes(payloadJson));
        var unsigned = $"{headerSegment}.{payloadSegment}";
        // The two base64url segments joined by "." are signed as ASCII bytes with SHA-256 and
        // PKCS#1 v1.5 padding.
        var signature = key.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return $"{unsigned}.{Base64UrlEncode(signature)}";
    }

    /// <summary>
    /// Turns standard Base64 into the URL-safe form: padding stripped, "+" to "-" and "/" to "_".
    /// For example, "a+b/c=" becomes "a-b_c".
    /// </summary>
    public static string Base64UrlEncode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
