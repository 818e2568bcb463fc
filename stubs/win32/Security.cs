// Stand-in, for the library's Linux build only: the Windows security types that the lock screen's
// pipe ACLs, its identity checks, BeltaroOpenedSession's marker owner and the service's machine key use, which throw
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
        // .NET keeps a named pipe as a Unix socket file in the temp folder under this name.
        var socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        // A Windows pipe goes with the last process that holds it: the file of one that no socket is
        // bound to any more (its process died) is cleared, so only a live pipe stays first.
        if (File.Exists(socket) && !File.ReadLines("/proc/net/unix").Any(l => l.EndsWith(" " + socket, StringComparison.Ordinal)))
            File.Delete(socket);
        var server = new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode,
            options, inBufferSize, outBufferSize);
        if (pipeSecurity is not null && File.Exists(socket)) File.SetUnixFileMode(socket, pipeSecurity.Mode);
        return server;
    }
}

public sealed class WindowsIdentity : IDisposable
{
    private WindowsIdentity(uint uid) => User = SecurityIdentifier.OfUid(uid);

    public SecurityIdentifier? User { get; }

    /// <summary>The effective uid; on the thread running a <c>RunAsClient</c> worker, the pipe client's.</summary>
    public static WindowsIdentity GetCurrent() => new(PipeImpersonation.Client ?? geteuid());

    public static WindowsIdentity GetCurrent(TokenAccessLevels desiredAccess) => GetCurrent();

    public void Dispose() { }

    [DllImport("libc")]
    private static extern uint geteuid();
}

public delegate void PipeStreamImpersonationWorker();

/// <summary>A pipe server reads its client's account, as any Windows pipe server may: while the worker runs,
/// <see cref="WindowsIdentity.GetCurrent()"/> on its thread is the client's uid from SO_PEERCRED. (.NET's own
/// RunAsClient switches the effective uid, which a server that is not root cannot do.)</summary>
public static class PipeImpersonation
{
    [ThreadStatic] private static uint? t_client;

    internal static uint? Client => t_client;

    public static unsafe void RunAsClient(this NamedPipeServerStream server, PipeStreamImpersonationWorker impersonationWorker)
    {
        int* cred = stackalloc int[3]; // pid, uid, gid
        int length = 12;
        if (getsockopt((int)server.SafePipeHandle.DangerousGetHandle(), 1 /* SOL_SOCKET */, 17 /* SO_PEERCRED */, cred, ref length) != 0)
            throw new IOException("istemcinin hesabı okunamadı");
        t_client = (uint)cred[1];
        try { impersonationWorker(); }
        finally { t_client = null; }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern unsafe int getsockopt(int socket, int level, int name, int* value, ref int length);
}

/// <summary>A security descriptor given in SDDL, a DACL alone ("D:", "P" for protected, then
/// "(A|D;;rights;;;SID)" entries), in its self-relative binary form.</summary>
public sealed class RawSecurityDescriptor
{
    private static readonly Dictionary<string, string> s_sids = new()
    {
        ["SY"] = "S-1-5-18", ["NU"] = "S-1-5-2", ["IU"] = "S-1-5-4", ["BA"] = "S-1-5-32-544",
    };
    private static readonly Dictionary<string, uint> s_rights = new()
    {
        ["GA"] = 0x10000000, ["GX"] = 0x20000000, ["GW"] = 0x40000000, ["GR"] = 0x80000000,
    };
    private readonly byte[] _binary;

    public RawSecurityDescriptor(string sddlForm)
    {
        var m = System.Text.RegularExpressions.Regex.Match(sddlForm, @"^D:(P?)(?:\((A|D);;(\w+);;;([\w-]+)\))*$");
        if (!m.Success) throw new ArgumentException("desteklenmeyen SDDL: " + sddlForm, nameof(sddlForm));
        var aces = new List<byte>();
        for (int i = 0; i < m.Groups[2].Captures.Count; i++)
        {
            var sid = (s_sids.TryGetValue(m.Groups[4].Captures[i].Value, out var v) ? v : m.Groups[4].Captures[i].Value).Split('-');
            var subs = sid.Skip(3).Select(uint.Parse).ToArray();
            var ace = new List<byte> { (byte)(m.Groups[2].Captures[i].Value == "A" ? 0 : 1), 0, 0, 0 };
            ace.AddRange(BitConverter.GetBytes(s_rights[m.Groups[3].Captures[i].Value]));
            ace.AddRange([1, (byte)subs.Length, 0, 0]);
            ace.AddRange(BitConverter.GetBytes(uint.Parse(sid[2])).Reverse()); // 48-bit authority, big-endian
            foreach (var sub in subs) ace.AddRange(BitConverter.GetBytes(sub));
            ace[2] = (byte)ace.Count; // its size, little-endian: an entry stays far below 256 bytes
            aces.AddRange(ace);
        }
        var sd = new List<byte> { 1, 0 };
        sd.AddRange(BitConverter.GetBytes((ushort)(0x8004 | (m.Groups[1].Value == "P" ? 0x1000 : 0)))); // self-relative, DACL present
        sd.AddRange(new byte[12]);                              // no owner, group or SACL
        sd.AddRange(BitConverter.GetBytes(20));                 // the DACL follows the header
        sd.AddRange([2, 0]);
        sd.AddRange(BitConverter.GetBytes((ushort)(8 + aces.Count)));
        sd.AddRange(BitConverter.GetBytes((ushort)m.Groups[2].Captures.Count));
        sd.AddRange([0, 0]);
        sd.AddRange(aces);
        _binary = [.. sd];
    }

    public int BinaryLength => _binary.Length;

    public void GetBinaryForm(byte[] binaryForm, int offset) => _binary.CopyTo(binaryForm, offset);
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
