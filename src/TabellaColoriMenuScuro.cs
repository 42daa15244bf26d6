/*
 * Supplies a dark color table for ToolStripProfessionalRenderer: image margin and drop-down
 * background use Colori.Titlebar, while borders, selected and pressed highlights and separators
 * use Colori.Bottoneneutro. Each gradient begins and ends on one color, so it draws as a flat
 * fill. TemaFinestra.Applicamenuscurofnz wraps it in a renderer for context menus.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MemoryProposte;

/// <summary>
/// Tavolozza scura per i menu contestuali.
/// </summary>
internal sealed class TabellaColoriMenuScuro : ProfessionalColorTable
{
    public override Color ImageMarginGradientBegin => Colori.Titlebar;
    public override Color ImageMarginGradientMiddle => Colori.Titlebar;
    public override Color ImageMarginGradientEnd => Colori.Titlebar;
    public override Color ToolStripDropDownBackground => Colori.Titlebar;
    public override Color MenuBorder => Colori.Bottoneneutro;
    public override Color MenuItemBorder => Colori.Bottoneneutro;
    public override Color MenuItemSelected => Colori.Bottoneneutro;
    public override Color MenuItemSelectedGradientBegin => Colori.Bottoneneutro;
    public override Color MenuItemSelectedGradientEnd => Colori.Bottoneneutro;
    public override Color MenuItemPressedGradientBegin => Colori.Bottoneneutro;
    public override Color MenuItemPressedGradientEnd => Colori.Bottoneneutro;
    /// <summary>
    /// Both separator colors match, so separators draw as a single-tone line.
    /// </summary>
    public override Color SeparatorDark => Colori.Bottoneneutro;
    public override Color SeparatorLight => Colori.Bottoneneutro;
}
