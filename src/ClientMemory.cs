using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace MemoryProposte;

/// <summary>
/// Client HTTP verso Memory ("IP:porta"), con la password su ogni richiesta.
/// Ogni chiamata restituisce false o null per qualsiasi errore o rifiuto, mai un'eccezione.
/// </summary>
internal sealed class ClientMemory : IDisposable
{
    /// <summary>
    /// Header that carries Memory's password.
    /// </summary>
    public const string HeaderPassword = "X-Password";

    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly string radice;

    public ClientMemory(string ipPorta, string password)
    {
        // The address is only joined here; a malformed one makes every request fail inside its
        // own try, never the constructor.
        radice = "http://" + (ipPorta ?? "").Trim().TrimEnd('/') + "/api/";
        http.DefaultRequestHeaders.TryAddWithoutValidation(HeaderPassword, password ?? "");
        // One connection per request: a connection left idle while the preview is open may be
        // closed by Memory, and a POST sent on it would fail.
        http.DefaultRequestHeaders.ConnectionClose = true;
    }

    public async Task<bool> ConnessofnzAsync()
    {
        try
        {
            using HttpResponseMessage risposta = await http.GetAsync(radice + "stato");
            return risposta.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<RecordAppunti?> LeggiRecordfnzAsync()
    {
        try
        {
            using HttpResponseMessage risposta = await http.GetAsync(radice + "record");
            if (!risposta.IsSuccessStatusCode)
            {
                return null;
            }

            return JsonSerializer.Deserialize<RecordAppunti>(await risposta.Content.ReadAsStringAsync());
        }
        catch
        {
            return null;
        }
    }

    public Task<bool> AggiungiProgettofnzAsync(string nome) =>
        InviafnzAsync("progetto/aggiungi", new Dictionary<string, object> { ["nome"] = nome });

    public Task<bool> RimuoviProgettofnzAsync(string nome) =>
        InviafnzAsync("progetto/rimuovi", new Dictionary<string, object> { ["nome"] = nome });

    public Task<bool> SostituisciVocifnzAsync(string nome, List<string> voci) =>
        InviafnzAsync("voci/sostituisci", new Dictionary<string, object> { ["nome"] = nome, ["voci"] = voci });

    public Task<bool> AggiungiVocefnzAsync(string nome, string voce, int indice) =>
        InviafnzAsync("voci/aggiungi", new Dictionary<string, object> { ["nome"] = nome, ["voce"] = voce, ["indice"] = indice });

    /// <summary>
    /// Memory keeps the timestamp as the record's own.
    /// </summary>
    public Task<bool> FineSyncfnzAsync(string timestamp) =>
        InviafnzAsync("finesync", new Dictionary<string, object> { ["timestamp"] = timestamp });

    private async Task<bool> InviafnzAsync(string operazione, Dictionary<string, object> dati)
    {
        try
        {
            using StringContent contenuto = new(JsonSerializer.Serialize(dati), Encoding.UTF8, "application/json");
            using HttpResponseMessage risposta = await http.PostAsync(radice + operazione, contenuto);
            return risposta.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose() => http.Dispose();
}
