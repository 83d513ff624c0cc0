/*
 * Base server address plus product and version for the User-Agent.
 */
namespace Commit.Client;

public sealed record DeviceApiConfiguration(Uri BaseUrl, string ClientVersion, string UserAgentProduct = "Commit-Windows");
