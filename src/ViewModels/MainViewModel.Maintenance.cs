/*
 * Maintenance commands for the main view model: reverting contact labels on face identities,
 * deciding when a background contact sync is due, running that sync, and best-effort file and
 * folder deletion. The revert command sends the chosen identity ids to the cache service. It then
 * applies the reverted and purged results to the local identity collections on the UI thread,
 * inside a progress token that the finally block ends. The periodic check calls the sync only when
 * contacts are missing or stale. The sync fetches contacts, embeds their photos, saves them,
 * reclusters faces and reloads identities, in that order.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using PhotoOrganizerAI.Helpers;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.UI;
using WinRT.Interop;


namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel
    {
        [RelayCommand]
        private async Task RevertIdentityContactLabelAsync(FaceIdentity? identity)
        {
            // If the clicked identity is selected and more than one identity is selected, the
            // whole selection is reverted. Otherwise only the clicked identity is reverted, or
            // with no identity passed, every selected one. For example, clicking one of three
            // selected cards reverts all three, while clicking an unselected card reverts just
            // that card.
            var targets = (identity != null && identity.IsSelected && FaceIdentities.Count(f => f.IsSelected) > 1)
                ? FaceIdentities.Where(f => f.IsSelected).ToList()
                : (identity != null ? new List<FaceIdentity> { identity } : FaceIdentities.Where(f => f.IsSelected).ToList());

            if (targets.Count == 0)
            {
                return;
            }

            // The first name is captured now because reverted targets are renamed to "Unknown
            // Person" further down, and the status message needs the old name.
            var oldFirstName = targets[0].Name;
            var targetCount = targets.Count;

            int progressToken = BeginProgress(
                targetCount == 1 ? "Reverting Contact Label" : "Reverting Contact Labels",
                targetCount == 1 ? $"Reverting label for {oldFirstName}..." : $"Reverting labels for {targetCount} identities...");

            try
            {
                var targetIds = targets.Select(t => t.Id).ToList();
                // The cache service reports two id sets: identities whose label was reverted in
                // place and identities that were purged entirely.
                var (revertedIds, purgedIds) = await _cacheService.RevertIdentitiesContactLabelsAsync(targetIds).ConfigureAwait(false);

                // After ConfigureAwait(false) this may run off the UI thread, so every collection
                // and property change is marshalled through EnsureOnUi.
                UiDispatcher.EnsureOnUi(() => {
                    // Purge the removed profiles from the grid and active collections
                    if (purgedIds.Count > 0)
                    {
                        foreach (var pid in purgedIds)
                        {
                            // Purged ids are removed from both _allFaceIdentities and
                            // FaceIdentities, each by id and only if present.
                            var purgedLocalIdentity = _allFaceIdentities.FirstOrDefault(f => f.Id == pid);
                            if (purgedLocalIdentity != null)
                            {
                                _allFaceIdentities.Remove(purgedLocalIdentity);
                            }

                            var gridItem = FaceIdentities.FirstOrDefault(f => f.Id == pid);
                            if (gridItem != null)
                            {
                                FaceIdentities.Remove(gridItem);
                            }
                        }

                        // If the identity shown in the detail view was purged, the view is closed.
                        if (SelectedFaceIdentity != null && purgedIds.Contains(SelectedFaceIdentity.Id))
                        {
                            CloseFaceIdentity();
                        }
                    }

                    // Successfully reverted identities in active collections
                    var revertedTargets = targets.Where(t => revertedIds.Contains(t.Id)).ToList();
                    foreach (var revTarget in revertedTargets)
                    {
                        revTarget.Name = "Unknown Person";
                        revTarget.EmailAddress = string.Empty;
                        revTarget.PhoneNumber = string.Empty;
                        revTarget.IsUserVerified = false;
                        revTarget.IsSelected = false;
                    }

                    // The selected identity is also reset by id, which covers an instance that is
                    // not one of the target objects; its IsSelected flag is left unchanged.
                    if (SelectedFaceIdentity != null && revertedIds.Contains(SelectedFaceIdentity.Id))
                    {
                        SelectedFaceIdentity.Name = "Unknown Person";
                        SelectedFaceIdentity.EmailAddress = string.Empty;
                        SelectedFaceIdentity.PhoneNumber = string.Empty;
                        SelectedFaceIdentity.IsUserVerified = false;
                    }

                    // The filter, sort and selection count are refreshed after the collections and
                    // names change.
                    ApplyFacesFilterAndSort();
                    UpdateFaceSelectionCount();
                }, nameof(RevertIdentityContactLabelAsync));

                // The single-target message uses the captured name even if the service reverted
                // nothing. The multi-target count is reverted plus purged ids, which can be lower
                // than the number of targets.
                var statusMsg = targetCount == 1
                    ? $"Reverted contact label for '{oldFirstName}'."
                    : $"Reverted contact labels for {revertedIds.Count + purgedIds.Count} identities.";

                SetStatusTextSafe(statusMsg);
                _logger.LogInformation("RevertIdentityContactLabel: {Msg}", statusMsg);
            }
            catch (Exception ex)
            {
                // Failures are logged and shown in the status bar, and are not rethrown.
                _logger.LogError(ex, "Failed to revert contact label for identity.");
                SetStatusTextSafe($"Failed to revert contact label: {ex.Message}");
            }
            finally
            {
                EndProgress(progressToken);
            }
        }

        public async Task CheckAndSyncContactsPeriodicallyAsync()
        {
            // Profile id 1 never takes part in periodic sync.
            if (CurrentProfileId == 1)
            {
                return;
            }

            try
            {
                var contacts = await _cacheService.GetContactsAsync(CurrentProfileId).ConfigureAwait(false);
                // Sync is due when there are no contacts or every contact was last synced more
                // than 24 hours ago. One contact synced 2 hours ago is enough to skip the sync,
                // even if all the others are days old.
                bool needsSync = contacts.Count == 0 || contacts.All(c => (DateTime.UtcNow - c.LastSyncedUtc).TotalHours > 24);

                if (needsSync)
                {
                    _logger.LogInformation("Periodic background contact sync initiated for ProfileId {ProfileId}...", CurrentProfileId);
                    await SyncContactsWithFacesAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged at debug level and swallowed, so the caller never sees an
                // exception from this check.
                _logger.LogDebug(ex, "Background periodic contact sync check skipped.");
            }
        }

        private async Task SyncContactsWithFacesAsync()
        {
            // Contacts of the signed-in profile are fetched with their photos, embedded, stored, and
            // then linked to unnamed identities by the post-clustering contact match.
            var profile = (await _cacheService.GetProfilesAsync().ConfigureAwait(false)).FirstOrDefault(p => p.Id == CurrentProfileId);
            // Without a matching profile or a stored token, the sync stops silently.
            if (profile?.EncryptedToken == null) return;
            // A refreshed token is saved back to the profile store so later calls use it.
            if (await _authService.EnsureTokenRefreshedAsync(profile).ConfigureAwait(false)) await _cacheService.SaveProfileAsync(profile).ConfigureAwait(false);
            var accessToken = _authService.DecryptToken(profile.EncryptedToken);
            if (string.IsNullOrEmpty(accessToken)) return;

            var contactSync = App.Services.GetRequiredService<ContactSyncService>();
            // A provider of exactly "Microsoft" uses the Microsoft fetch, and any other value uses
            // the Google fetch.
            var result = profile.Provider == "Microsoft"
                ? await contactSync.FetchMicrosoftContactsAsync(accessToken).ConfigureAwait(false)
                : await contactSync.FetchGoogleContactsAsync(accessToken).ConfigureAwait(false);
            if (!result.IsSuccess) return;
            await contactSync.DownloadContactPhotosAsync(result.Contacts).ConfigureAwait(false);
            // Only contacts with non-empty photo bytes get a face embedding; the rest are saved
            // without one.
            foreach (var contact in result.Contacts.Where(c => c.PhotoBytes?.Length > 0))
            {
                contact.FaceEmbedding = await _faceRecognitionService.ExtractFaceEmbeddingFromImageBytesAsync(contact.PhotoBytes!).ConfigureAwait(false);
            }
            await _cacheService.SaveContactsAsync(result.Contacts, CurrentProfileId).ConfigureAwait(false);

            // Clustering runs after the contacts are saved so the contact match can see the new
            // embeddings, and then the identity list is reloaded.
            await _faceRecognitionService.ClusterFacesAsync(FaceMatchThreshold).ConfigureAwait(false);
            await LoadFaceIdentitiesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// A missing file is a no-op, and delete failures are logged at trace level and ignored.
        /// </summary>
        private void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                _logger.LogTrace(ex, "Best-effort file delete failed for {Path}", path);
            }
        }

        private void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    // The recursive delete removes the folder together with all its contents, and
                    // any failure is only traced.
                    Directory.Delete(path, recursive: true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogTrace(ex, "Best-effort directory delete failed for {Path}", path);
            }
        }
    }
}
