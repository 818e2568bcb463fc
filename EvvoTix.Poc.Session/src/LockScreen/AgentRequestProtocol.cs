/*
 * Shared definitions for the one-byte request protocol on the service named pipe, used by both the
 * service and its clients. It covers the request and reply codes, message and path limits, the
 * idle and ping timings, and the access control list the service applies when it creates the pipe.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using EvvoTix.Poc.Session.Host;

namespace EvvoTix.Poc.Session.LockScreen;

public static class AgentRequestProtocol
{
    public static string PipeName => Variant.Current.ServicePipe;

    public const byte Want   = 1;
    public const byte Release = 2;
    
    public const byte Ping = 3;

    /// <summary>
    /// Each reply is its request code with the high bit set: Want 1 becomes 0x81, InstallUpdate 16
    /// (0x10) becomes 0x90, and ConsoleSetup 32 (0x20) becomes 0xA0.
    /// </summary>
    public const byte AckWanted   = 0x81;
    public const byte AckReleased = 0x82;
    public const byte AckPong     = 0x83;

    public const byte InstallUpdate = 16;
    public const int MaxPathBytes = 1024;

    public const byte UpdateStarted     = 0x90;
    public const byte UpdateRejected    = 0x91;
    public const byte UpdateNotNewer    = 0x92;
    public const byte UpdateUnavailable = 0x93;

    public const byte ConsoleSetup         = 32;
    public const byte ConsoleSetupOk       = 0xA0;
    public const byte ConsoleSetupRejected = 0xA1;

    public const int MaxMessagesPerSecond = 20;

    /// <summary>Servis borusunun erişimi: SYSTEM tam, etkileşimli oturumlar okuma/yazma, ağ erişimi yasak.</summary>
    public static PipeSecurity ServiceSecurity()
    {
        var security = new PipeSecurity();
        // Protects the list and discards inherited entries, so only the three rules below decide
        // who can open the pipe.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // An explicit deny entry is checked ahead of the allow entries, so a caller holding the
        // network SID is refused even if it also matches the interactive allow entry.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        return security;
    }

    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(5);
}
