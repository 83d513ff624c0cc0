/*
 * STAND-IN for the native verification library that Commit.Core (NativeCore.cs) imports as
 * "commit_core". The real library cannot be had here; this one does the same checks with OpenSSL
 * and cJSON, and answers with the JSON that CommitCore.cs parses:
 * {"ok":true,...} or {"ok":false,"error":NAME,...}. Build: make -C stubs/commit_core.
 *
 * Envelope layout (every signed document):
 *   {"key_id": "<id of a pinned key>",
 *    "payload": "<base64 of the payload's JSON bytes>",
 *    "signature": "<base64 of the DER ECDSA signature over those bytes>"}
 * Scheme: ECDSA on P-256 with SHA-256. A pinned key is {"id", "public", "state"}, "public" being
 * the base64 DER SubjectPublicKeyInfo; a key whose state is "revoked" verifies nothing.
 *
 * Payloads:
 *   policy (policy_keys): the policy object, with policy_seq and optionally device_id.
 *   release (release_keys): reason, effective_at, minimum_client_version.
 *   attestation (policy_keys): server_time, device_id, nonce, policy_seq, commitment_id,
 *     commitment_status.
 *   update (update_keys): rollout_percent (default 100) and artifacts, a list of
 *     {platform, build, name, url, sha256, size}.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <cjson/cJSON.h>
#include <openssl/evp.h>
#include <openssl/x509.h>

#define MIN_OFFLINE_RUNTIME 3600LL           /* one hour */
#define MAX_OFFLINE_RUNTIME (30LL * 86400)   /* thirty days */

static char *reply(cJSON *object)
{
    char *text = cJSON_PrintUnformatted(object);
    cJSON_Delete(object);
    return text;
}

static cJSON *ok(void)
{
    cJSON *object = cJSON_CreateObject();
    cJSON_AddBoolToObject(object, "ok", 1);
    return object;
}

static char *fail(const char *name)
{
    cJSON *object = cJSON_CreateObject();
    cJSON_AddBoolToObject(object, "ok", 0);
    cJSON_AddStringToObject(object, "error", name);
    return reply(object);
}

static const char *string_of(const cJSON *object, const char *name)
{
    const cJSON *item = cJSON_GetObjectItemCaseSensitive(object, name);
    return cJSON_IsString(item) ? item->valuestring : NULL;
}

/* Decodes base64 into a new buffer; NULL when the text is not base64. */
static unsigned char *unbase64(const char *text, int *length)
{
    size_t size = strlen(text);
    if (size == 0 || size % 4 != 0) return NULL;
    unsigned char *out = malloc(size / 4 * 3 + 1);
    int n = EVP_DecodeBlock(out, (const unsigned char *)text, (int)size);
    if (n < 0) { free(out); return NULL; }
    for (size_t i = size; i > 0 && text[i - 1] == '='; i--) n--;
    *length = n;
    out[n] = 0;
    return out;
}

/* Seconds since the epoch of an RFC 3339 time (Z or an offset, fraction ignored); -1 when unreadable. */
static int64_t parse_time(const char *text)
{
    struct tm tm = {0};
    int consumed = 0;
    if (!text || sscanf(text, "%4d-%2d-%2dT%2d:%2d:%2d%n", &tm.tm_year, &tm.tm_mon, &tm.tm_mday,
                        &tm.tm_hour, &tm.tm_min, &tm.tm_sec, &consumed) != 6) return -1;
    const char *rest = text + consumed;
    if (*rest == '.') do rest++; while (*rest >= '0' && *rest <= '9');
    int64_t offset = 0;
    if (*rest == '+' || *rest == '-')
    {
        int hours, minutes;
        if (sscanf(rest + 1, "%2d:%2d", &hours, &minutes) != 2) return -1;
        offset = (*rest == '-' ? -1 : 1) * (hours * 3600 + minutes * 60);
    }
    else if (*rest != 'Z' && *rest != 'z') return -1;
    tm.tm_year -= 1900;
    tm.tm_mon -= 1;
    return (int64_t)timegm(&tm) - offset;
}

/*
 * Checks an envelope against one list of pinned keys. On success returns NULL and hands back the
 * parsed payload (owned by the caller), the key id and the payload's base64; else the error name.
 */
