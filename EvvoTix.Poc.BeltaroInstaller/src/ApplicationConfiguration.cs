using System.Windows.Forms;

namespace EvvoTix.Poc.BeltaroInstaller;

/// <summary>
/// What the .NET 6+ WinForms generator would emit; on .NET Framework it is written by hand.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
