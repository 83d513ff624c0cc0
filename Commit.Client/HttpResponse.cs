using System.Text;

namespace Commit.Client;

/// <summary>
/// What a transport hands back. Headers are lowercased by the transport.
/// </summary>
public sealed record HttpResponse(int Status, IReadOnlyDictionary<string, string> Headers, byte[] Body)
{
    /// <summary>
    /// Convenience for building responses from text; the body is stored as UTF-8 bytes and headers
    /// default to empty.
    /// </summary>
    public HttpResponse(int status, string body = "", IReadOnlyDictionary<string, string>? headers = null)
        : this(status, headers ?? new Dictionary<string, string>(), Encoding.UTF8.GetBytes(body))
    { }

    /// <summary>
    /// Decodes the whole body as UTF-8 on every access.
    /// </summary>
    public string BodyText => Encoding.UTF8.GetString(Body);
}
