/*
 * Holds the patient candidates and the result of a patient sync, which carries an import count, an
 * external id, candidate matches or an error.
 */
using System.Windows;

namespace TalnoFen;

public sealed class OpenPatientCandidate
{
    public string Id { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string BirthDate { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public string City { get; set; } = "";

    public string Label
    {
        get
        {
            // Blank parts are dropped before each join, so LastName "A", a blank FirstName and
            // City "B" give "A · B" with no stray separators.
            var name = string.Join(", ", new[] { LastName, FirstName }.Where(s => !string.IsNullOrWhiteSpace(s)));
            return string.Join(" · ", new[] { name, BirthDate, PhoneNumber, City }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }
}

public sealed class OpenPatientSync
{
    public int Imported { get; set; }
    public string? ExternalId { get; set; }
    public List<OpenPatientCandidate> Candidates { get; } = new();
    public string? Error { get; set; }
}
