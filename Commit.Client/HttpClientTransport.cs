namespace Commit.Client;

public sealed class HttpClientTransport : IHttpTransport
{
    private readonly HttpClient client;

    public HttpClientTransport(HttpClient client) => this.client = client;

    /// <summary>
    /// Any response status comes back as a value; only failure to get a response becomes
    /// TransportException.
    /// </summary>
    public async Task<HttpResponse> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException error)
        {
            throw new TransportException(error.Message, error);
        }
        catch (TaskCanceledException error)
        {
            throw new TransportException("timed out", error);
        }

        using (response)
        {
            // Keys are lowercased before insertion, so lookups such as "etag" work regardless of
            // how the server cased them.
            var headers = new Dictionary<string, string>(StringComparer.Ordinal);
            // Content headers live in a separate collection; both are merged so callers see one
            // map.
            foreach (var header in response.Headers.Concat(response.Content.Headers))
                headers[header.Key.ToLowerInvariant()] = string.Join(",", header.Value);
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            return new HttpResponse((int)response.StatusCode, headers, body);
        }
    }
}

/// <summary>
/// Sends one request and hands back the response as a value; DeviceApi talks to the server only
/// through this, so tests can put a fake in its place.
/// </summary>
public interface IHttpTransport
{
    Task<HttpResponse> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default);
}
