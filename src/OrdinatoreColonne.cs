using System;
using System.Collections;
using System.Windows.Forms;

namespace MemoryProposte;

/// <summary>
/// Ordina il riepilogo cliccando le intestazioni: prima per tipo di riga,
/// poi per la colonna scelta.
/// </summary>
internal sealed class OrdinatoreColonne : IComparer
{
    /// <summary>
    /// Index of the sub-item compared; an index outside the row's sub-items compares as empty text.
    /// </summary>
    public int Colonna { get; set; }
    public bool Ascendente { get; set; } = true;

    public int Compare(object? x, object? y)
    {
        if (x is not ListViewItem a || y is not ListViewItem b)
        {
            return 0;
        }

        // Le righe che non sono progetti restano in testa in entrambi i sensi di ordinamento
        int rangoA = RangoFissofnz(a);
        int rangoB = RangoFissofnz(b);
        if (rangoA != rangoB)
        {
            // Ranks are only 0 or 1, so the difference stays in -1..1 and non-project rows sort
            // first whatever the direction.
            return rangoA - rangoB;
        }

        // Two non-project rows keep their relative order as equal.
        if (rangoA < 1)
        {
            return 0;
        }

        string testoA = TestoColonnafnz(a, Colonna);
        string testoB = TestoColonnafnz(b, Colonna);
        int confronto;
        // Column 2 holds "points/total" text; for example "12/40" sorts as 12, and unparsable text
        // sorts as 0.
        if (Colonna == 2)
        {
            // Il confronto usa il numero prima della barra, non tutta la stringa
            confronto = PuntifnzDaTesto(testoA).CompareTo(PuntifnzDaTesto(testoB));
        }
        else
        {
            confronto = string.Compare(testoA, testoB, StringComparison.OrdinalIgnoreCase);
        }

        // Only the project comparison is flipped, so the fixed rank ordering is unaffected by
        // direction.
        return Ascendente ? confronto : -confronto;
    }

    /// <summary>
    /// Rango fisso della riga: 1 = progetto, 0 = altre righe.
    /// </summary>
    private static int RangoFissofnz(ListViewItem it)
    {
        return it.Tag is ProgettoLocale ? 1 : 0;
    }

    private static string TestoColonnafnz(ListViewItem it, int colonna)
    {
        if (colonna < 0 || colonna >= it.SubItems.Count)
        {
            return "";
        }

        return it.SubItems[colonna].Text ?? "";
    }

    private static int PuntifnzDaTesto(string testo)
    {
        string prima = (testo ?? "").Split('/')[0].Trim();
        return int.TryParse(prima, out int n) ? n : 0;
    }
}
