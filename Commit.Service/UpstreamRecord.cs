/*
 * Keeps a JSON array of upstream DNS server addresses in the data directory, so they can be loaded
 * before any network fetch. Save merges new addresses into what Load returns and rewrites the
 * file, Load turns each string into an endpoint on port 53, and Clear removes the file.
 */
using System.Net;
using System.Text.Json;

using Commit.Client;

namespace Commit.Service;

/// <summary>
/// The recursion targets last known, kept so that a machine with no usable
/// network can still reach them: the DNS filter comes up from this, before any
/// fetch is possible.
/// </summary>
public static class UpstreamRecord
{
    private const string FileName = "upstreams.json";

    /// <summary>The addresses last recorded, as Do53 endpoints. Empty when there is no record yet.</summary>
    public static IReadOnlyList<IPEndPoint> Load(string dataDirectory)
    {
        try
        {
            var path = Path.Combine(dataDirectory, FileName);
            if (!File.Exists(path))
            {
                return Array.Empty<IPEndPoint>();
            }
            // Entries that do not parse as an IP address are dropped without error, and every
            // endpoint gets port 53; a file holding JSON null yields an empty list.
            return (JsonSerializer.Deserialize<string[]>(File.ReadAllText(path)) ?? Array.Empty<string>())
                .Select(s => IPAddress.TryParse(s, out var a) ? new IPEndPoint(a, 53) : null)
                .Where(e => e is not null).Select(e => e!).ToList();
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            return Array.Empty<IPEndPoint>();
        }
    }

    /// <summary>
    /// Merges newly learned addresses with what is already recorded and writes the
    /// union. Merging rather than replacing is what makes the record usable: built
    /// from configuration before lockdown, then added to once the fetch has run,
    /// without the config-time addresses dropping out.
    /// </summary>
    /// <remarks>
    /// Loopback and link-local addresses are never kept, whatever the source said.
    /// </remarks>
    public static void Save(string dataDirectory, IEnumerable<IPAddress> addresses)
    {
        var known = Load(dataDirectory).Select(e => e.Address).ToList();
        // Old addresses come first, and duplicates are judged by their text form, so saving an
        // address again adds nothing. A corrupt file loads as empty, so the next Save writes only
        // the new addresses.
        var merged = known.Concat(addresses)
            .Where(a => !IPAddress.IsLoopback(a) && !a.IsIPv6LinkLocal)   // link-local is zone-scoped, the policy cannot say which
            .Select(a => a.ToString()).Distinct(StringComparer.Ordinal).ToArray();
        try
        {
            AtomicFile.Write(Path.Combine(dataDirectory, FileName), JsonSerializer.Serialize(merged));
        }
        catch (IOException)
        {
            // A missing record is an inconvenience, not a failure.
        }
    }

    /// <summary>Removes the record, as when protection is switched off.</summary>
    public static void Clear(string dataDirectory)
    {
        try { File.Delete(Path.Combine(dataDirectory, FileName)); }
        catch (IOException) { }
    }
}
