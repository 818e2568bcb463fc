using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using EvvoTix.Poc.Session;
using EvvoTix.Poc.Session.Host;

namespace EvvoTix.Poc.Session.LockScreen;

/// <summary>
/// Güvenli masaüstünde girdi ve görüntünün geçirilip geçirilemeyeceği.
/// </summary>
public static class AgentInputGate
{
    public const string SecureDesktop = "Winlogon";

    /// <summary>
    /// Girdi kilitli masaüstünde, UAC modunda da UAC isteminde geçer.
    /// </summary>
    public static bool Allowed(SecureDesktopState s, bool uacMode)
        => s.Locked || (uacMode && s.IsUacPrompt);

    /// <summary>UAC modunda görüntü yalnızca kilitli masaüstünde ya da UAC isteminde gösterilir.</summary>
    public static bool VideoAllowed(SecureDesktopState s, bool uacMode)
        => !uacMode || s.Locked || s.IsUacPrompt;
}
