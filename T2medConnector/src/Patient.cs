namespace SybeRo.T2med;

/// <summary>
/// A patient as the connector hands it on; BirthDate is yyyy-MM-dd.
/// </summary>
public sealed class Patient
{
    public string Id { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string BirthDate { get; set; } = "";
}
