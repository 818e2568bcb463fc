/*
 * Keeps a per-session marker file under the machine-wide application data folder and turns it into
 * a lock decision. Mark writes the current UTC time in round-trip format to session-N.txt, and
 * Clear deletes it. IsMarked accepts the marker only when the file exists and its owner is
 * LocalSystem or the built-in Administrators group. Decide combines that result with the
 * disconnect kind and whether another session is active to pick a lock delay or none.
 */
namespace EvvoTix.Poc.Session;

using System.Security.Principal;

public static class BeltaroOpenedSession
{
    /// <summary>
    /// Delay Decide returns for every kind except the enum default and LocalEnded.
    /// </summary>
    public static readonly TimeSpan DropGrace = TimeSpan.FromSeconds(30);

    public static string DefaultDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BELTARO", "opened");

    /// <summary>Per-oturum işaret dosyası. İçerik = damga.</summary>
    private static string FileFor(string dir, int session) =>
        Path.Combine(dir, $"session-{session}.txt");

    public static void Mark(string dir, int session)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(FileFor(dir, session), DateTimeOffset.UtcNow.ToString("O"));
    }

    public static void Clear(string dir, int session)
    {
        // Locked or forbidden files, or a missing folder, are ignored, so Clear does not throw for
        // these cases.
        try { File.Delete(FileFor(dir, session)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Kanıt = dosyanın VARLIĞI + sahibinin sistem hesabı ya da
    /// Administrators olması. Sahip okunamıyorsa kanıt YOK.</summary>
    public static bool IsMarked(string dir, int session,
        Func<string, SecurityIdentifier?>? ownerOf = null)
    {
        var file = FileFor(dir, session);
        if (!File.Exists(file)) return false;
        // A caller-supplied owner lookup replaces the ACL read; either way a null owner counts as
        // unmarked.
        var owner = (ownerOf ?? OwnerOf)(file);
        return owner is not null && (owner.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
                                     owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
    }

    private static SecurityIdentifier? OwnerOf(string file)
    {
        try
        {
            return new FileInfo(file).GetAccessControl(
                       System.Security.AccessControl.AccessControlSections.Owner)
                   .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                  or InvalidOperationException)
        {
            return null; // okunamaz alış izi kanıt değil
        }
    }

    /// <returns>null = kilit yolu kurulmaz; değer = kilit gecikmesi.</returns>
    public static TimeSpan? Decide(bool openedByBeltaro, DisconnectLock.Kind kind,
        bool otherSessionActive)
    {
        // Opened, kind default, no other session gives TimeSpan.Zero; opened with any other
        // non-LocalEnded kind gives 30 seconds; not opened, LocalEnded or another active session
        // gives null.
        return !openedByBeltaro || kind == DisconnectLock.Kind.LocalEnded || otherSessionActive
            ? null
            : kind == default ? TimeSpan.Zero : DropGrace;
    }
}
