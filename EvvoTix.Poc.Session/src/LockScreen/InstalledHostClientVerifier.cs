/*
 * Checks a pipe client step by step and returns the client's session id with a null error, or -1
 * with the reason for the first failed check.
 */
using System.IO.Pipes;
using EvvoTix.Poc.Session.Host;

namespace EvvoTix.Poc.Session.LockScreen;

/// <summary>
/// Boru istemcisinin kurulu host süreci olduğunu ve bir kullanıcı oturumunda çalıştığını doğrular.
/// </summary>
public sealed class InstalledHostClientVerifier : IAgentRequestClientVerifier
{
    private readonly string _expectedHostExe;
    public InstalledHostClientVerifier(string expectedHostExe) => _expectedHostExe = expectedHostExe;

    public (int ClientSession, string? Error) Verify(NamedPipeServerStream server)
    {
        if (!Win32Session.TryGetClientSessionId(server.SafePipeHandle, out int session))
            return (-1, "istemci oturumu okunamadı");
        // Session 0 is the non-interactive services session, so a client there is rejected even
        // when it is the right executable.
        if (session <= 0)
            return (-1, "istemci oturum 0'da");
        if (!Win32Session.TryGetClientPid(server.SafePipeHandle, out int pid))
            return (-1, "istemci süreci bilinmiyor");
        var path = Win32Session.ImagePath(pid);
        if (path == null)
            return (-1, "istemci süreç yolu okunamadı");
        // Both paths are normalised with GetFullPath and compared without regard to case; a
        // relative expected path is resolved against the current directory.
        if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(_expectedHostExe), StringComparison.OrdinalIgnoreCase))
            return (-1, "istemci kurulu Remote Host değil");
        return (session, null);
    }
}
