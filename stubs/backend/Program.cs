/*
 * STAND-IN for the device backend, which cannot be had here. A small local server answering every
 * route DeviceApi calls, from data.json (read afresh on each request, so it can be edited while this
 * runs) and from the requests themselves. Enrolled devices and used codes are kept in memory only.
 * What it signs is an envelope {"key_id","payload": base64 JSON,"signature": base64 DER ECDSA
 * P-256/SHA-256}, made with signing-key.pem, whose public half the service's appsettings.json pins.
 * Start: dotnet run --project stubs/backend -- --urls http://127.0.0.1:5080
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var root = builder.Environment.ContentRootPath;
var dataPath = app.Configuration["data"] ?? Path.Combine(root, "data.json");
using var key = ECDsa.Create();
key.ImportFromPem(File.ReadAllText(app.Configuration["key"] ?? Path.Combine(root, "signing-key.pem")));
var keyId = app.Configuration["key-id"] ?? "dev-1";
var devices = new ConcurrentDictionary<string, Device>();
var usedCodes = new ConcurrentDictionary<string, bool>();
var seenEvents = new ConcurrentDictionary<string, bool>();

JsonObject Data() => (JsonObject)JsonNode.Parse(File.ReadAllText(dataPath))!;
string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
IResult Error(int status, string code, string message) =>
    Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);

JsonObject Sign(JsonNode payload)
{
    var bytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
    return new JsonObject
    {
        ["key_id"] = keyId,
        ["payload"] = Convert.ToBase64String(bytes),
        ["signature"] = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
    };
}

Device? Caller(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ")
        && devices.TryGetValue(header["Bearer ".Length..], out var device) ? device : null;

async Task<JsonObject?> Body(HttpRequest request)
{
    try { return await JsonNode.ParseAsync(request.Body) as JsonObject; }
    catch (System.Text.Json.JsonException) { return null; }
}

long Seq(JsonObject data) => data["policy"]?["policy_seq"]?.GetValue<long>() ?? 0;

app.MapPost("/api/v1/enrollments", async (HttpRequest request) =>
{
    var body = await Body(request);
    var code = body?["code"]?.GetValue<string>();
    if (code is null || body!["name"] is null || body["installation_id"] is null || body["platform"] is null)
        return Error(400, "invalid_request", "code, platform, name and installation_id are required");
    var data = Data();
    if (!(data["codes"]?.AsArray().Any(c => c?.GetValue<string>() == code) ?? false) || !usedCodes.TryAdd(code, true))
        return Error(404, "invalid_code", "this enrollment code is unknown or already used");
    var device = new Device("dev_" + Guid.NewGuid().ToString("N")[..12], body["name"]!.GetValue<string>(),
        body["installation_id"]!.GetValue<string>());
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    devices[token] = device;
    Console.WriteLine($"enrolled {device.Id} \"{device.Name}\" with code {code}");
    return Results.Json(new JsonObject { ["device_id"] = device.Id, ["device_token"] = token, ["policy_seq"] = Seq(data) }, statusCode: 201);
});

app.MapGet("/api/v1/device/policy", (HttpRequest request) =>
{
    if (Caller(request) is not { } device) return Error(401, "unauthenticated", "unknown device token");
    var data = Data();
    var seq = Seq(data);
    if (request.Headers.IfNoneMatch.ToString() == $"\"{seq}\"") return Results.StatusCode(304);
    var policy = data["policy"]!.DeepClone().AsObject();
    policy["device_id"] = device.Id;
    request.HttpContext.Response.Headers.ETag = $"\"{seq}\"";
    return Results.Json(Sign(policy));
});

app.MapPost("/api/v1/device/policy/ack", async (HttpRequest request) =>
{
    if (Caller(request) is not { } device) return Error(401, "unauthenticated", "unknown device token");
    var seq = (await Body(request))?["policy_seq"]?.GetValue<long>();
    if (seq is null) return Error(400, "invalid_request", "policy_seq is required");
    device.AcknowledgedSeq = seq.Value;
    Console.WriteLine($"{device.Id} applied policy {seq}");
    return Results.Json(new JsonObject { ["policy_seq"] = seq });
});

app.MapPost("/api/v1/device/heartbeat", async (HttpRequest request) =>
{
    if (Caller(request) is not { } device) return Error(401, "unauthenticated", "unknown device token");
    var facts = await Body(request);
    var data = Data();
    // Protected while the filter runs at the current policy; degraded when it runs behind; else disabled.
    var state = facts?["vpn_active"]?.GetValue<bool>() != true ? "disabled"
        : facts["acknowledged_policy_seq"]?.GetValue<long>() == Seq(data) ? "protected" : "degraded";
    return Results.Json(new JsonObject { ["policy_seq"] = Seq(data), ["server_time"] = Now(), ["protection_state"] = state });
});

app.MapPost("/api/v1/device/events", async (HttpRequest request) =>
{
    if (Caller(request) is not { } device) return Error(401, "unauthenticated", "unknown device token");
    if ((await Body(request))?["events"] is not JsonArray events) return Error(400, "invalid_request", "events is required");
    var accepted = events.Count(e => seenEvents.TryAdd(device.Id + e!.ToJsonString(), true));
    Console.WriteLine($"{device.Id} sent {events.Count} events: " + string.Join(", ", events.Select(e => $"{e!["type"]}/{e["reason"]}/{e["category"]} x{e["count"]}")));
    return Results.Json(new JsonObject { ["accepted"] = accepted, ["deduplicated"] = events.Count - accepted });
});

app.MapPost("/api/v1/device/time-attestations", async (HttpRequest request) =>
{
    if (Caller(request) is not { } device) return Error(401, "unauthenticated", "unknown device token");
    if ((await Body(request))?["nonce"]?.GetValue<string>() is not { } nonce) return Error(400, "invalid_request", "nonce is required");
    var policy = Data()["policy"];
    return Results.Json(Sign(new JsonObject
    {
        ["server_time"] = Now(),
        ["device_id"] = device.Id,
        ["nonce"] = nonce,
        ["policy_seq"] = policy?["policy_seq"]?.DeepClone(),
        ["commitment_id"] = policy?["commitment_id"]?.DeepClone(),
        ["commitment_status"] = policy?["commitment_id"] is null ? "none" : "active",
    }));
});

app.MapPost("/api/v1/device/lookup", async (HttpRequest request) =>
{
    if (Caller(request) is null) return Error(401, "unauthenticated", "unknown device token");
    if ((await Body(request))?["host"]?.GetValue<string>() is not { } host) return Error(400, "invalid_request", "host is required");
    var data = Data();
    var version = data["policy"]?["blocklist_version"]?.ToString() ?? "";
    host = host.TrimEnd('.').ToLowerInvariant();
    bool Matches(JsonNode? rule) => rule?["value"]?.GetValue<string>().ToLowerInvariant() is { } value
        && (host == value || rule["rule_type"]?.GetValue<string>() != "exact" && host.EndsWith("." + value));
    string? category = data["policy"]?["allow_rules"]?.AsArray().Any(Matches) == true ? null
        : data["policy"]?["custom_rules"]?.AsArray().Any(Matches) == true ? "custom"
        : data["policy"]?["categories"]?.AsArray().Select(c => c!.GetValue<string>())
            .FirstOrDefault(c => data["blocklists"]?[c]?[version]?.AsArray().Any(Matches) == true);
    return Results.Json(new JsonObject { ["decision"] = category is null ? "allow" : "block", ["category"] = category, ["cache_seconds"] = 300 });
});

app.MapGet("/api/v1/blocklists/{category}/{version:long}", (string category, long version) =>
    Data()["blocklists"]?[category]?[version.ToString()] is JsonArray rules
        ? Results.Json(new JsonObject { ["category"] = category, ["version"] = version, ["rules"] = rules.DeepClone() })
        : Error(404, "not_found", $"no blocklist {category} version {version}"));

app.MapGet("/.well-known/commit/release.json", () =>
    Results.Json(new JsonObject { ["release"] = Data()["release"] is JsonObject release ? Sign(release.DeepClone()) : null }));

app.MapGet("/.well-known/commit/updates.json", () =>
{
    if (Data()["update"] is not JsonObject update) return Results.Json(new JsonObject { ["update"] = null });
    var payload = new JsonObject { ["rollout_percent"] = update["rollout_percent"]?.DeepClone() ?? 100, ["artifacts"] = new JsonArray() };
    foreach (var artifact in update["artifacts"]!.AsArray())
    {
        var file = Path.Combine(root, artifact!["file"]!.GetValue<string>());
        if (!File.Exists(file)) continue;
        payload["artifacts"]!.AsArray().Add(new JsonObject
        {
            ["platform"] = artifact["platform"]!.DeepClone(),
            ["build"] = artifact["build"]!.DeepClone(),
            ["name"] = artifact["name"]!.DeepClone(),
            ["url"] = "/downloads/" + Uri.EscapeDataString(Path.GetFileName(file)),
            ["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant(),
            ["size"] = new FileInfo(file).Length,
        });
    }
    return Results.Json(new JsonObject { ["update"] = Sign(payload) });
});

app.MapGet("/downloads/{name}", (string name) =>
    Data()["update"]?["artifacts"]?.AsArray().Select(a => Path.Combine(root, a!["file"]!.GetValue<string>()))
        .FirstOrDefault(f => Path.GetFileName(f) == name && File.Exists(f)) is { } file
        ? Results.File(file, "application/octet-stream", name)
        : Error(404, "not_found", "no such download"));

app.Run();

sealed class Device(string id, string name, string installationId)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string InstallationId { get; } = installationId;
    public long AcknowledgedSeq { get; set; }
}
