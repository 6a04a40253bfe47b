/*
 * Fetches a signed-in user's contacts from the Google People API or Microsoft Graph with a bearer
 * token, and returns them as ContactInfo entries in a ContactFetchResult together with photo
 * bytes. Each provider fetch reads the user's own profile first, then pages through saved
 * contacts; Google also makes one request for "other contacts". Photos are filled last: Google
 * entries by downloading each PhotoUrl, Microsoft entries by Graph batch requests keyed by the
 * contact id held in PhotoUrl. Error bodies go through CheckGoogleError or CheckMicrosoftError,
 * which turn them into the result's flags, message and activation URL. Photo work runs as
 * concurrent tasks capped by semaphores, and each task writes only to contacts no other task
 * touches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Services;

public class ContactSyncService
{
    private readonly ILogger<ContactSyncService> _logger;
    /// <summary>
    /// One client is shared by every request, including the concurrent photo tasks. Each request
    /// sets its own Authorization header instead of using default headers, so requests do not share
    /// header state.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Captured once at construction and may be null when no AuthenticationService is passed; it is
    /// handed to ReplaceHost for every URL that goes through ApiUrl.
    /// </summary>
    private readonly string? _apiEndpoint;

    /// <summary>
    /// An injected handler lets the HTTP traffic be replaced. Without one, a default HttpClient is
    /// created. The API base address is the one in force at start (AuthenticationService.CloudApiEndpoint):
    /// this service is first resolved by a contact sync, after a profile switch has changed the settings file.
    /// </summary>
    public ContactSyncService(ILogger<ContactSyncService> logger, HttpMessageHandler? handler = null, AuthenticationService? authService = null)
    {
        _logger = logger;
        _httpClient = handler != null ? new HttpClient(handler) : new HttpClient();
        _apiEndpoint = authService?.CloudApiEndpoint;
    }

    private string ApiUrl(string url) => AuthenticationService.ReplaceHost(url, _apiEndpoint);

    /// <summary>
    /// Reads the profile, then the connections pages, then one page of other contacts, and then
    /// downloads photos. Contacts gathered before an exception stay in the returned result, with
    /// IsSuccess false and ErrorMessage set.
    /// </summary>
    public async Task<ContactFetchResult> FetchGoogleContactsAsync(string accessToken)
    {
        var result = new ContactFetchResult();
        try
        {
            // Profile errors are logged at debug level and swallowed here, so a failing profile
            // call never stops the contact listing by itself. CheckGoogleError can still set
            // IsServiceDisabled, which the check below acts on.
            try
            {
                var meUrl = ApiUrl("https://people.googleapis.com/v1/people/me?personFields=names,emailAddresses,phoneNumbers,photos");
                using var reqMe = new HttpRequestMessage(HttpMethod.Get, meUrl);
                reqMe.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using var resMe = await _httpClient.SendAsync(reqMe).ConfigureAwait(false);
                if (resMe.IsSuccessStatusCode)
                {
                    var meElem = await resMe.Content.ReadFromJsonAsync<JsonElement>().ConfigureAwait(false);
                    var meContact = ParseGooglePerson(meElem);
                    if (meContact != null && !string.IsNullOrWhiteSpace(meContact.Name))
                    {
                        // The profile entry is added first and without a duplicate check, so a
                        // connection with the same name (ignoring case) is dropped later in its
                        // favour.
                        result.Contacts.Add(meContact);
                    }
                }
                else
                {
                    var errBody = await resMe.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _logger.LogDebug("Fetching Google me profile info returned {Status}: {Err}", resMe.StatusCode, errBody);
                    CheckGoogleError(resMe.StatusCode, errBody, result);
                }
            }
            catch (Exception meEx)
            {
                _logger.LogDebug(meEx, "Fetching Google me profile info skipped.");
            }

            // A disabled People API found on the profile call ends the fetch here with no contacts
            // and no further requests.
            if (result.IsServiceDisabled)
            {
                return result;
            }

            // 1. Fetch saved contacts from connections
            string? pageToken = null;
            int pageCount = 0;
            // At most 20 pages of up to 1000 connections are read, so no more than 20,000
            // connections are ever examined, even if Google still returns a nextPageToken.
            do
            {
                var url = ApiUrl($"https://people.googleapis.com/v1/people/me/connections?personFields=names,emailAddresses,phoneNumbers,photos&pageSize=1000")
                          + (pageToken != null ? $"&pageToken={Uri.EscapeDataString(pageToken)}" : "");

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using var res = await _httpClient.SendAsync(req).ConfigureAwait(false);
                // A failed page stops paging and marks the result failed, which also skips the
                // other-contacts request below. Contacts from earlier pages are kept.
                if (!res.IsSuccessStatusCode)
                {
                    var errBody = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _logger.LogWarning("Google contacts connections API error {Status}: {Err}", res.StatusCode, errBody);
                    CheckGoogleError(res.StatusCode, errBody, result);
                    result.IsSuccess = false;
                    break;
                }

                var json = await res.Content.ReadFromJsonAsync<JsonElement>().ConfigureAwait(false);

                // A page with no "connections" property adds nothing but still advances the page
                // token.
                if (json.TryGetProperty("connections", out var connectionsElem))
                {
                    foreach (var connection in connectionsElem.EnumerateArray())
                    {
                        var contact = ParseGooglePerson(connection);
                        // Duplicates are matched on display name only, ignoring case, and the
                        // first entry wins. For example, "Ana Li" from the profile keeps a later
                        // connection named "ana li" out, even if its email differs.
                        if (contact != null && !result.Contacts.Any(c => c.Name.Equals(contact.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            result.Contacts.Add(contact);
                        }
                    }
                }

                // A missing nextPageToken yields null, which ends the loop after this page.
                pageToken = json.TryGetProperty("nextPageToken", out var nextTokenElem) ? nextTokenElem.GetString() : null;
                pageCount++;
            }
            while (pageToken != null && pageCount < 20);

            // 2. Fetch autocompleted contacts from other contacts
            if (result.IsSuccess)
            {
                // Runs only while IsSuccess is still set after the connections loop. Any failure
                // here, whether HTTP or parsing, is logged at debug level and leaves the result
                // unchanged.
                try
                {
                    // One request is made here, with no page loop, so only the first response of
                    // up to 1000 other contacts is used.
                    var otherUrl = ApiUrl($"https://people.googleapis.com/v1/otherContacts?readMask=names,emailAddresses,phoneNumbers,photos&pageSize=1000");
                    using var reqOpt = new HttpRequestMessage(HttpMethod.Get, otherUrl);
                    reqOpt.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    using var resOpt = await _httpClient.SendAsync(reqOpt).ConfigureAwait(false);
                    if (resOpt.IsSuccessStatusCode)
                    {
                        var jsonOpt = await resOpt.Content.ReadFromJsonAsync<JsonElement>().ConfigureAwait(false);
                        if (jsonOpt.TryGetProperty("otherContacts", out var otherContactsElem))
                        {
                            foreach (var person in otherContactsElem.EnumerateArray())
                            {
                                var contact = ParseGooglePerson(person);
                                if (contact != null && !result.Contacts.Any(c => c.Name.Equals(contact.Name, StringComparison.OrdinalIgnoreCase)))
                                {
                                    result.Contacts.Add(contact);
                                }
                            }
                        }
                    }
                    else
                    {
                        var errBody = await resOpt.Content.ReadAsStringAsync().ConfigureAwait(false);
                        _logger.LogDebug("Google otherContacts fetch returned {Status}: {Err}", resOpt.StatusCode, errBody);
                    }
                }
                catch (Exception oEx)
                {
                    _logger.LogDebug(oEx, "Fetching Google otherContacts skipped.");
                }
            }

            // Google photos are downloaded once, after both lists are merged, so each surviving
            // contact is fetched once.
            if (result.Contacts.Count > 0)
            {
                await DownloadContactPhotosAsync(result.Contacts).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch Google contacts.");
            result.IsSuccess = false;
            result.ErrorMessage = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Classifies a Google error body. First the details array sets IsServiceDisabled or
    /// IsScopeMissing and picks up an activation URL. Then a text check on the message catches
    /// disabled APIs that have no matching reason. A 403 with no disabled signal counts as a
    /// missing scope. An empty body changes nothing, so callers that need a failure set IsSuccess
    /// themselves.
    /// </summary>
    private void CheckGoogleError(System.Net.HttpStatusCode statusCode, string? errBody, ContactFetchResult result)
    {
        try
        {
            // A blank body leaves every flag and ErrorMessage as they were.
            if (string.IsNullOrWhiteSpace(errBody))
            {
                return;
            }

            using var doc = JsonDocument.Parse(errBody);
            if (doc.RootElement.TryGetProperty("error", out var errElem))
            {
                var message = errElem.TryGetProperty("message", out var mElem) ? mElem.GetString() ?? "" : "";
                var status = errElem.TryGetProperty("status", out var sElem) ? sElem.GetString() : null;

                // Every element of details is examined. A later detail carrying
                // metadata.activationUrl overwrites one found earlier.
                if (errElem.TryGetProperty("details", out var detailsElem) && detailsElem.ValueKind == JsonValueKind.Array)
                {
                    foreach (var detail in detailsElem.EnumerateArray())
                    {
                        if (detail.TryGetProperty("reason", out var reasonElem))
                        {
                            var reason = reasonElem.GetString() ?? "";
                            // SERVICE_DISABLED and ACCESS_NOT_CONFIGURED are matched as whole
                            // words ignoring case. Any other reason that merely contains SCOPE or
                            // INSUFFICIENT counts as a missing scope, for example
                            // ACCESS_TOKEN_SCOPE_INSUFFICIENT.
                            if (reason.Equals("SERVICE_DISABLED", StringComparison.OrdinalIgnoreCase) || reason.Equals("ACCESS_NOT_CONFIGURED", StringComparison.OrdinalIgnoreCase))
                            {
                                result.IsServiceDisabled = true;
                                result.IsSuccess = false;
                            }
                            else if (reason.Contains("SCOPE", StringComparison.OrdinalIgnoreCase) || reason.Contains("INSUFFICIENT", StringComparison.OrdinalIgnoreCase))
                            {
                                result.IsScopeMissing = true;
                                result.IsSuccess = false;
                            }
                        }

                        if (detail.TryGetProperty("metadata", out var metaElem) && metaElem.TryGetProperty("activationUrl", out var urlElem))
                        {
                            result.ActivationUrl = urlElem.GetString();
                        }

                        // links is read only while no activation URL has been found yet, and it
                        // takes the first link that has a url property.
                        if (string.IsNullOrEmpty(result.ActivationUrl) && detail.TryGetProperty("links", out var linksElem) && linksElem.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var link in linksElem.EnumerateArray())
                            {
                                if (link.TryGetProperty("url", out var linkUrlElem))
                                {
                                    result.ActivationUrl = linkUrlElem.GetString();
                                    break;
                                }
                            }
                        }
                    }
                }

                // Fallback direct activation URL detection from string
                if (message.Contains("disabled", StringComparison.OrdinalIgnoreCase) || message.Contains("has not been used", StringComparison.OrdinalIgnoreCase))
                {
                    // Reached when the message contains "disabled" or "has not been used",
                    // ignoring case, whatever the details said, so the service-disabled flag can
                    // be set here even without a reason code.
                    result.IsServiceDisabled = true;
                    result.IsSuccess = false;
                    if (string.IsNullOrEmpty(result.ActivationUrl))
                    {
                        var idx = message.IndexOf("https://console.developers.google.com", StringComparison.OrdinalIgnoreCase);
                        if (idx >= 0)
                        {
                            int spaceIdx = message.IndexOfAny(new[] { ' ', '\r', '\n', '\t' }, idx);
                            result.ActivationUrl = spaceIdx > idx ? message.Substring(idx, spaceIdx - idx) : message.Substring(idx);
                        }
                    }
                }
                else if (statusCode == System.Net.HttpStatusCode.Forbidden && !result.IsServiceDisabled)
                {
                    // A 403 that is not a disabled service counts as a missing scope, even when no
                    // reason in details said so.
                    result.IsScopeMissing = true;
                    result.IsSuccess = false;
                }

                // The parsed message is preferred; the raw body is kept only when the message is
                // blank. If the body has no "error" object, ErrorMessage is not touched.
                result.ErrorMessage = string.IsNullOrWhiteSpace(message) ? errBody : message;
            }
        }
        catch (Exception ex)
        {
            // For a body that is not JSON, the raw text becomes the message. IsSuccess is cleared
            // only for a 403 here, and no flag is set.
            _logger.LogDebug(ex, "Failed to parse Google API error response.");
            result.ErrorMessage = errBody;
            if (statusCode == System.Net.HttpStatusCode.Forbidden)
            {
                result.IsSuccess = false;
            }
        }
    }

    /// <summary>
    /// Unlike the Google check, this always marks the result failed, even for an empty body. 401,
    /// 403 and any code containing AccessDenied all count as a missing scope.
    /// </summary>
    private void CheckMicrosoftError(System.Net.HttpStatusCode statusCode, string? errBody, ContactFetchResult result)
    {
        try
        {
            result.IsSuccess = false;
            if (string.IsNullOrWhiteSpace(errBody))
            {
                return;
            }

            using var doc = JsonDocument.Parse(errBody);
            if (doc.RootElement.TryGetProperty("error", out var errElem))
            {
                var message = errElem.TryGetProperty("message", out var mElem) ? mElem.GetString() ?? "" : "";
                var code = errElem.TryGetProperty("code", out var cElem) ? cElem.GetString() ?? "" : "";

                // Falls back to the error code when the message is blank, so ErrorMessage can end
                // up empty if both are missing.
                result.ErrorMessage = string.IsNullOrWhiteSpace(message) ? code : message;
                if (statusCode == System.Net.HttpStatusCode.Forbidden || statusCode == System.Net.HttpStatusCode.Unauthorized || code.Contains("AccessDenied", StringComparison.OrdinalIgnoreCase))
                {
                    result.IsScopeMissing = true;
                }
            }
        }
        catch (Exception ex)
        {
            // On a parse failure the raw body becomes the message, and only a 403 still sets
            // IsScopeMissing.
            _logger.LogDebug(ex, "Failed to parse Microsoft API error response.");
            result.ErrorMessage = errBody;
            if (statusCode == System.Net.HttpStatusCode.Forbidden)
            {
                result.IsScopeMissing = true;
            }
        }
    }

    /// <summary>
    /// Builds a ContactInfo from one People API person, using the first element of each array
    /// field. Returns null when no usable name exists, and callers treat a null as skipped.
    /// </summary>
    private ContactInfo? ParseGooglePerson(JsonElement person)
    {
        var name = string.Empty;
        var firstName = string.Empty;
        var lastName = string.Empty;

        if (person.TryGetProperty("names", out var namesElem) && namesElem.GetArrayLength() > 0)
        {
            var nameElem = namesElem[0];
            name = nameElem.TryGetProperty("displayName", out var dnElem) ? dnElem.GetString() ?? "" : "";
            firstName = nameElem.TryGetProperty("givenName", out var gnElem) ? gnElem.GetString() ?? "" : "";
            lastName = nameElem.TryGetProperty("familyName", out var fnElem) ? fnElem.GetString() ?? "" : "";
        }

        // Builds a name when displayName is blank but givenName is present. For example, givenName
        // "Ana" with no familyName gives "Ana " trimmed to "Ana". A person with only a familyName
        // gets no name and is dropped.
        if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(firstName))
        {
            name = $"{firstName} {lastName}".Trim();
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var email = string.Empty;
        if (person.TryGetProperty("emailAddresses", out var emailsElem) && emailsElem.GetArrayLength() > 0)
        {
            email = emailsElem[0].TryGetProperty("value", out var valElem) ? valElem.GetString() ?? "" : "";
        }

        var phone = string.Empty;
        if (person.TryGetProperty("phoneNumbers", out var phonesElem) && phonesElem.GetArrayLength() > 0)
        {
            phone = phonesElem[0].TryGetProperty("value", out var valElem) ? valElem.GetString() ?? "" : "";
        }

        var jobTitle = string.Empty;
        var company = string.Empty;
        // The personFields and readMask lists in this class do not ask for organizations, so job
        // title and company stay empty unless a response includes them anyway.
        if (person.TryGetProperty("organizations", out var orgsElem) && orgsElem.GetArrayLength() > 0)
        {
            var org = orgsElem[0];
            jobTitle = org.TryGetProperty("title", out var titleElem) ? titleElem.GetString() ?? "" : "";
            company = org.TryGetProperty("name", out var nElem) ? nElem.GetString() ?? "" : "";
        }

        var resourceName = person.TryGetProperty("resourceName", out var resElem) ? resElem.GetString() ?? "" : "";

        var photoUrl = string.Empty;
        // The first photo whose "default" flag is absent or false is taken. If every photo is
        // marked default, PhotoUrl stays empty and no download happens.
        if (person.TryGetProperty("photos", out var photosElem) && photosElem.GetArrayLength() > 0)
        {
            JsonElement? photoElem = null;
            foreach (var p in photosElem.EnumerateArray())
            {
                if (!p.TryGetProperty("default", out var defElem) || !defElem.GetBoolean())
                {
                    photoElem = p;
                    break;
                }
            }

            if (photoElem.HasValue)
            {
                var rawUrl = photoElem.Value.TryGetProperty("url", out var uElem) ? uElem.GetString() : null;
                if (!string.IsNullOrEmpty(rawUrl))
                {
                    var eqIdx = rawUrl.LastIndexOf('=');
                    photoUrl = eqIdx > 0 ? rawUrl.Substring(0, eqIdx) : rawUrl;
                }
            }
        }

        return new ContactInfo
        {
            Provider = "Google",
            ProviderContactId = resourceName,
            Name = name,
            FirstName = firstName,
            LastName = lastName,
            Email = email,
            Phone = phone,
            JobTitle = jobTitle,
            Company = company,
            PhotoUrl = photoUrl
        };
    }

    /// <summary>
    /// Reads the profile and its photo, then up to 20 pages of contacts, then fills photos through
    /// Graph batches. Unlike the Google path, contacts are not checked for duplicate names, and the
    /// profile entry goes through the batch step as well, because its PhotoUrl holds its id.
    /// </summary>
    public async Task<ContactFetchResult> FetchMicrosoftContactsAsync(string accessToken)
    {
        var result = new ContactFetchResult();
        try
        {
            // 0. Fetch personal profile info
            try
            {
                var meUrl = ApiUrl($"https://graph.microsoft.com/v1.0/me?$select=id,displayName,mail,userPrincipalName,mobilePhone,businessPhones");
                using var reqMe = new HttpRequestMessage(HttpMethod.Get, meUrl);
                reqMe.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using var resMe = await _httpClient.SendAsync(reqMe).ConfigureAwait(false);
                if (resMe.IsSuccessStatusCode)
                {
                    var meElem = await resMe.Content.ReadFromJsonAsync<JsonElement>().ConfigureAwait(false);
                    var meContact = ParseMicrosoftContact(meElem);
                    if (meContact != null && !string.IsNullOrWhiteSpace(meContact.Name))
                    {
                        // Try to fetch current user photo
                        try
                        {
                            // The profile photo is read as raw bytes from a single request. A
                            // failure only skips the photo; the profile entry is still added.
                            var meIdUrl = ApiUrl($"https://graph.microsoft.com/v1.0/me/photo/$value");
                            using var reqPhoto = new HttpRequestMessage(HttpMethod.Get, meIdUrl);
                            reqPhoto.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                            using var resPhoto = await _httpClient.SendAsync(reqPhoto).ConfigureAwait(false);
                            if (resPhoto.IsSuccessStatusCode)
                            {
                                meContact.PhotoBytes = await resPhoto.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                            }
                        }
                        catch (Exception photoEx)
                        {
                            _logger.LogDebug(photoEx, "Fetching Microsoft me photo skipped.");
                        }
                        result.Contacts.Add(meContact);
                    }
                }
            }
            catch (Exception meEx)
            {
                _logger.LogDebug(meEx, "Fetching Microsoft me profile info skipped.");
            }

            // Graph caps $top per page, and the loop stops after 20 pages as the Google loop does.
            // The query does not select givenName, surname, jobTitle or companyName.
            string? url = ApiUrl($"https://graph.microsoft.com/v1.0/me/contacts?$select=id,displayName,emailAddresses,mobilePhone,businessPhones&$top=999");
            int pageCount = 0;
            while (url != null && pageCount < 20)
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using var res = await _httpClient.SendAsync(req).ConfigureAwait(false);
                if (!res.IsSuccessStatusCode)
                {
                    var errBody = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _logger.LogWarning("Microsoft contacts API error {Status}: {Err}", res.StatusCode, errBody);
                    // Failed pages stop paging. CheckMicrosoftError always clears IsSuccess, and
                    // contacts from earlier pages are kept.
                    CheckMicrosoftError(res.StatusCode, errBody, result);
                    result.IsSuccess = false;
                    break;
                }

                var json = await res.Content.ReadFromJsonAsync<JsonElement>().ConfigureAwait(false);

                if (json.TryGetProperty("value", out var valueElem))
                {
                    foreach (var person in valueElem.EnumerateArray())
                    {
                        var contact = ParseMicrosoftContact(person);
                        if (contact != null)
                        {
                            result.Contacts.Add(contact);
                        }
                    }
                }

                // The next link is a full URL from Graph and is sent as given on the next pass. A
                // missing link ends the loop.
                url = json.TryGetProperty("@odata.nextLink", out var nextElem) ? nextElem.GetString() : null;
                pageCount++;
            }

            if (result.Contacts.Count > 0)
            {
                await FetchMicrosoftContactPhotosAsync(result.Contacts, accessToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch Microsoft contacts.");
            result.IsSuccess = false;
            result.ErrorMessage = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Maps either a /me profile or a contact item. The email and phone fallbacks cover the profile
    /// shape, which has mail and businessPhones instead of emailAddresses. Returns null when no
    /// name can be formed.
    /// </summary>
    private ContactInfo? ParseMicrosoftContact(JsonElement person)
    {
        var name = person.TryGetProperty("displayName", out var nameElem) ? nameElem.GetString() ?? "" : "";
        var firstName = person.TryGetProperty("givenName", out var gnElem) ? gnElem.GetString() ?? "" : "";
        var lastName = person.TryGetProperty("surname", out var lnElem) ? lnElem.GetString() ?? "" : "";

        // Fills a blank displayName from givenName and surname, as in the Google parser. For
        // example, givenName "Sam" and surname "Ortiz" give "Sam Ortiz".
        if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(firstName))
        {
            name = $"{firstName} {lastName}".Trim();
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var email = string.Empty;
        if (person.TryGetProperty("emailAddresses", out var emailsElem) && emailsElem.GetArrayLength() > 0)
        {
            var firstEmail = emailsElem[0];
            email = firstEmail.TryGetProperty("address", out var addrElem) ? addrElem.GetString() ?? "" : "";
        }
        // mail is used only when the first emailAddresses entry gave nothing. An explicit JSON
        // null is skipped because GetString would return null for it.
        if (string.IsNullOrEmpty(email) && person.TryGetProperty("mail", out var mailElem) && mailElem.ValueKind != JsonValueKind.Null)
        {
            email = mailElem.GetString() ?? "";
        }

        var phone = string.Empty;
        if (person.TryGetProperty("mobilePhone", out var phoneElem) && phoneElem.ValueKind != JsonValueKind.Null)
        {
            phone = phoneElem.GetString() ?? "";
        }
        // businessPhones is read only when mobilePhone is missing, null or empty, and only its
        // first number is used.
        if (string.IsNullOrEmpty(phone) && person.TryGetProperty("businessPhones", out var busPhonesElem) && busPhonesElem.GetArrayLength() > 0)
        {
            phone = busPhonesElem[0].GetString() ?? "";
        }

        var jobTitle = person.TryGetProperty("jobTitle", out var jElem) && jElem.ValueKind != JsonValueKind.Null ? jElem.GetString() ?? "" : "";
        var company = person.TryGetProperty("companyName", out var cElem) && cElem.ValueKind != JsonValueKind.Null ? cElem.GetString() ?? "" : "";
        var contactId = person.TryGetProperty("id", out var idElem) ? idElem.GetString() ?? "" : "";

        // PhotoUrl is filled with the Graph contact id rather than a URL.
        // FetchMicrosoftContactPhotosAsync builds each photo path from it, and an empty id means
        // no photo request.
        return new ContactInfo
        {
            Provider = "Microsoft",
            ProviderContactId = contactId,
            Name = name,
            FirstName = firstName,
            LastName = lastName,
            Email = email,
            Phone = phone,
            JobTitle = jobTitle,
            Company = company,
            PhotoUrl = contactId
        };
    }

    /// <summary>
    /// Requests Microsoft photos in Graph $batch calls of up to 20 sub-requests each, which is the
    /// Graph batch limit, with at most 4 batches in flight. Each contact sits in exactly one chunk,
    /// so no two tasks write the same ContactInfo.
    /// </summary>
    private async Task FetchMicrosoftContactPhotosAsync(List<ContactInfo> contacts, string accessToken)
    {
        var contactsWithPhotos = contacts.Where(c => !string.IsNullOrEmpty(c.PhotoUrl)).ToList();
        if (contactsWithPhotos.Count == 0)
        {
            return;
        }

        var chunks = new List<List<ContactInfo>>();
        // For example, 45 contacts with ids give chunks of 20, 20 and 5.
        for (int i = 0; i < contactsWithPhotos.Count; i += 20)
        {
            chunks.Add(contactsWithPhotos.Skip(i).Take(20).ToList());
        }

        var semaphore = new System.Threading.SemaphoreSlim(4, 4);
        var tasks = new List<Task>();

        // chunkList returns its argument unchanged, so the chunks are iterated in the order they
        // were built.
        foreach (var chunk in chunkList(chunks))
        {
            tasks.Add(Task.Run(async () =>
            {
                await semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    var requestsList = new List<object>();
                    for (int i = 0; i < chunk.Count; i++)
                    {
                        // Each sub-request id is the contact's position within its chunk ("0" to
                        // "19"). Responses are matched back by that id, because batch responses
                        // need not arrive in request order.
                        requestsList.Add(new
                        {
                            id = i.ToString(),
                            method = "GET",
                            url = $"/me/contacts/{chunk[i].PhotoUrl}/photo/$value"
                        });
                    }

                    var batchRequest = new { requests = requestsList };
                    using var req = new HttpRequestMessage(HttpMethod.Post, ApiUrl("https://graph.microsoft.com/v1.0/$batch"));
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    req.Content = JsonContent.Create(batchRequest);

                    using var res = await _httpClient.SendAsync(req).ConfigureAwait(false);
                    if (res.IsSuccessStatusCode)
                    {
                        var json = await res.Content.ReadFromJsonAsync<JsonElement>().ConfigureAwait(false);
                        if (json.TryGetProperty("responses", out var responsesElem))
                        {
                            foreach (var responseItem in responsesElem.EnumerateArray())
                            {
                                // Ids that do not parse or fall outside the chunk are ignored, so
                                // a malformed response cannot index past the chunk.
                                if (responseItem.TryGetProperty("id", out var idElem) &&
                                    int.TryParse(idElem.GetString(), out int index) &&
                                    index >= 0 && index < chunk.Count)
                                {
                                    var contact = chunk[index];
                                    // Only a 200 sub-response is used. The body is expected as a
                                    // base64 string, and a bad decode is logged while the contact
                                    // keeps its earlier PhotoBytes.
                                    if (responseItem.TryGetProperty("status", out var statusElem) && statusElem.GetInt32() == 200)
                                    {
                                        if (responseItem.TryGetProperty("body", out var bodyElem))
                                        {
                                            try
                                            {
                                                var base64Str = bodyElem.GetString() ?? string.Empty;
                                                if (!string.IsNullOrEmpty(base64Str))
                                                {
                                                    contact.PhotoBytes = Convert.FromBase64String(base64Str);
                                                }
                                            }
                                            catch (Exception decodeEx)
                                            {
                                                _logger.LogDebug(decodeEx, "Failed to decode base64 photo for Microsoft contact '{Name}'.", contact.Name);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        var errorText = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        _logger.LogWarning("Microsoft Graph photo batch request failed: {Err}", errorText);
                    }
                }
                catch (Exception batchEx)
                {
                    _logger.LogError(batchEx, "Failed to process Microsoft Graph photo batch request.");
                }
                finally
                {
                    // Clear out photo URLs so we don't re-try
                    foreach (var c in chunk)
                    {
                        // Runs whether the batch succeeded or not, so after this method every
                        // Microsoft contact that had an id has an empty PhotoUrl, and a later
                        // DownloadContactPhotosAsync call skips it.
                        c.PhotoUrl = string.Empty;
                    }
                    // Released in finally, so a failed batch still frees its slot for the waiting
                    // chunks.
                    semaphore.Release();
                }
            }));
        }

        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the list it receives, unchanged.
    /// </summary>
    private static List<List<ContactInfo>> chunkList(List<List<ContactInfo>> chunks) => chunks;

    /// <summary>
    /// Downloads each non-empty PhotoUrl with a plain GET and no Authorization header, at most 8 at
    /// a time. A failed download is logged at debug level and leaves that contact's PhotoBytes
    /// unchanged. Contacts with an empty PhotoUrl are skipped and start no task.
    /// </summary>
    public async Task DownloadContactPhotosAsync(List<ContactInfo> contacts)
    {
        var semaphore = new System.Threading.SemaphoreSlim(8, 8);
        var tasks = new List<Task>();

        foreach (var contact in contacts)
        {
            if (!string.IsNullOrEmpty(contact.PhotoUrl))
            {
                tasks.Add(Task.Run(async () =>
                {
                    await semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        // Each task writes only its own contact's PhotoBytes, so no locking is
                        // needed across tasks.
                        contact.PhotoBytes = await _httpClient.GetByteArrayAsync(contact.PhotoUrl).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Could not download photo for Google contact '{Name}'.", contact.Name);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }));
            }
        }

        // Completes when every started download has finished. Failures are caught inside each
        // task, so this await does not throw for a bad photo.
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }
}
