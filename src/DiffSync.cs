using System.Text.RegularExpressions;

namespace MemoryProposte;

/// <summary>
/// Confronto a tre vie tra i proposte.txt del PC, il record di Memory e la base
/// (le voci concordate all'ultima sincronizzazione).
/// </summary>
internal sealed class DiffSync
{
    /// <summary>
    /// Matches the "N)" that opens a numbered point and captures N.
    /// </summary>
    private static readonly Regex RegexNumero = new(@"^\s*(\d+)\s*\)", RegexOptions.Compiled);

    /// <summary>
    /// Projects with something to do; the fixed container comes first.
    /// </summary>
    public List<DiffProgetto> Progetti { get; } = new();

    public bool HaCambiamenti => Progetti.Count > 0;

    public int DubbiAperti => Progetti.Where(p => !p.Salta)
        .Sum(p => p.Voci.Count(v => v.Azione == AzioneVoce.Conflitto && v.Scelta == 0));

    public int ProgettiConCambiamenti => Progetti.Count(p => !p.Salta);

    public static DiffSync Calcolafnz(List<ProgettoLocale> progetti, RecordAppunti record,
        Dictionary<string, List<string>> baseVoci, HashSet<string> fissi, string cartellaPrincipale)
    {
        DiffSync diff = new();
        foreach (ProgettoAppunti fisso in record.Progetti.Where(pm => fissi.Contains(pm.Nome) && (pm.Voci?.Count ?? 0) > 0))
        {
            diff.Progetti.Add(new DiffProgetto { Nome = fisso.Nome, TipoSpeciale = "tutti", VociSpeciali = new List<string>(fisso.Voci) });
        }

        foreach (ProgettoLocale locale in progetti)
        {
            ProgettoAppunti? pm = record.Progetti.FirstOrDefault(x => !fissi.Contains(x.Nome) &&
                string.Equals(x.Nome, locale.Nome, StringComparison.OrdinalIgnoreCase));
            DiffProgetto dp = new()
            {
                Nome = pm?.Nome ?? locale.Nome,
                NuovoInMemory = pm == null,
                VociLocali = SincronizzaProposte.LeggiVoci(locale.Percorso),
                VociMemory = new List<string>(pm?.Voci ?? new List<string>())
            };
            // A project that Memory lacks is new there, whatever the base says: all its entries go
            // to Memory, so a lost record never proposes to empty the PC.
            List<string> vociBase = pm != null && baseVoci.TryGetValue(locale.Nome, out List<string>? b) ? b : new List<string>();
            ConfrontafnzVoci(dp, vociBase);
            if (dp.NuovoInMemory || dp.Voci.Count > 0)
            {
                diff.Progetti.Add(dp);
            }
        }

        // With no main folder the scan is empty, and removing every project from Memory would
        // follow from that alone.
        if (!string.IsNullOrWhiteSpace(cartellaPrincipale) && Directory.Exists(cartellaPrincipale))
        {
            HashSet<string> nomiPc = new(progetti.Select(p => p.Nome), StringComparer.OrdinalIgnoreCase);
            foreach (ProgettoAppunti pm in record.Progetti.Where(x => !fissi.Contains(x.Nome) && !nomiPc.Contains(x.Nome)))
            {
                diff.Progetti.Add(new DiffProgetto { Nome = pm.Nome, SoloInMemory = true, VociMemory = new List<string>(pm.Voci ?? new List<string>()) });
            }
        }

        return diff;
    }

    private static void ConfrontafnzVoci(DiffProgetto dp, List<string> vociBase)
    {
        HashSet<string> pc = new(dp.VociLocali, StringComparer.Ordinal);
        HashSet<string> mem = new(dp.VociMemory, StringComparer.Ordinal);
        HashSet<string> base_ = new(vociBase, StringComparer.Ordinal);
        List<string> nuovePc = dp.VociLocali.Where(v => !mem.Contains(v) && !base_.Contains(v)).ToList();
        List<string> nuoveMem = dp.VociMemory.Where(v => !pc.Contains(v) && !base_.Contains(v)).ToList();

        // A numbered point of the base that is gone from both sides, and whose number now opens a
        // different new text on each side, was changed twice: one conflict instead of two additions.
        foreach (string vecchia in vociBase.Where(v => !pc.Contains(v) && !mem.Contains(v)))
        {
            int numero = Numerofnz(vecchia);
            string? suPc = nuovePc.FirstOrDefault(v => numero > 0 && Numerofnz(v) == numero);
            string? suMem = nuoveMem.FirstOrDefault(v => numero > 0 && Numerofnz(v) == numero);
            if (suPc != null && suMem != null)
            {
                dp.Voci.Add(new VoceDiff { Azione = AzioneVoce.Conflitto, Testo = vecchia, TestoPc = suPc, TestoMemory = suMem });
                nuovePc.Remove(suPc);
                nuoveMem.Remove(suMem);
            }
        }

        HashSet<string> inConflitto = new(dp.Voci.SelectMany(v => new[] { v.TestoPc, v.TestoMemory }), StringComparer.Ordinal);
        foreach (string voce in dp.VociLocali.Where(v => !mem.Contains(v) && !inConflitto.Contains(v)))
        {
            bool aggiunta = !base_.Contains(voce);
            dp.Voci.Add(new VoceDiff { Lato = "pc", Testo = voce, Tieni = aggiunta, Azione = aggiunta ? AzioneVoce.AggiungiAMemory : AzioneVoce.RimuoviDaPc });
        }

        foreach (string voce in dp.VociMemory.Where(v => !pc.Contains(v) && !inConflitto.Contains(v)))
        {
            bool aggiunta = !base_.Contains(voce);
            dp.Voci.Add(new VoceDiff { Lato = "memory", Testo = voce, Tieni = aggiunta, Azione = aggiunta ? AzioneVoce.AggiungiAPc : AzioneVoce.RimuoviDaMemory });
        }
    }

