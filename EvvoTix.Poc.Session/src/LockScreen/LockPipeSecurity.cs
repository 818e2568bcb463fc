using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace EvvoTix.Poc.Session.LockScreen;

/// <summary>Kilit ekranı kanalının pipe adları, ACL'leri ve karşı taraf doğrulaması.</summary>
public static class LockPipeSecurity
{
    /// <summary>SYSTEM hesabının SID'i.</summary>
    public const string LocalSystemSid = "S-1-5-18";

    /// <summary>Oturum başına kilit ekranı pipe adı.</summary>
    public static string PipeName(int sessionId)
    {
        return Variant.Current.PipePrefix + sessionId;
    }

    /// <summary>Oturum başına konsol pipe adı.</summary>
    public static string ConsolePipeName(int sessionId)
    {
        return Variant.Current.PipePrefix + "console-" + sessionId;
    }

    /// <summary>Yalnız SYSTEM'e okuma/yazma izni veren, ağ erişimini reddeden, kalıtımsız ACL.</summary>
    public static PipeSecurity SystemOnly()
    {
        var security = new PipeSecurity();
        // Inherited entries are dropped, so only the two rules below apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        // The deny on the network SID keeps remote clients out whatever else the ACL allows.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny));
        return security;
    }

    /// <summary>Tek örnekli, asenkron, bayt kipli ve verilen ACL'li sunucu pipe'ı oluşturur (bkz. <see cref="SystemOnly"/>).</summary>
    public static NamedPipeServerStream CreateServer(string name, PipeSecurity security)
    {
        return NamedPipeServerStreamAcl.Create(
            name,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
            inBufferSize: 65_536,
            outBufferSize: 65_536,
            pipeSecurity: security);
    }

    /// <summary>Yerel istemci pipe'ı; sunucu istemci kimliğini yalnız tanımlama düzeyinde alabilir.</summary>
    public static NamedPipeClientStream CreateClient(string name)
    {
        return new NamedPipeClientStream(
            ".",
            name,
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);
    }

