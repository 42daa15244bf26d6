/*
 * Walks the subfolders of the configured root depth-first and collects a ProgettoLocale for each
 * folder that holds proposte.txt or app.json. Esegui builds case-insensitive sets for excluded and
 * multiproject folders and a set of redirect targets being followed, and passes them with one
 * shared result list through VisitafnzRicorsiva. A folder that qualifies stops the descent, while
 * any other folder has its children visited. The root itself is never tested, only its subfolders.
 * Unreadable folders and malformed app.json files are treated as empty or absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MemoryProposte;

/// <summary>
/// Trova i progetti scansionando la cartella principale.
/// </summary>
internal static class ScansioneProgetti
{
    /// <summary>
    /// Folder names skipped at any depth, matched case-insensitively against the last path segment
    /// only.
    /// </summary>
    private static readonly HashSet<string> CartelleIgnorate = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "obj", "publish", "compilato", "aggiornamenti", "release", "win-x64",
        "node_modules", ".git", ".vs", ".idea", ".gradle", "build"
    };

    public static List<ProgettoLocale> Esegui(Configurazione cfg)
    {
        List<ProgettoLocale> risultato = new();
        // A blank or missing root yields an empty list rather than an error.
        if (string.IsNullOrWhiteSpace(cfg.CartellaPrincipale) || !Directory.Exists(cfg.CartellaPrincipale))
        {
            return risultato;
        }

        // Exclusions and multiproject entries are compared with the exact path string being
        // visited, ignoring case only, so the same folder written differently does not match.
        HashSet<string> escluse = new(cfg.CartelleEscluse, StringComparer.OrdinalIgnoreCase);
        HashSet<string> multipro = new(cfg.CartelleMultiprogetto, StringComparer.OrdinalIgnoreCase);
        // Full paths, with a trailing separator, of the redirect targets on the current recursion
        // chain.
        HashSet<string> rimandi = new(StringComparer.OrdinalIgnoreCase);

        foreach (string sotto in SottocartellefnzSicure(cfg.CartellaPrincipale))
        {
            VisitafnzRicorsiva(sotto, cfg, escluse, multipro, rimandi, risultato);
        }

        return risultato;
    }

    private static bool EcartellaIgnoratafnz(string cartella)
    {
        // TrimEnd drops a trailing separator so GetFileName returns the last folder name instead
        // of an empty string.
        string nome = Path.GetFileName(cartella.TrimEnd(Path.DirectorySeparatorChar));
        if (CartelleIgnorate.Contains(nome))
        {
            return true;
        }

        // Sottocartelle per singola piattaforma di build (net10.0-windows, netcoreapp3.1-windows…)
        if (nome.StartsWith("net", StringComparison.OrdinalIgnoreCase) &&
            nome.EndsWith("-windows", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    private static void VisitafnzRicorsiva(string cartella, Configurazione cfg,
        HashSet<string> escluse, HashSet<string> multipro, HashSet<string> rimandi, List<ProgettoLocale> risultato)
    {
        // Checked first, so an excluded folder is neither listed nor descended into, even when it
        // holds proposte.txt.
        if (escluse.Contains(cartella))
        {
            return;
        }

        if (EcartellaIgnoratafnz(cartella))
        {
            return;
        }

        bool haProposte = File.Exists(Path.Combine(cartella, "proposte.txt"));
        bool haAppJson = File.Exists(Path.Combine(cartella, "app.json"));

        // Rimando: app.json può indicare una cartella in cui proseguire la visita
        if (haAppJson)
        {
            // A valid redirect replaces this folder entirely: it is not listed and its other
            // subfolders are not scanned. A redirect to this folder or one above it, or to a folder
            // whose redirect is already being followed, would never end, so it is not followed.
            string? rimando = RimandoafnzLetto(cartella);
            if (!string.IsNullOrWhiteSpace(rimando))
            {
                // A relative rimandaa resolves against this folder, while an absolute one replaces
                // it, since Path.Combine keeps a rooted second argument.
                string punta = Path.Combine(cartella, rimando!);
                if (Directory.Exists(punta))
                {
                    // Both paths end in exactly one separator so the prefix test compares whole
                    // segments: C:\a\b\ starts with C:\a\ and is refused as a redirect upward,
                    // while C:\ab\ does not start with C:\a\.
                    string puntaCompleta = Path.GetFullPath(punta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    string qui = Path.GetFullPath(cartella).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (!qui.StartsWith(puntaCompleta, StringComparison.OrdinalIgnoreCase) && rimandi.Add(puntaCompleta))
                    {
                        VisitafnzRicorsiva(punta, cfg, escluse, multipro, rimandi, risultato);
                        // Removing the target after the visit lets another branch redirect to the
                        // same folder; only a target still in progress blocks a loop.
                        rimandi.Remove(puntaCompleta);
                        return;
                    }
                }
            }
        }

        // Also reached when a redirect is absent, points to a missing folder or is refused; the
        // folder is then listed because it has app.json.
        if (haProposte || haAppJson)
        {
            bool multiproSeguito = multipro.Contains(cartella);
            risultato.Add(new ProgettoLocale
            {
                Nome = NomeProgettofnz(cartella, cfg),
                Percorso = cartella,
                Multiprogetto = multiproSeguito,
                Escluso = false
            });

            // Multiprogetto: dentro ci possono essere più progetti con app.json
            if (multiproSeguito && cfg.ModalitaRiconoscimento == "appjson")
            {
                foreach (string sotto in SottocartellefnzSicure(cartella))
                {
                    if (EcartellaIgnoratafnz(sotto))
                    {
                        continue;
                    }

                    if (escluse.Contains(sotto))
                    {
                        continue;
                    }

                    if (File.Exists(Path.Combine(sotto, "app.json")))
                    {
                        risultato.Add(new ProgettoLocale
                        {
                            Nome = NomeProgettofnz(sotto, cfg),
                            Percorso = sotto,
                            Multiprogetto = false,
                            Escluso = false
                        });
                    }
                }
            }

            // A listed folder ends the descent, so outside the multiproject case its subfolders
            // are never scanned.
            return;
        }

        foreach (string sotto in SottocartellefnzSicure(cartella))
        {
            VisitafnzRicorsiva(sotto, cfg, escluse, multipro, rimandi, risultato);
        }
    }

    private static IEnumerable<string> SottocartellefnzSicure(string cartella)
    {
        try
        {
            // Any access error returns no children, so an unreadable folder skips only its own
            // subtree.
            return Directory.GetDirectories(cartella);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns the rimandaa string, or null when app.json is missing, has no object root, lacks a
    /// non-blank string value or cannot be parsed.
    /// </summary>
    private static string? RimandoafnzLetto(string cartella)
    {
        string percorso = Path.Combine(cartella, "app.json");
        if (!File.Exists(percorso))
        {
            return null;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(percorso));
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("rimandaa", out JsonElement el) &&
                el.ValueKind == JsonValueKind.String)
            {
                string? valore = el.GetString();
                if (!string.IsNullOrWhiteSpace(valore))
                {
                    return valore;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    private static string NomeProgettofnz(string cartella, Configurazione cfg)
    {
        string nomeCartella = Path.GetFileName(cartella.TrimEnd(Path.DirectorySeparatorChar));
        // Outside appjson mode the folder name is used even when app.json exists.
        if (cfg.ModalitaRiconoscimento != "appjson")
        {
            return nomeCartella;
        }

        string percorso = Path.Combine(cartella, "app.json");
        if (File.Exists(percorso))
        {
            try
            {
                using JsonDocument? doc = JsonDocument.Parse(File.ReadAllText(percorso));
                // A non-object root makes TryGetProperty throw, which the catch turns into the
                // folder-name fallback, as is a blank "nome".
                if (doc.RootElement.TryGetProperty("nome", out JsonElement el) && el.ValueKind == JsonValueKind.String)
                {
                    string? nome = el.GetString();
                    if (!string.IsNullOrWhiteSpace(nome))
                    {
                        return nome;
                    }
                }
            }
            catch
            {
            }
        }

        return nomeCartella;
    }
}
