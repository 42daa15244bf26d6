using System.Text.Json.Serialization;

namespace MemoryProposte;

// Record degli appunti serializzato in JSON, con le voci raggruppate per progetto.
internal sealed class RecordAppunti
{
    /// <summary>
    /// The JSON keys are fixed by these attributes, so renaming the properties does not change the
    /// file format.
    /// </summary>
    [JsonPropertyName("timestamp")] public string Timestamp { get; set; } = "";
    [JsonPropertyName("progetti")] public List<ProgettoAppunti> Progetti { get; set; } = new();
}

internal sealed class ProgettoAppunti
{
    [JsonPropertyName("nome")] public string Nome { get; set; } = "";
    /// <summary>
    /// Entries are plain strings grouped under each project's name.
    /// </summary>
    [JsonPropertyName("voci")] public List<string> Voci { get; set; } = new();
}
