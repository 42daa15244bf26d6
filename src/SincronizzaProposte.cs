/*
 * Reads and writes a project's proposte.txt as a list of text entries. LeggiVoci splits the file
 * at blank lines and at lines starting with a marker such as "3)" or "*)", and ScriviVoci joins
 * entries with one blank line, so well-formed entries read back unchanged. ScriviVociSicurofnz
 * relies on that round trip to verify a write and restore the earlier content on mismatch. Entries
 * whose first line starts with "*)" count as notes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MemoryProposte;

/// <summary>
/// Lettura/scrittura del file proposte.txt.
/// </summary>
internal static class SincronizzaProposte
{
    /// <summary>
    /// A marker is digits or an asterisk followed by ')' at line start, with optional spaces, e.g.
    /// "  12 )" or "*)".
    /// </summary>
    private static readonly Regex RegexMarcatoreItem = new(@"^\s*(\d+|\*)\s*\)", RegexOptions.Compiled);
    private static readonly Regex RegexNota = new(@"^\s*\*\s*\)", RegexOptions.Compiled);
    /// <summary>
    /// Unlike the item marker, a period also closes a number here, so "4." counts as a point but
    /// does not start a new entry when reading.
    /// </summary>
    private static readonly Regex RegexPuntoNumerato = new(@"^\s*\d+\s*[\)\.]", RegexOptions.Compiled);

    /// <summary>
    /// LeggiVoci joins lines with '\n', so the first line is the text before the first newline.
    /// </summary>
    public static bool EnotaFnz(string voce)
    {
        if (string.IsNullOrEmpty(voce))
        {
            return false;
        }

        string primaRiga = voce.Split('\n')[0];
        return RegexNota.IsMatch(primaRiga);
    }

    public static List<string> SoloNotefnz(IEnumerable<string> voci)
    {
        return voci.Where(EnotaFnz).ToList();
    }

    public static List<string> LeggiVoci(string percorsoProgetto)
    {
        string percorso = Path.Combine(percorsoProgetto, "proposte.txt");
        if (!File.Exists(percorso))
        {
            return new List<string>();
        }

        try
        {
            List<string> voci = new();
            List<string> blocco = new();

            void chiudiBlocco()
            {
                if (blocco.Count > 0)
                {
                    // Trim strips the first line's indentation and any trailing whitespace, so "
                    // 1) a" is stored as "1) a".
                    string testo = string.Join("\n", blocco).Trim();
                    if (testo.Length > 0)
                    {
                        voci.Add(testo);
                    }

                    blocco.Clear();
                }
            }

            foreach (string riga in File.ReadAllLines(percorso, Encoding.UTF8))
            {
                // Whitespace-only lines end the current entry; runs of blank lines add no empty
                // entries because chiudiBlocco skips an empty block.
                if (riga.Trim().Length == 0)
                {
                    chiudiBlocco();
                    continue;
                }

                // Un nuovo marcatore (opzione, punto numerato o nota) apre una nuova voce
                if (blocco.Count > 0 && RegexMarcatoreItem.IsMatch(riga))
                {
                    chiudiBlocco();
                }

                // Trailing spaces are dropped from every line, while leading indentation stays
                // except on an entry's first line.
                blocco.Add(riga.TrimEnd());
            }

            chiudiBlocco();
            return voci;
        }
        catch
        {
            // A read error yields an empty list, indistinguishable from a missing file.
            return new List<string>();
        }
    }

    /// <summary>
    /// Conta quante proposte (punti numerati) e quante righe richiede il file.
    /// Se non ci sono punti numerati, le voci contano come proposte.
    /// </summary>
    public static (int proposte, int righe) ContaPuntiRighefnz(string percorsoProgetto)
    {
        List<string> voci = LeggiVoci(percorsoProgetto);
        // The pattern is anchored to the start of the whole entry, so only entries beginning like
        // "2)" or "2." count and notes do not. Example: "1) a", "2. b", "*) c", one line each,
        // give 2 proposals and 3 lines.
        int conNumero = voci.Count(v => RegexPuntoNumerato.IsMatch(v));
        int proposte = conNumero > 0 ? conNumero : voci.Count;
        int righe = voci.Sum(v => v.Split('\n').Length);
        return (proposte, righe);
    }

    public static void ScriviVoci(string percorsoProgetto, IEnumerable<string> voci)
    {
        string percorso = Path.Combine(percorsoProgetto, "proposte.txt");
        // Entries are separated by one blank line and the text ends with a single newline; an
        // empty list leaves the text empty.
        string testo = string.Join("\n\n", voci);
        if (testo.Length > 0)
        {
            testo += "\n";
        }

        // This encoding writes a UTF-8 byte order mark.
        File.WriteAllText(percorso, testo, new UTF8Encoding(true));
    }

    /// <summary>
    /// Scrive e verifica: se la rilettura non restituisce le stesse voci torna allo stato precedente e restituisce false.
    /// </summary>
    public static bool ScriviVociSicurofnz(string percorsoProgetto, List<string> voci)
    {
        // The backup is taken before writing so a failed check can restore the previous content;
        // a file that cannot be read is not written at all.
        string percorso = PercorsoFile(percorsoProgetto);
        string? backup = null;
        try
        {
            if (File.Exists(percorso))
            {
                backup = File.ReadAllText(percorso, Encoding.UTF8);
            }
        }
        catch
        {
            return false;
        }

        try
        {
            ScriviVoci(percorsoProgetto, voci);
            // The compare is ordinal, so an entry with a blank line inside, surrounding whitespace
            // or an inner line starting with a marker reads back differently and the write is
            // undone.
            if (LeggiVoci(percorsoProgetto).SequenceEqual(voci, StringComparer.Ordinal))
            {
                return true;
            }
        }
        catch
        {
        }

        try
        {
            // With no earlier file the new one is deleted, so a failed write leaves no
            // proposte.txt behind.
            if (backup == null)
            {
                if (File.Exists(percorso))
                {
                    File.Delete(percorso);
                }
            }
            else
            {
                // The restore is tried once; if it fails too, the new content stays and false is
                // still returned.
                File.WriteAllText(percorso, backup, new UTF8Encoding(true));
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// A missing file and delete errors are both ignored, so callers get no signal either way.
    /// </summary>
    public static void EliminaFile(string percorsoProgetto)
    {
        string percorso = Path.Combine(percorsoProgetto, "proposte.txt");
        if (!File.Exists(percorso))
        {
            return;
        }

        try
        {
            File.Delete(percorso);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The same path that LeggiVoci, ScriviVoci and EliminaFile build inline.
    /// </summary>
    public static string PercorsoFile(string percorsoProgetto)
    {
        return Path.Combine(percorsoProgetto, "proposte.txt");
    }
}
