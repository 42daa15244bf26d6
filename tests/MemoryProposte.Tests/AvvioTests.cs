/*
 * Start-up tests of the main program, each run in a fresh environment from Ambiente: a
 * configuration saved by Ambiente.Config, a main window opened by Ambiente.Apri, and a Dialoghi
 * queue. Ambiente.Apri returns only once the status label reads connected or offline. The Dialoghi
 * queue answers each other window as it opens and records its title and label texts. The tests
 * cover the exit of a second instance, the first grid, first-run setup, the settings dialog and
 * its cancel, the interrupted-sync warning, and the help and exit buttons. Assertions read what
 * Dialoghi recorded and what Configurazione.Carica reads back from disk.
 */
using System.Reflection;

namespace MemoryProposte.Tests;

public class AvvioTests
{
    [Fact]
    public void SecondoAvvioEsceSubito()
    {
        // The test thread owns this named mutex from creation, so Main runs on a second thread
        // while it is held; the test passes only if that Main call returns within five seconds.
        using var primo = new Mutex(true, @"Global\MemoryProposte");
        // Program and its Main are not public, so they are reached by reflection; Invoke with null
        // arguments calls Main as a parameterless static method.
        MethodInfo main = typeof(FormPrincipale).Assembly.GetType("MemoryProposte.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var secondo = new Thread(() => main.Invoke(null, null));
        secondo.Start();
        // Join returns false if the thread is still running after five seconds, so a Main that
        // keeps going fails the test instead of blocking it.
        Assert.True(secondo.Join(5000));
    }

    [Fact]
    public void FinestraPrincipaleMostraIProgettiDellaCartella()
    {
        string radice = Ambiente.Nuovo();
        // Alfa gets two numbered items. Gruppo has no item file, only an app.json whose nome is
        // expected to replace the folder name in the grid, hence Beta among the rows.
        Ambiente.Progetto(radice, "Alfa", "1) uno", "2) due");
        File.WriteAllText(Path.Combine(Ambiente.Progetto(radice, "Gruppo"), "app.json"), "{\"nome\":\"Beta\"}");
        Ambiente.Config(radice);
        using FormPrincipale f = Ambiente.Apri();
        // The fixed row comes first. The counter checked below counts only the two projects, not
        // the fixed row.
        Assert.Equal(new[] { "Tutti / Generale  (fissa)", "Alfa", "Beta" }, Ambiente.Righe(f));
        Assert.Equal("2 / 2", Ambiente.Riga(f, "Alfa").SubItems[2].Text);
        Assert.Equal("Progetti: 2", Ambiente.Trova<Label>(f, "Progetti:").Text);
        Assert.Contains("v1.000", Ambiente.Trova<Label>(f, "Analyst").Text);
        // Each of the two controls must end inside its parent's client width, so neither is pushed
        // past the right edge.
        Assert.All(new Control[] { Ambiente.Trova<Button>(f, "?"), Ambiente.Trova<Label>(f, "Progetti:") },
            c => Assert.InRange(c.Right, 0, c.Parent.ClientSize.Width));
        f.Close();
    }

    [Fact]
    public void PrimoAvvioChiedeLaCartellaPoiScansiona()
    {
        string radice = Ambiente.Nuovo();
        // No configuration is saved before opening, so the fresh data folder makes the window run
        // its first setup.
        Ambiente.Progetto(radice, "Alfa", "1) uno");
        // The first queued action answers the first-run message with OK. The second fills the
        // first text box of the settings window with the projects folder and confirms, after which
        // the scan must list Alfa.
        using var dialoghi = new Dialoghi(
            Dialoghi.Clic("OK"),
            f => { Ambiente.Tutti(f).OfType<TextBox>().First().Text = Path.Combine(radice, "progetti"); Ambiente.Clicca(f, "OK"); });
        using FormPrincipale f = Ambiente.Apri();
        Assert.StartsWith("Prima configurazione: ", dialoghi.Visti[0]);
        Assert.StartsWith("Impostazioni: ", dialoghi.Visti[1]);
        Assert.Contains("Alfa", Ambiente.Righe(f));
        // The folder chosen in the dialog must be persisted, so it is read back from disk rather
        // than from the window.
        Assert.Equal(Path.Combine(radice, "progetti"), Configurazione.Carica().CartellaPrincipale);
        f.Close();
    }

    [Fact]
    public void ImpostazioniRifiutanoCartellaInesistenteEAnnullaNonCambiaNulla()
    {
        string radice = Ambiente.Nuovo();
        Configurazione cfg = Ambiente.Config(radice);
        // Two excluded folders are added in memory only, to be shown in the dialog's list.
        cfg.CartelleEscluse.AddRange(new[] { "/a", "/b" });
        using (var imp = new FormImpostazioni(cfg))
        {
            imp.Show();
            // Dialoghi is built after imp.Show, so the settings window is already in its set of
            // seen forms and only the error message that follows is answered.
            using var dialoghi = new Dialoghi(Dialoghi.Clic("OK"));
            Ambiente.Tutti(imp).OfType<TextBox>().First().Text = Path.Combine(radice, "manca");
            Ambiente.Clicca(imp, "OK");
            // Visti is read right after the click, so the message must already have been shown and
            // answered with OK by then; the window stays open for a second try.
            Assert.StartsWith("Impostazioni: La cartella principale non esiste", dialoghi.Visti.Single());
            Assert.True(imp.Visible);
            Ambiente.Tutti(imp).OfType<TextBox>().First().Text = radice;
            ListBox escluse = Ambiente.Tutti(imp).OfType<ListBox>().Single();
            // Selecting the first entry and raising the protected OnDoubleClick through reflection
            // is expected to remove /a, which is why only /b is saved.
            escluse.SelectedIndex = 0;
            typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(escluse, new object[] { EventArgs.Empty });
            Ambiente.Clicca(imp, "OK");
            Assert.Equal(DialogResult.OK, imp.DialogResult);
        }
        Configurazione salvata = Configurazione.Carica();
        Assert.Equal(radice, salvata.CartellaPrincipale);
        Assert.Equal(new[] { "/b" }, salvata.CartelleEscluse);

        // A second window works on the saved object. Changing the folder and pressing Annulla must
        // leave both that object and the saved file on the folder set above.
        using (var imp = new FormImpostazioni(salvata))
        {
            imp.Show();
            Ambiente.Tutti(imp).OfType<TextBox>().First().Text = Path.Combine(radice, "progetti");
            Ambiente.Clicca(imp, "Annulla");
        }
        Assert.Equal(radice, salvata.CartellaPrincipale);
        Assert.Equal(radice, Configurazione.Carica().CartellaPrincipale);
    }

    [Fact]
    public void SyncInterrottaSegnalataUnaVolta()
    {
        string radice = Ambiente.Nuovo();
        Ambiente.Config(radice);
        // Marking a sync start without its end leaves an interrupted sync behind, whose date the
        // warning must quote.
        BackupProposte.MarcaSyncInizioFnz();
        string data = BackupProposte.DataSyncInterrottaFnz();
        Assert.NotEqual("", data);
        // A Dialoghi with no actions closes every window it sees, and Single checks that the
        // warning appears exactly once on the first start.
        using (var dialoghi = new Dialoghi())
        using (FormPrincipale f = Ambiente.Apri())
        {
            Assert.Contains("Sincronizzazione interrotta: L'ultima sincronizzazione si e' interrotta il " + data, dialoghi.Visti.Single());
            f.Close();
        }
        // The second start must show nothing, so the interrupted sync is reported only once.
        using (var dialoghi = new Dialoghi())
        using (FormPrincipale f = Ambiente.Apri())
        {
            Assert.Empty(dialoghi.Visti);
            f.Close();
        }
    }

    [Fact]
    public void AiutoEdEsci()
    {
        Ambiente.Config(Ambiente.Nuovo());
        int altezza = 0, necessaria = -1;
        // The help window's one label is measured when the window is answered. MeasureText, with
        // the width fixed at the label's, height 0 and WordBreak, gives the height the wrapped
        // text needs.
        using var dialoghi = new Dialoghi(d =>
        {
            Label corpo = Ambiente.Tutti(d).OfType<Label>().Single();
            altezza = corpo.Height;
            necessaria = TextRenderer.MeasureText(corpo.Text, corpo.Font, new Size(corpo.Width, 0), TextFormatFlags.WordBreak).Height;
            d.Close();
        });
        using FormPrincipale f = Ambiente.Apri();
        Ambiente.Clicca(f, "?");
        // The timer records the window before its action runs through BeginInvoke. The wait
        // therefore also checks necessaria, which stays -1 until the measurement is done.
        Ambiente.Attendi(() => dialoghi.Visti.Count == 1 && necessaria >= 0);
        Assert.StartsWith("Aiuto: Companion", dialoghi.Visti[0]);
        // A label shorter than its wrapped text would cut off part of the help.
        Assert.True(altezza >= necessaria, $"corpo alto {altezza}, il testo ne chiede {necessaria}");
        // Esci must hide the main window; only Visible is checked.
        Ambiente.Clicca(f, "Esci");
        Assert.False(f.Visible);
    }
}
