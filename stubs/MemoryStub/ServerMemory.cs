// Stand-in for Memory, the other program that MemoryProposte syncs with; Memory is not part of this
// project. It serves the record over HTTP as ClientMemory asks for it, keeps it in a JSON file that
// is read on every request and written after every change (editing the file stands for editing in
// Memory), refuses a wrong password, and answers the UDP discovery probe with its HTTP port.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MemoryStub;

public sealed class ServerMemory : IDisposable
{
    /// <summary>
    /// The UDP port and the probe and answer texts that MemoryProposte's Discovery uses.
    /// </summary>
    public const int PortaDiscovery = 6789;
    private const string Sonda = "MEMORYPROPOSTE_CERCA_MEMORY";

    private readonly int porta;
    private readonly string password;
    private readonly string fileRecord;
    private readonly HttpListener http = new();
    private readonly UdpClient udp;
    private readonly object blocco = new();

    public ServerMemory(int porta, string password, string fileRecord)
    {
        this.porta = porta;
        this.password = password;
        this.fileRecord = fileRecord;
        http.Prefixes.Add("http://*:" + porta + "/");
        udp = new UdpClient(new IPEndPoint(IPAddress.Any, PortaDiscovery)) { EnableBroadcast = true };
    }

    public void Avvia()
    {
        http.Start();
        _ = Task.Run(ServiHttpfnzAsync);
        _ = Task.Run(RispondiSondefnzAsync);
    }

    private async Task RispondiSondefnzAsync()
    {
        byte[] risposta = Encoding.UTF8.GetBytes("MEMORY:" + porta);
        while (true)
        {
            try
            {
                UdpReceiveResult ricevuto = await udp.ReceiveAsync();
                if (Encoding.UTF8.GetString(ricevuto.Buffer).Trim() == Sonda)
                {
                    await udp.SendAsync(risposta, risposta.Length, ricevuto.RemoteEndPoint);
                }
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
            }
        }
    }

    private async Task ServiHttpfnzAsync()
    {
        while (http.IsListening)
        {
            HttpListenerContext contesto;
            try
            {
                contesto = await http.GetContextAsync();
            }
            catch
            {
                return;
            }

            int stato;
            string corpo = "";
            try
            {
                lock (blocco)
                {
                    (stato, corpo) = Eseguifnz(contesto.Request);
                }
            }
            catch (Exception ex)
            {
                (stato, corpo) = (400, ex.Message);
            }

            try
            {
                byte[] dati = Encoding.UTF8.GetBytes(corpo);
                contesto.Response.StatusCode = stato;
                contesto.Response.ContentType = "application/json; charset=utf-8";
                contesto.Response.ContentLength64 = dati.Length;
                contesto.Response.OutputStream.Write(dati, 0, dati.Length);
                contesto.Response.Close();
            }
            catch
            {
            }
        }
    }

    private (int stato, string corpo) Eseguifnz(HttpListenerRequest richiesta)
    {
        if (richiesta.Headers["X-Password"] != password)
        {
            return (401, "password errata");
        }

        string operazione = richiesta.Url!.AbsolutePath.TrimEnd('/');
        if (operazione == "/api/stato") return (200, "{\"nome\":\"Memory\"}");

        JsonObject record = Leggifnz();
        if (operazione == "/api/record") return (200, record.ToJsonString());

        JsonObject dati;
        using (StreamReader lettore = new(richiesta.InputStream, Encoding.UTF8))
        {
            dati = JsonNode.Parse(lettore.ReadToEnd())!.AsObject();
        }

        JsonArray progetti = record["progetti"]!.AsArray();
        string nome = (string?)dati["nome"] ?? "";
        JsonObject? progetto = progetti.OfType<JsonObject>()
            .FirstOrDefault(p => string.Equals((string?)p["nome"], nome, StringComparison.OrdinalIgnoreCase));
        switch (operazione)
        {
            case "/api/progetto/aggiungi":
                if (progetto != null) return (409, "progetto gia' presente");
                progetti.Add(new JsonObject { ["nome"] = nome, ["voci"] = new JsonArray() });
                break;
            case "/api/progetto/rimuovi":
                if (progetto == null) return (404, "progetto non trovato");
                progetti.Remove(progetto);
                break;
            case "/api/voci/sostituisci":
                if (progetto == null) return (404, "progetto non trovato");
                progetto["voci"] = dati["voci"]!.DeepClone();
                break;
            case "/api/voci/aggiungi":
                if (progetto == null) return (404, "progetto non trovato");
                JsonArray voci = progetto["voci"]!.AsArray();
                int indice = Math.Max(0, Math.Min((int)dati["indice"]!, voci.Count));
                voci.Insert(indice, (string?)dati["voce"]);
                break;
            case "/api/finesync":
                record["timestamp"] = (string?)dati["timestamp"];
                break;
            default:
                return (404, "operazione sconosciuta");
        }

        File.WriteAllText(fileRecord, record.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return (200, "{}");
    }

    /// <summary>
    /// A missing file is an empty record.
    /// </summary>
    private JsonObject Leggifnz()
    {
        JsonObject record = File.Exists(fileRecord)
            ? JsonNode.Parse(File.ReadAllText(fileRecord))!.AsObject()
            : new JsonObject();
        record["timestamp"] ??= "";
        record["progetti"] ??= new JsonArray();
        return record;
    }

    public void Dispose()
    {
        http.Close();
        udp.Close();
    }
}
