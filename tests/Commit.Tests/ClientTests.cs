/*
 * Unit tests of the client library: host decisions, event coalescing and the outbox, and signature
 * checks on policies, releases and updates. One P-256 key, made for each test run, signs every
 * payload through Sign. Keys pins the public half of that key, so the tests control both sides of
 * each check. Each test builds its inputs inline and asserts the outcome, or the name of the
 * CoreException that is thrown.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Commit.Client;
using Commit.Core;

namespace Commit.Tests;

public sealed class ClientTests
{
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly PinnedKey Pinned = new("test-1", Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()));
    /// <summary>
    /// The same key is in all three lists, so whichever list a check consults, it finds "test-1".
    /// </summary>
    private static readonly PinnedKeys Keys = new([Pinned], [Pinned], [Pinned]);

    /// <summary>
    /// Signs the exact UTF-8 bytes of the compact JSON, then base64-encodes them as the payload. A
    /// check must therefore verify the decoded payload bytes as given, not a re-serialized object.
    /// </summary>
    private static string Sign(JsonObject payload)
    {
        var bytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
        return new JsonObject
        {
            ["key_id"] = "test-1",
            ["payload"] = Convert.ToBase64String(bytes),
            ["signature"] = Convert.ToBase64String(Key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
        }.ToJsonString();
    }

    [Fact]
    public void RuleSetLetsAllowRulesWinThenCustomThenTheBlockedCategories()
    {
        var policy = new EffectivePolicy(new JsonObject
        {
            ["policy_seq"] = 3,
            ["categories"] = new JsonArray("gambling"),
            ["custom_rules"] = new JsonArray(new JsonObject { ["rule_type"] = "exact", ["value"] = "only.test" }),
            ["allow_rules"] = new JsonArray(new JsonObject { ["rule_type"] = "domain", ["value"] = "ok.casino.test" }),
        }, false);
        // The adult_content blocklist is supplied, but the policy does not name that category.
        var rules = new RuleSet(policy, [
            new Blocklist("gambling", 1, [new BlockRule("domain", "casino.test")]),
            new Blocklist("adult_content", 1, [new BlockRule("domain", "adult.test")]),
        ]);
        // The gambling rule is written "casino.test". A match here means the host is compared
        // without case and without its trailing dot.
        Assert.Equal(HostDecision.Block("gambling"), rules.Decide("WWW.Casino.Test."));
        // This host also matches the gambling blocklist, so the allow rule must be checked first
        // for the result to be Allow.
        Assert.Equal(HostDecision.Allow, rules.Decide("a.ok.casino.test"));
        Assert.Equal(HostDecision.BlockCustom, rules.Decide("only.test"));
        // The custom rule is "exact", so a subdomain matches nothing. The test expects Pass (no
        // rule applied), which it keeps distinct from Allow.
        Assert.Equal(HostDecision.Pass, rules.Decide("sub.only.test"));
        // The host is on a supplied blocklist, but the policy does not enable that category, so it
        // passes.
        Assert.Equal(HostDecision.Pass, rules.Decide("adult.test"));
    }

    [Fact]
    public void CoalescerJoinsSameEventsIntoOneWindowAndOutboxKeepsThemUntilSent()
    {
        var coalescer = new EventCoalescer();
        var start = DateTimeOffset.Parse("2026-01-01T00:00:00Z");
        coalescer.Record("blocked", "dns", 1, start, "gambling");
        coalescer.Record("blocked", "dns", 1, start.AddMinutes(1), "gambling");
        coalescer.Record("blocked", "dns", 1, start.AddMinutes(1), "custom");
        Assert.Empty(coalescer.Take(start.AddMinutes(4), false));
        // Each window closes five minutes after its own first event.
        Assert.Equal(2, Assert.Single(coalescer.Take(start.AddMinutes(5), false)).Count);
        // At minute 5 the gambling window was already taken. The custom window opened at minute 1
        // and would close at minute 6. With true, it comes out anyway.
        var taken = coalescer.Take(start.AddMinutes(5), true);
        Assert.Equal("custom", Assert.Single(taken).Category);
        // Adds a copy that differs only in category, so the outbox holds two distinct entries.
        taken.Add(taken[0] with { Category = "gambling" });

        var outbox = new EventOutbox(Path.Combine(Directory.CreateTempSubdirectory().FullName, "outbox.json"));
        outbox.Append(taken);
        // Drops the oldest entry, so only the second one appended remains pending.
        outbox.RemoveFirst(1);
        Assert.Equal(taken[1], Assert.Single(outbox.Pending()));
    }

    [Fact]
    public void CoreAppliesANewerSignedPolicyIgnoresAnOlderOneAndRefusesATamperedOne()
    {
        var (state, outcome) = CommitCore.ApplyPolicy(new ClientState("dev_1", "inst"), Sign(new JsonObject { ["policy_seq"] = 5 }), Keys);
        Assert.Equal(PolicyOutcome.Applied, outcome);
        Assert.Equal(5, state.HighestPolicySeq);
        // A lower sequence number is reported as Ignored, not thrown as an error.
        Assert.Equal(PolicyOutcome.Ignored, CommitCore.ApplyPolicy(state, Sign(new JsonObject { ["policy_seq"] = 4 }), Keys).Outcome);
        var tampered = JsonNode.Parse(Sign(new JsonObject { ["policy_seq"] = 6 }))!;
        // The signature still covers seq 6. Seq 7 would otherwise be newer than 5 and be applied,
        // so only the signature check can refuse this payload.
        tampered["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"policy_seq\":7}"));
        Assert.Equal("bad_signature", Assert.Throws<CoreException>(() => CommitCore.ApplyPolicy(state, tampered.ToJsonString(), Keys)).Name);
        // The key material is the same and only the id differs, so the refusal comes from the id
        // lookup.
        var stranger = new PinnedKeys([Pinned with { Id = "other" }], []);
        Assert.Equal("unknown_key", Assert.Throws<CoreException>(() => CommitCore.ApplyPolicy(state, Sign(new JsonObject { ["policy_seq"] = 8 }), stranger)).Name);
    }

    [Fact]
    public void CoreRefusesAReleaseBeforeItsTimeAndAnUpdateThatIsNotNewer()
    {
        var release = Sign(new JsonObject { ["reason"] = "test", ["effective_at"] = "2030-01-01T00:00:00Z", ["minimum_client_version"] = 1 });
        // Checked at a time one year before effective_at, then one day after it.
        var early = Assert.Throws<CoreException>(() => CommitCore.VerifyRelease(release, Keys, DateTimeOffset.Parse("2029-01-01T00:00:00Z"), 1));
        Assert.Equal("not_effective_until", early.Name);
        Assert.NotNull(CommitCore.VerifyRelease(release, Keys, DateTimeOffset.Parse("2030-01-02T00:00:00Z"), 1));

        var update = Sign(new JsonObject
        {
            ["artifacts"] = new JsonArray(new JsonObject
            {
                ["platform"] = "linux", ["build"] = 2, ["name"] = "b2", ["url"] = "/downloads/b2.tar.gz", ["sha256"] = "00", ["size"] = 1,
            }),
        });
        Assert.Equal(2, CommitCore.VerifyUpdate(update, Keys, "linux", 1, 0).Build);
        // An installed build equal to the offered one (2 and 2) counts as not newer.
        Assert.Equal("not_newer", Assert.Throws<CoreException>(() => CommitCore.VerifyUpdate(update, Keys, "linux", 2, 0)).Name);
        Assert.Equal("no_artifact_for_platform", Assert.Throws<CoreException>(() => CommitCore.VerifyUpdate(update, Keys, "windows", 1, 0)).Name);
    }
}
