using System.IO.Pipes;

namespace EvvoTix.Poc.Session.LockScreen;

/// <summary>
/// Verifies a connection to the host's UAC <b>agent-request</b> endpoint.
/// It yields the client's proven session id, or why the client was refused.
/// </summary>
public interface IAgentRequestClientVerifier
{
    /// <summary>
    /// Returns the client's session id, read from the pipe handle, with a null
    /// error; or -1 with the reason the client was refused.
    /// </summary>
    (int ClientSession, string? Error) Verify(NamedPipeServerStream server);
}
