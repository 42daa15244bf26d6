/*
 * Holds one local project's name, path, and its excluded and multi-project flags.
 */
namespace MemoryProposte;

internal sealed class ProgettoLocale
{
    public string Nome { get; set; } = "";
    public string Percorso { get; set; } = "";
    public bool Escluso { get; set; }
    public bool Multiprogetto { get; set; }
}
