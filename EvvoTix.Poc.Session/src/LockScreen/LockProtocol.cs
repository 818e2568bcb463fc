namespace EvvoTix.Poc.Session.LockScreen;

/// <summary>
/// Message types of the lock pipe; the frame layout is in <see cref="LockPipeProtocol"/>.
/// </summary>
public enum LockMsg : byte
{
    /// <summary>Agent → host, first message on every connection: the agent's session id and pid.</summary>
    Hello = 0x01,

    // ---- Host → Agent ----
    /// <summary>Request to start recording the current desktop.</summary>
    Start = 0x02,

    /// <summary>Request to tear down the recording pipeline (keep streaming).</summary>
    Stop = 0x03,

    /// <summary>Request an IDR at the next opportunity (reconnect / Hello).</summary>
    Keyframe = 0x04,

    /// <summary>Session-input frame.</summary>
    Input = 0x05,

    // ---- Agent → Host ----
    /// <summary>Video sub-frames.</summary>
    Video = 0x06,

    /// <summary>Status notification; payload is the least-privilege state byte.</summary>
    Status = 0x07,

    // ---- Host → Agent or Agent → Host ----
    /// <summary>Clean shutdown notification; the peer drains and exits.</summary>
    Bye = 0x08,

    /// <summary>Agent → host desktop notification.</summary>
    Desktop = 0x09,

    /// <summary>
    /// Host → agent, elevated session-input frame.
    /// </summary>
    ElevatedInput = 0x0A,

    /// <summary>
    /// Host → agent, routed-display command.
    /// </summary>
    Display = 0x0B,
}

/// <summary>Least-privilege agent → host status values.</summary>
public enum LockAgentState : byte
{
    /// <summary>Agent is armed and its recording pipeline is idle.</summary>
    Ready = 0x01,

    /// <summary>Integrity failure or fatal error; the host must not trust the session.</summary>
    Error = 0x02,

    /// <summary>Agent is tearing down; host should await its process exit.</summary>
    Ending = 0x03,
}

/// <summary>The secure-session routes owned by one lock.</summary>
public enum SecureRoute
{
    /// <summary>Desktop route.</summary>
    Desktop = 0,

    /// <summary>LOCK-SCREEN route.</summary>
    LockScreen = 1,

    /// <summary>UAC route.</summary>
    Uac = 2,
}

/// <summary>Host/agent endpoint role marker.</summary>
public enum LockRole
{
    /// <summary>Host or host-service frame producer.</summary>
    Host = 0,

    /// <summary>Agent frame producer.</summary>
    Agent = 1,
}
