/*
 * Returns the app version string, computed once and cached in a static field. It first reads the
 * "versione" string from an embedded resource whose name ends with app.json, then from app.json
 * beside the executable, and finally falls back to "0.000". A parse error at either source moves
 * on to the next one.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace MemoryProposte;

/// <summary>
/// Versione dell'app (es. "15.104"), letta dal campo "versione" di app.json.
/// </summary>
internal static class VersioneApp
{
    private static string? cache;

    public static string Numero()
    {
        if (cache != null)
        {
            return cache;
        }

        // The cache is never cleared, so a change to app.json takes effect only after a restart.
        cache = LeggiVersionefnz() ?? "0.000";
        return cache;
    }

    private static string? LeggiVersionefnz()
    {
        try
        {
            Assembly ass = Assembly.GetExecutingAssembly();
            // The first resource whose name ends with app.json is used, matched
            // case-insensitively.
            string? risorsa = System.Array.Find(ass.GetManifestResourceNames(),
                n => n.EndsWith("app.json", System.StringComparison.OrdinalIgnoreCase));
            if (risorsa != null)
            {
                using Stream? stream = ass.GetManifestResourceStream(risorsa);
                if (stream != null)
                {
                    using StreamReader lettore = new(stream);
                    string? versione = EstraiVersionefnz(lettore.ReadToEnd());
                    // A resource without a string versione falls through to the file on disk.
                    if (versione != null)
                    {
                        return versione;
                    }
                }
            }
        }
        catch
        {
        }

        try
        {
            string percorso = Path.Combine(AppContext.BaseDirectory, "app.json");
            if (File.Exists(percorso))
            {
                return EstraiVersionefnz(File.ReadAllText(percorso));
            }
        }
        catch
        {
        }

        return null;
    }

    private static string? EstraiVersionefnz(string testojson)
    {
        using JsonDocument doc = JsonDocument.Parse(testojson);
        // A non-object root makes TryGetProperty throw, and the callers' catch blocks absorb it.
        if (doc.RootElement.TryGetProperty("versione", out JsonElement el) && el.ValueKind == JsonValueKind.String)
        {
            return el.GetString();
        }

        return null;
    }
}
