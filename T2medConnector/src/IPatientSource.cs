namespace SybeRo.T2med;

/// <summary>
/// What the connector reads from and writes to T2med.
/// </summary>
public interface IPatientSource
{
    /// <summary>Throws FhirException (404) for an unknown id.</summary>
    Task<Patient> ReadPatientAsync(string id);

    /// <summary>Returns the created patient with its new id.</summary>
    Task<Patient> CreatePatientAsync(Patient patient);
}