    /// <summary>Klasör Program Files altında mı (kök klasörün kendisi sayılmaz, büyük/küçük harf duyarsız)?</summary>
    public static bool IsUnderProgramFiles(string dir)
    {
        // A trailing separator on both paths keeps a sibling like "Program Files Evil" from
        // matching by prefix, and the length check excludes the root itself.
        string d = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
        string pf = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)).TrimEnd('\\') + "\\";
        return d.StartsWith(pf, StringComparison.OrdinalIgnoreCase) && d.Length > pf.Length;
    }

    /// <summary>Bu süreç SYSTEM olarak mı çalışıyor?</summary>
    public static bool IsLocalSystem()
    {
        using WindowsIdentity id = WindowsIdentity.GetCurrent();
        return id.User?.Value == LocalSystemSid;
    }

    /// <summary>Sunucu tarafı doğrulama: istemci SYSTEM olmalı ve beklenen Windows oturumunda çalışmalı.</summary>
    public sealed class SystemClientVerifier : ILockPipeClientVerifier
    {
        private readonly int? _expectedSession;

        public SystemClientVerifier(int? expectedSession = null)
        {
            _expectedSession = expectedSession;
            // Runs the identity query once outside impersonation before any client is checked.
            ImpersonationWarmup.Ensure();
        }

        /// <summary>Beklenen oturum; verilmediyse bu sürecin oturumu.</summary>
        public int ExpectedSession => _expectedSession ?? Win32Session.CurrentSessionId;

        /// <summary>Bağlanan istemciyi doğrular; geçerliyse null, değilse nedeni döner.</summary>
        public string? Verify(NamedPipeServerStream server)
        {
            string? sid = null;
            ImpersonationWarmup.Ensure();
            try
            {
                // The SID is read inside RunAsClient, so it is the connected client's token that
                // is queried, not this process's.
                server.RunAsClient(new PipeStreamImpersonationWorker(() =>
                {
                    using WindowsIdentity id = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                    sid = id.User?.Value;
                }));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return "istemci kimliği okunamadı";
            }

            if (sid != LocalSystemSid)
            {
                return "istemci SYSTEM değil";
            }

            // A client pid that cannot be read fails the check even though it is not used further.
            if (!Win32Session.TryGetClientPid(server.SafePipeHandle, out int clientPid))
            {
                return "istemci süreci bilinmiyor";
            }

            if (!Win32Session.TryGetClientSessionId(server.SafePipeHandle, out int session))
            {
                return "istemci oturumu okunamadı";
            }

            // When no session was given, this compares against this process's own session.
            if (session != ExpectedSession)
            {
                return "istemci başka bir Windows oturumunda";
            }

            return null;
        }
    }

    /// <summary>Kimlik sorgusunu bir kez önceden çalıştırır.</summary>
    internal static class ImpersonationWarmup
    {
        private static int _done;

        /// <summary>İlk çağrıda geçerli kimliği sorgular; sonraki çağrılar bir şey yapmaz.</summary>
        public static void Ensure()
        {
            // Without a lock, two first callers may both run the query; that is harmless, since it
            // only reads.
            if (Volatile.Read(ref _done) == 1)
            {
                return;
            }

            using (WindowsIdentity id = WindowsIdentity.GetCurrent(TokenAccessLevels.Query))
            {
                SecurityIdentifier? user = id.User;
                if (user is not null)
                {
                    _ = user.Value;
                }
            }

            Volatile.Write(ref _done, 1);
        }
    }

    /// <summary>Aracı tarafı doğrulama: sunucu aynı Windows oturumunda olmalı ve beklenen host programı olmalı.</summary>
    public sealed class InstalledHostVerifier(string expectedHostExe) : ILockPipeServerVerifier
    {
        /// <summary>Bağlanılan sunucuyu doğrular; geçerliyse null, değilse nedeni döner.</summary>
        public string? Verify(NamedPipeClientStream client)
        {
            if (!Win32Session.TryGetServerPid(client.SafePipeHandle, out int serverPid))
            {
                return "sunucu süreci bilinmiyor";
            }

            if (!Win32Session.TryGetServerSessionId(client.SafePipeHandle, out int session))
            {
                return "sunucu oturumu okunamadı";
            }

            // The host must be in the same session as this helper; the service variant below
            // requires session 0 instead.
            if (session != Win32Session.CurrentSessionId)
            {
                return "sunucu başka bir Windows oturumunda";
            }

            string? path = Win32Session.ImagePath(serverPid);
            if (path is null)
            {
                return "sunucu süreç yolu okunamadı";
            }

            // Paths are normalised and compared without regard to case, since Windows paths are
            // case-insensitive.
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(expectedHostExe), StringComparison.OrdinalIgnoreCase)
                ? null
                : "sunucu beklenen Remote Host değil";
        }
    }

    /// <summary>Aracı tarafı doğrulama: sunucu hizmet oturumunda (0) çalışan beklenen hizmet programı olmalı.</summary>
    public sealed class InstalledServiceVerifier(string expectedServiceExe) : ILockPipeServerVerifier
    {
        /// <summary>Bağlanılan sunucuyu doğrular; geçerliyse null, değilse nedeni döner.</summary>
        public string? Verify(NamedPipeClientStream client)
        {
            if (!Win32Session.TryGetServerPid(client.SafePipeHandle, out int serverPid))
            {
                return "sunucu süreci bilinmiyor";
            }

            if (!Win32Session.TryGetServerSessionId(client.SafePipeHandle, out int session))
            {
                return "sunucu oturumu okunamadı";
            }

            if (session != 0)
            {
                return "sunucu hizmet oturumunda (0) değil";
            }

            string? path = Win32Session.ImagePath(serverPid);
            if (path is null)
            {
                return "sunucu süreç yolu okunamadı";
            }

            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(expectedServiceExe), StringComparison.OrdinalIgnoreCase)
                ? null
                : "sunucu beklenen BELTARO Host Service değil";
        }
    }
}