static const char *verify(const char *envelope_json, const char *keys_json, const char *list,
                          cJSON **payload, char **key_id, char **payload_b64)
{
    const char *error = NULL;
    cJSON *envelope = cJSON_Parse(envelope_json), *keys = cJSON_Parse(keys_json);
    unsigned char *bytes = NULL, *signature = NULL, *der = NULL;
    EVP_PKEY *key = NULL;
    EVP_MD_CTX *context = NULL;
    const char *id = string_of(envelope, "key_id"), *body = string_of(envelope, "payload"),
               *signed_text = string_of(envelope, "signature");
    int body_length = 0, signature_length = 0, der_length = 0;
    if (!keys) { error = "malformed_keys"; goto done; }
    if (!id || !body || !signed_text) { error = "malformed_envelope"; goto done; }
    bytes = unbase64(body, &body_length);
    signature = unbase64(signed_text, &signature_length);
    if (!bytes || !signature) { error = "malformed_envelope"; goto done; }

    const cJSON *pinned = NULL, *candidate;
    cJSON_ArrayForEach(candidate, cJSON_GetObjectItemCaseSensitive(keys, list))
        if (string_of(candidate, "id") && strcmp(string_of(candidate, "id"), id) == 0) pinned = candidate;
    if (!pinned) { error = "unknown_key"; goto done; }
    if (string_of(pinned, "state") && strcmp(string_of(pinned, "state"), "revoked") == 0) { error = "key_revoked"; goto done; }
    const char *public_text = string_of(pinned, "public");
    der = public_text ? unbase64(public_text, &der_length) : NULL;
    const unsigned char *cursor = der;
    if (!der || !(key = d2i_PUBKEY(NULL, &cursor, der_length)) || EVP_PKEY_get_base_id(key) != EVP_PKEY_EC)
    { error = "malformed_key"; goto done; }

    context = EVP_MD_CTX_new();
    if (EVP_DigestVerifyInit(context, NULL, EVP_sha256(), NULL, key) != 1
        || EVP_DigestVerify(context, signature, signature_length, bytes, body_length) != 1)
    { error = "bad_signature"; goto done; }
    *payload = cJSON_Parse((const char *)bytes);
    if (!cJSON_IsObject(*payload)) { cJSON_Delete(*payload); *payload = NULL; error = "malformed_payload"; goto done; }
    *key_id = strdup(id);
    *payload_b64 = strdup(body);
done:
    EVP_MD_CTX_free(context);
    EVP_PKEY_free(key);
    free(bytes);
    free(signature);
    free(der);
    cJSON_Delete(envelope);
    cJSON_Delete(keys);
    return error;
}

char *commit_core_version(void)
{
    return strdup("commit_core stand-in 1.0");
}

void commit_core_string_free(char *pointer)
{
    free(pointer);
}

char *commit_core_policy_apply(const char *state_json, const char *envelope_json, const char *keys_json)
{
    cJSON *state = cJSON_Parse(state_json), *payload = NULL;
    char *key_id = NULL, *payload_b64 = NULL, *out;
    if (!cJSON_IsObject(state)) { cJSON_Delete(state); return fail("malformed_state"); }
    const char *error = verify(envelope_json, keys_json, "policy_keys", &payload, &key_id, &payload_b64);
    const cJSON *seq = cJSON_GetObjectItemCaseSensitive(payload, "policy_seq");
    const char *device = string_of(state, "device_id"), *bound = string_of(payload, "device_id");
    if (!error && !cJSON_IsNumber(seq)) error = "malformed_payload";
    if (!error && device && *device && bound && strcmp(device, bound) != 0) error = "wrong_device";
    if (error)
    {
        out = fail(error);
        cJSON_Delete(payload);
        cJSON_Delete(state);
    }
    else
    {
        const cJSON *highest = cJSON_GetObjectItemCaseSensitive(state, "highest_policy_seq");
        int newer = seq->valuedouble > (cJSON_IsNumber(highest) ? highest->valuedouble : 0);
        if (newer)
        {
            cJSON_DeleteItemFromObjectCaseSensitive(state, "policy");
            cJSON_DeleteItemFromObjectCaseSensitive(state, "policy_bytes");
            cJSON_DeleteItemFromObjectCaseSensitive(state, "highest_policy_seq");
            cJSON_AddNumberToObject(state, "highest_policy_seq", seq->valuedouble);
            cJSON_AddItemToObject(state, "policy", payload);
            cJSON_AddStringToObject(state, "policy_bytes", payload_b64);
        }
        else cJSON_Delete(payload);
        cJSON *object = ok();
        cJSON_AddStringToObject(object, "outcome", newer ? "applied" : "ignored");
        cJSON_AddItemToObject(object, "state", state);
        out = reply(object);
    }
    free(key_id);
    free(payload_b64);
    return out;
}

