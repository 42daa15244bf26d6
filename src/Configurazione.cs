using System.Text.Json;

namespace MemoryProposte;

/// <summary>
/// Impostazioni dell'app, salvate in JSON nella cartella dati dell'utente
/// (ApplicationData\MemoryProposte).
/// </summary>
internal sealed class Configurazione
{
    /// <summary>
    /// Folder for the settings and for the backups, the Memory snapshot and the sync marker.
    /// </summary>
    public static string CartellaDati =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MemoryProposte");

    private static string PercorsoFile => Path.Combine(CartellaDati, "configurazione.json");

    public string CartellaPrincipale { get; set; } = "";
    public List<string> CartelleEscluse { get; set; } = new();
    public List<string> CartelleMultiprogetto { get; set; } = new();
    /// <summary>
    /// "appjson" names projects from the "nome" in their app.json; "cartella" uses the folder name.
    /// </summary>
    public string ModalitaRiconoscimento { get; set; } = "appjson";
    /// <summary>
    /// Last address "IP:porta" where Memory answered; empty until it is found once.
    /// </summary>
    public string MemoryIpPorta { get; set; } = "";
    public string PasswordMemory { get; set; } = "";
    /// <summary>
    /// Port of this program's own responder, apart from Memory's 6789.
    /// </summary>
    public int CompanionPortaHttp { get; set; } = 6790;
    public int TimeoutDiscoverySec { get; set; } = 3;
    /// <summary>
    /// Entries of each project as agreed at the last sync, keyed by project name in any case.
    /// </summary>
    public Dictionary<string, List<string>> BaseVoci { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string TimestampUltimaSync { get; set; } = "";

    public string PasswordMemoryfnz() => PasswordMemory ?? "";

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static Configurazione Carica()
    {
        try
        {
            if (File.Exists(PercorsoFile))
            {
                Configurazione? cfg = JsonSerializer.Deserialize<Configurazione>(File.ReadAllText(PercorsoFile));
                if (cfg != null)
                {
                    cfg.BaseVoci = new Dictionary<string, List<string>>(cfg.BaseVoci ?? new(), StringComparer.OrdinalIgnoreCase);
                    return cfg;
                }
            }
        }
        catch
        {
        }

        return new Configurazione();
    }

    public void Salva()
    {
        Directory.CreateDirectory(CartellaDati);
        File.WriteAllText(PercorsoFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
