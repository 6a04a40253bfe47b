using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // Licence display, filled by RefreshSubscriptionStateAsync.
    [ObservableProperty] public partial string SubscriptionStatusText { get; set; } = "Trial";
    [ObservableProperty] public partial string PremiumDaysRemainingText { get; set; } = string.Empty;
    [ObservableProperty] public partial string LicenseTypeText { get; set; } = string.Empty;

    /// <summary>Use of the trial caps: 5,000 photos and 100 event albums.</summary>
    public string SubscriptionUsageText => IsPremiumSubscribed
        ? $"Premium · {TotalPhotos:N0} photos · {EventAlbums.Count:N0} albums"
        : $"Trial · {TotalPhotos:N0} / 5,000 photos · {EventAlbums.Count:N0} / 100 albums";

    /// <summary>
    /// Asks the Store (off the Store, the local licence bookkeeping) whether premium is active and
    /// refreshes the licence texts.
    /// </summary>
    public async Task RefreshSubscriptionStateAsync()
    {
        try
        {
            bool isPremium = await _storeService.CheckSubscriptionAsync();
            var licenses = await _storeService.GetAllActiveLicensesAsync();
            int premiumDays = _settingsService.GetPremiumDaysRemaining();
            int trialDays = _settingsService.GetTrialDaysRemaining();
            string licenseType = _settingsService.GetLicenseType();

            RunOnUi(() =>
            {
                IsPremiumSubscribed = isPremium;
                ActiveLicenses = licenses;
                SubscriptionStatusText = isPremium ? "Premium License Active" : "Trial";
                PremiumDaysRemainingText = !isPremium
                    ? $"{trialDays} trial day{(trialDays == 1 ? "" : "s")} remaining"
                    : premiumDays == int.MaxValue || _settingsService.GetPremiumExpiryDate()?.Year >= 2050
                        ? "Lifetime access"
                        : $"{premiumDays} day{(premiumDays == 1 ? "" : "s")} remaining";
                LicenseTypeText = isPremium ? licenses.FirstOrDefault()?.FriendlyName ?? licenseType : "Trial";
                OnPropertyChanged(nameof(SubscriptionUsageText));
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh subscription state.");
        }
    }

    /// <summary>
    /// Fills the account lists from the profiles registry, marking the current profile active.
    /// </summary>
    public async Task LoadProfilesAsync()
    {
        try
        {
            var profiles = await _cacheService.GetProfilesAsync();
            RunOnUi(() =>
            {
                GoogleProfiles.Clear();
                MicrosoftProfiles.Clear();
                ActiveProfiles.Clear();
                foreach (var profile in profiles.OrderByDescending(p => p.LastActive))
                {
                    profile.IsActive = profile.Id == CurrentProfileId;
                    if (profile.Provider == "Google") GoogleProfiles.Add(profile);
                    else if (profile.Provider == "Microsoft") MicrosoftProfiles.Add(profile);
                    // The local profile (Id 1) is no signed-in account.
                    if (profile.IsActive && profile.Id != 1) ActiveProfiles.Add(profile);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load profiles.");
        }
    }

    /// <summary>
    /// Loads the workspace of a profile that has just become active: its settings (pulled from its
    /// cloud first when cloud sync is on), licence state and cached library. A progress token the
    /// caller started is carried on and ended here or by the library load.
    /// </summary>
    public async Task ReloadAppStateAsync(Profile profile, int token = -1)
    {
        if (token == -1) token = BeginProgress("Loading Profile", $"Loading {profile.FullName}...");
        try
        {
            // Settings, caches and logs follow the profile's e-mail.
            _settingsService.SetProfileEmail(profile.Email);
            await _activityLogService.UpdateLogPathAsync(profile.Email);

            if (profile.Id != 1 && !string.Equals(_settingsService.Get("EnableCloudSync"), "False", StringComparison.OrdinalIgnoreCase))
            {
                UpdateProgress(40, "Pulling settings from cloud...");
                await PullSettingsKeepingLicenceAsync(profile);
            }

            RunOnUi(() =>
            {
                ActiveProfileEmail = profile.Email;
                ActiveProfileName = profile.FullName;
                HeaderDisplayName = profile.Id == 1 ? "Guest" : profile.FullName;
                ActiveProfilePictureBytes = profile.ProfilePictureBytes;
            });
            await LoadProfilesAsync();

            ResetWorkspaceCollections();
            LoadSettingsFromService();
            await RefreshSubscriptionStateAsync();

            if (!string.IsNullOrWhiteSpace(FolderPath) && Directory.Exists(FolderPath))
            {
                // The library load takes over the progress token.
                await AutoLoadCacheAsync(FolderPath, token);
                // The periodic contact sync runs for the profile now loaded, after its library.
                _ = Task.Run(() => CheckAndSyncContactsPeriodicallyAsync());
                return;
            }
            StatusText = $"Signed in as {profile.FullName}. Select a folder to scan.";
            _ = Task.Run(() => CheckAndSyncContactsPeriodicallyAsync());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load the state of profile {ProfileId}.", profile.Id);
            StatusText = "Failed to load profile: " + ex.Message;
        }
        EndProgress(token);
    }

    /// <summary>
    /// Pulls the settings file from the profile's cloud. The licence keys stay as this device has
    /// them: a pulled file never changes the trial or premium state.
    /// </summary>
    private async Task PullSettingsKeepingLicenceAsync(Profile profile)
    {
        string[] licenceKeys =
        {
            LocalSettingsService.PremiumSubscribedKey, LocalSettingsService.PremiumExpiryKey, LocalSettingsService.TrialStatusKey,
            LocalSettingsService.TrialStartDateKey, LocalSettingsService.LicenseTypeKey, "LastCheckedTime"
        };
        var kept = licenceKeys.ToDictionary(k => k, k => _settingsService.Get(k));

        if (!await _cloudSyncService.PullSettingsAsync(profile, _settingsService.SettingsPath)) return;
        _settingsService.ReloadFromDisk();

        foreach (var (key, value) in kept)
        {
            if (value == null) _settingsService.Remove(key);
            else if (_settingsService.Get(key) != value) _settingsService.Set(key, value);
        }
    }

    /// <summary>
    /// Pushes the current profile's settings file to its cloud. Called after settings are saved
    /// (debounced) and on exit; the local profile (Id 1) has no cloud.
    /// </summary>
    public async Task SyncSettingsToCloudAsync()
    {
        if (!EnableCloudSync || CurrentProfileId <= 1) return;
        try
        {
            var profile = (await _cacheService.GetProfilesAsync()).FirstOrDefault(p => p.Id == CurrentProfileId);
            if (profile != null)
            {
                await _cloudSyncService.PushSettingsAsync(profile, _settingsService.SettingsPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cloud settings sync failed.");
        }
    }

    [RelayCommand]
    private async Task SwitchProfileAsync(Profile? profile)
    {
        if (profile == null || profile.Id == CurrentProfileId) return;

        int token = BeginProgress("Switching Profile", $"Switching to {profile.FullName}...");
        try
        {
            UpdateProgress(20, "Cancelling previous background jobs...");
            await CancelAndFlushCurrentProfileJobsAsync();

            // LastActive decides which profile the next start restores.
            profile.LastActive = DateTime.UtcNow;
            await _cacheService.SaveProfileAsync(profile);
            _cacheService.ActiveProfileId = profile.Id;
            CurrentProfileId = profile.Id;

            await ReloadAppStateAsync(profile, token);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Switching to profile {ProfileId} failed.", profile.Id);
            StatusText = "Profile switch failed: " + ex.Message;
            EndProgress(token);
        }
    }

    [RelayCommand]
    private Task SignOutProfileAsync(Profile? profile) => DropProfileAsync(profile, deleteLocalData: false);

    [RelayCommand]
    private Task RemoveProfileAsync(Profile? profile) => DropProfileAsync(profile, deleteLocalData: true);

    /// <summary>
    /// Signing out drops the account and its tokens from the profiles registry and keeps its
    /// library cache on this device, so signing in again brings it back; removing also deletes that
    /// cache. The active account hands over to the local profile first. The local profile stays.
    /// </summary>
    private async Task DropProfileAsync(Profile? profile, bool deleteLocalData)
    {
        if (profile == null || profile.Id <= 1) return;
        try
        {
            if (profile.Id == CurrentProfileId)
            {
                await CancelAndFlushCurrentProfileJobsAsync();
                if (deleteLocalData) await _cacheService.WipeProfileCachesAsync();
                var local = (await _cacheService.GetProfilesAsync()).FirstOrDefault(p => p.Id == 1);
                if (local != null) await SwitchProfileAsync(local);
            }
            else if (deleteLocalData)
            {
                string folderName = string.Join("_", profile.Email.Split(Path.GetInvalidFileNameChars()));
                TryDeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoOrganizerAI", folderName, "Cache"));
            }

            await _cacheService.RemoveProfileAsync(profile.Id);
            await LoadProfilesAsync();
            StatusText = deleteLocalData ? $"Removed {profile.Email} from this device." : $"Signed out {profile.Email}.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Dropping profile {ProfileId} failed.", profile.Id);
            StatusText = "Sign-out failed: " + ex.Message;
        }
    }
}
