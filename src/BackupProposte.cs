using System.Globalization;
using System.Text.Json;

namespace MemoryProposte;

/// <summary>
/// Backup e ripristino dei proposte.txt, snapshot di Memory prima di scriverci
/// e segnale di sincronizzazione in corso, tutto nella cartella dati dell'app.
/// </summary>
internal static class BackupProposte
{
    private const string FormatoCartella = "yyyyMMdd_HHmmss_fff";
    private const string FileOrigini = "origini.json";

    private static string CartellaBackup => Path.Combine(Configurazione.CartellaDati, "backup");
    private static string FileSegnaleSync => Path.Combine(Configurazione.CartellaDati, "sync_in_corso.txt");

    /// <summary>
    /// Copies every existing proposte.txt into a new dated folder, with origini.json telling where
    /// each copy came from. Nothing is written when there is no file to copy.
    /// </summary>
    public static int Backupfnz(IEnumerable<ProgettoLocale> progetti)
    {
        List<string> file = progetti.Select(p => SincronizzaProposte.PercorsoFile(p.Percorso)).Where(File.Exists).Distinct().ToList();
        if (file.Count == 0)
        {
            return 0;
        }

        string cartella = Path.Combine(CartellaBackup, DateTime.Now.ToString(FormatoCartella, CultureInfo.InvariantCulture));
        Directory.CreateDirectory(cartella);
        Dictionary<string, string> origini = new();
        for (int i = 0; i < file.Count; i++)
        {
            string copia = (i + 1).ToString("000") + "_proposte.txt";
            File.Copy(file[i], Path.Combine(cartella, copia), true);
            origini[copia] = file[i];
        }

        File.WriteAllText(Path.Combine(cartella, FileOrigini), JsonSerializer.Serialize(origini));
        return origini.Count;
    }

    private static string? UltimoBackupfnz()
    {
        if (!Directory.Exists(CartellaBackup))
        {
            return null;
        }

        // The folder names are dates written largest unit first, so the last in order is the newest.
        return Directory.GetDirectories(CartellaBackup)
            .Where(c => File.Exists(Path.Combine(c, FileOrigini)))
            .OrderBy(c => c, StringComparer.Ordinal)
            .LastOrDefault();
    }

    public static string DataUltimoBackupfnz()
    {
        string? ultimo = UltimoBackupfnz();
        if (ultimo == null)
        {
            return "";
        }

        return DateTime.ParseExact(Path.GetFileName(ultimo), FormatoCartella, CultureInfo.InvariantCulture)
            .ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Copies the last backup back over the original files; -1 when there is no backup. A file
    /// that cannot be written is skipped and not counted.
    /// </summary>
    public static int Ripristinafnz()
    {
        string? ultimo = UltimoBackupfnz();
        if (ultimo == null)
        {
            return -1;
        }

        Dictionary<string, string> origini = JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(ultimo, FileOrigini))) ?? new();
        int ripristinati = 0;
        foreach (KeyValuePair<string, string> voce in origini)
        {
            try
            {
                File.Copy(Path.Combine(ultimo, voce.Key), voce.Value, true);
                ripristinati++;
            }
            catch
            {
            }
        }

        return ripristinati;
    }

    /// <summary>
    /// Memory's record as it was before a sync or a reset; each call replaces the previous one.
    /// </summary>
    public static void SalvaSnapshotMemoryfnz(RecordAppunti record)
    {
        Directory.CreateDirectory(Configurazione.CartellaDati);
        File.WriteAllText(Path.Combine(Configurazione.CartellaDati, "snapshot_memory.json"),
            JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static void MarcaSyncInizioFnz()
    {
        Directory.CreateDirectory(Configurazione.CartellaDati);
        File.WriteAllText(FileSegnaleSync, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
    }

    public static void MarcaSyncFineFnz()
    {
        if (File.Exists(FileSegnaleSync))
        {
            File.Delete(FileSegnaleSync);
        }
    }

    /// <summary>
    /// Date of a sync that was started and never ended, or "" when there is none.
    /// </summary>
    public static string DataSyncInterrottaFnz()
    {
        return File.Exists(FileSegnaleSync) ? File.ReadAllText(FileSegnaleSync).Trim() : "";
    }
}
