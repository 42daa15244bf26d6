/*
 * Applies the dark look to windows and context menus. Applicabarrascurafnz asks DWM for a dark
 * title bar through both attribute numbers and needs an existing window handle; Applicaiconafnz
 * loads the icon once per process and assigns the same Icon to every form; Applicamenuscurofnz
 * sets dark colors and the dark renderer on a menu. Failures are swallowed and leave the default
 * look.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MemoryProposte;

/// <summary>
/// Titlebar scura di Windows 10/11 tramite DWM (DwmSetWindowAttribute),
/// icona personalizzata e menu contestuali scuri.
/// </summary>
internal static class TemaFinestra
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attributo, ref int valore, int dimensione);

    private const int AttributoModoScuro = 20; // Windows 10 1809+ / 11
    private const int AttributoModoScuroVecchio = 19; // Windows 10 build precedenti

    /// <summary>
    /// Shared by all forms; iconacaricata makes loading happen only once, even when it failed and
    /// iconaapp stayed null.
    /// </summary>
    private static Icon? iconaapp;
    private static bool iconacaricata;

    public static void Applicabarrascurafnz(Form? finestra)
    {
        // Reading Handle would create the window handle, so the call does nothing until it exists
        // and must be made afterwards.
        if (finestra == null || !finestra.IsHandleCreated)
        {
            return;
        }

        int scuro = 1;
        try
        {
            // The return value is not checked, so an attribute that a build does not support fails
            // silently.
            DwmSetWindowAttribute(finestra.Handle, AttributoModoScuro, ref scuro, sizeof(int));
        }
        catch
        {
        }

        try
        {
            DwmSetWindowAttribute(finestra.Handle, AttributoModoScuroVecchio, ref scuro, sizeof(int));
        }
        catch
        {
        }
    }

    public static void Applicaiconafnz(Form? finestra)
    {
        if (finestra == null)
        {
            return;
        }

        if (!iconacaricata)
        {
            iconacaricata = true;
            try
            {
                // The PNG is tried first; icon.ico is used only when the PNG is missing, not when
                // loading it fails.
                string png = Path.Combine(AppContext.BaseDirectory, "media", "icon.png");
                if (File.Exists(png))
                {
                    using Bitmap bmp = new(png);
                    iconaapp = Icon.FromHandle(bmp.GetHicon());
                }
                else
                {
                    string ico = Path.Combine(AppContext.BaseDirectory, "media", "icon.ico");
                    if (File.Exists(ico))
                    {
                        iconaapp = new Icon(ico);
                    }
                }
            }
            catch
            {
                iconaapp = null;
            }
        }

        if (iconaapp != null)
        {
            try
            {
                finestra.Icon = iconaapp;
                finestra.ShowIcon = true;
            }
            catch
            {
            }
        }
    }

    public static void Applicamenuscurofnz(ContextMenuStrip menu)
    {
        if (menu == null)
        {
            return;
        }

        menu.ShowImageMargin = false;
        menu.BackColor = Colori.Titlebar;
        menu.ForeColor = Colori.Testolabel;
        menu.Renderer = new ToolStripProfessionalRenderer(new TabellaColoriMenuScuro());
        // Only items already in the menu are recolored, so items added after this call keep their
        // own ForeColor.
        foreach (ToolStripItem voce in menu.Items)
        {
            voce.ForeColor = Colori.Testolabel;
        }
    }
}
