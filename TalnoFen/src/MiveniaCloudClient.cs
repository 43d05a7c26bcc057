/*
 * Pairs this device with a practice location and then, using that pairing, searches patients,
 * lists doctors and uploads PDF documents with signature fields, all over the Firebase Storage and
 * Firestore REST APIs and one Cloud Function. Every public method reads the paired IDs from
 * Properties.Settings.Default, gets an ID token from FirebaseAuthService and sends it as a Bearer
 * header through the one shared HttpClient. Private helpers build Firestore typed-value JSON, such
 * as {"stringValue": ...}, and throw InvalidOperationException on any non-success response. The
 * public methods catch those exceptions and return (ok, error) tuples instead. Pairing must save
 * the settings before ConfigurePvsLocationAsync runs, and an upload checks the device registry
 * entry that pairing wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalnoFen;

/// <summary>
/// Client for the Mivenia Firebase backend. Handles pairing, PDF (source) upload to Storage,
/// and Firestore document creation minimal & robust.
/// </summary>
public static class MiveniaCloudClient
{
    /// <summary>
    /// One client is shared by every request here, uploads of up to 25 MB included, so the
    /// three-minute timeout covers each single request. A timeout raises an exception, which each
    /// public method's catch turns into an error tuple.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>
    /// Both the Firestore REST URLs and the Cloud Function host name are built from this project
    /// ID.
    /// </summary>
    private const string FirestoreProjectId = "your-firebase-project";
    /// <summary>
    /// Bucket name used in both Storage URLs of StorageUploadPdfAsync: the media upload and the
    /// metadata patch.
    /// </summary>
    private const string StorageBucket = "your-firebase-project.appspot.com";

    /// <summary>
    /// Returns (true, "") without any request when the configured PVS does not use the agent or the
    /// device is not paired, so callers treat "nothing to configure" as success. Otherwise it POSTs
    /// the paired location, DeviceId and PVS name to the Cloud Function. It reads these from
    /// Settings, which is why PairDeviceAsync saves them before calling it.
    /// </summary>
    public static async Task<(bool ok, string error)> ConfigurePvsLocationAsync()
    {
        if (!SharedAgentPairing.UsesPvsAgent(Properties.Settings.Default.PVS) || !FirebaseAuthService.IsPaired)
            return (true, "");

        try
        {
            // When no token comes back, the auth service's own message is passed through as the
            // error.
            var (idToken, ierr) = await FirebaseAuthService.GetIdTokenAsync();
            if (string.IsNullOrWhiteSpace(idToken))
                return (false, ierr);

            var locationId = Properties.Settings.Default.PairedLocationId;
            var clientId = Properties.Settings.Default.PairedClientId;
            // A stored ID that contains a slash fails the call before any request is sent. Only
            // locationId goes into the request body, together with DeviceId and PVS.
            if (clientId.Contains('/') || locationId.Contains('/'))
                return (false, "Ungültige Standortkopplung.");
            var url = $"https://europe-west3-{FirestoreProjectId}.cloudfunctions.net/pvsConfigureLocation";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
            req.Content = new StringContent(
                JsonSerializer.Serialize(new
                {
                    locationId,
                    deviceId = Properties.Settings.Default.DeviceId,
                    pvs = Properties.Settings.Default.PVS,
                }),
                Encoding.UTF8,
                "application/json");
            using var resp = await Http.SendAsync(req);
            // The Cloud Function's error body is tried with the Firestore error parser. When that
            // yields null, the status code name, for example "Forbidden", is used instead.
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                return (false, "PVS-Konfiguration konnte nicht gespeichert werden: " + (ParseFirestoreError(body) ?? resp.StatusCode.ToString()));
            }

            MiveniaLog.Info(Properties.Settings.Default.PVS + "-Synchronisation am gekoppelten Standort aktiviert.");
            return (true, "");
        }
        catch (Exception ex)
        {
            // Every exception ends here as its message, network failures and the HttpClient
            // timeout included.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Register this device for the signed-in account's clientId (from the login claims) and the given location.
    /// </summary>
    public static async Task<(bool ok, string? error, string? deviceId)> PairDeviceAsync(string locationId, string deviceName)
    {
        // The steps run in a fixed order: token, claims, registry write, saving settings, PVS
        // configuration, Publish. A failure before the settings are saved returns a null deviceId
        // and leaves Settings unchanged. A failure after that returns the deviceId that is already
        // stored.
        try
        {
            var (idToken, msg) = await FirebaseAuthService.GetIdTokenAsync();
            if (string.IsNullOrWhiteSpace(idToken)) return (false, msg, null);

            // The claims come from decoding the token's middle segment locally, with no network
            // call. A token with fewer than two dot-separated parts or a bad payload throws, and
            // the outer catch returns that as the error.
            var claims = DecodeJwtPayload(idToken);
            var clientId = ClaimString(claims, "clientId");
            // The uid comes from the "user_id" claim, or from "sub" when that is blank. A missing
            // claim yields "", so an entry can still be written with an empty pairedByUid.
            var pairedUid = ClaimString(claims, "user_id");
            if (string.IsNullOrWhiteSpace(pairedUid))
                pairedUid = ClaimString(claims, "sub");
            var pairedEmail = ClaimString(claims, "email");
            // When the token carries no email, the stored FirebaseEmail setting is used, and null
            // becomes "".
            if (string.IsNullOrWhiteSpace(pairedEmail))
                pairedEmail = Properties.Settings.Default.FirebaseEmail ?? "";

            // clientId is checked only after the token is decoded, so a missing claim and a
            // missing locationId give different messages.
            if (string.IsNullOrWhiteSpace(clientId))
                return (false, "Kein clientId in den Login-Claims. Bitte mit Praxis-Account anmelden.", null);
            if (string.IsNullOrWhiteSpace(locationId))
                return (false, "locationId erforderlich.", null);

            // An existing DeviceId is reused, so pairing the same install again patches the same
            // connectorDevices entry. A new GUID is made only when none is stored yet, and it is
            // saved in Settings further down.
            var deviceId = string.IsNullOrWhiteSpace(Properties.Settings.Default.DeviceId)
                ? Guid.NewGuid().ToString()
                : Properties.Settings.Default.DeviceId;

            // Device registry (audit) — a failed write aborts pairing; upload re-checks revoke.
            try
            {
                // A null name falls back to the default and is trimmed. A 150-character name keeps
                // only its first 120 characters.
                var name = (deviceName ?? "Mivenia Connector").Trim();
                if (name.Length > 120) name = name.Substring(0, 120);
                // FirestorePatchAsync masks exactly these keys, so pairing creates the entry or
                // overwrites just these fields. Pairing again therefore resets revoked to false
                // and moves pairedAt to now.
                var regPath = $"clients/{clientId}/connectorDevices/{deviceId}";
                var regFields = new Dictionary<string, object?>
                {
                    ["deviceId"] = FsString(deviceId),
                    ["deviceName"] = FsString(name),
                    ["locationId"] = FsString(locationId),
                    ["pairedByUid"] = FsString(pairedUid),
                    ["pairedByEmail"] = FsString(pairedEmail),
                    ["pairedAt"] = FsTimestamp(DateTime.UtcNow),
                    ["revoked"] = FsBool(false),
                    ["lastSeenAt"] = FsTimestamp(DateTime.UtcNow),
                };
                await FirestorePatchAsync(idToken, regPath, regFields);
            }
            catch (Exception regEx)
            {
                // The registry entry must exist for later uploads, which block when it is missing,
                // so a failed write aborts pairing before any setting is saved.
                MiveniaLog.Error("Device registry write failed during pairing", regEx);
                return (false,
                    $"Gerät konnte nicht in der Cloud registriert werden: {regEx.Message} Bitte später erneut versuchen.",
                    null);
            }

            // The settings must be saved before ConfigurePvsLocationAsync runs, because that
            // method reads PairedLocationId and DeviceId from Settings.
            Properties.Settings.Default.DeviceId = deviceId;
            Properties.Settings.Default.PairedClientId = clientId;
            Properties.Settings.Default.PairedLocationId = locationId;
            // Persists all three values so that ConfigurePvsLocationAsync and later calls in this
            // class can read them.
            Properties.Settings.Default.Save();

            // The PVS step runs after the registry and Settings are written, so a failure here
            // still returns the deviceId. The device stays paired locally while the caller reports
            // the error.
            var pvsSync = await ConfigurePvsLocationAsync();
            if (!pvsSync.ok)
                return (false, pvsSync.error, deviceId);

            // Publish runs only once every step above has succeeded.
            SharedAgentPairing.Publish();
            MiveniaLog.Info($"Paired device {deviceId} for client {clientId} location {locationId}");
            return (true, "", deviceId);
        }
        catch (Exception ex)
        {
            return (false, ex.Message, null);
        }
    }

    /// <summary>
    /// Search patients by PVS external ID or name using Firestore REST structured queries.
    /// Uses already-paired clientId + locationId from agent settings.
    /// </summary>
    public static async Task<(bool ok, string? error, List<ResolvedPatient> patients)> SearchPatientsAsync(string query)
    {
        // The list is created up front, so every return hands back a non-null list, error paths
        // included.
        var list = new List<ResolvedPatient>();
        try
        {
            if (!FirebaseAuthService.IsPaired)
                return (false, "Connector nicht gekoppelt (Einstellungen).", list);

            // A null query is treated as empty and rejected with the same message as a blank one.
            var q = (query ?? "").Trim();
            if (q.Length < 1)
                return (false, "Bitte Name oder PVS-ID eingeben.", list);

            var clientId = Properties.Settings.Default.PairedClientId?.Trim() ?? "";
            var locationId = Properties.Settings.Default.PairedLocationId?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(locationId))
                return (false, "Standort nicht gekoppelt.", list);

            var (idToken, msg) = await FirebaseAuthService.GetIdTokenAsync();
            if (string.IsNullOrWhiteSpace(idToken))
                return (false, msg, list);

            // Results are keyed by Firestore document ID with ordinal comparison, so a patient
            // found by both an ID query and the name query appears once.
            var byId = new Dictionary<string, ResolvedPatient>(StringComparer.Ordinal);

            // The trimmed query is compared exactly and case-sensitively against externalId and
            // then importId, with up to 10 documents each. A patient matching both is simply
            // stored twice under the same key.
            foreach (var fieldName in new[] { "externalId", "importId" })
            {
                var docs = await FirestoreRunQueryAsync(
                    idToken, clientId, locationId, "patients",
                    EqualFilter(fieldName, q), 10);
                foreach (var doc in docs)
                {
                    var p = ParseFirestorePatient(doc);
                    if (p != null) byId[p.Id] = p;
                }
            }

            // Name search: Firestore lacks case-insensitive contains; scan searchIndexes (whole tokens only).
            var tokens = q
                .ToLowerInvariant()
                .Replace(',', ' ')
                .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim())
                .Where(t => t.Length >= 2)
                .ToList();

            // Tokens are built from the lowercased query. For example, "Müller, Anna" becomes
            // "müller anna" once the comma is replaced, then ["müller", "anna"]. One-character
            // tokens are dropped, so a query of only "M" runs the ID queries alone. The longest
            // token, here "müller", is the anchor. Among tokens of equal length, the first one
            // wins because the ordering is stable.
            if (tokens.Count > 0)
            {
                var anchor = tokens.OrderByDescending(t => t.Length).First();
                // Only the first 50 documents whose searchIndexes contain the anchor are fetched.
                // Every other token is checked locally against those documents only.
                var docs = await FirestoreRunQueryAsync(
                    idToken, clientId, locationId, "patients",
                    ArrayContainsFilter("searchIndexes", anchor), 50);
                foreach (var doc in docs)
                {
                    var p = ParseFirestorePatient(doc);
                    // Patients already found by ID are kept as they are, and patients without
                    // index tokens can never match a name search.
                    if (p == null || byId.ContainsKey(p.Id))
                        continue;
                    if (p.SearchIndexes.Count == 0)
                        continue;
                    // Every token must equal a stored index entry exactly, so "mül" does not match
                    // a patient indexed as "müller".
                    if (tokens.All(t => p.SearchIndexes.Contains(t)))
                        byId[p.Id] = p;
                }
            }

            // Sorted by last name and then first name, using German culture rules and
            // case-sensitive comparison (ignoreCase is false).
            list = byId.Values
                .OrderBy(p => p.LastName, StringComparer.Create(new System.Globalization.CultureInfo("de-DE"), false))
                .ThenBy(p => p.FirstName, StringComparer.Create(new System.Globalization.CultureInfo("de-DE"), false))
                .ToList();

            return (true, "", list);
        }
        catch (Exception ex)
        {
            // The list is still the empty one created at the start, because it is replaced only
            // after every query has succeeded.
            return (false, ex.Message, list);
        }
    }

    /// <summary>
    /// Runs the same search and returns the first patient in name order, or null when there are no
    /// hits. That patient need not be an externalId match, because digits of two or more characters
    /// also take part in the token search.
    /// </summary>
    [Obsolete("Use SearchPatientsAsync")]
    public static async Task<(bool ok, string? error, ResolvedPatient? patient)> ResolvePatientAsync(string extPatId)
    {
        var (ok, error, patients) = await SearchPatientsAsync(extPatId);
        if (!ok) return (false, error, null);
        return (true, "", patients.Count > 0 ? patients[0] : null);
    }

    /// <summary>
    /// Doctors for this practice location: union of licensed, non-deleted calendars and
    /// clients/{clientId}/users with role=doctor (enabled), skipping hidden users.
    /// </summary>
    public static async Task<(bool ok, string? error, List<ResolvedDoctor> doctors)> ListDoctorsAsync()
    {
        // This method checks only the stored client and location IDs, not IsPaired as the other
        // lookups do.
        var list = new List<ResolvedDoctor>();
        try
        {
            var clientId = Properties.Settings.Default.PairedClientId?.Trim() ?? "";
            var locationId = Properties.Settings.Default.PairedLocationId?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(locationId))
                return (false, "Standort nicht gekoppelt.", list);

            var (idToken, msg) = await FirebaseAuthService.GetIdTokenAsync();
            if (string.IsNullOrWhiteSpace(idToken))
                return (false, msg, list);

            // All user documents of the client are loaded, 300 per page, and keyed by document ID.
            // They serve as the lookup for calendar owners and as the second source of doctors.
            var usersById = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            var usersDocs = await FirestoreListDocumentsAsync(
                idToken, $"clients/{clientId}/users");
            foreach (var doc in usersDocs)
            {
                var id = DocIdFromName(doc);
                if (!string.IsNullOrWhiteSpace(id))
                    usersById[id] = doc;
            }

            // "seen" is shared by both passes, so each user ID is added at most once. Calendars
            // run first, so a calendar's name is the fallback when the user document has no last
            // name.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            var calDocs = await FirestoreListDocumentsAsync(
                idToken, $"clients/{clientId}/locations/{locationId}/calendars");
            foreach (var doc in calDocs)
            {
                if (!doc.TryGetProperty("fields", out var fields)) continue;
                // Calendars are skipped when flagged deleted or when their license is "disabled"
                // or "free". A missing license reads as "" and passes.
                if (ReadBoolField(fields, "isDeleted")) continue;
                var license = ReadStringField(fields, "license");
                if (license == "disabled" || license == "free") continue;
                var userId = ReadStringField(fields, "userId");
                var fallbackName = ReadStringField(fields, "name");
                // A calendar with a blank userId is dropped inside AddDoctorIfEligible.
                AddDoctorIfEligible(userId, fallbackName, list, seen, usersById);
            }

            foreach (var kv in usersById)
            {
                var userId = kv.Key;
                var doc = kv.Value;
                if (!doc.TryGetProperty("fields", out var fields)) continue;
                var role = ReadStringField(fields, "role");
                // Only users whose role is exactly "doctor" qualify in this pass.
                if (role != "doctor") continue;
                // Only an explicit isEnabled of false excludes a user, so a missing field or one
                // with another type counts as enabled.
                if (fields.TryGetProperty("isEnabled", out var en) &&
                    en.TryGetProperty("booleanValue", out var enBool) &&
                    enBool.ValueKind == JsonValueKind.False)
                    continue;
                // No fallback name is passed here, so a doctor whose user document lacks lastName
                // gets an empty LastName.
                AddDoctorIfEligible(userId, "", list, seen, usersById);
            }

            // Sorted by the combined "Last First" string, using German culture rules.
            list = list
                .OrderBy(d => d.LastName + " " + d.FirstName, StringComparer.Create(new System.Globalization.CultureInfo("de-DE"), false))
                .ToList();

            return (true, "", list);
        }
        catch (Exception ex)
        {
            return (false, ex.Message, list);
        }
    }

    /// <summary>
    /// Create a PDF overlay document + upload the source PDF to Storage.
    /// </summary>
    public static async Task<(bool ok, string? error, string? publicUrl)> CreatePdfOverlayDocumentAsync(
        string patientId, string title, byte[] pdfBytes, List<OverlayFieldDto> fields, bool sendNow = true,
        string expiresAfter = "6-m", string? doctorId = null)
    {
        // All input checks run before the token request, so invalid input causes no network call.
        // The steps then run in order: device check, Storage upload, optional doctor signature,
        // document write and status refresh. The PDF is stored before the document is written, so
        // a failed write leaves the uploaded object without a document pointing to it.
        try
        {
            if (!FirebaseAuthService.IsPaired)
                return (false, "Connector nicht gekoppelt (Einstellungen).", null);

            var clientId = Properties.Settings.Default.PairedClientId?.Trim() ?? "";
            var locationId = Properties.Settings.Default.PairedLocationId?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(locationId))
                return (false, "Standort nicht gekoppelt.", null);

            if (string.IsNullOrWhiteSpace(patientId))
                return (false, "patientId erforderlich.", null);
            // PDFs under 100 bytes are rejected, and larger ones must begin with the ASCII bytes
            // "%PDF".
            if (pdfBytes is null || pdfBytes.Length < 100)
                return (false, "Ungültige PDF-Daten.", null);
            if (pdfBytes.Length >= 4 && Encoding.ASCII.GetString(pdfBytes, 0, 4) != "%PDF")
                return (false, "Ungültige PDF-Daten.", null);
            // The limit is 25 × 1024 × 1024 = 26,214,400 bytes. A file of exactly that size
            // passes, and one byte more fails.
            if (pdfBytes.Length > 25 * 1024 * 1024)
                return (false, "PDF zu groß (max. 25 MB).", null);
            // At least one overlay field is required. The fields are not otherwise checked here,
            // and defaults are filled in further down.
            if (fields is null || fields.Count < 1)
                return (false, "Mindestens ein Unterschriftenfeld erforderlich.", null);

            var (idToken, msg) = await FirebaseAuthService.GetIdTokenAsync();
            if (string.IsNullOrWhiteSpace(idToken))
                return (false, msg, null);

            // Without a stored DeviceId there is no registry entry to check, so the upload stops
            // and asks for pairing again.
            var deviceId = Properties.Settings.Default.DeviceId?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                MiveniaLog.Warn("Upload blocked: no DeviceId — re-pair required.");
                return (false, "Gerät nicht registriert. Bitte unter Einstellungen erneut koppeln.", null);
            }

            // Hard block if the device was revoked or its registry entry is missing
            try
            {
                // The registry GET returns null only on 404, and a missing entry blocks the
                // upload. An entry with no revoked field reads as false and passes.
                var devicePath = $"clients/{clientId}/connectorDevices/{deviceId}";
                var devDoc = await FirestoreGetDocumentAsync(idToken, devicePath);
                if (devDoc.HasValue)
                {
                    var root = devDoc.Value;
                    if (root.TryGetProperty("fields", out var df) && ReadBoolField(df, "revoked"))
                    {
                        MiveniaLog.Warn("Upload blocked: device revoked " + deviceId);
                        return (false, "Dieses Gerät wurde widerrufen.", null);
                    }
                }
                else
                {
                    MiveniaLog.Warn("Upload blocked: device doc missing for " + deviceId);
                    return (false, "Geräte-Status nicht prüfbar (Eintrag fehlt). Bitte erneut koppeln.", null);
                }
                // Updating lastSeenAt is best-effort. Its failure is only logged and does not stop
                // the upload.
                try
                {
                    await FirestorePatchAsync(idToken, devicePath,
                        new Dictionary<string, object?> { ["lastSeenAt"] = FsTimestamp(DateTime.UtcNow) });
                }
                catch (Exception ex)
                {
                    MiveniaLog.Warn("lastSeenAt update failed (non-fatal): " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Any other failure while reading the registry, such as network errors or non-404
                // statuses, blocks the upload as well.
                MiveniaLog.Error("Device revoke check failed — upload blocked", ex);
                return (false, "Geräte-Status nicht prüfbar. Bitte Netzwerk prüfen oder erneut koppeln.", null);
            }

            // The "N" format gives 32 hex digits without hyphens. The same ID names the Storage
            // object and the pdocuments document, which links the two.
            var docId = Guid.NewGuid().ToString("N");
            var sourcePdfPath = $"clients/{clientId}/locations/{locationId}/patients/{patientId}/documents/{docId}-source.pdf";

            // Throws on either Storage request. The outer catch then logs and returns the error,
            // and no document is written.
            await StorageUploadPdfAsync(idToken, sourcePdfPath, pdfBytes);

            // If the doctor has a signature on file, stamp it into any "doctor" overlay fields.
            string doctorSignature = "";
            // The doctor's signature lookup is best-effort. Any failure leaves it empty, and the
            // doctor fields are then written blank.
            if (!string.IsNullOrWhiteSpace(doctorId))
            {
                try
                {
                    var usrDoc = await FirestoreGetDocumentAsync(idToken, $"clients/{clientId}/users/{doctorId}");
                    if (usrDoc.HasValue && usrDoc.Value.TryGetProperty("fields", out var uf))
                        doctorSignature = ReadStringField(uf, "signature");
                }
                catch { /* non-fatal */ }
            }

            var overlayValues = new List<object>();
            foreach (var f in fields)
            {
                // Per-field defaults: a blank id gets a fresh GUID, a blank type becomes
                // "signature", and any inputUser other than "doctor" becomes "patient".
                var fid = string.IsNullOrWhiteSpace(f.id) ? Guid.NewGuid().ToString("N") : f.id!;
                var type = string.IsNullOrWhiteSpace(f.type) ? "signature" : f.type!;
                var user = f.inputUser == "doctor" ? "doctor" : "patient";
                // The stored signature is copied only into doctor fields and only when it is
                // longer than 100 characters. This is the same threshold that sets HasSignature
                // when doctors are listed.
                var sigValue = (user == "doctor" && doctorSignature.Length > 100) ? doctorSignature : "";
                // Each field is wrapped as a Firestore mapValue so that it can sit inside the
                // overlayFields arrayValue below.
                overlayValues.Add(new Dictionary<string, object?>
                {
                    ["mapValue"] = new Dictionary<string, object?>
                    {
                        ["fields"] = new Dictionary<string, object?>
                        {
                            ["id"] = FsString(fid),
                            ["type"] = FsString(type),
                            ["page"] = FsInt(f.page),
                            ["x"] = FsDouble(f.x),
                            ["y"] = FsDouble(f.y),
                            ["width"] = FsDouble(f.width),
                            ["height"] = FsDouble(f.height),
                            ["label"] = FsString(f.label ?? "Unterschrift"),
                            ["required"] = FsBool(f.required),
                            ["inputUser"] = FsString(user),
                            ["signature"] = FsString(sigValue),
                        },
                    },
                });
            }

            // A blank title becomes "Dokument". Longer titles are trimmed and cut to 200
            // characters.
            var safeTitle = string.IsNullOrWhiteSpace(title) ? "Dokument" : title.Trim();
            if (safeTitle.Length > 200) safeTitle = safeTitle.Substring(0, 200);
            // "sent" and "none" are the two values that RefreshPatientDocsStatusAsync counts as
            // yellow and red.
            var fileStatus = sendNow ? "sent" : "none";
            var now = DateTime.UtcNow;

            // pdocuments/{docId}
            var docFields = new Dictionary<string, object?>
            {
                ["id"] = FsString(docId),
                ["templateId"] = FsString(""),
                ["patId"] = FsString(patientId),
                ["aptId"] = FsString(""),
                ["docId"] = FsString(doctorId ?? ""),
                ["name"] = FsString(safeTitle),
                ["lang"] = new Dictionary<string, object?>
                {
                    ["arrayValue"] = new Dictionary<string, object?>
                    {
                        ["values"] = new object[]
                        {
                            new Dictionary<string, object?>
                            {
                                // The language list has a single German entry that repeats the
                                // title.
                                ["mapValue"] = new Dictionary<string, object?>
                                {
                                    ["fields"] = new Dictionary<string, object?>
                                    {
                                        ["key"] = FsString("de"),
                                        ["name"] = FsString(safeTitle),
                                    },
                                },
                            },
                        },
                    },
                },
                ["expiresAfter"] = FsString(string.IsNullOrWhiteSpace(expiresAfter) ? "6-m" : expiresAfter),
                ["expiresAt"] = FsNull(),
                ["mandatory"] = FsBool(false),
                ["createdAt"] = FsTimestamp(now),
                ["pdfCreatedAt"] = FsNull(),
                ["status"] = FsString(fileStatus),
                ["fileSrc"] = FsString(""),
                ["docKind"] = FsString("pdfOverlay"),
                ["sourcePdfPath"] = FsString(sourcePdfPath),
                ["sortIndex"] = FsInt(0),
                ["cardinality"] = FsInt(0),
                ["formRows"] = new Dictionary<string, object?>
                {
                    ["arrayValue"] = new Dictionary<string, object?> { ["values"] = Array.Empty<object>() },
                },
                ["overlayFields"] = new Dictionary<string, object?>
                {
                    ["arrayValue"] = new Dictionary<string, object?> { ["values"] = overlayValues },
                },
            };

            var docPath = $"clients/{clientId}/locations/{locationId}/patients/{patientId}/pdocuments/{docId}";
            // The update mask covers every key in docFields, so the new document is created with
            // all of them.
            await FirestorePatchAsync(idToken, docPath, docFields);

            // Non-fatal: keep patient list "offene Dokumente" badge in sync.
            if (sendNow)
            {
                // The patient and appointment status refresh runs only when the document is sent.
                // Its failures are swallowed, because the document itself is already stored.
                try { await RefreshPatientDocsStatusAsync(idToken, clientId, locationId, patientId); }
                catch { /* rules/missing field — optional UX */ }
            }

            // The link is built from the patient, client and location only, so every document for
            // the same patient and location returns the same URL.
            var publicUrl = $"https://patientportal.example/docs/{patientId}/{clientId}/{locationId}";
            MiveniaLog.Info($"Upload OK docId={docId} patientId={patientId} bytes={pdfBytes.Length}");
            return (true, "", publicUrl);
        }
        catch (Exception ex)
        {
            // Exceptions from the Storage upload and the document write both end here, after the
            // device check has passed.
            MiveniaLog.Error("UploadPdocument failed", ex);
            return (false, ex.Message, null);
        }
    }

    /// <summary>
    /// Patient row docsStatus = green | yellow | red
    /// (red if any document status == "none", yellow if any "sent", else green).
    /// Also updates this patient's appointments starting from 7 days ago on.
    /// </summary>
    private static async Task RefreshPatientDocsStatusAsync(string idToken, string clientId, string locationId, string patientId)
    {
        // Counts statuses across all of the patient's pdocuments. For example, ["sent", "none"]
        // gives red and ["sent", "signed"] gives yellow. An empty collection, or one with only
        // other statuses, gives green.
        var pdocs = await FirestoreListDocumentsAsync(idToken,
            $"clients/{clientId}/locations/{locationId}/patients/{patientId}/pdocuments");
        int nCount = 0;
        int sCount = 0;
        foreach (var doc in pdocs)
        {
            if (!doc.TryGetProperty("fields", out var fields)) continue;
            var status = ReadStringField(fields, "status");
            if (status == "none") nCount++;
            else if (status == "sent") sCount++;
        }

        var docsStatus = nCount > 0 ? "red" : (sCount > 0 ? "yellow" : "green");

        // Only docsStatus is masked, so the rest of the patient document is left alone.
        await FirestorePatchAsync(idToken,
            $"clients/{clientId}/locations/{locationId}/patients/{patientId}",
            new Dictionary<string, object?> { ["docsStatus"] = FsString(docsStatus) });

        // Mirror to appointments starting from 7 days ago on.
        var since = DateTime.UtcNow.AddDays(-7).ToString("o");
        // Matches appointments whose patient.id equals this patient and whose start is at or after
        // now minus seven days, written as a round-trip "o" UTC string. At most 100 appointments
        // are updated.
        var appts = await FirestoreRunQueryAsync(idToken, clientId, locationId, "appointments",
            new
            {
                compositeFilter = new
                {
                    op = "AND",
                    filters = new object[]
                    {
                        new
                        {
                            fieldFilter = new
                            {
                                field = new { fieldPath = "patient.id" },
                                op = "EQUAL",
                                value = new { stringValue = patientId },
                            },
                        },
                        new
                        {
                            fieldFilter = new
                            {
                                field = new { fieldPath = "start" },
                                op = "GREATER_THAN_OR_EQUAL",
                                value = new { timestampValue = since },
                            },
                        },
                    },
                },
            }, limit: 100);

        // Appointments are patched one by one, and a failed patch does not stop the rest.
        foreach (var aptDoc in appts)
        {
            var aptId = DocIdFromName(aptDoc);
            if (string.IsNullOrWhiteSpace(aptId)) continue;
            try
            {
                await FirestorePatchAsync(idToken,
                    $"clients/{clientId}/locations/{locationId}/appointments/{aptId}",
                    new Dictionary<string, object?> { ["patientDocsStatus"] = FsString(docsStatus) });
            }
            catch { /* per-doc best-effort */ }
        }
    }

    /// <summary>
    /// Uploads in two requests. First it POSTs the raw bytes as a media upload, with the object
    /// path escaped so that its slashes become %2F. Then it PATCHes a random download token into
    /// the object metadata. Each failure throws. If only the second request fails, the object stays
    /// uploaded without a token.
    /// </summary>
    private static async Task StorageUploadPdfAsync(string idToken, string objectPath, byte[] pdfBytes)
    {
        // POST media → metadata PATCH with firebaseStorageDownloadTokens.
        var downloadToken = Guid.NewGuid().ToString();
        var url = $"https://firebasestorage.googleapis.com/v0/b/{StorageBucket}/o" +
                  $"?uploadType=media&name={Uri.EscapeDataString(objectPath)}";

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        req.Content = new ByteArrayContent(pdfBytes);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        using var resp = await Http.SendAsync(req);
        // The body is read before the status check so that a failure can report the service's own
        // error message.
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(ParseStorageError(body) ?? $"Hochladen fehlgeschlagen ({(int)resp.StatusCode})");

        // Set download token metadata so the app can fetch via the standard v0 URL
        var metaUrl = $"https://firebasestorage.googleapis.com/v0/b/{StorageBucket}/o/" +
                      $"{Uri.EscapeDataString(objectPath)}";
        // Produces {"metadata":{"firebaseStorageDownloadTokens":"<guid>"}}, which sets the token
        // used by v0 download URLs.
        var metaJson = JsonSerializer.Serialize(new
        {
            metadata = new Dictionary<string, string>
            {
                ["firebaseStorageDownloadTokens"] = downloadToken,
            },
        });
        using var patchReq = new HttpRequestMessage(HttpMethod.Patch, metaUrl);
        patchReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        patchReq.Content = new StringContent(metaJson, Encoding.UTF8, "application/json");
        using var patchResp = await Http.SendAsync(patchReq);
        if (!patchResp.IsSuccessStatusCode)
            throw new InvalidOperationException(ParseStorageError(await patchResp.Content.ReadAsStringAsync())
                ?? $"Download-Token konnte nicht gesetzt werden ({(int)patchResp.StatusCode})");
    }

    /// <summary>
    /// Returns the error message from a Storage error body, or null. Any parse failure, including
    /// an empty or non-JSON body, is swallowed and also gives null, so callers fall back to the
    /// status code.
    /// </summary>
    private static string? ParseStorageError(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error", out var el))
            {
                if (el.TryGetProperty("message", out var msgEl)) return msgEl.GetString();
                if (el.ValueKind == JsonValueKind.String) return el.GetString();
            }
        }
        catch { }
        return null;
    }

    // ---------------------------------------------------------------------------
    // Firestore field builders (REST JSON)
    // ---------------------------------------------------------------------------

    private static object EqualFilter(string field, string value) => new
    {
        fieldFilter = new
        {
            field = new { fieldPath = field },
            op = "EQUAL",
            value = new { stringValue = value },
        },
    };

    /// <summary>
    /// Builds a structured-query filter that matches documents whose array field holds the given
    /// string as one whole element.
    /// </summary>
    private static object ArrayContainsFilter(string field, string value) => new
    {
        fieldFilter = new
        {
            field = new { fieldPath = field },
            op = "ARRAY_CONTAINS",
            value = new { stringValue = value },
        },
    };

    /// <summary>
    /// Null becomes "", so no stringValue is ever sent as JSON null.
    /// </summary>
    private static Dictionary<string, object?> FsString(string v) => new() { ["stringValue"] = v ?? "" };
    private static Dictionary<string, object?> FsBool(bool v) => new() { ["booleanValue"] = v };
    /// <summary>
    /// Firestore REST JSON carries 64-bit integers as strings. Invariant culture keeps the digits
    /// plain, so 3 becomes "3".
    /// </summary>
    private static Dictionary<string, object?> FsInt(long v) => new() { ["integerValue"] = v.ToString(System.Globalization.CultureInfo.InvariantCulture) };
    private static Dictionary<string, object?> FsDouble(double v) => new() { ["doubleValue"] = v };
    /// <summary>
    /// Serializes as "nullValue": null, which Firestore stores as an explicit null.
    /// </summary>
    private static Dictionary<string, object?> FsNull() => new() { ["nullValue"] = null };
    /// <summary>
    /// SpecifyKind relabels the value as UTC without converting it, so "o" ends in "Z". Callers
    /// pass DateTime.UtcNow, so no shift happens.
    /// </summary>
    private static Dictionary<string, object?> FsTimestamp(DateTime utc) => new()
    {
        ["timestampValue"] = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("o"),
    };

    // ---------------------------------------------------------------------------
    // Firestore REST
    // ---------------------------------------------------------------------------

    private static async Task FirestorePatchAsync(string idToken, string documentPath, Dictionary<string, object?> fields)
    {
        // Each key becomes one updateMask.fieldPaths parameter. ["lastSeenAt"], for example, gives
        // "updateMask.fieldPaths=lastSeenAt". Only those fields change, and a document that does
        // not exist is created. documentPath is inserted into the URL unescaped.
        var maskParts = string.Join("&", fields.Keys.Select(k => "updateMask.fieldPaths=" + Uri.EscapeDataString(k)));
        var url = $"https://firestore.googleapis.com/v1/projects/{FirestoreProjectId}/databases/(default)/documents/" +
                  $"{documentPath}?{maskParts}";
        // The request body is {"fields": {...}}, built from the typed-value dictionaries.
        var json = JsonSerializer.Serialize(new { fields });
        using var req = new HttpRequestMessage(HttpMethod.Patch, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(req);
        var body = await resp.Content.ReadAsStringAsync();
        // The body is read before the status check so that the Firestore error message can go into
        // the exception.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(
                ParseFirestoreError(body) ?? $"Firestore-Write fehlgeschlagen ({(int)resp.StatusCode})");
    }

    /// <summary>GET a single Firestore document by path; null if it does not exist.</summary>
    private static async Task<JsonElement?> FirestoreGetDocumentAsync(string idToken, string documentPath)
    {
        var url = $"https://firestore.googleapis.com/v1/projects/{FirestoreProjectId}/databases/(default)/documents/" + documentPath;
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        using var resp = await Http.SendAsync(req);
        var body = await resp.Content.ReadAsStringAsync();
        // A 404 is returned as null, so callers can tell a missing document apart from a failed
        // read, which throws.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(
                ParseFirestoreError(body) ?? $"Firestore-Read fehlgeschlagen ({(int)resp.StatusCode})");
        using var doc = JsonDocument.Parse(body);
        // Clone keeps the element valid after the JsonDocument is disposed at the end of the
        // method.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Loads a whole collection into memory, 300 documents per page, following nextPageToken until
    /// it is missing or empty.
    /// </summary>
    private static async Task<List<JsonElement>> FirestoreListDocumentsAsync(string idToken, string collectionPath)
    {
        var result = new List<JsonElement>();
        string? pageToken = null;
        do
        {
            var url = $"https://firestore.googleapis.com/v1/projects/{FirestoreProjectId}/databases/(default)/documents/" +
                      $"{collectionPath}?pageSize=300";
            if (!string.IsNullOrEmpty(pageToken))
                url += "&pageToken=" + Uri.EscapeDataString(pageToken);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
            using var resp = await Http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    ParseFirestoreError(body) ?? $"Firestore-List fehlgeschlagen ({(int)resp.StatusCode})");
            using var doc = JsonDocument.Parse(body);
            // Resetting the token means a page without nextPageToken ends the loop.
            pageToken = null;
            if (doc.RootElement.TryGetProperty("documents", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var d in arr.EnumerateArray())
                    result.Add(d.Clone());
            }
            if (doc.RootElement.TryGetProperty("nextPageToken", out var tokEl))
                pageToken = tokEl.GetString();
        }
        while (!string.IsNullOrEmpty(pageToken));
        return result;
    }

    /// <summary>
    /// The query's parent is clients/{clientId}/locations/{locationId}, and collectionId names a
    /// direct child collection of it. Unlike the other helpers, it escapes the two IDs before
    /// putting them into the path.
    /// </summary>
    private static async Task<List<JsonElement>> FirestoreRunQueryAsync(
        string idToken, string clientId, string locationId, string collectionId,
        object whereFilter, int limit)
    {
        var result = new List<JsonElement>();
        var url = $"https://firestore.googleapis.com/v1/projects/{FirestoreProjectId}/databases/(default)/documents/" +
                  $"clients/{Uri.EscapeDataString(clientId)}/locations/{Uri.EscapeDataString(locationId)}:runQuery";
        var body = new
        {
            structuredQuery = new
            {
                from = new[] { new { collectionId } },
                where = whereFilter,
                limit,
            },
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        req.Content = new StringContent(
            JsonSerializer.Serialize(body),
            Encoding.UTF8,
            "application/json");

        using var resp = await Http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(
                ParseFirestoreError(text) ?? $"Firestore-Fehler ({(int)resp.StatusCode})");

        using var doc = JsonDocument.Parse(text);
        // runQuery answers with an array of objects. Entries without "document", for example those
        // carrying only a readTime, are skipped.
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            return result;

        foreach (var item in doc.RootElement.EnumerateArray())
        {
            if (item.TryGetProperty("document", out var docEl))
                result.Add(docEl.Clone());
        }
        return result;
    }

    /// <summary>
    /// Extracts error.message from a Firestore error body. Any other shape, or a body that fails to
    /// parse, gives null.
    /// </summary>
    private static string? ParseFirestoreError(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error", out var err) &&
                err.TryGetProperty("message", out var msg))
                return msg.GetString();
        }
        catch { }
        return null;
    }

    // ---------------------------------------------------------------------------
    // Firestore document parsing
    // ---------------------------------------------------------------------------

    private static string DocIdFromName(JsonElement document)
    {
        // The name is the full resource path, so ".../patients/abc" gives "abc". A document
        // without a name gives "", which callers treat as no ID.
        if (!document.TryGetProperty("name", out var nameEl)) return "";
        var name = nameEl.GetString() ?? "";
        if (!name.Contains('/')) return name;
        return name[(name.LastIndexOf('/') + 1)..];
    }

    /// <summary>
    /// Returns null when the document has no ID or no fields object. A patient without externalId
    /// shows its importId instead.
    /// </summary>
    private static ResolvedPatient? ParseFirestorePatient(JsonElement document)
    {
        var id = DocIdFromName(document);
        if (string.IsNullOrWhiteSpace(id)) return null;
        if (!document.TryGetProperty("fields", out var fields) || fields.ValueKind != JsonValueKind.Object)
            return null;

        var patient = new ResolvedPatient
        {
            Id = id,
            FirstName = ReadStringField(fields, "firstName"),
            LastName = ReadStringField(fields, "lastName"),
            ExternalId = ReadStringField(fields, "externalId"),
            BirthDateMs = ReadTimestampMs(fields, "birthDate"),
            SearchIndexes = ReadStringArrayField(fields, "searchIndexes"),
        };

        if (string.IsNullOrWhiteSpace(patient.ExternalId))
            patient.ExternalId = ReadStringField(fields, "importId");

        return patient;
    }

    /// <summary>
    /// seen.Add runs before the hidden check, so a hidden user is marked as seen and stays out of
    /// both passes.
    /// </summary>
    private static void AddDoctorIfEligible(
        string userId,
        string fallbackName,
        List<ResolvedDoctor> list,
        HashSet<string> seen,
        Dictionary<string, JsonElement> usersById)
    {
        if (string.IsNullOrWhiteSpace(userId) || !seen.Add(userId))
            return;

        // When the user is not in the dictionary, userDoc stays a default JsonElement. The
        // ValueKind checks below avoid calling TryGetProperty on it, which would throw.
        usersById.TryGetValue(userId, out var userDoc);
        var fields = userDoc.ValueKind == JsonValueKind.Object &&
                     userDoc.TryGetProperty("fields", out var f)
            ? f
            : default;

        if (fields.ValueKind == JsonValueKind.Object &&
            ReadBoolField(fields, "hidden"))
            return;

        var first = fields.ValueKind == JsonValueKind.Object
            ? ReadStringField(fields, "firstName") : "";
        var last = fields.ValueKind == JsonValueKind.Object
            ? ReadStringField(fields, "lastName") : "";
        // When the user has no last name, the calendar name is shown in its place. In the users
        // pass that fallback is "".
        if (string.IsNullOrWhiteSpace(last))
            last = fallbackName;

        var title = fields.ValueKind == JsonValueKind.Object
            ? ReadStringField(fields, "title") : "";
        var sig = fields.ValueKind == JsonValueKind.Object
            ? ReadStringField(fields, "signature") : "";
        // The same more-than-100-characters rule is used when a signature is stamped into an
        // upload.
        var hasSig = sig.Length > 100;

        list.Add(new ResolvedDoctor
        {
            Id = userId,
            FirstName = first,
            LastName = last,
            Title = title,
            HasSignature = hasSig,
        });
    }

    /// <summary>
    /// Reads stringValue, or else integerValue, which REST JSON also carries as a string. A missing
    /// field or any other value type gives "".
    /// </summary>
    private static string ReadStringField(JsonElement fields, string key)
    {
        if (!fields.TryGetProperty(key, out var f)) return "";
        if (f.TryGetProperty("stringValue", out var s)) return s.GetString() ?? "";
        if (f.TryGetProperty("integerValue", out var i))
            return i.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// Only a literal true booleanValue counts. A missing field or a non-boolean gives false.
    /// </summary>
    private static bool ReadBoolField(JsonElement fields, string key)
    {
        if (!fields.TryGetProperty(key, out var f)) return false;
        return f.TryGetProperty("booleanValue", out var b) && b.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Only string entries are kept, and empty strings are dropped. A missing field or a non-array
    /// gives an empty list.
    /// </summary>
    private static List<string> ReadStringArrayField(JsonElement fields, string key)
    {
        var list = new List<string>();
        if (!fields.TryGetProperty(key, out var f)) return list;
        if (!f.TryGetProperty("arrayValue", out var arr)) return list;
        if (!arr.TryGetProperty("values", out var values) || values.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var v in values.EnumerateArray())
        {
            if (v.TryGetProperty("stringValue", out var sv))
            {
                var s = sv.GetString();
                if (!string.IsNullOrEmpty(s)) list.Add(s);
            }
        }
        return list;
    }

    /// <summary>
    /// A timestampValue is parsed and converted to Unix milliseconds. An integerValue is taken as
    /// milliseconds already. Anything else gives null.
    /// </summary>
    private static long? ReadTimestampMs(JsonElement fields, string key)
    {
        if (!fields.TryGetProperty(key, out var f)) return null;
        if (f.TryGetProperty("timestampValue", out var ts) &&
            DateTimeOffset.TryParse(ts.GetString(), out var dto))
            return dto.ToUnixTimeMilliseconds();
        if (f.TryGetProperty("integerValue", out var iv) &&
            long.TryParse(iv.GetString(), out var ms))
            return ms;
        return null;
    }

    /// <summary>
    /// Converts the base64url payload to standard base64 and restores the padding. A remainder of 2
    /// gets "==" and a remainder of 3 gets "=", so 22 characters become 24. A remainder of 1 is
    /// left unpadded, and FromBase64String then throws.
    /// </summary>
    private static JsonElement DecodeJwtPayload(string jwt)
    {
        var parts = jwt.Split('.');
        if (parts.Length < 2) throw new InvalidOperationException("Ungültiges Token.");
        var seg = parts[1].Replace('-', '+').Replace('_', '/');
        switch (seg.Length % 4)
        {
            case 2: seg += "=="; break;
            case 3: seg += "="; break;
        }
        var bytes = Convert.FromBase64String(seg);
        using var doc = JsonDocument.Parse(bytes);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// A missing claim gives "". Non-string claims are returned in their JSON text form, so the
    /// number 42 becomes "42".
    /// </summary>
    private static string ClaimString(JsonElement claims, string key)
    {
        if (!claims.TryGetProperty(key, out var el)) return "";
        return el.ValueKind == JsonValueKind.String ? (el.GetString() ?? "") : el.ToString();
    }
}