    /// <summary>
    /// The list both sides end with: the PC entries in their order, less those turned to TOGLI,
    /// each conflict's chosen text in place of the PC one, and the Memory entries kept where the
    /// preview aligns them. PC entries the diff does not know stay.
    /// </summary>
    public static List<string> VociFinalifnz(DiffProgetto dp, List<string> vociLocali)
    {
        Dictionary<string, VoceDiff> latoPc = new(StringComparer.Ordinal);
        Dictionary<string, VoceDiff> latoMem = new(StringComparer.Ordinal);
        Dictionary<string, VoceDiff> conflitti = new(StringComparer.Ordinal);
        foreach (VoceDiff v in dp.Voci)
        {
            if (v.Azione == AzioneVoce.Conflitto) conflitti[v.TestoPc] = v;
            else if (v.Lato == "pc") latoPc[v.Testo] = v;
            else latoMem[v.Testo] = v;
        }

        List<string> finali = new();
        foreach ((string? daPc, string? daMem) in AnteprimaSync.AllineafnzLcs(vociLocali, dp.VociMemory))
        {
            if (daPc != null)
            {
                if (latoPc.TryGetValue(daPc, out VoceDiff? vd) && !vd.Tieni) continue;
                finali.Add(conflitti.TryGetValue(daPc, out VoceDiff? c) && c.Scelta == 2 ? c.TestoMemory : daPc);
            }
            else if (latoMem.TryGetValue(daMem!, out VoceDiff? vm) && vm.Tieni)
            {
                finali.Add(daMem!);
            }
        }

        return finali;
    }

    private static int Numerofnz(string voce)
    {
        Match m = RegexNumero.Match(voce ?? "");
        return m.Success && int.TryParse(m.Groups[1].Value, out int n) ? n : 0;
    }

    /// <summary>
    /// Highest "N)" number among the entries, 0 when none is numbered.
    /// </summary>
    public static int MaxNumerofnz(List<string> voci) => voci.Select(Numerofnz).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Whether an entry with the same text, its number aside, is already in the list.
    /// </summary>
    public static bool ContieneVocefnz(List<string> voci, string voce)
    {
        string testo = TestoSenzaNumerofnz(voce);
        return voci.Any(v => string.Equals(TestoSenzaNumerofnz(v), testo, StringComparison.Ordinal));
    }

    public static string TestoSenzaNumerofnz(string voce) => RegexNumero.Replace(voce ?? "", "", 1).Trim();
}

/// <summary>
/// Differenze di un progetto. TipoSpeciale "tutti" marca il contenitore fisso
/// di Memory, le cui voci vanno in ogni proposte.txt.
/// </summary>
internal sealed class DiffProgetto
{
    public string Nome { get; set; } = "";
    public bool NuovoInMemory { get; set; }
    public bool SoloInMemory { get; set; }
    public bool Salta { get; set; }
    public string TipoSpeciale { get; set; } = "";
    public List<string> VociSpeciali { get; set; } = new();
    public List<string> VociLocali { get; set; } = new();
    public List<string> VociMemory { get; set; } = new();
    public List<VoceDiff> Voci { get; } = new();
}

/// <summary>
/// Una voce che cambia. Lato e' "pc" o "memory", il lato che ha la voce; Tieni decide se
/// resta su entrambi. Per un conflitto Scelta vale 0 finche' aperto, 1 per il testo del PC,
/// 2 per quello di Memory.
/// </summary>
internal sealed class VoceDiff
{
    public AzioneVoce Azione { get; set; }
    public string Lato { get; set; } = "";
    public string Testo { get; set; } = "";
    public bool Tieni { get; set; }
    public string TestoPc { get; set; } = "";
    public string TestoMemory { get; set; } = "";
    public int Scelta { get; set; }
}
