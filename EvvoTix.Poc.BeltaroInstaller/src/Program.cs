/*
 * Starts the Windows Forms installer, running InstallerForm on a single-threaded apartment main
 * thread.
 */
using System;
using System.Windows.Forms;

namespace EvvoTix.Poc.BeltaroInstaller;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new InstallerForm());
    }
}
