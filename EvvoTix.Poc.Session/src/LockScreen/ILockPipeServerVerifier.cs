using System.IO.Pipes;

namespace EvvoTix.Poc.Session.LockScreen;

/// <summary>
/// Verifies the <b>server</b> (host) side of the lock pipe before the agent
/// trusts it.
/// </summary>
public interface ILockPipeServerVerifier
{
    /// <summary>
    /// Returns null when the connected server is an elevated member of THIS agent
    /// logon session and shares the agent's own image, otherwise a short failure
    /// reason.
    /// </summary>
    string? Verify(NamedPipeClientStream client);
}
