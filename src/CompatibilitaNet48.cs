using System.Runtime.InteropServices;

namespace MemoryProposte;

/// <summary>
/// What the newer Windows Forms gives and net48 lacks: the generated start-up configuration,
/// the dark colour mode and the search box's placeholder text.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal enum SystemColorMode
{
    Classic,
    System,
    Dark,
}

internal static class CompatibilitaNet48
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hwnd, int messaggio, IntPtr wparam, string lparam);

    /// <summary>
    /// Edit control message that sets the grey hint shown while the box is empty.
    /// </summary>
    private const int MessaggioCueBanner = 0x1501;

    extension(Application)
    {
        /// <summary>
        /// net48 has no dark colour mode: the caller catches this and keeps its own colours.
        /// </summary>
        public static void SetColorMode(SystemColorMode modo) =>
            throw new NotSupportedException("SetColorMode non disponibile su .NET Framework");
    }

    extension(TextBox casella)
    {
        /// <summary>
        /// Sent as a cue banner once the handle exists; where the message is not available the box
        /// simply shows no hint.
        /// </summary>
        public string PlaceholderText
        {
            set
            {
                void inviafnz()
                {
                    try
                    {
                        SendMessage(casella.Handle, MessaggioCueBanner, (IntPtr)1, value);
                    }
                    catch
                    {
                    }
                }

                if (casella.IsHandleCreated) inviafnz();
                else casella.HandleCreated += (_, _) => inviafnz();
            }
        }
    }
}
