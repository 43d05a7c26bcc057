namespace SybeRo.T2med;

/// <summary>
/// An error answer of T2med's FHIR interface: the HTTP status and the OperationOutcome's
/// diagnostics text.
/// </summary>
public sealed class FhirException : Exception
{
    public FhirException(int statusCode, string message) : base(message) => StatusCode = statusCode;

    public int StatusCode { get; }
}
