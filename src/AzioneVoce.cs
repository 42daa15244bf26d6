/*
 * Actions on an entry: add, remove on either side, or conflict.
 */
namespace MemoryProposte;

internal enum AzioneVoce
{
    AggiungiAMemory,
    AggiungiAPc,
    RimuoviDaMemory,
    RimuoviDaPc,
    Conflitto,
}
