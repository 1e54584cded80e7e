/*
 * Exercises the credentials provider and both store connectors against a fake HTTP handler that
 * records every request and answers from a table keyed by method and unescaped URL. Each test
 * first registers canned answers on a StoreApi and then builds an engine whose workers stay
 * stopped and whose "store-publisher" client sends through that handler. It then adds store
 * accounts whose credential JSON is encrypted by the engine's own cipher and calls the connector
 * chosen by platform. Assertions check the returned values and, through the recorded requests, the
 * order of routes and the bearer tokens, which are verified as JWTs against the public half of a
 * key made in the test.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Application.StoreConnectors;
using BrinoRex.WelroTor.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.WelroTor.Engine.Tests;

/// <summary>
/// The credentials provider and the App Store Connect and Google Play connectors, composed as the
/// engine composes them, their "store-publisher" client answered by <see cref="StoreApi"/>.
/// </summary>
public class StoreConnectorTests
{
    private const string Apple = "https://api.appstoreconnect.apple.com/v1";
    private const string Play = "https://androidpublisher.googleapis.com/androidpublisher/v3/applications";
    /// <summary>
    /// Plays three roles: the token_uri written into the Google service account, the route the fake
    /// answers the token exchange on, and the audience expected in the signed assertion.
    /// </summary>
    private const string TokenUri = "https://oauth2.googleapis.com/token";
    /// <summary>
    /// IssuerId and KeyId go into the App Store Connect account JSON and come back as the iss claim
    /// and kid header that AssertAppleToken checks.
    /// </summary>
    private const string IssuerId = "issuer-5e1d2c";
    private const string KeyId = "KEY4F2A91";
    private const string ClientEmail = "publisher@welrotor-tests.iam.gserviceaccount.com";

    [Fact]
    public async Task Credentials_provider_decrypts_an_apple_key_and_a_google_service_account()
    {
        // The provider only decrypts stored accounts, so the fake needs no answers here.
        await using var engine = await StartAsync(new StoreApi());
        const string serviceAccount = """{"type":"service_account","client_email":"a@b","private_key":"PEM"}""";
        var apple = await AddAccountAsync(engine, StorePlatform.Ios, """{"issuerId":"issuer-1","keyId":"KEY1","privateKeyPem":"PEM"}""");
        var google = await AddAccountAsync(engine, StorePlatform.Google, serviceAccount);
        // A null credentials JSON leaves the account's cipher null, which the provider reports as
        // a credentials pair with both parts null.
        var withoutCredentials = await AddAccountAsync(engine, StorePlatform.Ios, null);
        var provider = engine.Get<IStoreCredentialsProvider>();

        // An iOS account fills only the App Store part, the Google account only the Google part,
        // which keeps the service account JSON whole; an id with no account gives null rather than
        // an empty pair.
        Assert.Equal(new StoreCredentials(new AppleStoreCredentials("issuer-1", "KEY1", "PEM"), null), await provider.GetAsync(apple));
        Assert.Equal(new StoreCredentials(null, new GoogleStoreCredentials(serviceAccount)), await provider.GetAsync(google));
        Assert.Equal(new StoreCredentials(null, null), await provider.GetAsync(withoutCredentials));
        Assert.Null(await provider.GetAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Apple_connector_lists_apps_with_a_token_signed_by_the_account_key()
    {
        // A fresh P-256 key per test: its private PEM goes into the account and its public half
        // verifies each token the connector sends.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var api = new StoreApi();
        // The third app has no id and is dropped; the second has no name, so its id stands in as
        // the name.
        api.Answer("GET", $"{Apple}/apps?limit=200", """{"data":[{"id":"111","attributes":{"name":"Shop"}},{"id":"222"},{"attributes":{"name":"No id"}}]}""");
        await using var engine = await StartAsync(api);
        var account = await AddAppleAccountAsync(engine, key);
        var apple = Connector(engine, StorePlatform.Ios);

        var apps = await apple.ListAppsAsync(account);
        // The connection test sends its own apps request, which is why two requests are recorded
        // and its message counts two apps.
        var connection = await apple.TestConnectionAsync(account);

        Assert.Equal([new StoreAppInfo("111", "Shop", null, null), new StoreAppInfo("222", "222", null, null)], apps);
        Assert.Equal(new StoreConnectionTestResult(true, "OK. Visible apps: 2."), connection);
        Assert.Equal(2, api.Requests.Count);
        Assert.All(api.Requests, request => AssertAppleToken(request.Bearer, key));
    }

    [Fact]
    public async Task Apple_connector_reads_app_details_and_gives_null_for_an_unknown_app()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var api = new StoreApi();
        api.Answer("GET", $"{Apple}/apps/111", """{"data":{"id":"111","attributes":{"name":"Shop","bundleId":"com.example.shop","sku":null}}}""");
        // A 500 answer is an error, while app 999 has no answer, so the fake's 404 comes back and
        // the connector turns it into null.
        api.Answer("GET", $"{Apple}/apps/333", """{"errors":[{"detail":"backend down"}]}""", HttpStatusCode.InternalServerError);
        await using var engine = await StartAsync(api);
        var account = await AddAppleAccountAsync(engine, key);
        var apple = Connector(engine, StorePlatform.Ios);

        var details = (await apple.GetAppDetailsAsync(account, "111"))!;

        Assert.Equal(("111", "Shop"), (details.ExternalAppId, details.Name));
        // A JSON null attribute lands in Raw as an empty string.
        Assert.Equal(new Dictionary<string, string> { ["bundleId"] = "com.example.shop", ["sku"] = "" }, details.Raw);
        AssertAppleToken(api.Requests[0].Bearer, key);
        Assert.Null(await apple.GetAppDetailsAsync(account, "999"));
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => apple.GetAppDetailsAsync(account, "333"));
        // The error message is built as the status code, its reason phrase, a full stop and the
        // raw response body.
        Assert.Equal("""Apple API error: 500 Internal Server Error. {"errors":[{"detail":"backend down"}]}""", failure.Message);
    }

    [Fact]
    public async Task Apple_connector_reads_the_builds_of_a_bundle_id_with_their_beta_state()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var api = new StoreApi();
        // The bundle id is resolved to app 111 through the filtered apps query before any builds
        // are read.
        api.Answer("GET", $"{Apple}/apps?filter[bundleId]=com.example.shop&limit=10", """{"data":[{"id":"111"}]}""");
        // Both builds point at the same pre-release version, whose version string 1.2.0 is taken
        // from the included section.
        api.Answer("GET", Builds("111"), """
            {"data":[
              {"id":"build-2","attributes":{"version":"42","processingState":"VALID","uploadedDate":"2025-03-02T10:00:00Z"},"relationships":{"preReleaseVersion":{"data":{"id":"prv-1"}}}},
              {"id":"build-1","attributes":{"version":"41","processingState":"INVALID","uploadedDate":"2025-03-01T10:00:00Z"},"relationships":{"preReleaseVersion":{"data":{"id":"prv-1"}}}}],
             "included":[{"type":"preReleaseVersions","id":"prv-1","attributes":{"version":"1.2.0","platform":"IOS"}}]}
            """);
        // Only build-2 has beta details; build-1 gets the fake's 404 and keeps its processing
        // state as status.
        api.Answer("GET", $"{Apple}/builds/build-2/betaBuildDetails", """{"data":{"attributes":{"internalBuildState":"IN_BETA_TESTING","externalBuildState":"READY_FOR_BETA_SUBMISSION"}}}""");
        await using var engine = await StartAsync(api);
        var account = await AddAppleAccountAsync(engine, key);
        var apple = Connector(engine, StorePlatform.Ios);

        // The internal channel picks internalBuildState (IN_BETA_TESTING) over externalBuildState
        // and labels the release "TestFlight internal".
        var releases = await apple.GetReleasesAsync(account, "com.example.shop", "internal");

        Assert.Equal(2, releases.Count);
        var uploaded = DateTimeOffset.Parse("2025-03-02T10:00:00Z");
        Assert.Equal(("build-2", "1.2.0", "42", "IN_BETA_TESTING", "TestFlight internal"), (releases[0].ExternalReleaseId, releases[0].Version, releases[0].BuildNumber, releases[0].Status, releases[0].Channel));
        // For build-2 in beta testing the upload time also serves as the time testing started.
        Assert.Equal((uploaded, uploaded, (string?)null), (releases[0].UploadedAt, releases[0].TestingStartedAt, releases[0].ErrorMessage));
        // Metadata carries the platform from the pre-release version and the build's processing
        // state.
        Assert.Equal(new Dictionary<string, object?> { ["platform"] = "IOS", ["processingState"] = "VALID" }, releases[0].Metadata);
        // build-1 has no beta details, so its processing state stands.
        Assert.Equal(("build-1", "INVALID", (DateTimeOffset?)null), (releases[1].ExternalReleaseId, releases[1].Status, releases[1].TestingStartedAt));
        Assert.Equal("App Store Connect marked this build invalid.", releases[1].ErrorMessage);
        Assert.All(api.Requests, request => AssertAppleToken(request.Bearer, key));
        // The build id lookup ignores case, so BUILD-1 finds build-1, and the external channel is
        // accepted as well.
        Assert.Equal("build-1", (await apple.GetReleaseStatusAsync(account, "com.example.shop", "external", "BUILD-1"))!.ExternalReleaseId);
        Assert.Null(await apple.GetReleaseStatusAsync(account, "com.example.shop", "internal", "build-9"));
    }

    [Fact]
    public async Task Apple_connector_finds_a_bundle_id_the_filter_misses_by_exact_match_in_the_app_list()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var api = new StoreApi();
        // An empty filter result makes the connector fall back to the full app list.
        api.Answer("GET", $"{Apple}/apps?filter[bundleId]=com.example.other&limit=10", """{"data":[]}""");
        // Two apps differ only in case; builds of 333 are answered too, so a case-insensitive
        // match would surface as a second release and fail Assert.Single.
        api.Answer("GET", $"{Apple}/apps?limit=200", """{"data":[{"id":"222","attributes":{"bundleId":"com.example.other"}},{"id":"333","attributes":{"bundleId":"com.example.OTHER"}}]}""");
        api.Answer("GET", Builds("222"), """{"data":[{"id":"build-222","attributes":{"version":"7","processingState":"PROCESSING"}}]}""");
        api.Answer("GET", Builds("333"), """{"data":[{"id":"build-333","attributes":{"version":"9","processingState":"VALID"}}]}""");
        await using var engine = await StartAsync(api);
        var account = await AddAppleAccountAsync(engine, key);

        // A null channel is accepted.
        var release = Assert.Single(await Connector(engine, StorePlatform.Ios).GetReleasesAsync(account, "com.example.other", null));

        // A build with no preReleaseVersion relationship has a null Version, and its processing
        // state is its status.
        Assert.Equal(("build-222", (string?)null, "7", "PROCESSING"), (release.ExternalReleaseId, release.Version, release.BuildNumber, release.Status));
    }

    [Fact]
    public async Task Apple_connector_reports_missing_and_incomplete_credentials_and_api_errors()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var api = new StoreApi();
        api.Answer("GET", $"{Apple}/apps?limit=200", """{"errors":[{"status":"401"}]}""", HttpStatusCode.Unauthorized);
        await using var engine = await StartAsync(api);
        var complete = await AddAppleAccountAsync(engine, key);
        // The account lacks keyId, which makes its credentials incomplete without being absent.
        var withoutKeyId = await AddAccountAsync(engine, StorePlatform.Ios, JsonSerializer.Serialize(new { issuerId = IssuerId, privateKeyPem = key.ExportPkcs8PrivateKeyPem() }));
        var apple = Connector(engine, StorePlatform.Ios);

        const string notConfigured = "Apple credentials are not configured. Please configure Issuer ID, Key ID, and Private Key in the account settings.";
        Assert.Equal(notConfigured, (await Assert.ThrowsAsync<InvalidOperationException>(() => apple.ListAppsAsync(Guid.NewGuid()))).Message);
        // TestConnectionAsync reports the same failure as a result instead of throwing it.
        Assert.Equal(new StoreConnectionTestResult(false, notConfigured), await apple.TestConnectionAsync(Guid.NewGuid()));
        Assert.Equal("Apple credentials are incomplete. Please ensure Issuer ID, Key ID, and Private Key are all configured.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => apple.ListAppsAsync(withoutKeyId))).Message);
        // Reading details gives a shorter incomplete-credentials message than listing apps.
        Assert.Equal("Apple credentials are incomplete.", (await Assert.ThrowsAsync<InvalidOperationException>(() => apple.GetAppDetailsAsync(withoutKeyId, "111"))).Message);
        // Every credential check fails before an HTTP request is made.
        Assert.Empty(api.Requests);
        // The 401 from the apps list reaches the connection result in the same error format as
        // thrown API errors.
        Assert.Equal(new StoreConnectionTestResult(false, """Apple API error: 401 Unauthorized. {"errors":[{"status":"401"}]}"""), await apple.TestConnectionAsync(complete));
    }

    [Fact]
    public async Task Google_connector_tests_the_connection_by_exchanging_an_assertion_signed_by_the_service_account_key()
    {
        using var key = RSA.Create(2048);
        var api = new StoreApi();
        api.Answer("POST", TokenUri, """{"access_token":"access-1","expires_in":3599,"token_type":"Bearer"}""");
        await using var engine = await StartAsync(api);
        var account = await AddGoogleAccountAsync(engine, key);
        var google = Connector(engine, StorePlatform.Google);

        // The connection test only exchanges the assertion for an access token.
        Assert.Equal(new StoreConnectionTestResult(true, "OK. Access token acquired."), await google.TestConnectionAsync(account));
        // The connector lists no apps for Google; Assert.Single below also proves this call sent
        // no token request of its own.
        Assert.Empty(await google.ListAppsAsync(account));

        // The token request body is a URL-encoded form, parsed here into its fields.
        var form = HttpUtility.ParseQueryString(Assert.Single(api.Requests, request => request.Route == $"POST {TokenUri}").Body!);
        Assert.Equal("urn:ietf:params:oauth:grant-type:jwt-bearer", form["grant_type"]);
        using var publicKey = RSA.Create(key.ExportParameters(false));
        // RS256 is checked as SHA-256 with PKCS#1 v1.5 padding against the public half of the
        // service account key.
        var (header, payload) = VerifiedJwt(form["assertion"]!, (data, signature) => publicKey.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        Assert.Equal("RS256", header.GetProperty("alg").GetString());
        Assert.Equal((ClientEmail, TokenUri, "https://www.googleapis.com/auth/androidpublisher"),
            (payload.GetProperty("iss").GetString(), payload.GetProperty("aud").GetString(), payload.GetProperty("scope").GetString()));
        // The assertion lives 1800 seconds from its iat.
        Assert.Equal(1800, payload.GetProperty("exp").GetInt64() - payload.GetProperty("iat").GetInt64());
        // iat must lie within the last 120 seconds, so a clock-skewed or stale assertion fails.
        Assert.InRange(payload.GetProperty("iat").GetInt64(), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 120, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    [Fact]
    public async Task Google_connector_reads_app_details_in_an_edit_it_deletes_even_when_the_read_fails()
    {
        using var key = RSA.Create(2048);
        var api = GoogleApi();
        api.Answer("GET", $"{Play}/com.example.shop/edits/edit-1/details", """{"title":"Shop","defaultLanguage":"en-US"}""");
        // The broken package's details read fails with 500 after its edit has been opened.
        api.Answer("GET", $"{Play}/com.example.broken/edits/edit-1/details", """{"error":{"message":"backend down"}}""", HttpStatusCode.InternalServerError);
        await using var engine = await StartAsync(api);
        var account = await AddGoogleAccountAsync(engine, key);
        var google = Connector(engine, StorePlatform.Google);

        var details = (await google.GetAppDetailsAsync(account, "com.example.shop"))!;
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => google.GetAppDetailsAsync(account, "com.example.broken"));

        Assert.Equal(("com.example.shop", "Shop", (string?)null), (details.ExternalAppId, details.Name, details.IconUrl));
        Assert.Equal("""Google Play API error: 500 Internal Server Error. {"error":{"message":"backend down"}}""", failure.Message);
        // Each call gets a fresh token, opens an edit, reads it and deletes the edit, and the
        // failed read is still followed by its DELETE.
        Assert.Equal(
            [
                $"POST {TokenUri}", $"POST {Play}/com.example.shop/edits", $"GET {Play}/com.example.shop/edits/edit-1/details", $"DELETE {Play}/com.example.shop/edits/edit-1",
                $"POST {TokenUri}", $"POST {Play}/com.example.broken/edits", $"GET {Play}/com.example.broken/edits/edit-1/details", $"DELETE {Play}/com.example.broken/edits/edit-1",
            ],
            api.Requests.Select(request => request.Route));
        // Every edit request carries the access token from the exchange, not the signed assertion.
        Assert.All(api.Requests.Where(request => request.Route.Contains("/edits")), request => Assert.Equal("access-1", request.Bearer));
    }

    [Fact]
    public async Task Google_connector_reads_the_releases_of_a_track_and_finds_one_by_its_id()
    {
        using var key = RSA.Create(2048);
        var api = GoogleApi();
        // The first release lists its version codes as strings, the second as a number, so both
        // forms are read.
        api.Answer("GET", $"{Play}/com.example.shop/edits/edit-1/tracks/beta", """
            {"track":"beta","releases":[
              {"name":"1.2.0","versionCodes":["41","42"],"status":"inProgress","userFraction":0.1},
              {"name":"1.1.0","versionCodes":[40],"status":"completed"}]}
            """);
        // A track with no releases property yields an empty list.
        api.Answer("GET", $"{Play}/com.example.shop/edits/edit-1/tracks/alpha", """{"track":"alpha"}""");
        await using var engine = await StartAsync(api);
        var account = await AddGoogleAccountAsync(engine, key);
        var google = Connector(engine, StorePlatform.Google);

        // The channel is trimmed and lowercased, so " Beta " reads the beta track and is reported
        // as channel beta.
        var releases = await google.GetReleasesAsync(account, "com.example.shop", " Beta ");

        Assert.Equal(2, releases.Count);
        // The release id is the track name, a colon and the version codes joined by commas; the
        // build number is 42 from codes 41 and 42.
        Assert.Equal(("beta:41,42", "1.2.0", "42", "inProgress", "beta"), (releases[0].ExternalReleaseId, releases[0].Version, releases[0].BuildNumber, releases[0].Status, releases[0].Channel));
        // userFraction 0.1 is kept in metadata as the string "0.1".
        Assert.Equal(new Dictionary<string, object?> { ["userFraction"] = "0.1" }, releases[0].Metadata);
        Assert.Equal(("beta:40", "40", "completed"), (releases[1].ExternalReleaseId, releases[1].BuildNumber, releases[1].Status));
        // Finding a release by id ignores case, so BETA:40 matches beta:40.
        Assert.Equal("1.1.0", (await google.GetReleaseStatusAsync(account, "com.example.shop", "beta", "BETA:40"))!.Version);
        Assert.Null(await google.GetReleaseStatusAsync(account, "com.example.shop", "beta", "beta:39"));
        Assert.Empty(await google.GetReleasesAsync(account, "com.example.shop", "alpha"));
        // Four calls read the shop's tracks (two release lists and two status lookups), and each
        // deletes its edit.
        Assert.Equal(4, api.Requests.Count(request => request.Route == $"DELETE {Play}/com.example.shop/edits/edit-1"));
    }

    [Fact]
    public async Task Google_connector_reports_missing_and_incomplete_credentials_and_token_errors()
    {
        using var key = RSA.Create(2048);
        var api = new StoreApi();
        await using var engine = await StartAsync(api);
        var complete = await AddGoogleAccountAsync(engine, key);
        // The service account has no private_key, so it fails the completeness check.
        var withoutKey = await AddAccountAsync(engine, StorePlatform.Google, JsonSerializer.Serialize(new { client_email = ClientEmail, token_uri = TokenUri }));
        var google = Connector(engine, StorePlatform.Google);

        Assert.Equal(new StoreConnectionTestResult(false, "Google Play credentials are not configured."), await google.TestConnectionAsync(Guid.NewGuid()));
        Assert.Equal("Google Play credentials are not configured.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => google.GetReleasesAsync(Guid.NewGuid(), "com.example.shop", null))).Message);
        Assert.Equal(new StoreConnectionTestResult(false, "Google service account JSON is missing client_email/private_key."), await google.TestConnectionAsync(withoutKey));
        // Missing or incomplete credentials stop every call before any request.
        Assert.Empty(api.Requests);

        // Answer replaces the earlier answer for the same route, so one engine can be given
        // successive token responses.
        api.Answer("POST", TokenUri, """{"error":"invalid_grant"}""", HttpStatusCode.BadRequest);
        Assert.Equal(new StoreConnectionTestResult(false, """Google token error: 400 Bad Request. {"error":"invalid_grant"}"""), await google.TestConnectionAsync(complete));
        // A 200 response without access_token is still a failure.
        api.Answer("POST", TokenUri, """{"token_type":"Bearer"}""");
        Assert.Equal(new StoreConnectionTestResult(false, "Google token response does not contain access_token."), await google.TestConnectionAsync(complete));
    }

    [Fact]
    public async Task Test_channel_outside_the_store_channels_is_refused_before_any_request()
    {
        var api = new StoreApi();
        await using var engine = await StartAsync(api);

        // The account id is unknown, yet an ArgumentException rather than a credentials error
        // comes back, so the channel is checked before credentials are looked up.
        var apple = await Assert.ThrowsAsync<ArgumentException>(() => Connector(engine, StorePlatform.Ios).GetReleasesAsync(Guid.NewGuid(), "111", "beta"));
        var google = await Assert.ThrowsAsync<ArgumentException>(() => Connector(engine, StorePlatform.Google).GetReleasesAsync(Guid.NewGuid(), "com.example.shop", "external"));

        // StartsWith allows text appended after the sentence, such as a parameter name.
        Assert.StartsWith("Unsupported Ios test channel 'beta'. Use one of: internal, external.", apple.Message);
        Assert.StartsWith("Unsupported Google test channel 'external'. Use one of: internal, alpha, beta, production.", google.Message);
        Assert.Empty(api.Requests);
    }

    [Fact]
    public async Task Each_connector_maps_its_store_statuses_to_release_states_ignoring_case()
    {
        // Mapping statuses needs no request or account.
        await using var engine = await StartAsync(new StoreApi());
        var apple = Connector(engine, StorePlatform.Ios);
        var google = Connector(engine, StorePlatform.Google);

        // App Store statuses map ignoring case (in_beta_testing), and a value outside its table,
        // such as draft, becomes Unknown.
        Assert.Equal(
            [StoreReleaseState.InReview, StoreReleaseState.InTesting, StoreReleaseState.Released, StoreReleaseState.Rejected, StoreReleaseState.Cancelled, StoreReleaseState.Unknown],
            new[] { "WAITING_FOR_REVIEW", "in_beta_testing", "READY_FOR_SALE", "METADATA_REJECTED", "EXPIRED", "draft" }.Select(apple.MapStatusToState));
        // Google statuses map ignoring case too (PENDING_REVIEW); an App Store status such as
        // READY_FOR_SALE becomes Unknown here.
        Assert.Equal(
            [StoreReleaseState.Draft, StoreReleaseState.Published, StoreReleaseState.Approved, StoreReleaseState.Suspended, StoreReleaseState.InReview, StoreReleaseState.Unknown],
            new[] { "draft", "inProgress", "completed", "halted", "PENDING_REVIEW", "READY_FOR_SALE" }.Select(google.MapStatusToState));
    }

    /// <summary>
    /// The builds route of an app, written unescaped as the fake compares it: builds filtered by
    /// app id, with their pre-release version, 25 at most, newest upload first.
    /// </summary>
    private static string Builds(string appId) => $"{Apple}/builds?filter[app]={appId}&include=preReleaseVersion&limit=25&sort=-uploadedDate";

    /// <summary>A Google API that grants the token "access-1" and opens every edit as "edit-1".</summary>
    private static StoreApi GoogleApi()
    {
        var api = new StoreApi();
        api.Answer("POST", TokenUri, """{"access_token":"access-1","expires_in":3599,"token_type":"Bearer"}""");
        foreach (var package in new[] { "com.example.shop", "com.example.broken" })
        {
            api.Answer("POST", $"{Play}/{package}/edits", """{"id":"edit-1"}""");
            // Deleting an edit answers 200 with an empty body.
            api.Answer("DELETE", $"{Play}/{package}/edits/edit-1", "");
        }
        return api;
    }

    /// <summary>
    /// The named client is configured after the engine's own registrations, and its primary handler
    /// is the test's StoreApi, so every request of the connectors reaches it; start false leaves
    /// the workers stopped.
    /// </summary>
    private static Task<TestEngine> StartAsync(StoreApi api)
        => TestEngine.StartAsync(configure: services => services.AddHttpClient("store-publisher").ConfigurePrimaryHttpMessageHandler(() => api), start: false);

    /// <summary>
    /// Single throws unless exactly one connector is registered for the platform.
    /// </summary>
    private static IStorePublisherConnector Connector(TestEngine engine, StorePlatform platform)
        => engine.Services.GetServices<IStorePublisherConnector>().Single(connector => connector.Platform == platform);

    private static async Task<Guid> AddAccountAsync(TestEngine engine, StorePlatform platform, string? credentialsJson)
    {
        var account = new StoreAccount
        {
            Id = Guid.NewGuid(), Name = $"{platform} account", Platform = platform,
            CredentialsCipher = credentialsJson is null ? null : engine.Get<ISecretCipher>().Protect(credentialsJson),
        };
        // The account repository has no add of its own, so the row goes through TestEngine.Add.
        await engine.Add<IStoreAccountRepository, StoreAccount>(account);
        return account.Id;
    }

    private static Task<Guid> AddAppleAccountAsync(TestEngine engine, ECDsa key)
        => AddAccountAsync(engine, StorePlatform.Ios, JsonSerializer.Serialize(new { issuerId = IssuerId, keyId = KeyId, privateKeyPem = key.ExportPkcs8PrivateKeyPem() }));

    private static Task<Guid> AddGoogleAccountAsync(TestEngine engine, RSA key)
        => AddAccountAsync(engine, StorePlatform.Google, JsonSerializer.Serialize(new
        {
            type = "service_account", client_email = ClientEmail, private_key = key.ExportPkcs8PrivateKeyPem(), token_uri = TokenUri,
        }));

    /// <summary>The token is an ES256 JWT of the account's key id and issuer for App Store Connect, valid 10 minutes from now.</summary>
    private static void AssertAppleToken(string? token, ECDsa key)
    {
        // ExportParameters(false) takes only the public point, so verification cannot lean on the
        // private key.
        using var publicKey = ECDsa.Create(key.ExportParameters(false));
        // ECDsa.VerifyData expects the IEEE P1363 r||s signature format, which is the form an
        // ES256 JWS signature takes.
        var (header, payload) = VerifiedJwt(token!, (data, signature) => publicKey.VerifyData(data, signature, HashAlgorithmName.SHA256));
        Assert.Equal(("ES256", KeyId), (header.GetProperty("alg").GetString(), header.GetProperty("kid").GetString()));
        Assert.Equal((IssuerId, "appstoreconnect-v1"), (payload.GetProperty("iss").GetString(), payload.GetProperty("aud").GetString()));
        // The token lives 600 seconds from its iat.
        Assert.Equal(600, payload.GetProperty("exp").GetInt64() - payload.GetProperty("iat").GetInt64());
        Assert.InRange(payload.GetProperty("iat").GetInt64(), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 120, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>The header and payload of a JWT whose signature <paramref name="verify"/> accepts.</summary>
    private static (JsonElement Header, JsonElement Payload) VerifiedJwt(string token, Func<byte[], byte[], bool> verify)
    {
        var parts = token.Split('.');
        Assert.Equal(3, parts.Length);
        // The signing input is the ASCII text of the first two encoded parts joined by a dot; the
        // third part is the Base64Url signature.
        Assert.True(verify(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"), Base64Url.DecodeFromChars(parts[2])), "The signature does not verify with the public key.");
        return (JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0])).RootElement, JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1])).RootElement);
    }

    /// <summary>
    /// Answers each request from the answer given for its method and URL ("GET https://host/path?query",
    /// unescaped), 404 when there is none, and keeps every request it was sent.
    /// </summary>
    private sealed class StoreApi : HttpMessageHandler
    {
        /// <summary>
        /// Keyed by method, a space and the unescaped URL, as the route is built in SendAsync.
        /// </summary>
        private readonly Dictionary<string, (HttpStatusCode Status, string Body)> _answers = new();
        /// <summary>
        /// Each request is kept as its route, the Authorization parameter without its scheme, and
        /// its body.
        /// </summary>
        private readonly List<(string Route, string? Bearer, string? Body)> _requests = [];

        public IReadOnlyList<(string Route, string? Bearer, string? Body)> Requests
        {
            // A copy is taken under the lock, so callers enumerate a snapshot while requests may
            // still arrive.
            get { lock (_requests) return _requests.ToList(); }
        }

        public void Answer(string method, string url, string body, HttpStatusCode status = HttpStatusCode.OK)
        {
            lock (_answers) _answers[$"{method} {url}"] = (status, body);
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Unescaped components keep brackets in queries such as filter[bundleId] literal, so
            // routes match the URLs as tests write them.
            var route = $"{request.Method} {request.RequestUri!.GetComponents(UriComponents.SchemeAndServer | UriComponents.PathAndQuery, UriFormat.Unescaped)}";
            // The body is read before answering so form posts such as the token exchange can be
            // inspected later.
            var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            lock (_requests) _requests.Add((route, request.Headers.Authorization?.Parameter, body));
            (HttpStatusCode Status, string Body) answer;
            // A route with no answer gets a 404 with a JSON errors body, which the connectors
            // treat as not found.
            lock (_answers) answer = _answers.TryGetValue(route, out var found) ? found : (HttpStatusCode.NotFound, """{"errors":[{"status":"404"}]}""");
            // A new response with its own content is built for every request, so the same answer
            // can be served repeatedly.
            return new HttpResponseMessage(answer.Status) { Content = new StringContent(answer.Body, Encoding.UTF8, "application/json"), RequestMessage = request };
        }
    }
}
