namespace TalnoFen;

/// <summary>
/// Losgelöstes Arzt-Datenmodell für die Teilen-/Upload-Dialoge
/// (arztId, Name, Titel und Signatur-Flag). Es gibt hier bewusst keine
/// Modell-Ereignisse/INotifyPropertyChanged.
/// </summary>
public sealed class ResolvedDoctor
{
    public string Id { get; set; } = "";

    /// <summary>
    /// "Title FirstName LastName" (oder die ID als Fallback). Ohne Signatur
    /// wird zusätzlich "(keine Unterschrift)" angehängt.
    /// </summary>
    public string DisplayName
    {
        get
        {
            // An empty Id always wins, even when a name is set.
            if (string.IsNullOrWhiteSpace(Id))
                return "— kein Arzt —";
            // Empty parts leave inner spaces. For example, Title "Dr.", FirstName "" and LastName
            // "Berg" give "Dr.  Berg". Only the outer spaces are trimmed.
            var n = $"{Title} {FirstName} {LastName}".Trim();
            if (string.IsNullOrWhiteSpace(n)) n = Id;
            return HasSignature ? n : $"{n} (keine Unterschrift)";
        }
    }

    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Title { get; set; } = "";
    public bool HasSignature { get; set; }
}
