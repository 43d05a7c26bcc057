/*
 * Carries patient identifiers read from the practice software, each optional.
 */
namespace TalnoFen;

public sealed class PvsPatientHint
{
    public string? ExtId { get; set; }
    public string? LastName { get; set; }
    public string? FirstName { get; set; }
    public string? BirthDate { get; set; }
}
