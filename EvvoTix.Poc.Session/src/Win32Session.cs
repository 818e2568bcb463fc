using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace EvvoTix.Poc.Session;

/// <summary>Windows oturumları ve boru karşı tarafı: süreç kimliği, oturum numarası, program yolu.</summary>
public static partial class Win32Session
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>Bu sürecin Windows oturumu (0 = hizmetler).</summary>
    public static int CurrentSessionId
    {
        get { using var self = Process.GetCurrentProcess(); return self.SessionId; }
    }

    public static bool TryGetClientSessionId(SafePipeHandle pipe, out int sessionId)
    {
        bool ok = GetNamedPipeClientSessionId(pipe, out uint id);
        sessionId = ok ? (int)id : -1;
        return ok;
    }

    public static bool TryGetClientPid(SafePipeHandle pipe, out int pid)
    {
        bool ok = GetNamedPipeClientProcessId(pipe, out uint id);
        pid = ok ? (int)id : -1;
        return ok;
    }

    public static bool TryGetServerSessionId(SafePipeHandle pipe, out int sessionId)
    {
        bool ok = GetNamedPipeServerSessionId(pipe, out uint id);
        sessionId = ok ? (int)id : -1;
        return ok;
    }

    public static bool TryGetServerPid(SafePipeHandle pipe, out int pid)
    {
        bool ok = GetNamedPipeServerProcessId(pipe, out uint id);
        pid = ok ? (int)id : -1;
        return ok;
    }

    /// <summary>Sürecin program dosyasının tam yolu; süreç açılamazsa null.</summary>
    public static unsafe string? ImagePath(int pid)
    {
        nint h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)pid);
        if (h == 0) return null;
        try
        {
            char* buf = stackalloc char[1024];
            uint size = 1024;
            return QueryFullProcessImageNameW(h, 0, buf, ref size) ? new string(buf, 0, (int)size) : null;
        }
        finally { CloseHandle(h); }
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeClientSessionId(SafePipeHandle pipe, out uint id);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint id);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeServerSessionId(SafePipeHandle pipe, out uint id);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint id);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static partial nint OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint pid);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool QueryFullProcessImageNameW(nint process, uint flags, char* name, ref uint size);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CloseHandle(nint handle);
}
