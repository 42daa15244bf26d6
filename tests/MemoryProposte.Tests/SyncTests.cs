/*
 * Tests for syncing numbered entries between project files on the PC and a Memory record. Each
 * case is a three-way comparison of PC entries, Memory entries and a saved base, checked for which
 * entries are added, removed, kept or in conflict, and for how the final lists are built. Calcola
 * builds one local project "Alfa" and a base keyed "ALFA" in a case-insensitive dictionary, while
 * the Memory project is named "alfa", so name matching ignoring case is exercised in each case it
 * drives. The last tests drive the preview dialog and the main form end to end, with Dialoghi
 * handlers consumed in order and the dialog texts collected in Visti.
 */
namespace MemoryProposte.Tests;

public class SyncTests
{
    /// <summary>
    /// Both spellings of the fixed container's name, compared ignoring case, passed as the
    /// fixed-name set to each Calcolafnz call here.
    /// </summary>
    private static readonly HashSet<string> Fissi = new(new[] { "Tutti / Generale", "Tutti/Generale" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a record whose projects keep the order of the pairs given, each entry array turned
    /// into its own list.
    /// </summary>
    private static RecordAppunti Record(params (string nome, string[] voci)[] progetti) => new()
    {
        Progetti = progetti.Select(p => new ProgettoAppunti { Nome = p.nome, Voci = p.voci.ToList() }).ToList()
    };

    private static (DiffSync diff, List<ProgettoLocale> progetti, string radice) Calcola(
        string[] pc, string[] memory, string[] base_, params (string nome, string[] voci)[] altri)
    {
        string radice = Ambiente.Nuovo();
        var progetti = new List<ProgettoLocale> { new() { Nome = "Alfa", Percorso = Ambiente.Progetto(radice, "Alfa", pc) } };
        var baseVoci = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase) { ["ALFA"] = base_.ToList() };
        // The Memory counterpart of Alfa comes first and any extra projects follow it in the order
        // given.
        RecordAppunti record = Record(new[] { ("alfa", memory) }.Concat(altri).ToArray());
        // The last argument is the projects folder under the root; the third test shows that a
        // missing folder or an empty path suppresses memory-only projects.
        return (DiffSync.Calcolafnz(progetti, record, baseVoci, Fissi, Path.Combine(radice, "progetti")), progetti, radice);
    }

    [Fact]
    public void AggiunteERimozioniSuOgniLato()
    {
        // The base decides direction: "4)" is in base and PC but not Memory, so it was deleted on
        // Memory and becomes RimuoviDaPc; "5)" is the mirror case; "1) uno" is everywhere and
        // yields no diff, hence four entries.
        var (diff, progetti, _) = Calcola(
            pc: new[] { "1) uno", "2) dal pc", "4) tolta su memory" },
            memory: new[] { "1) uno", "3) da memory", "5) tolta sul pc" },
            base_: new[] { "1) uno", "4) tolta su memory", "5) tolta sul pc" });
        DiffProgetto dp = diff.Progetti.Single();
        Assert.False(dp.NuovoInMemory);
        Assert.Equal(4, dp.Voci.Count);
        VoceDiff dalPc = dp.Voci.Single(v => v.Testo == "2) dal pc");
        Assert.True(dalPc.Lato == "pc" && dalPc.Azione == AzioneVoce.AggiungiAMemory && dalPc.Tieni);
        VoceDiff daMemory = dp.Voci.Single(v => v.Testo == "3) da memory");
        Assert.True(daMemory.Lato == "memory" && daMemory.Azione == AzioneVoce.AggiungiAPc && daMemory.Tieni);
        VoceDiff toltaMemory = dp.Voci.Single(v => v.Testo == "4) tolta su memory");
        Assert.True(toltaMemory.Lato == "pc" && toltaMemory.Azione == AzioneVoce.RimuoviDaPc && !toltaMemory.Tieni);
        VoceDiff toltaPc = dp.Voci.Single(v => v.Testo == "5) tolta sul pc");
        Assert.True(toltaPc.Lato == "memory" && toltaPc.Azione == AzioneVoce.RimuoviDaMemory && !toltaPc.Tieni);

        var locali = SincronizzaProposte.LeggiVoci(progetti[0].Percorso);
        // With the defaults, kept additions are applied and non-kept removals dropped from the
        // current local list.
        Assert.Equal(new[] { "1) uno", "2) dal pc", "3) da memory" }, DiffSync.VociFinalifnz(dp, locali));
        toltaPc.Tieni = true;
        dalPc.Tieni = false;
        locali.Add("9) scritta durante l'anteprima");
        // Local order is kept, including an entry added after the diff was computed, with kept
        // Memory-side entries following; unticking "2) dal pc" drops it and ticking "5)" keeps it.
        Assert.Equal(new[] { "1) uno", "9) scritta durante l'anteprima", "3) da memory", "5) tolta sul pc" }, DiffSync.VociFinalifnz(dp, locali));
    }

    [Fact]
    public void PuntoCambiatoSuEntrambiELUnConflitto()
    {
        // Both sides changed "2)" from the base "2) due", which is reported as one conflict rather
        // than separate additions and removals.
        var (diff, progetti, _) = Calcola(
            pc: new[] { "1) uno", "2) due dal pc" },
            memory: new[] { "1) uno", "2) due da memory" },
            base_: new[] { "1) uno", "2) due" });
        DiffProgetto dp = diff.Progetti.Single();
        VoceDiff conflitto = dp.Voci.Single();
        Assert.Equal(AzioneVoce.Conflitto, conflitto.Azione);
        // Scelta 0 means undecided, and that conflict counts in DubbiAperti.
        Assert.Equal(("2) due dal pc", "2) due da memory", 0), (conflitto.TestoPc, conflitto.TestoMemory, conflitto.Scelta));
        Assert.Equal(1, diff.DubbiAperti);

        var locali = SincronizzaProposte.LeggiVoci(progetti[0].Percorso);
        // Scelta 1 takes the PC text and 2 the Memory text; once a choice is set the open doubts
        // drop to zero.
        conflitto.Scelta = 1;
        Assert.Equal(new[] { "1) uno", "2) due dal pc" }, DiffSync.VociFinalifnz(dp, locali));
        conflitto.Scelta = 2;
        Assert.Equal(new[] { "1) uno", "2) due da memory" }, DiffSync.VociFinalifnz(dp, locali));
        Assert.Equal(0, diff.DubbiAperti);
        // A skipped project no longer counts among the projects with changes.
        dp.Salta = true;
        Assert.Equal(0, diff.ProgettiConCambiamenti);
    }

    [Fact]
    public void ProgettiNuoviSoloSuMemoryEContenitoreFisso()
    {
        // Alfa is empty on Memory but "1) uno" is in the base, so it was deleted there; "Sparito"
        // exists only in the record.
        var (diff, progetti, radice) = Calcola(
            pc: new[] { "1) uno" }, memory: new string[0], base_: new[] { "1) uno" },
            ("Tutti / Generale", new[] { "1) per tutti" }), ("Sparito", new[] { "1) x" }));
        // The fixed container is listed first even though the record holds it second, and its
        // entries come in VociSpeciali with type "tutti".
        Assert.Equal(new[] { "Tutti / Generale", "alfa", "Sparito" }, diff.Progetti.Select(p => p.Nome));
        Assert.Equal("tutti", diff.Progetti[0].TipoSpeciale);
        Assert.Equal(new[] { "1) per tutti" }, diff.Progetti[0].VociSpeciali);
        Assert.Equal(AzioneVoce.RimuoviDaPc, diff.Progetti[1].Voci.Single().Azione);
        Assert.True(diff.Progetti[2].SoloInMemory);

        // Memory without the project: new there, and the base does not turn its entries into deletions.
        var baseVoci = new Dictionary<string, List<string>> { ["Alfa"] = new() { "1) uno" } };
        // Single expects the empty fixed container, spelled without spaces, to produce no project
        // at all.
        DiffProgetto nuovo = DiffSync.Calcolafnz(progetti, Record(("Tutti/Generale", new string[0])), baseVoci, Fissi, radice).Progetti.Single();
        Assert.True(nuovo.NuovoInMemory);
        Assert.Equal(AzioneVoce.AggiungiAMemory, nuovo.Voci.Single().Azione);
        Assert.True(nuovo.Voci.Single().Tieni);

        RecordAppunti soloMemory = Record(("Sparito", new[] { "1) x" }));
        // Without an existing projects folder nothing is reported as memory-only, and with an
        // empty path there are no changes.
        Assert.DoesNotContain(DiffSync.Calcolafnz(new(), soloMemory, new(), Fissi, Path.Combine(radice, "manca")).Progetti, p => p.SoloInMemory);
        Assert.False(DiffSync.Calcolafnz(new(), soloMemory, new(), Fissi, "").HaCambiamenti);
    }

    [Fact]
    public void NumeriDelContenitoreFisso()
    {
        // MaxNumerofnz ignores entries without a number such as "*)" and returns 0 when none has
        // one; ContieneVocefnz compares text without the number, so "4) dieci" matches "10)
        // dieci".
        var voci = new List<string> { "2) due", "*) nota", "10) dieci" };
        Assert.Equal(10, DiffSync.MaxNumerofnz(voci));
        Assert.Equal(0, DiffSync.MaxNumerofnz(new List<string> { "*) nota" }));
        Assert.Equal("dieci", DiffSync.TestoSenzaNumerofnz(" 7 ) dieci"));
        Assert.True(DiffSync.ContieneVocefnz(voci, "4) dieci"));
        Assert.False(DiffSync.ContieneVocefnz(voci, "4) undici"));
    }

    [Fact]
    public void AnteprimaBloccaLaConfermaFinoAllaScelta()
    {
        // One conflicting entry: confirming stays disabled until it is resolved, and clicking
        // "Tieni PC:" disposes that button and sets Scelta to 1.
        var (diff, _, _) = Calcola(new[] { "1) a pc" }, new[] { "1) a mem" }, new[] { "1) a" });
        using var anteprima = new AnteprimaSync(diff);
        anteprima.Show();
        Button conferma = Ambiente.Trova<Button>(anteprima, "Conferma e sincronizza");
        Assert.False(conferma.Enabled);
        Button tieniPc = Ambiente.Trova<Button>(anteprima, "Tieni PC:");
        tieniPc.PerformClick();
        Assert.True(tieniPc.IsDisposed);
        Assert.True(conferma.Enabled);
        Assert.Equal(1, diff.Progetti[0].Voci[0].Scelta);
    }

    [Fact]
    public void SincronizzaAllineaPcEMemory()
    {
        string radice = Ambiente.Nuovo();
        // Against the base, the PC dropped "2)", changed "3)" and added "4)"; Memory changed "3)"
        // differently and added "5)".
        string alfa = Ambiente.Progetto(radice, "Alfa", "1) uno", "3) tre cambiato sul PC", "4) nuova dal PC");
        string beta = Ambiente.Progetto(radice, "Beta", "1) beta");
        Configurazione cfg = Ambiente.Config(radice, conMemory: true);
        cfg.BaseVoci["Alfa"] = new List<string> { "1) uno", "2) due", "3) tre" };
        cfg.Salva();
        using var memory = Ambiente.Memory(radice, "{\"progetti\":[" +
            "{\"nome\":\"Tutti / Generale\",\"voci\":[\"1) per tutti\"]}," +
            "{\"nome\":\"Alfa\",\"voci\":[\"1) uno\",\"2) due\",\"3) tre cambiato su Memory\",\"5) nuova da Memory\"]}]}");
        // First sync: keep the Memory side of the conflict, confirm, then close the report; second
        // sync: confirm again.
        using var dialoghi = new Dialoghi(Dialoghi.Clic("Tieni Memory:", "Conferma e sincronizza"), x => x.Close(), Dialoghi.Clic("Conferma e sincronizza"));
        using FormPrincipale f = Ambiente.Apri();
        Ambiente.Clicca(f, "Sincronizza");
        Ambiente.Attendi(() => dialoghi.Visti.Count == 2);
        // Three projects: the fixed container, Alfa, and Beta, which is missing from Memory; the
        // one doubt is the double change of "3)".
        Assert.Contains("Progetti da sincronizzare: 3   |   Dubbi da risolvere: 1", dialoghi.Visti[0]);
        Assert.StartsWith("Sincronizzazione: Sincronizzazione completata.", dialoghi.Visti[1]);

        RecordAppunti record = Ambiente.LeggiMemory(radice);
        // After the sync the fixed container is gone from Memory, and its entry has been written
        // into each project under a new number.
        Assert.Equal(new[] { "Alfa", "Beta" }, record.Progetti.Select(p => p.Nome).OrderBy(n => n));
        List<string> finaliAlfa = SincronizzaProposte.LeggiVoci(alfa);
        Assert.Equal(finaliAlfa, record.Progetti.Single(p => p.Nome == "Alfa").Voci);
        Assert.Equal(new[] { "1) uno", "3) tre cambiato su Memory", "4) nuova dal PC", "5) nuova da Memory", "5) per tutti" }, finaliAlfa.OrderBy(v => v));
        Assert.Equal(new[] { "1) beta", "2) per tutti" }, SincronizzaProposte.LeggiVoci(beta));
        Assert.Equal(new[] { "1) beta", "2) per tutti" }, record.Progetti.Single(p => p.Nome == "Beta").Voci);
        Assert.NotEqual("", record.Timestamp);
        // The base is replaced with Alfa's final entries and found under the lowercase key; no
        // interrupted sync date remains.
        Assert.Equal(finaliAlfa, Configurazione.Carica().BaseVoci["alfa"]);
        Assert.Equal("", BackupProposte.DataSyncInterrottaFnz());

        // An entry of two paragraphs can't be written as one entry, so no file takes it and the container keeps it.
        record.Progetti.Add(new ProgettoAppunti { Nome = "Tutti / Generale", Voci = { "1) primo\n\nsecondo" } });
        File.WriteAllText(Path.Combine(radice, "memory.json"), System.Text.Json.JsonSerializer.Serialize(record));
        Ambiente.Clicca(f, "Sincronizza");
        Ambiente.Attendi(() => dialoghi.Visti.Count == 4);
        // Two writes are expected to fail with the originals restored, so Memory keeps the
        // two-paragraph entry and Beta's file is unchanged.
        Assert.EndsWith("Scritture non riuscite (originale ripristinato): 2", dialoghi.Visti[3]);
        Assert.Equal(new[] { "1) primo\n\nsecondo" }, Ambiente.LeggiMemory(radice).Progetti.Single(p => p.Nome == "Tutti / Generale").Voci);
        Assert.Equal(new[] { "1) beta", "2) per tutti" }, SincronizzaProposte.LeggiVoci(beta));
        f.Close();
    }

    [Fact]
    public void AzzeraMemorySvuotaTieneIlFissoERimuoveIProgettiSpariti()
    {
        string radice = Ambiente.Nuovo();
        Ambiente.Progetto(radice, "Alfa", "1) resta sul pc");
        Ambiente.Config(radice, conMemory: true);
        using var memory = Ambiente.Memory(radice, "{\"progetti\":[" +
            "{\"nome\":\"Tutti / Generale\",\"voci\":[\"1) x\"]},{\"nome\":\"Alfa\",\"voci\":[\"1) a\"]},{\"nome\":\"Vecchio\",\"voci\":[\"1) v\"]}]}");
        // Two confirmations are answered "Si'"; the third dialog is the report.
        using var dialoghi = new Dialoghi(Dialoghi.Clic("Si'"), Dialoghi.Clic("Si'"));
        using FormPrincipale f = Ambiente.Apri();
        Ambiente.Clicca(f, "Azzera TUTTO su Memory");
        Ambiente.Attendi(() => dialoghi.Visti.Count == 3);
        // The fixed container and Alfa are emptied, while "Vecchio", no longer a PC project, is
        // removed; the PC file keeps its entry.
        Assert.StartsWith("Azzera TUTTO su Memory: Memory azzerato.\nProgetti svuotati: 2\nProgetti rimossi (non piu' sul PC): 1", dialoghi.Visti[2]);
        RecordAppunti record = Ambiente.LeggiMemory(radice);
        Assert.Equal(new[] { "Tutti / Generale", "Alfa" }, record.Progetti.Select(p => p.Nome));
        Assert.All(record.Progetti, p => Assert.Empty(p.Voci));
        Assert.Equal(new[] { "1) resta sul pc" }, SincronizzaProposte.LeggiVoci(Path.Combine(radice, "progetti", "Alfa")));
        f.Close();
    }
}
