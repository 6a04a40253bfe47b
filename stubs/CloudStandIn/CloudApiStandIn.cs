// Stand-in for the Microsoft Graph, Google Drive and Google People endpoints that CloudSyncService
// and ContactSyncService call: it keeps the settings file (OneDrive app folder, Drive appDataFolder)
// and lists the contacts and other contacts, with photos, that the run gives it. It serves the
// services' own paths on loopback, so setting AuthenticationService.CloudApiEndpointKey
// ("CloudApiEndpoint") to BaseAddress sends all of them here.
using System.Net;
using System.Text.Json;

namespace PhotoOrganizerAI.CloudStandIn;

public sealed class StandInContact
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string DisplayName { get; set; } = string.Empty;
    public string GivenName { get; set; } = string.Empty;
    public string FamilyName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public byte[]? Photo { get; set; }
}

public sealed class CloudApiStandIn : LoopbackStandIn
{
    private const string DriveFileId = "settings-json";

    /// <summary>settings.json in the OneDrive app folder; null when absent.</summary>
    public byte[]? OneDriveSettingsFile { get; set; }

    /// <summary>settings.json in the Google Drive appDataFolder; null when absent.</summary>
    public byte[]? GoogleDriveSettingsFile { get; set; }

    public List<StandInContact> Contacts { get; } = new();

    /// <summary>Google's "other contacts": people the account has mailed without saving them.</summary>
    public List<StandInContact> OtherContacts { get; } = new();

    public string? LastBearerToken { get; private set; }

    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = PathOf(request);
        var method = request.HttpMethod;

        // Contact photo addresses, as Google hands them out, are fetched without a token.
        if (method == "GET" && path.StartsWith("/photos/"))
        {
            var photo = FindContact(path["/photos/".Length..])?.Photo;
            if (photo != null) await WriteAsync(response, photo, "image/jpeg");
            else response.StatusCode = 404;
            return;
        }

        var auth = request.Headers["Authorization"] ?? "";
        var token = auth.StartsWith("Bearer ") ? auth["Bearer ".Length..] : "";
        // Any non-empty bearer token passes here, whereas the real Graph and Google endpoints
        // reject tokens they did not issue or that have expired.
        if (token.Length == 0)
        {
            await WriteJsonAsync(response, new { error = new { code = "InvalidAuthenticationToken", message = "Access token is empty or not valid." } }, 401);
            return;
        }
        LastBearerToken = token;

        switch (method, path)
        {
            // Microsoft Graph: OneDrive app folder
            case ("GET", "/v1.0/me/drive/special/approot:/settings.json:/content"):
                if (OneDriveSettingsFile != null) await WriteAsync(response, OneDriveSettingsFile, "application/json");
                else response.StatusCode = 404;
                return;
            case ("PUT", "/v1.0/me/drive/special/approot:/settings.json:/content"):
                OneDriveSettingsFile = await ReadBodyAsync(request);
                await WriteJsonAsync(response, new { id = DriveFileId, name = "settings.json" }, 201);
                return;

            // Google Drive: appDataFolder
            case ("GET", "/drive/v3/files"):
                // No query parameter is read: the one settings file is listed whatever the request
                // asks for, whereas Drive filters the list by the query and spaces it is given.
                await WriteJsonAsync(response, new { files = GoogleDriveSettingsFile != null ? new[] { new { id = DriveFileId } } : [] });
                return;
            case ("POST", "/drive/v3/files"):
                // The request body is ignored, so a created file starts empty; Drive itself stores
                // content sent along with a media or multipart create.
                GoogleDriveSettingsFile ??= [];
                await WriteJsonAsync(response, new { id = DriveFileId, name = "settings.json" });
                return;
            case ("GET", "/drive/v3/files/" + DriveFileId):
                if (GoogleDriveSettingsFile != null) await WriteAsync(response, GoogleDriveSettingsFile, "application/json");
                else response.StatusCode = 404;
                return;
            case ("PATCH", "/upload/drive/v3/files/" + DriveFileId):
                if (GoogleDriveSettingsFile == null) { response.StatusCode = 404; return; }
                GoogleDriveSettingsFile = await ReadBodyAsync(request);
                await WriteJsonAsync(response, new { id = DriveFileId });
                return;

            // Google People
            case ("GET", "/v1/people/me/connections"):
                // All contacts come back in one response with no next-page token, whereas the
                // People and Graph contact lists are paged.
                await WriteJsonAsync(response, new { connections = Contacts.Select(GooglePerson).ToArray(), totalPeople = Contacts.Count });
                return;
            case ("GET", "/v1/otherContacts"):
                await WriteJsonAsync(response, new { otherContacts = OtherContacts.Select(GooglePerson).ToArray() });
                return;

            // Microsoft Graph: contacts
            case ("GET", "/v1.0/me/contacts"):
                await WriteJsonAsync(response, new Dictionary<string, object> { ["value"] = Contacts.Select(MicrosoftContact).ToArray() });
                return;
            case ("POST", "/v1.0/$batch"):
                await WriteJsonAsync(response, new { responses = BatchResponses(JsonDocument.Parse(await ReadBodyAsync(request)).RootElement) });
                return;
        }
        response.StatusCode = 404;
    }

    // Graph $batch of "/me/contacts/{id}/photo/$value" requests; photos come back base64 in the body.
    private List<object> BatchResponses(JsonElement batch)
    {
        var responses = new List<object>();
        foreach (var item in batch.GetProperty("requests").EnumerateArray())
        {
            var id = item.GetProperty("id").GetString();
            var url = item.GetProperty("url").GetString() ?? "";
            var parts = url.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var photo = parts.Length == 5 && parts[0] == "me" && parts[1] == "contacts" && parts[3] == "photo" ? FindContact(parts[2])?.Photo : null;
            responses.Add(photo != null
                ? new { id, status = 200, body = (object)Convert.ToBase64String(photo) }
                : new { id, status = 404, body = (object)new { error = new { code = "ImageNotFound" } } });
        }
        return responses;
    }

    private StandInContact? FindContact(string id) => Contacts.Concat(OtherContacts).FirstOrDefault(c => c.Id == id);

    private object GooglePerson(StandInContact c) => new
    {
        resourceName = $"people/{c.Id}",
        names = new[] { new { displayName = c.DisplayName, givenName = c.GivenName, familyName = c.FamilyName } },
        emailAddresses = string.IsNullOrEmpty(c.Email) ? [] : new[] { new { value = c.Email } },
        phoneNumbers = string.IsNullOrEmpty(c.Phone) ? [] : new[] { new { value = c.Phone } },
        photos = c.Photo == null ? [] : new[] { new { url = $"{BaseAddress}/photos/{c.Id}", @default = false } }
    };

    private static object MicrosoftContact(StandInContact c) => new
    {
        id = c.Id,
        displayName = c.DisplayName,
        givenName = c.GivenName,
        surname = c.FamilyName,
        mail = c.Email,
        emailAddresses = string.IsNullOrEmpty(c.Email) ? [] : new[] { new { address = c.Email } },
        mobilePhone = c.Phone,
        businessPhones = Array.Empty<string>()
    };
}
