using System.IO.Pipes;

namespace EvvoTix.Poc.Session.LockScreen;

/// <summary>
/// Verifies a connection to the host's UAC <b>agent-request</b> endpoint.
/// It yields BOTH the proven client id and the request token it authenticates.
/// </summary>
public interface IAgentRequestClientVerifier
{
    /// <summary>
    /// Returns the authenticated client identity as ONE joint value: the proven
    /// per-connection id and the request token authenticated for that
    /// connection.
    /// </summary>
    (int ConnectionId, string? Token) Verify(NamedPipeServerStream server);
}
