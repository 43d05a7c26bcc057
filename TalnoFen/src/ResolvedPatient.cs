namespace TalnoFen;

/// <summary>
/// Ein in Mivenia gefundener Patient (Firestore-Dokument-ID, Name, PVS-Nummer, Geburtsdatum in
/// Millisekunden seit 1970, Suchbegriffe).
/// </summary>
public sealed class ResolvedPatient
{
    public string Id { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string ExternalId { get; set; } = "";
    public long? BirthDateMs { get; set; }
    public List<string> SearchIndexes { get; set; } = new();
}
