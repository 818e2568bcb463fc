using System.Runtime.InteropServices;

namespace EvvoTix.Poc.Session.LockScreen;

/// <summary>Ön plandaki pencere ve süreçlerin bütünlük düzeyi (RID: Medium 0x2000, High 0x3000, System 0x4000).</summary>
public static partial class ElevatedWindow
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000, TOKEN_QUERY = 0x0008;
    private const int TokenIntegrityLevel = 25;

    /// <summary>Ön plan penceresi görünür mü ve hangi sürecin; pencere yoksa (false, null).</summary>
    public static (bool Visible, int? Pid) Foreground()
    {
        nint w = GetForegroundWindow();
        if (w == 0) return (false, null);
        return (IsWindowVisible(w), GetWindowThreadProcessId(w, out uint pid) != 0 ? (int)pid : null);
    }

    /// <summary>Sürecin belirtecindeki zorunlu etiketin RID'i; süreç ya da belirteç açılamazsa null.</summary>
    public static unsafe int? ProcessRid(int pid)
    {
        nint process = Win32Session.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)pid);
        if (process == 0) return null;
        try
        {
            if (!OpenProcessToken(process, TOKEN_QUERY, out nint token)) return null;
            try
            {
                byte* label = stackalloc byte[64];
                if (!GetTokenInformation(token, TokenIntegrityLevel, label, 64, out _)) return null;
                // TOKEN_MANDATORY_LABEL starts with the SID pointer; the RID is the SID's last sub-authority.
                byte* sid = *(byte**)label;
                int count = sid[1];
                return count == 0 ? null : *(int*)(sid + 8 + 4 * (count - 1));
            }
            finally { Win32Session.CloseHandle(token); }
        }
        finally { Win32Session.CloseHandle(process); }
    }

    /// <summary>Görünür ön plan penceresinin sürecinin RID'i; görünmüyorsa ya da süreç bilinmiyorsa null.</summary>
    public static int? HostView((bool Visible, int? Pid) foreground) =>
        foreground is (true, int pid) ? ProcessRid(pid) : null;

    [LibraryImport("user32.dll")]
    private static partial nint GetForegroundWindow();

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool IsWindowVisible(nint window);

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint window, out uint pid);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(nint process, uint access, out nint token);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetTokenInformation(nint token, int infoClass, void* info, uint length, out uint returned);
}
