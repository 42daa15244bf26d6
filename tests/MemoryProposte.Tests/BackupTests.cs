/*
 * Tests of saving the settings and of the main window's backup, restore and reset buttons. Each
 * test works on fresh folders from Ambiente and opens the window with Ambiente.Apri. Confirmations
 * and messages are answered in order through a Dialoghi queue. The assertions check the recorded
 * title and text, together with the files left on disk.
 */
namespace MemoryProposte.Tests;

public class BackupTests
{
    [Fact]
    public void ImpostazioniSopravvivonoASalvataggioECaricamento()
    {
        Ambiente.Nuovo();
        // A fresh data folder with no saved settings loads with an empty main folder.
        Assert.Equal("", Configurazione.Carica().CartellaPrincipale);
        var cfg = new Configurazione { CartellaPrincipale = "/p", MemoryIpPorta = "10.0.0.5:6789", PasswordMemory = "pw", ModalitaRiconoscimento = "cartella" };
        cfg.CartelleEscluse.Add("/p/x");
        cfg.BaseVoci["Alfa"] = new List<string> { "1) uno" };
        cfg.Salva();
        Configurazione letta = Configurazione.Carica();
        Assert.Equal(("/p", "10.0.0.5:6789", "pw", "cartella"), (letta.CartellaPrincipale, letta.MemoryIpPorta, letta.PasswordMemoryfnz(), letta.ModalitaRiconoscimento));
        Assert.Equal(new[] { "/p/x" }, letta.CartelleEscluse);
        // The list saved under Alfa is found under ALFA, so BaseVoci keys are expected to match
        // regardless of case after loading.
        Assert.Equal(new[] { "1) uno" }, letta.BaseVoci["ALFA"]);
    }

    [Fact]
    public void BackupERipristinoRiportanoIlTestoPrecedente()
    {
        string radice = Ambiente.Nuovo();
        string alfa = Ambiente.Progetto(radice, "Alfa", "1) alfa");
        string beta = Ambiente.Progetto(radice, "Beta", "1) beta");
        Ambiente.Config(radice);
        // Three answers are queued: OK to the no-backup message, OK to the backup report, and Si'
        // to the restore question. The restore report finds the queue empty and is closed after
        // being recorded as Visti[3].
        using var dialoghi = new Dialoghi(Dialoghi.Clic("OK"), Dialoghi.Clic("OK"), Dialoghi.Clic("Si'"));
        using FormPrincipale f = Ambiente.Apri();
        Ambiente.Clicca(f, "Ripristina proposte");
        Assert.StartsWith("Ripristina proposte: Nessun backup disponibile.", dialoghi.Visti[0]);
        Ambiente.Clicca(f, "Backup proposte");
        Assert.StartsWith("Backup proposte: 2 file proposte.txt salvati", dialoghi.Visti[1]);

        // Alfa's file is changed and Beta's removed after the backup, so the restore must bring
        // back both texts, counting 2 files.
        SincronizzaProposte.ScriviVoci(alfa, new[] { "1) cambiata" });
        SincronizzaProposte.EliminaFile(beta);
        Ambiente.Clicca(f, "Ripristina proposte");
        Assert.StartsWith("Ripristina proposte: Ripristinare i proposte.txt dal backup del " + BackupProposte.DataUltimoBackupfnz(), dialoghi.Visti[2]);
        Assert.StartsWith("Ripristina proposte: 2 file proposte.txt ripristinati.", dialoghi.Visti[3]);
        Assert.Equal(new[] { "1) alfa" }, SincronizzaProposte.LeggiVoci(alfa));
        Assert.Equal(new[] { "1) beta" }, SincronizzaProposte.LeggiVoci(beta));
        f.Close();
    }

    [Fact]
    public void AzzeraPcFaIlBackupPoiEliminaIFileConVoci()
    {
        string radice = Ambiente.Nuovo();
        string alfa = Ambiente.Progetto(radice, "Alfa", "1) alfa");
        string vuoto = Ambiente.Progetto(radice, "Vuoto");
        // Vuoto's file holds only a newline and so has no items.
        File.WriteAllText(SincronizzaProposte.PercorsoFile(vuoto), "\n");
        Ambiente.Config(radice);
        // Si' answers the reset's confirmation, Visti[0]. The report that follows, Visti[1], finds
        // the queue empty and is closed.
        using var dialoghi = new Dialoghi(Dialoghi.Clic("Si'"));
        using FormPrincipale f = Ambiente.Apri();
        Ambiente.Clicca(f, "Azzera TUTTO sul PC");
        // The report counts only the file with items as deleted, while the safety backup taken
        // first holds both files. That is why Vuoto's file remains and Ripristinafnz later
        // restores 2.
        Assert.StartsWith("Azzera TUTTO sul PC: Cancellati i proposte.txt sul PC: 1 file eliminati", dialoghi.Visti[1]);
        Assert.Contains("Backup di sicurezza: 2 file", dialoghi.Visti[1]);
        Assert.False(File.Exists(SincronizzaProposte.PercorsoFile(alfa)));
        Assert.True(File.Exists(SincronizzaProposte.PercorsoFile(vuoto)));
        // The stored list for Alfa is emptied along with its file.
        Assert.Empty(Configurazione.Carica().BaseVoci["Alfa"]);
        Assert.Equal(2, BackupProposte.Ripristinafnz());
        Assert.Equal(new[] { "1) alfa" }, SincronizzaProposte.LeggiVoci(alfa));
        f.Close();
    }
}
