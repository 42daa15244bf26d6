/*
 * Tests of the project scan and of the main grid. The scan is checked by calling
 * ScansioneProgetti.Esegui directly on a configuration. Item parsing is checked by calling
 * SincronizzaProposte on a single file. The other tests open the main window and read its rows in
 * order through Ambiente.Righe after sorting, searching, excluding and marking a multi-project
 * folder. Project folders are made with Ambiente.Progetto, which writes an item file only when
 * items are given.
 */
namespace MemoryProposte.Tests;

public class GrigliaTests
{
    [Fact]
    public void ScansioneSegueMarcatoriRimandiECartelleIgnorate()
    {
        string radice = Ambiente.Nuovo();
        Ambiente.Progetto(radice, Path.Combine("Clienti", "Alfa"), "1) uno");
        // Interno sits inside the Alfa project and must not become a project of its own. The same
        // holds for the folders below bin and net8.0-windows.
        Ambiente.Progetto(radice, Path.Combine("Clienti", "Alfa", "Interno"), "1) nascosto");
        Ambiente.Progetto(radice, Path.Combine("Vecchio", "bin"), "1) compilato");
        Ambiente.Progetto(radice, Path.Combine("net8.0-windows", "X"), "1) compilato");
        string beta = Ambiente.Progetto(radice, "Beta");
        // The nome in app.json replaces the folder name, giving Nome Beta.
        File.WriteAllText(Path.Combine(beta, "app.json"), "{\"nome\":\"Nome Beta\"}");
        string rimando = Ambiente.Progetto(radice, "Rimando");
        // rimandaa sends the scan to a subfolder, so Rimando itself is not listed and its target
        // appears under its own folder name, vero.
        File.WriteAllText(Path.Combine(rimando, "app.json"), "{\"rimandaa\":\"vero\"}");
        Ambiente.Progetto(radice, Path.Combine("Rimando", "vero"), "1) dal rimando");
        // Redirects back to the folder itself, to the folder above, and round between two folders.
        foreach (var (nome, verso) in new[] { ("Stesso", "."), ("Ciclo", ".."), ("Su", "../Giu"), ("Giu", "../Su") })
            File.WriteAllText(Path.Combine(Ambiente.Progetto(radice, nome), "app.json"), "{\"rimandaa\":\"" + verso + "\"}");
        string escluso = Ambiente.Progetto(radice, "Escluso", "1) no");
        Configurazione cfg = Ambiente.Config(radice);
        // The exclusion is added to the object after saving, and the scan reads that object, so
        // Escluso is skipped without a reload.
        cfg.CartelleEscluse.Add(escluso);

        List<ProgettoLocale> trovati = ScansioneProgetti.Esegui(cfg);
        // Each looping redirect folder is still listed once under its own name and the scan ends.
        // Names are sorted because scan order is not part of the check.
        Assert.Equal(new[] { "Alfa", "Ciclo", "Giu", "Nome Beta", "Stesso", "Su", "vero" }, trovati.Select(p => p.Nome).OrderBy(n => n).ToArray());
        Assert.Equal(Path.Combine(radice, "progetti", "Clienti", "Alfa"), trovati.Single(p => p.Nome == "Alfa").Percorso);

        // In cartella mode the folder name wins over app.json, so Beta appears.
        cfg.ModalitaRiconoscimento = "cartella";
        Assert.Contains("Beta", ScansioneProgetti.Esegui(cfg).Select(p => p.Nome));
        // A main folder that does not exist yields an empty list, with no exception.
        cfg.CartellaPrincipale = Path.Combine(radice, "manca");
        Assert.Empty(ScansioneProgetti.Esegui(cfg));
    }

    [Fact]
    public void LetturaVociDividePerRigheVuoteEMarcatori()
    {
        string cartella = Ambiente.Progetto(Ambiente.Nuovo(), "Alfa");
        // The text has a continuation line, a *) marker, two blank lines and free text.
        File.WriteAllText(SincronizzaProposte.PercorsoFile(cartella), "1) uno\n   seguito\n2) due\n*) nota\n\n\ntesto libero\n");
        // A line starting with a marker such as 1) or *) opens an item. A line without a marker
        // continues the item above, keeping its newline and spaces. Blank lines close an item, so
        // the two blank lines give no empty item.
        Assert.Equal(new[] { "1) uno\n   seguito", "2) due", "*) nota", "testo libero" }, SincronizzaProposte.LeggiVoci(cartella));
        // The file has two numbered items and five non-blank lines, the pair expected here.
        Assert.Equal((2, 5), SincronizzaProposte.ContaPuntiRighefnz(cartella));
        // An item with an empty line inside would read back as two items. The safe write refuses
        // it, returns false and leaves the file with its four items.
        Assert.False(SincronizzaProposte.ScriviVociSicurofnz(cartella, new List<string> { "1) a\n\nb" }));
        Assert.Equal(4, SincronizzaProposte.LeggiVoci(cartella).Count);
    }

