namespace EvvoTix.Poc.Session.LockScreen;

/// <summary>Starts the <c>lockAgent</c> child process for a session.</summary>
public interface IAgentLauncher
{
    /// <summary>
    /// Launches the agent for <paramref name="sessionId"/>. The agent connects
    /// back to the host-owned named pipe and verifies its own integrity level
    /// equals <paramref name="uacMode"/> (so a mismatched launch cannot wire).
    /// </summary>
    IAgentProcess Launch(int sessionId, bool uacMode);
}

/// <summary>A launched agent process.</summary>
public interface IAgentProcess : IDisposable
{
    /// <summary>The agent process id.</summary>
    int Id { get; }

    /// <summary>True once the process has exited.</summary>
    bool HasExited { get; }

    /// <summary>Forcibly terminates the agent (idempotent, best-effort).</summary>
    void Kill();
}
