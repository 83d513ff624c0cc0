namespace Commit.Client;

/// <summary>
/// The API rejected a request (HTTP 4xx with <c>success=false</c> and a
/// machine code). The server's own words: the machine code is the contract
/// an agent branches on.
/// </summary>
public sealed class ApiException : Exception
{
    public int Status { get; }
    public string Code { get; }

    /// <summary>
    /// TrimEnd drops the trailing space when the message is empty, and Code stays separate for
    /// branching.
    /// </summary>
    public ApiException(int status, string code, string message)
        : base($"http {status} {code} {message}".TrimEnd())
    {
        Status = status;
        Code = code;
    }
}
