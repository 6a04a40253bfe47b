/*
 * Copies a settings file between a local path and the user's cloud storage: the OneDrive app
 * folder through Microsoft Graph, or the Google Drive appDataFolder. Each public pull or push
 * method first checks the profile, asks the authentication service to refresh the token and saves
 * the profile if it changed. It then checks the expiry, decrypts the access token and sends the
 * work to the matching provider method. Every request URL goes through ApiUrl with the
 * authentication service's endpoint. The Google path keeps its Drive file id in local settings
 * under "GoogleDriveFileId", so pulls and pushes share it. Failures are logged rather than thrown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Services
{
    public class CloudSyncService
    {
        private readonly ILogger<CloudSyncService> _logger;
        private readonly AuthenticationService _authService;
        /// <summary>
        /// One client per service instance, reused for every request this service sends.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly LocalSettingsService _settingsService;
        private readonly CacheService _cacheService;

        public CloudSyncService(
            ILogger<CloudSyncService> logger, 
            AuthenticationService authService, 
            LocalSettingsService settingsService,
            CacheService cacheService,
            HttpMessageHandler? handler = null)
        {
            _logger = logger;
            _authService = authService;
            _settingsService = settingsService;
            _cacheService = cacheService;
            // When a handler is supplied, every request goes through it; otherwise a default
            // HttpClient is built.
            _httpClient = handler != null ? new HttpClient(handler) : new HttpClient();
        }

        /// <summary>
        /// Pulls settings.json from cloud into local AppData.
        /// </summary>
        public async Task<bool> PullSettingsAsync(Profile profile, string localSettingsPath)
        {
            // Returns false without calling the auth service or the network when there is no
            // provider or no stored token.
            if (profile == null || string.IsNullOrEmpty(profile.Provider) || profile.EncryptedToken == null)
            {
                return false;
            }

            // Attempt token refresh before making API calls
            if (await _authService.EnsureTokenRefreshedAsync(profile))
            {
                // The profile is saved only when the refresh call reports true, so a refreshed
                // token survives to later runs.
                await _cacheService.SaveProfileAsync(profile);
            }

            // This runs after the refresh attempt, so it catches a token that is still expired. A
            // null TokenExpiry counts as not expired and passes.
            if (profile.TokenExpiry.HasValue && profile.TokenExpiry.Value <= DateTime.UtcNow)
            {
                _logger.LogWarning("Token for {Provider} is expired and could not be refreshed. Cloud sync aborted.", profile.Provider);
                return false;
            }

            var accessToken = _authService.DecryptToken(profile.EncryptedToken);
            // An empty decrypted token stops the sync with false, before any request is built.
            if (string.IsNullOrEmpty(accessToken)) return false;

            try
            {
                // Provider names are matched exactly and case-sensitively. Any other value skips
                // both branches and ends in the final return false.
                if (profile.Provider == "Microsoft")
                {
                    return await PullFromMicrosoftAsync(accessToken, localSettingsPath);
                }
                else if (profile.Provider == "Google")
                {
                    return await PullFromGoogleAsync(accessToken, localSettingsPath);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from HTTP calls, JSON parsing or file writes in the provider methods
                // end up here. They are logged, and the method returns false.
                _logger.LogWarning(ex, "Failed to pull settings from {Provider} cloud.", profile.Provider);
            }

            return false;
        }

        /// <summary>
        /// Pushes local settings.json to the cloud.
        /// </summary>
        public async Task PushSettingsAsync(Profile profile, string localSettingsPath)
        {
            if (profile == null || string.IsNullOrEmpty(profile.Provider) || profile.EncryptedToken == null)
            {
                return;
            }

            // The local file check comes before the token refresh, so a missing file causes no
            // auth work at all.
            if (!File.Exists(localSettingsPath)) return;

            // Attempt token refresh before making API calls
            if (await _authService.EnsureTokenRefreshedAsync(profile))
            {
                await _cacheService.SaveProfileAsync(profile);
            }

            if (profile.TokenExpiry.HasValue && profile.TokenExpiry.Value <= DateTime.UtcNow)
            {
                _logger.LogWarning("Token for {Provider} is expired and could not be refreshed. Cloud sync aborted.", profile.Provider);
                return;
            }

            var accessToken = _authService.DecryptToken(profile.EncryptedToken);
            // Push returns nothing, so callers cannot tell a skipped push from a failed or
            // successful one.
            if (string.IsNullOrEmpty(accessToken)) return;
            try
            {
                if (profile.Provider == "Microsoft")
                {
                    await PushToMicrosoftAsync(accessToken, localSettingsPath);
                }
                else if (profile.Provider == "Google")
                {
                    await PushToGoogleAsync(accessToken, localSettingsPath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to push settings to {Provider} cloud.", profile.Provider);
            }
        }

        /// <summary>
        /// Each hard-coded provider URL goes through AuthenticationService.ReplaceHost with
        /// CloudApiEndpoint before it is sent.
        /// </summary>
        private string ApiUrl(string url) => AuthenticationService.ReplaceHost(url, _authService.CloudApiEndpoint);

        private async Task<bool> PullFromMicrosoftAsync(string accessToken, string localSettingsPath)
        {
            // Reads settings.json by path in the app's special approot folder. Pull and push use
            // the same path.
            var request = new HttpRequestMessage(HttpMethod.Get, ApiUrl("https://graph.microsoft.com/v1.0/me/drive/special/approot:/settings.json:/content"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var res = await _httpClient.SendAsync(request);
            if (res.IsSuccessStatusCode)
            {
                var content = await res.Content.ReadAsByteArrayAsync();
                // The response bytes overwrite the local file as they are, with no check that they
                // are valid JSON.
                await File.WriteAllBytesAsync(localSettingsPath, content);
                _logger.LogInformation("Successfully pulled settings.json from Microsoft OneDrive AppRoot.");
                return true;
            }
            else if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _logger.LogInformation("settings.json not found in OneDrive AppRoot. It will be created on next push.");
                // A missing remote file counts as success (true), because there is simply nothing
                // to pull yet.
                return true;
            }
            else if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                _logger.LogWarning("Microsoft login session expired. Please re-authenticate in Settings to resume cloud sync.");
                // A 401 returns false, unlike 404, and only logs a prompt to re-authenticate.
                return false;
            }
            else
            {
                // Any other status logs the response body and falls through to return false.
                var errorBody = await res.Content.ReadAsStringAsync();
                _logger.LogWarning($"Microsoft Pull failed: {res.StatusCode} - {errorBody}");
            }
            return false;
        }

        private async Task PushToMicrosoftAsync(string accessToken, string localSettingsPath)
        {
            var request = new HttpRequestMessage(HttpMethod.Put, ApiUrl("https://graph.microsoft.com/v1.0/me/drive/special/approot:/settings.json:/content"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            
            // The whole file is read into memory. The PUT replaces the remote content, or creates
            // it if it is missing.
            var bytes = await File.ReadAllBytesAsync(localSettingsPath);
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            var res = await _httpClient.SendAsync(request);
            if (res.IsSuccessStatusCode)
            {
                _logger.LogInformation("Successfully pushed settings.json to Microsoft OneDrive AppRoot.");
            }
            else if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Push failures are only logged here. Nothing is retried, and no status is
                // returned to the caller.
                _logger.LogWarning("Microsoft login session expired. Please re-authenticate in Settings to resume cloud sync.");
            }
            else
            {
                var errorBody = await res.Content.ReadAsStringAsync();
                _logger.LogWarning($"Microsoft Push failed: {res.StatusCode} - {errorBody}");
            }
        }

        private async Task<string?> GetGoogleDriveFileIdAsync(string accessToken)
        {
            // A cached id skips the lookup. A stale id is only found later, when a push upload
            // gets a 404.
            var cachedId = _settingsService.Get("GoogleDriveFileId");
            if (!string.IsNullOrEmpty(cachedId))
            {
                return cachedId;
            }

            // Searches the appDataFolder space for files named settings.json and asks only for
            // their ids.
            var request = new HttpRequestMessage(HttpMethod.Get, ApiUrl("https://www.googleapis.com/drive/v3/files?spaces=appDataFolder&q=name='settings.json'&fields=files(id)"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var response = await _httpClient.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadFromJsonAsync<JsonElement>();
                // If several files match, the first one in the response is used. An empty files
                // array falls through to return null.
                if (json.TryGetProperty("files", out var files) && files.GetArrayLength() > 0)
                {
                    var id = files[0].GetProperty("id").GetString();
                    if (!string.IsNullOrEmpty(id))
                    {
                        // Only a non-empty id is cached. A null or empty id is still returned, and
                        // callers treat it as not found.
                        _settingsService.Set("GoogleDriveFileId", id);
                    }
                    return id;
                }
            }
            // A failed lookup also returns null. The caller cannot tell it apart from a file that
            // does not exist, so a push would then create a new file.
            return null;
        }

        private async Task<bool> PullFromGoogleAsync(string accessToken, string localSettingsPath)
        {
            var fileId = await GetGoogleDriveFileIdAsync(accessToken);

            // No file id means no remote settings yet, which counts as success, matching the
            // Microsoft 404 case.
            if (string.IsNullOrEmpty(fileId))
            {
                _logger.LogInformation("settings.json not found in Google Drive AppData. It will be created on next push.");
                return true;
            }

            var request = new HttpRequestMessage(HttpMethod.Get, ApiUrl($"https://www.googleapis.com/drive/v3/files/{fileId}?alt=media"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var res = await _httpClient.SendAsync(request);
            if (res.IsSuccessStatusCode)
            {
                var content = await res.Content.ReadAsByteArrayAsync();
                await File.WriteAllBytesAsync(localSettingsPath, content);
                _logger.LogInformation("Successfully pulled settings.json from Google Drive AppData.");
                return true;
            }
            else
            {
                // Every non-success status returns false, including a 404 for a stale cached id.
                // This method does not clear the cache; only a failed push upload does.
                var errorBody = await res.Content.ReadAsStringAsync();
                _logger.LogWarning($"Google Pull failed: {res.StatusCode} - {errorBody}");
            }
            return false;
        }

        private async Task PushToGoogleAsync(string accessToken, string localSettingsPath)
        {
            // With no id, the file is created in two steps: the metadata first, then the content
            // through the upload request below.
            var fileId = await GetGoogleDriveFileIdAsync(accessToken);

            HttpResponseMessage res;
            if (string.IsNullOrEmpty(fileId))
            {
                // Create new file
                var createRequest = new HttpRequestMessage(HttpMethod.Post, ApiUrl("https://www.googleapis.com/drive/v3/files"));
                createRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                
                // The parents value places the new file in the hidden app data folder, where the
                // lookup query searches.
                var metadata = new { name = "settings.json", parents = new[] { "appDataFolder" } };
                createRequest.Content = new StringContent(JsonSerializer.Serialize(metadata), System.Text.Encoding.UTF8, "application/json");

                res = await _httpClient.SendAsync(createRequest);
                if (res.IsSuccessStatusCode)
                {
                    var json = await res.Content.ReadFromJsonAsync<JsonElement>();
                    // GetProperty throws if the response has no id. The exception reaches the
                    // catch in PushSettingsAsync.
                    fileId = json.GetProperty("id").GetString();
                    if (!string.IsNullOrEmpty(fileId))
                    {
                        _settingsService.Set("GoogleDriveFileId", fileId);
                    }
                }
                else
                {
                    var errorBody = await res.Content.ReadAsStringAsync();
                    _logger.LogWarning($"Google Create Metadata failed: {res.StatusCode} - {errorBody}");
                    // If the create fails, the method returns early, and no upload is tried
                    // without an id.
                    return;
                }
            }

            // Reached with either a cached, looked-up or newly created id. If the create gave back
            // an empty id, nothing is uploaded.
            if (!string.IsNullOrEmpty(fileId))
            {
                // Upload content
                var uploadRequest = new HttpRequestMessage(HttpMethod.Patch, ApiUrl($"https://www.googleapis.com/upload/drive/v3/files/{fileId}?uploadType=media"));
                uploadRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                
                var bytes = await File.ReadAllBytesAsync(localSettingsPath);
                uploadRequest.Content = new ByteArrayContent(bytes);
                uploadRequest.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                res = await _httpClient.SendAsync(uploadRequest);
                if (res.IsSuccessStatusCode)
                {
                    _logger.LogInformation("Successfully pushed settings.json to Google Drive AppData.");
                }
                else
                {
                    var errorBody = await res.Content.ReadAsStringAsync();
                    _logger.LogWarning($"Google Upload Content failed: {res.StatusCode} - {errorBody}");
                    
                    // If the file ID was deleted on the cloud, clear cache to recreate next time
                    if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        _logger.LogInformation("File not found on Google Drive, clearing cache to recreate on next push.");
                        // Removing the cached id makes the next GetGoogleDriveFileIdAsync search
                        // again. If no file is found, the next push creates a new one.
                        _settingsService.Remove("GoogleDriveFileId");
                    }
                }
            }
        }
    }
}
