// Stand-in, for the library's Linux build only: the Windows security types that the lock screen's
// pipe ACLs, its identity checks and BeltaroOpenedSession's marker owner use, which throw
// PlatformNotSupportedException off Windows. Declared in EvvoTix.Poc.Session, they are found before
// the System namespaces, so the callers stay as they are. They map plainly onto this machine: uid 0
// is the SYSTEM account (S-1-5-18), any other uid is the Unix-user SID S-1-22-1-<uid>; a pipe whose
// ACL allows SYSTEM alone gets the socket file mode 0600, one that allows interactive users 0666.
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace EvvoTix.Poc.Session;

public sealed class SecurityIdentifier
{
    private static readonly Dictionary<WellKnownSidType, string> s_wellKnown = new()
    {
        [WellKnownSidType.LocalSystemSid] = "S-1-5-18",
        [WellKnownSidType.NetworkSid] = "S-1-5-2",
        [WellKnownSidType.InteractiveSid] = "S-1-5-4",
        [WellKnownSidType.BuiltinAdministratorsSid] = "S-1-5-32-544",
    };

    public SecurityIdentifier(string sid) => Value = sid;

    public SecurityIdentifier(WellKnownSidType type, SecurityIdentifier? domainSid)
        => Value = s_wellKnown.TryGetValue(type, out var v) ? v : throw new ArgumentException("bilinmeyen SID türü", nameof(type));

    public string Value { get; }

    public bool IsWellKnown(WellKnownSidType type) => s_wellKnown.TryGetValue(type, out var v) && v == Value;

    internal static SecurityIdentifier OfUid(uint uid) => new(uid == 0 ? "S-1-5-18" : "S-1-22-1-" + uid);

    public override string ToString() => Value;
}

public sealed class PipeAccessRule(SecurityIdentifier identity, PipeAccessRights rights, AccessControlType type)
{
    public SecurityIdentifier IdentityReference { get; } = identity;
    public PipeAccessRights PipeAccessRights { get; } = rights;
    public AccessControlType AccessControlType { get; } = type;
}

public sealed class PipeSecurity
{
    private readonly List<PipeAccessRule> _rules = [];

    public void SetAccessRuleProtection(bool isProtected, bool preserveInheritance) { }

    public void AddAccessRule(PipeAccessRule rule) => _rules.Add(rule);

    /// <summary>Others may connect only if an allow rule names interactive users.</summary>
    internal UnixFileMode Mode => _rules.Any(r => r.AccessControlType == AccessControlType.Allow
            && r.IdentityReference.Value == "S-1-5-4")
        ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.GroupWrite
          | UnixFileMode.OtherRead | UnixFileMode.OtherWrite
        : UnixFileMode.UserRead | UnixFileMode.UserWrite;
}

public static class NamedPipeServerStreamAcl
{
    public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
        PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
        PipeSecurity? pipeSecurity)
    {
        var server = new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode,
            options, inBufferSize, outBufferSize);
        // .NET keeps a named pipe as a Unix socket file in the temp folder under this name.
        var socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        if (pipeSecurity is not null && File.Exists(socket)) File.SetUnixFileMode(socket, pipeSecurity.Mode);
        return server;
    }
}

public sealed class WindowsIdentity : IDisposable
{
    private WindowsIdentity(uint uid) => User = SecurityIdentifier.OfUid(uid);

    public SecurityIdentifier? User { get; }

    /// <summary>The effective uid: during <c>RunAsClient</c> it is the pipe client's.</summary>
    public static WindowsIdentity GetCurrent() => new(geteuid());

    public static WindowsIdentity GetCurrent(TokenAccessLevels desiredAccess) => GetCurrent();

    public void Dispose() { }

    [DllImport("libc")]
    private static extern uint geteuid();
}

/// <summary>A file's owner, as <c>FileSecurity.GetOwner</c> gives it.</summary>
public sealed class FileOwnerSecurity(SecurityIdentifier? owner)
{
    public object? GetOwner(Type targetType) => owner;
}

public static class FileOwnerAcl
{
    /// <summary>The owner from statx (arch-independent layout: stx_uid at byte 20).</summary>
    public static unsafe FileOwnerSecurity GetAccessControl(this FileInfo file, AccessControlSections includeSections)
    {
        byte* stx = stackalloc byte[256];
        if (statx(-100 /* AT_FDCWD */, file.FullName, 0, 0x8 /* STATX_UID */, stx) != 0)
            throw new IOException("dosya sahibi okunamadı: " + file.FullName);
        return new FileOwnerSecurity(SecurityIdentifier.OfUid(*(uint*)(stx + 20)));
    }

    [DllImport("libc", SetLastError = true)]
    private static extern unsafe int statx(int dirfd, string path, int flags, uint mask, byte* buffer);
}
