using System.Runtime.InteropServices;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Giriş masaüstünü izler: kilit ekranı ve UAC onayı "Winlogon" masaüstünde, kullanıcı oturumu
/// "Default"ta çalışır. Yakalama iş parçacığı giriş masaüstüne geçmezse kopya erişimi kaybolur.
/// </summary>
public static partial class InputDesktop
{
    private const uint DESKTOP_READOBJECTS = 0x0001, GENERIC_ALL = 0x10000000;
    private const int UOI_NAME = 2;

    /// <summary>Çağıran iş parçacığının masaüstü; okunamazsa null.</summary>
    public static string? ThreadDesktopName() => NameOf(GetThreadDesktop(GetCurrentThreadId()));

    /// <summary>Şu an girişi alan masaüstü; açılamazsa "?".</summary>
    public static string InputDesktopName()
    {
        nint h = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
        if (h == 0) return "?";
        try { return NameOf(h) ?? "?"; }
        finally { CloseDesktop(h); }
    }

    private static unsafe string? NameOf(nint desktop)
    {
        if (desktop == 0) return null;
        char* name = stackalloc char[128];
        return GetUserObjectInformationW(desktop, UOI_NAME, name, 256, out _) ? new string(name) : null;
    }

    /// <summary>Çağıran iş parçacığını giriş masaüstüne taşır. Geçtiyse true; detail ne olduğunu söyler
    /// (zaten oradaysa null).</summary>
    public sealed class Follower
    {
        private nint _held;

        public bool Follow(out string? detail)
        {
            detail = null;
            nint input = OpenInputDesktop(0, false, GENERIC_ALL);
            if (input == 0)
            {
                detail = "OpenInputDesktop hata " + Marshal.GetLastPInvokeError();
                return false;
            }
            string? to = NameOf(input), from = ThreadDesktopName();
            if (to == from) { CloseDesktop(input); return false; }
            if (!SetThreadDesktop(input))
            {
                detail = $"{from} → {to}: SetThreadDesktop hata {Marshal.GetLastPInvokeError()}";
                CloseDesktop(input);
                return false;
            }
            // The handle stays open while the thread uses the desktop; the previous one is closed
            // only after the switch.
            if (_held != 0) CloseDesktop(_held);
            _held = input;
            detail = $"{from} → {to}";
            return true;
        }
    }

    [LibraryImport("user32.dll", SetLastError = true)]
    private static partial nint OpenInputDesktop(uint flags, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint access);

    [LibraryImport("user32.dll", SetLastError = true)]
    private static partial nint GetThreadDesktop(uint threadId);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetThreadDesktop(nint desktop);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseDesktop(nint desktop);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetUserObjectInformationW(nint obj, int index, void* info, uint length, out uint needed);

    [LibraryImport("kernel32.dll")]
    private static partial uint GetCurrentThreadId();
}
