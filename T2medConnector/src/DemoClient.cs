/*
 * Serves a fixed in-memory list of three patients as an IPatientSource: reads look up by id, and
 * creates append a copy with the next numeric id, both under one lock.
 */
namespace SybeRo.T2med;

/// <summary>
/// In-memory patients for --demo; nothing leaves the process.
/// </summary>
public sealed class DemoClient : IPatientSource
{
    private readonly object _gate = new();
    private readonly List<Patient> _patients = new()
    {
        new Patient { Id = "1", FirstName = "Erika", LastName = "Mustermann", BirthDate = "1964-08-12" },
        new Patient { Id = "2", FirstName = "Max", LastName = "Mustermann", BirthDate = "1960-01-01" },
        new Patient { Id = "3", FirstName = "Anna", LastName = "Schmidt", BirthDate = "1985-03-15" },
    };

    public Task<Patient> ReadPatientAsync(string id)
    {
        lock (_gate)
        {
            // An unknown id throws FhirException with 404, which ConnectorServer answers as 502.
            var patient = _patients.FirstOrDefault(p => p.Id == id);
            return patient != null
                ? Task.FromResult(patient)
                : throw new FhirException(404, $"Patient {id} nicht gefunden.");
        }
    }

    public Task<Patient> CreatePatientAsync(Patient patient)
    {
        lock (_gate)
        {
            // Ids are numbered on from the highest one, so the first created patient gets 4.
            var created = new Patient
            {
                Id = (_patients.Max(p => int.Parse(p.Id)) + 1).ToString(),
                FirstName = patient.FirstName,
                LastName = patient.LastName,
                BirthDate = patient.BirthDate
            };
            _patients.Add(created);
            return Task.FromResult(created);
        }
    }
}