char *commit_core_release_verify(const char *envelope_json, const char *keys_json, const char *now, uint32_t client_version)
{
    cJSON *payload = NULL;
    char *key_id = NULL, *payload_b64 = NULL, *out;
    const char *error = verify(envelope_json, keys_json, "release_keys", &payload, &key_id, &payload_b64);
    const char *reason = string_of(payload, "reason"), *effective = string_of(payload, "effective_at");
    const cJSON *minimum = cJSON_GetObjectItemCaseSensitive(payload, "minimum_client_version");
    double minimum_version = cJSON_IsNumber(minimum) ? minimum->valuedouble : 0;
    if (!error && (!reason || parse_time(effective) < 0)) error = "malformed_payload";
    if (!error && parse_time(now) < 0) error = "malformed_time";
    if (!error && parse_time(now) < parse_time(effective))
    {
        cJSON *object = cJSON_CreateObject();
        cJSON_AddBoolToObject(object, "ok", 0);
        cJSON_AddStringToObject(object, "error", "not_effective_until");
        cJSON_AddStringToObject(object, "effective_at", effective);
        out = reply(object);
    }
    else if (!error && client_version < minimum_version) out = fail("client_too_old");
    else if (error) out = fail(error);
    else
    {
        cJSON *object = ok();
        cJSON_AddStringToObject(object, "key_id", key_id);
        cJSON_AddStringToObject(object, "effective_at", effective);
        cJSON_AddNumberToObject(object, "minimum_client_version", minimum_version);
        cJSON_AddStringToObject(object, "reason", reason);
        out = reply(object);
    }
    cJSON_Delete(payload);
    free(key_id);
    free(payload_b64);
    return out;
}

char *commit_core_attestation_verify(const char *envelope_json, const char *keys_json, const char *device_id, const char *nonce)
{
    cJSON *payload = NULL;
    char *key_id = NULL, *payload_b64 = NULL, *out;
    const char *error = verify(envelope_json, keys_json, "policy_keys", &payload, &key_id, &payload_b64);
    const char *device = string_of(payload, "device_id"), *bound = string_of(payload, "nonce");
    if (!error && (!device || !bound || parse_time(string_of(payload, "server_time")) < 0)) error = "malformed_payload";
    if (!error && strcmp(device, device_id) != 0) error = "device_mismatch";
    if (!error && strcmp(bound, nonce) != 0) error = "nonce_mismatch";
    if (error) out = fail(error);
    else
    {
        cJSON *object = ok();
        const char *fields[] = {"server_time", "policy_seq", "commitment_id", "commitment_status"};
        for (size_t i = 0; i < sizeof fields / sizeof *fields; i++)
        {
            const cJSON *item = cJSON_GetObjectItemCaseSensitive(payload, fields[i]);
            if (item) cJSON_AddItemToObject(object, fields[i], cJSON_Duplicate(item, 1));
        }
        out = reply(object);
    }
    cJSON_Delete(payload);
    free(key_id);
    free(payload_b64);
    return out;
}

char *commit_core_update_verify(const char *envelope_json, const char *keys_json, const char *platform, int64_t current_build, uint32_t rollout_bucket)
{
    cJSON *payload = NULL;
    char *key_id = NULL, *payload_b64 = NULL, *out;
    const char *error = verify(envelope_json, keys_json, "update_keys", &payload, &key_id, &payload_b64);
    const cJSON *artifact = NULL, *candidate;
    cJSON_ArrayForEach(candidate, cJSON_GetObjectItemCaseSensitive(payload, "artifacts"))
        if (string_of(candidate, "platform") && strcmp(string_of(candidate, "platform"), platform) == 0) artifact = candidate;
    const cJSON *rollout = cJSON_GetObjectItemCaseSensitive(payload, "rollout_percent");
    const cJSON *build = cJSON_GetObjectItemCaseSensitive(artifact, "build");
    if (!error && !artifact) error = "no_artifact_for_platform";
    if (!error && (!cJSON_IsNumber(build) || !string_of(artifact, "url") || !string_of(artifact, "sha256"))) error = "malformed_payload";
    if (!error && build->valuedouble <= (double)current_build) error = "not_newer";
    if (!error && rollout_bucket >= (cJSON_IsNumber(rollout) ? rollout->valuedouble : 100)) error = "not_in_rollout";
    if (error) out = fail(error);
    else
    {
        cJSON *object = cJSON_Duplicate(artifact, 1);
        cJSON_AddBoolToObject(object, "ok", 1);
        cJSON_AddStringToObject(object, "key_id", key_id);
        out = reply(object);
    }
    cJSON_Delete(payload);
    free(key_id);
    free(payload_b64);
    return out;
}

int64_t commit_core_clamp_offline_runtime(int64_t seconds)
{
    return seconds < MIN_OFFLINE_RUNTIME ? MIN_OFFLINE_RUNTIME : seconds > MAX_OFFLINE_RUNTIME ? MAX_OFFLINE_RUNTIME : seconds;
}
