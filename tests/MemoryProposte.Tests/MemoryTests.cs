using System.Net.Http;

namespace MemoryProposte.Tests;

public class MemoryTests
{
    [Fact]
    public void ClientScriveELeggeIlRecord()
    {
        string radice = Ambiente.Nuovo();
        using var memory = Ambiente.Memory(radice, "{\"timestamp\":\"\",\"progetti\":[]}");
        using var client = new ClientMemory("127.0.0.1:" + Ambiente.PortaMemory, Ambiente.Password);
        Assert.True(client.ConnessofnzAsync().Result);
        Assert.True(client.AggiungiProgettofnzAsync("Alfa").Result);
        Assert.True(client.SostituisciVocifnzAsync("alfa", new List<string> { "1) uno", "3) tre" }).Result);
        Assert.True(client.AggiungiVocefnzAsync("Alfa", "2) due", 1).Result);
        Assert.True(client.FineSyncfnzAsync("2026-12-13T10:00:00").Result);
        Assert.False(client.SostituisciVocifnzAsync("Manca", new List<string>()).Result);

        RecordAppunti record = client.LeggiRecordfnzAsync().Result!;
        Assert.Equal("2026-12-13T10:00:00", record.Timestamp);
        Assert.Equal(new[] { "1) uno", "2) due", "3) tre" }, record.Progetti.Single(p => p.Nome == "Alfa").Voci);
        Assert.True(client.RimuoviProgettofnzAsync("Alfa").Result);
        Assert.Empty(Ambiente.LeggiMemory(radice).Progetti);
    }

    [Fact]
    public void PasswordErrataOIndirizzoMortoDannoFalsoSenzaEccezioni()
    {
        string radice = Ambiente.Nuovo();
        using var memory = Ambiente.Memory(radice, "{\"progetti\":[{\"nome\":\"Alfa\",\"voci\":[]}]}");
        using var sbagliata = new ClientMemory("127.0.0.1:" + Ambiente.PortaMemory, "altra");
        Assert.False(sbagliata.ConnessofnzAsync().Result);
        Assert.Null(sbagliata.LeggiRecordfnzAsync().Result);
        Assert.False(sbagliata.RimuoviProgettofnzAsync("Alfa").Result);
        using var morto = new ClientMemory("127.0.0.1:1", Ambiente.Password);
        Assert.False(morto.ConnessofnzAsync().Result);
        using var malformato = new ClientMemory("non un indirizzo:xx", Ambiente.Password);
        Assert.Null(malformato.LeggiRecordfnzAsync().Result);
    }

    [Fact]
    public void DiscoveryTrovaMemorySoloSeRisponde()
    {
        string radice = Ambiente.Nuovo();
        using (Ambiente.Memory(radice, "{}"))
        {
            Assert.Equal("127.0.0.1:" + Ambiente.PortaMemory, Discovery.TrovaMemoryAsync(2).Result);
        }
        var cronometro = System.Diagnostics.Stopwatch.StartNew();
        Assert.Null(Discovery.TrovaMemoryAsync(1).Result);
        Assert.InRange(cronometro.ElapsedMilliseconds, 900, 3000);
    }

    [Fact]
    public void ResponderRispondeColNomeDelProgramma()
    {
        // The responder on port 6795 must answer a plain GET with the program's name and version
        // in JSON.
        using var discovery = new Discovery(6795);
        discovery.AvviaResponder();
        using var http = new HttpClient();
        string risposta = http.GetStringAsync("http://127.0.0.1:6795/").Result;
        Assert.Contains("\"nome\":\"MemoryProposte\"", risposta);
        Assert.Contains("\"versione\":\"1.000\"", risposta);
    }

    [Fact]
    public void CercaMemoryAccendeIlSemaforoOAvvisa()
    {
        string radice = Ambiente.Nuovo();
        Ambiente.Config(radice);
        using var dialoghi = new Dialoghi();
        using FormPrincipale f = Ambiente.Apri();
        // Ambiente.Config saved no Memory address and the start-up search finds nothing, so the
        // window starts offline and Sincronizza only shows a warning.
        Assert.Equal("Non connesso (modalita' offline)", Ambiente.Stato(f));
        Ambiente.Clicca(f, "Sincronizza");
        Assert.StartsWith("Non connesso: Nessuna connessione a Memory", dialoghi.Visti.Single());
        Ambiente.Clicca(f, "Cerca Memory");
        // The search runs in the background, so the test waits for its failure message before
        // going on.
        Ambiente.Attendi(() => dialoghi.Visti.Count == 2);
        Assert.StartsWith("Memory non trovato: ", dialoghi.Visti[1]);

        using (Ambiente.Memory(radice, "{}"))
        {
            Ambiente.Clicca(f, "Cerca Memory");
            Ambiente.Attendi(() => Ambiente.Stato(f).StartsWith("Connesso"));
        }
        Assert.Equal("Connesso a Memory (127.0.0.1:" + Ambiente.PortaMemory + ")", Ambiente.Stato(f));
        Assert.Equal("127.0.0.1:" + Ambiente.PortaMemory, Configurazione.Carica().MemoryIpPorta);
        f.Close();
    }
}
