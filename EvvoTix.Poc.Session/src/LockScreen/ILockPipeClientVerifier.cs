using System.IO.Pipes;

namespace EvvoTix.Poc.Session.LockScreen;

/// <summary>
/// Verifies the <b>client</b> (agent) side of the lock pipe.
/// </summary>
public interface ILockPipeClientVerifier
{
    /// <summary>
    /// Returns null when the connected client is an elevated member of THIS host
    /// logon session and its image checks out, otherwise a short failure reason.
    /// </summary>
    string? Verify(NamedPipeServerStream server);
}
