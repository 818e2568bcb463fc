using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Active user sessions and process launch in a user's session (WTS + CreateProcessAsUser),
/// using a minimal Win32 P/Invoke set. The process starts on winsta0\default with the
/// session user's token and environment block.
/// </summary>
public static class UserSessions
{
    private const int SessionActive = 0;

    /// <summary>Active session IDs that have a real user (0 = services).</summary>
    public static IReadOnlyList<int> Active()
    {
        var result = new List<int>();
        // Returns an empty list if enumeration fails; info is freed only when enumeration
        // succeeded.
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var info, out int count)) return result;
        try
        {
            int size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (int i = 0; i < count; i++)
            {
                var s = Marshal.PtrToStructure<WTS_SESSION_INFO>(info + i * size);
                // Only sessions that are active and not session 0 are considered; those sessions
                // still need a user token as well.
                if (s.State != SessionActive || s.SessionId == 0) continue;
                // Only sessions whose user token can be obtained count.
                if (!WTSQueryUserToken((uint)s.SessionId, out var userToken)) continue;
                CloseHandle(userToken);
                result.Add(s.SessionId);
            }
        }
        finally { WTSFreeMemory(info); }
        return result;
    }

    /// <summary>True if a user token can be obtained for the given session.</summary>
    public static bool HasUser(int session)
    {
        if (session <= 0) return false;
        if (!WTSQueryUserToken((uint)session, out var t)) return false;
        CloseHandle(t);
        return true;
    }

    /// <summary> Sessions where the named process (e.g. "dwm") is currently running </summary>
    public static HashSet<int> SessionsRunning(string processName)
    {
        var s = new HashSet<int>();
        foreach (var p in Process.GetProcessesByName(processName))
        {
            try { s.Add(p.SessionId); }
            catch (InvalidOperationException) { }
            finally { p.Dispose(); }
        }
        return s;
    }

    public sealed class Launched : IDisposable
    {
        private IntPtr _h;
        public int Pid { get; }
        public DateTimeOffset Started { get; }
        public Launched(IntPtr process, int pid) { _h = process; Pid = pid; Started = DateTimeOffset.UtcNow; }
        /// <summary> Exit code once the process has ended; returns false while it is running. </summary>
        public bool TryGetExit(out int code)
        {
            code = 0;
            if (_h == IntPtr.Zero) return false;
            // A wait timeout of 0 polls without blocking; any result other than 0, including a
            // failure, is reported as still running.
            if (WaitForSingleObject(_h, 0) != 0) return false; // WAIT_OBJECT_0 only when terminated
            if (!GetExitCodeProcess(_h, out uint c)) return false;
            code = (int)c;
            return true;
        }
        /// <summary>
        /// Setting the handle to zero makes Dispose idempotent and makes TryGetExit return false
        /// afterwards.
        /// </summary>
        public void Dispose() { if (_h != IntPtr.Zero) { CloseHandle(_h); _h = IntPtr.Zero; } }
    }

    /// <summary> Starts exe + args in the session with the session user's token.</summary>
    public static Launched Launch(int session, string exe, string args)
    {
        if (!WTSQueryUserToken((uint)session, out var token))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "WTSQueryUserToken");
        IntPtr envBlock = IntPtr.Zero;
        try
        {
            // If the user's environment block cannot be created, a null block is passed and the
            // child inherits this process's environment.
            if (!CreateEnvironmentBlock(out envBlock, token, false)) envBlock = IntPtr.Zero;
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = "winsta0\\default" };
            // The exe path is quoted so that paths with spaces survive command-line parsing;
            // TrimEnd drops the trailing space when args is empty.
            var cmd = ("\"" + exe + "\" " + args).TrimEnd();
            if (!CreateProcessAsUser(token, exe, cmd, IntPtr.Zero, IntPtr.Zero, false,
                                     CREATE_UNICODE_ENVIRONMENT, envBlock, Path.GetDirectoryName(exe)!, ref si, out var pi))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser");
            // The thread handle is never used, so it is closed here; only the process handle is
            // returned.
            CloseHandle(pi.hThread);
            return new Launched(pi.hProcess, pi.dwProcessId); // the caller owns the process handle and disposes it
        }
        finally
        {
            if (envBlock != IntPtr.Zero) DestroyEnvironmentBlock(envBlock);
            // The token and environment block are released on both success and failure, since the
            // new process keeps its own copies.
            CloseHandle(token);
        }
    }

    // ---- P/Invoke ----

    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr info, out int count);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr p);
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint session, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
    [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(IntPtr env);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? app, string cmd, IntPtr pa, IntPtr ta,
        bool inherit, uint flags, IntPtr env, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr h, uint ms);
    [DllImport("kernel32.dll")] private static extern bool GetExitCodeProcess(IntPtr h, out uint code);

    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO { public int SessionId; public IntPtr WinStationName; public int State; }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb; public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars,
                   dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }
}
