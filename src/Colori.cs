/*
 * Holds the app's fixed dark palette as read-only RGB colours that forms read directly. The
 * settings dialog, for one, takes its background, label, input and button colours from here, so
 * changing a value recolours every place that reads it.
 */
namespace MemoryProposte;

/// <summary>
/// Tavolozza scura dell'app: sfondi, testi, accenti e pulsanti.
/// </summary>
internal static class Colori
{
    public static readonly Color Titlebar = Color.FromArgb(32, 32, 32);
    public static readonly Color Sfondoprincipale = Color.FromArgb(28, 28, 30);
    public static readonly Color Areascura = Color.FromArgb(22, 22, 24);
    public static readonly Color Sfondoinput = Color.FromArgb(45, 45, 48);
    public static readonly Color Testoinput = Color.FromArgb(235, 235, 235);
    public static readonly Color Testolabel = Color.FromArgb(220, 220, 220);
    public static readonly Color Nota = Color.FromArgb(150, 150, 150);
    public static readonly Color Accentoinfo = Color.FromArgb(86, 156, 214);
    public static readonly Color Ok = Color.FromArgb(76, 175, 80);
    public static readonly Color Warning = Color.FromArgb(255, 167, 38);
    public static readonly Color Errore = Color.FromArgb(229, 57, 53);
    /// <summary>
    /// Bottoneneutro backs secondary buttons such as Sfoglia and Annulla, and Bottoneprimario backs
    /// the OK button, which draws white text over it.
    /// </summary>
    public static readonly Color Bottoneneutro = Color.FromArgb(62, 62, 66);
    public static readonly Color Bottoneprimario = Color.FromArgb(0, 122, 204);
}
