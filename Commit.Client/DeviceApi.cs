/*
 * Each device call builds its message with Request, sends it with PerformAsync over the injected
 * transport, and most then turn the body into a typed result with Decode. Typed bodies use
 * ApiJson.Options in both directions. PerformAsync rejects a status outside 2xx unless the caller
 * allowed it. A body that is not the expected JSON shape raises DecodingException. Enrollment,
 * blocklist, release and update calls go out without a bearer token; the rest attach whatever the
 * token callback returns when the request is built.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Commit.Client;

/// <summary>
/// Every device endpoint. The one place where the API's snake_case wire names and the
/// client's camelCase models meet - ApiJson.Options.
/// </summary>
public sealed class DeviceApi
{
    private readonly DeviceApiConfiguration configuration;
    private readonly IHttpTransport transport;
    /// <summary>
    /// Called on every authenticated request rather than once, so a token set or replaced after
    /// construction is used; a null result sends the request without an Authorization header.
    /// </summary>
    private readonly Func<string?> token;

    public DeviceApi(DeviceApiConfiguration configuration, IHttpTransport transport, Func<string?> token)
    {
        this.configuration = configuration;
        this.transport = transport;
        this.token = token;
    }

    public async Task<EnrollmentResult> EnrollAsync(string code, Platform platform, string name, string installationId)
    {
        // Platform goes on the wire as the enum member's name in lowercase.
        var body = new Dictionary<string, string>
        {
            ["code"] = code,
            ["platform"] = platform.ToString().ToLowerInvariant(),
            ["name"] = name,
            ["installation_id"] = installationId,
        };
        return Decode<EnrollmentResult>(await PerformAsync(Request(HttpMethod.Post, "/api/v1/enrollments", body, authenticated: false)).ConfigureAwait(false));
    }

    public async Task<PolicyFetch> FetchPolicyAsync(long? ifNoneMatchSeq)
    {
        var request = Request(HttpMethod.Get, "/api/v1/device/policy", authenticated: true);
        // The sequence is sent as a quoted entity tag, e.g. 42 becomes "42"; a null sequence omits
        // the header and makes the request unconditional.
        if (ifNoneMatchSeq is { } seq)
            request.Headers.TryAddWithoutValidation("If-None-Match", $"\"{seq}\"");

        // 304 is allowed so that PerformAsync returns it instead of throwing.
        var response = await PerformAsync(request, allowing: [304]).ConfigureAwait(false);
        if (response.Status == 304)
            return PolicyFetch.Unchanged;
        // The policy is returned as raw text, not decoded, with the etag looked up under its
        // lowercase name as the transport stores it; a missing etag gives null.
        return new PolicyFetch(false, response.BodyText, response.Headers.GetValueOrDefault("etag"));
    }

    public async Task AcknowledgePolicyAsync(long seq, DateTimeOffset appliedAt)
    {
        var body = new JsonObject
        {
            ["policy_seq"] = seq,
            ["applied_at"] = Rfc3339.Format(appliedAt),
        };
        // Any 2xx counts as success; the response body is ignored.
        await PerformAsync(Request(HttpMethod.Post, "/api/v1/device/policy/ack", body)).ConfigureAwait(false);
    }

    public async Task<HeartbeatResult> HeartbeatAsync(HeartbeatFacts facts) =>
        Decode<HeartbeatResult>(await PerformAsync(Request(HttpMethod.Post, "/api/v1/device/heartbeat", facts)).ConfigureAwait(false));

    public async Task<EventBatchResult> SendEventsAsync(IReadOnlyList<CoalescedEvent> events) =>
        Decode<EventBatchResult>(await PerformAsync(Request(HttpMethod.Post, "/api/v1/device/events", new { events })).ConfigureAwait(false));

    public async Task<string> RequestTimeAttestationAsync(string nonce) =>
        (await PerformAsync(Request(HttpMethod.Post, "/api/v1/device/time-attestations", new { nonce })).ConfigureAwait(false)).BodyText;

    public async Task<HostVerdict> LookupHostAsync(string host) =>
        Decode<HostVerdict>(await PerformAsync(Request(HttpMethod.Post, "/api/v1/device/lookup", new { host })).ConfigureAwait(false));

    public async Task<Blocklist> FetchBlocklistAsync(string category, long version) =>
        Decode<Blocklist>(await PerformAsync(Request(HttpMethod.Get, $"/api/v1/blocklists/{Uri.EscapeDataString(category)}/{version}", authenticated: false)).ConfigureAwait(false));

    /// <summary>
    /// Returns the release object as compact JSON; null when the key is missing or holds JSON null;
    /// DecodingException when the document or the release value is not an object.
    /// </summary>
    public async Task<string?> FetchGlobalReleaseAsync()
    {
        var response = await PerformAsync(Request(HttpMethod.Get, "/.well-known/commit/release.json", authenticated: false)).ConfigureAwait(false);
        JsonObject document;
        try
        {
            document = JsonNode.Parse(response.BodyText) as JsonObject ?? throw new DecodingException("release document is not a JSON object");
        }
        catch (JsonException)
        {
            // Malformed text is reported as DecodingException, the same type callers get for a
            // wrong shape.
            throw new DecodingException("release document is not JSON");
        }

        var release = document["release"];
        if (release is null) return null;
        if (release is not JsonObject) throw new DecodingException("release is not a JSON object");
        return release.ToJsonString();
    }

    /// <summary>
    /// Same checks as FetchGlobalReleaseAsync but for the update key, and the only call here that
    /// passes a cancellation token to the transport.
    /// </summary>
    public async Task<string?> FetchUpdateManifestAsync(CancellationToken cancellationToken = default)
    {
        var response = await PerformAsync(Request(HttpMethod.Get, "/.well-known/commit/updates.json", authenticated: false), cancellationToken: cancellationToken).ConfigureAwait(false);
        JsonObject document;
        try
        {
            document = JsonNode.Parse(response.BodyText) as JsonObject ?? throw new DecodingException("update document is not a JSON object");
        }
        catch (JsonException)
        {
            throw new DecodingException("update document is not JSON");
        }

        var update = document["update"];
        if (update is null) return null;
        if (update is not JsonObject) throw new DecodingException("update is not a JSON object");
        return update.ToJsonString();
    }

    /// <summary>
    /// Every device request: JSON accept header, user agent, optional body and, when
    /// authenticated, the bearer token if one is available.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string path, object? body = null, bool authenticated = true)
    {
        // The path starts with a slash, so it replaces any path in BaseUrl: a base of host/prefix/
        // with /api/v1/enrollments resolves to host/api/v1/enrollments.
        var request = new HttpRequestMessage(method, new Uri(configuration.BaseUrl, path));
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        // Sent as product/version, e.g. Commit-Windows/1.2.3 with the default product.
        request.Headers.TryAddWithoutValidation("User-Agent", $"{configuration.UserAgentProduct}/{configuration.ClientVersion}");

        if (body is not null)
        {
            // JsonNode serialises itself; the typed bodies go through ApiJson.
            var json = body is JsonNode node ? node.ToJsonString() : JsonSerializer.Serialize(body, body.GetType(), ApiJson.Options);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        if (authenticated)
        {
            var bearer = token();
            if (bearer is not null)
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
        }
        return request;
    }

    private async Task<HttpResponse> PerformAsync(HttpRequestMessage request, int[]? allowing = null, CancellationToken cancellationToken = default)
    {
        var response = await transport.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Anything else falls through to building an ApiException.
        if ((response.Status is >= 200 and < 300) || (allowing?.Contains(response.Status) is true))
            return response;

        // An {"error": {"code", "message"}} body is reported as is; anything else falls back to http_<status>.
        try
        {
            if (JsonNode.Parse(response.BodyText) is { } document &&
                document["error"] is JsonObject error)
            {
                // A missing code or message falls back to http_<status> and an empty string, e.g.
                // a 403 with an empty error object gives http_403.
                throw new ApiException(response.Status, error["code"]?.GetValue<string>() ?? $"http_{response.Status}", error["message"]?.GetValue<string>() ?? "");
            }
        }
        catch (JsonException) { }
        // Reached for a body that is not JSON, such as an empty body or an HTML page, or for JSON
        // without an error object; e.g. a 502 gives code http_502 and an empty message.
        throw new ApiException(response.Status, $"http_{response.Status}", "");
    }

    private static T Decode<T>(HttpResponse response)
    {
        try
        {
            // A body of JSON null deserialises to null and is reported with the type name alone.
            return JsonSerializer.Deserialize<T>(response.BodyText, ApiJson.Options)
                ?? throw new DecodingException(typeof(T).Name);
        }
        catch (JsonException error)
        {
            // For malformed JSON the parser's message follows the type name.
            throw new DecodingException(typeof(T).Name + ": " + error.Message);
        }
    }
}
