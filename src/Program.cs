/*
 * Allows a single running instance through a named system mutex, turns on dark color mode for
 * WinForms and runs the main form until it closes.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace MemoryProposte;

internal static class Program
{
    private const string NomeMutex = @"Global\MemoryProposte";

    [STAThread]
    private static void Main()
    {
        using Mutex mutex = new(true, NomeMutex, out bool primaIstanza);
        // A later launch finds the mutex already created and exits without showing anything.
        if (!primaIstanza)
        {
            return;
        }

        ApplicationConfiguration.Initialize();
        try
        {
            // Pulsanti e dettagli di WinForms in modo scuro (istanza Application)
            Application.SetColorMode(SystemColorMode.Dark);
        }
        catch
        {
        }

        // The mutex stays owned while the form runs, because the using scope ends only when Main
        // returns.
        Application.Run(new FormPrincipale());
    }
}