    [Fact]
    public void RicercaEOrdinamento()
    {
        string radice = Ambiente.Nuovo();
        Ambiente.Progetto(radice, "Alfa", "1) a");
        // Beta has three items, Gamma two and Alfa one, so the opening order below the fixed row
        // is by item count, highest first.
        Ambiente.Progetto(radice, "Beta", "1) a", "2) b", "3) c");
        Ambiente.Progetto(radice, "Gamma", "1) a", "2) b");
        Ambiente.Config(radice);
        using FormPrincipale f = Ambiente.Apri();
        Assert.Equal(new[] { "Tutti / Generale  (fissa)", "Beta", "Gamma", "Alfa" }, Ambiente.Righe(f));
        ListView vecchia = Ambiente.Tutti(f).OfType<ListView>().First();
        // Clicking the Progetto header builds a new grid rather than re-sorting in place, so the
        // old ListView is disposed. The first click sorts names A to Z, the second Z to A.
        Ambiente.Clicca(f, "Progetto");
        Assert.True(vecchia.IsDisposed);
        Assert.Equal(new[] { "Tutti / Generale  (fissa)", "Alfa", "Beta", "Gamma" }, Ambiente.Righe(f));
        Ambiente.Clicca(f, "Progetto");
        Assert.Equal(new[] { "Tutti / Generale  (fissa)", "Gamma", "Beta", "Alfa" }, Ambiente.Righe(f));

        TextBox cerca = Ambiente.Tutti(f).OfType<TextBox>().Single();
        // The search matches AMM inside Gamma regardless of case and drops the fixed row too. Text
        // of spaces only counts as no search, giving back all four rows.
        cerca.Text = "AMM";
        Assert.Equal(new[] { "Gamma" }, Ambiente.Righe(f));
        cerca.Text = "  ";
        Assert.Equal(4, Ambiente.Righe(f).Count);
        f.Close();
    }

    [Fact]
    public void EscludiDalMenuEDalleSpunte()
    {
        string radice = Ambiente.Nuovo();
        Ambiente.Progetto(radice, "Alfa", "1) a");
        Ambiente.Progetto(radice, "Beta", "1) b");
        Ambiente.Progetto(radice, "Gamma", "1) c");
        Ambiente.Config(radice);
        using var dialoghi = new Dialoghi();
        using FormPrincipale f = Ambiente.Apri();
        // With nothing checked, the button only shows a message.
        Ambiente.Clicca(f, "Escludi selezionati");
        Assert.StartsWith("Escludi selezionati: Spunta prima", dialoghi.Visti.Single());

        ListViewItem alfa = Ambiente.Riga(f, "Alfa");
        alfa.Selected = true;
        // The context menu acts on the selected row, removing Alfa.
        alfa.ListView.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Escludi cartella").PerformClick();
        Assert.DoesNotContain("Alfa", Ambiente.Righe(f));

        // The button excludes the checked row, so two exclusions are now saved.
        Ambiente.Riga(f, "Beta").Checked = true;
        Ambiente.Clicca(f, "Escludi selezionati");
        Assert.Equal(new[] { "Tutti / Generale  (fissa)", "Gamma" }, Ambiente.Righe(f));
        Assert.StartsWith("Escludi selezionati: 1 progetto/i esclusi", dialoghi.Visti[1]);
        Assert.Equal(2, Configurazione.Carica().CartelleEscluse.Count);

        // Each block keeps its own selection: the menu acts on the block it was opened on.
        for (int n = 0; n < 12; n++) Ambiente.Progetto(radice, "Z" + n, "1) z");
        // Twelve more projects and a rescan split the grid into more than one ListView, with Z9
        // and Gamma in different ones, each with its own selected row.
        Ambiente.Clicca(f, "Aggiorna elenco");
        ListViewItem primo = Ambiente.Riga(f, "Z9"), gamma = Ambiente.Riga(f, "Gamma");
        Assert.NotSame(primo.ListView, gamma.ListView);
        primo.Selected = true;
        gamma.Selected = true;
        // The right-click: WM_CONTEXTMENU opens the list's menu on that list.
        typeof(Control).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(gamma.ListView, new object[] { Message.Create(gamma.ListView.Handle, 0x7B, IntPtr.Zero, IntPtr.Zero) });
        // Only Gamma goes, although Z9 is selected too, because the menu was opened on Gamma's
        // list.
        gamma.ListView.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Escludi cartella").PerformClick();
        Assert.DoesNotContain("Gamma", Ambiente.Righe(f));
        Assert.Contains("Z9", Ambiente.Righe(f));
        f.Close();
    }

    [Fact]
    public void MultiProgettoAggiungeLeSottocartelleConAppJson()
    {
        string radice = Ambiente.Nuovo();
        string suite = Ambiente.Progetto(radice, "Suite", "1) a");
        // Modulo, which has an app.json, sits inside the Suite project and is hidden until Suite
        // is marked as multi-project.
        File.WriteAllText(Path.Combine(Ambiente.Progetto(radice, Path.Combine("Suite", "Modulo")), "app.json"), "{\"nome\":\"Modulo\"}");
        Ambiente.Config(radice);
        using FormPrincipale f = Ambiente.Apri();
        Assert.DoesNotContain("Modulo", Ambiente.Righe(f));
        ListViewItem riga = Ambiente.Riga(f, "Suite");
        riga.Selected = true;
        // Marking adds the [multi] suffix to Suite's row, lists Modulo and saves Suite's path in
        // CartelleMultiprogetto.
        riga.ListView.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Segna multi-progetto").PerformClick();
        Assert.Contains("Suite  [multi]", Ambiente.Righe(f));
        Assert.Contains("Modulo", Ambiente.Righe(f));
        Assert.Equal(new[] { suite }, Configurazione.Carica().CartelleMultiprogetto);
        f.Close();
    }
}
