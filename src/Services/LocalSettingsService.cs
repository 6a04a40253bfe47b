using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace PhotoOrganizerAI.Services
{
    public class LocalSettingsService
    {
        private const string AppFolder = "PhotoOrganizerAI";
        private const string SettingsFile = "settings.json";

        // Subscription and Trial Keys
        public const string PremiumSubscribedKey = "IsPremiumSubscribed";
        public const string PremiumExpiryKey = "PremiumExpiryDate";
        public const string TrialStatusKey = "TrialStatus";
        public const string TrialStartDateKey = "TrialStartDate";

        public const int TrialDurationDays = 7;
        public const string LicenseTypeKey = "LicenseType";

        /// <summary>
        /// Forcibly reloads settings from the JSON file on disk, discarding any unsaved
        /// in-memory modifications and clearing the cache.
        /// </summary>
        public void ReloadFromDisk()
        {
            // Clearing the flag before the cache lets EnsureLoaded re-read the file; unsaved
            // in-memory values are lost.
            _loaded = false;
            _cache.Clear();
            EnsureLoaded();
        }

        // Active Scan Checkpoint Key
        public const string ActiveScanCheckpointKey = "ActiveScanCheckpoint";

        private string _settingsPath;

        /// <summary>
        /// Returns the absolute file path of the active settings document on disk.
        /// </summary>
        public string SettingsPath => _settingsPath;

        private ConcurrentDictionary<string, string> _cache = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _fileLock = new();
        private readonly ILogger<LocalSettingsService> _logger;
        private volatile bool _loaded;

        public LocalSettingsService(ILogger<LocalSettingsService> logger, string overrideSettingsPath = null)
        {
            _logger = logger;
            if (overrideSettingsPath != null)
            {
                _settingsPath = overrideSettingsPath;
                // Only an override path creates its parent folder here; the default path builds
                // its folder below.
                Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
                return;
            }

            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Until SetProfileEmail is called, settings live in this shared default profile
            // folder.
            string safe = "local@local";

            var folder = Path.Combine(local, AppFolder, safe);
            Directory.CreateDirectory(folder);
            _settingsPath = Path.Combine(folder, SettingsFile);
        }

        public void SetProfileEmail(string email)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Invalid file-name characters are replaced by underscores, so different emails can
            // map to the same folder; a blank email falls back to the default profile.
            string safe = string.IsNullOrWhiteSpace(email) ? "local@local" : string.Join("_", email.Split(Path.GetInvalidFileNameChars()));
            var folder = Path.Combine(local, AppFolder, safe);
            Directory.CreateDirectory(folder);
            // A settings file the user chose (SettingsStore) stays in use across profiles.
            _settingsPath = SettingsStore.Instance.CustomSettingsPath ?? Path.Combine(folder, SettingsFile);
            // The next read loads the new profile's file; nothing is saved to the old path first.
            _loaded = false;
            _cache.Clear();
        }

        /// <summary>
        /// Moves the settings to a file the user chose (MainView's settings relocation); the next read loads it.
        /// </summary>
        public void SetSettingsPath(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            _settingsPath = path;
            _loaded = false;
            _cache.Clear();
        }

        public string? Get(string key)
        {
            EnsureLoaded();
            return _cache.TryGetValue(key, out var value) ? value : null;
        }

        public bool TryGet(string key, out string value)
        {
            EnsureLoaded();
            if (_cache.TryGetValue(key, out var val))
            {
                value = val;
                return true;
            }
            // Callers must check the return value, since a missing key and a stored empty string
            // both yield an empty value.
            value = string.Empty;
            return false;
        }

        public void Set(string key, string value)
        {
            EnsureLoaded();
            // Every Set writes the whole file, so several Sets in a row cause several full writes.
            _cache[key] = value;
            Save();
        }

        public void Remove(string key)
        {
            EnsureLoaded();
            if (_cache.TryRemove(key, out _))
            {
                Save();
            }
        }

        /// <summary>
        /// Fires after a successful flush of in-memory settings to disk.
        /// Allows child ViewModels to reload their string-bound properties
        /// whenever settings are saved.
        /// </summary>
        public event Action? SettingsSaved;

        private void EnsureLoaded()
        {
            // Double-checked load: the volatile flag is tested once without the lock and again
            // inside it.
            if (_loaded) return;
            lock (_fileLock)
            {
                if (_loaded) return;
                // The flag is set before reading, so a failed load is not retried and the cache
                // stays empty until ReloadFromDisk.
                _loaded = true;
                try
                {
                    if (File.Exists(_settingsPath))
                    {
                        var json = File.ReadAllText(_settingsPath);
                        string? decrypted;
                        Dictionary<string, string>? data;
                        try
                        {
                            // If it already looks like JSON, parse as plain text directly (faster)
                            if (json.TrimStart().StartsWith("{"))
                            {
                                decrypted = json;
                            }
                            else
                            {
                                // Try base64 + ProtectedData.Unprotect (legacy encrypted format)
                                var dataBytes = Convert.FromBase64String(json);
                                // DPAPI with CurrentUser scope only decrypts for the same Windows
                                // user account that wrote the file.
                                var decryptedBytes = System.Security.Cryptography.ProtectedData.Unprotect(dataBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                                decrypted = System.Text.Encoding.UTF8.GetString(decryptedBytes);
                                
                                // Migrate legacy encrypted settings to plain UTF-8 JSON on first load
                                System.Threading.Tasks.Task.Run(async () => 
                                {
                                    // The delayed Save rewrites the file as plain JSON once the
                                    // cache is filled, after this lock has been released.
                                    await System.Threading.Tasks.Task.Delay(100).ConfigureAwait(false);
                                    Save();
                                });
                            }
                        }
                        catch (Exception decryptEx)
                        {
                            // Fallback: file may contain plaintext JSON
                            _logger.LogDebug(decryptEx, "Failed to decrypt legacy settings with DPAPI, treating content as raw plaintext.");
                            // Content that is neither valid base64 nor DPAPI data is handed to the
                            // JSON parser; if that fails too, the outer catch logs it.
                            decrypted = json;
                        }

                        data = JsonSerializer.Deserialize<Dictionary<string, string>>(decrypted);
                        if (data != null)
                        {
                            // Existing entries are dropped only when parsing succeeds, so a
                            // corrupt file does not wipe values already in memory.
                            _cache.Clear();
                            foreach (var kvp in data)
                                _cache[kvp.Key] = kvp.Value;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to load settings from {Path}", _settingsPath);
                }
            }
        }

        private void Save()
        {
            try
            {
                lock (_fileLock)
                {
                    // The snapshot copies the concurrent cache so serialization does not run over
                    // a dictionary that other threads are changing.
                    var dictSnapshot = new Dictionary<string, string>(_cache, StringComparer.OrdinalIgnoreCase);
                    var json = JsonSerializer.Serialize(dictSnapshot, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(_settingsPath, json);
                }
                
                // Fire event outside the lock to prevent long UI blocking
                SettingsSaved?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to save settings to {Path}", _settingsPath);
            }
        }

        /// <summary>
        /// Verifies subscription status with expiry and time integrity checks.
        /// </summary>
        public virtual bool VerifyAndGetSubscriptionStatus(bool isPackaged = false)
        {
            // The time check runs before the subscription read, because it may reset the
            // subscription keys.
            EnsureLoaded();

            // 1. Prevent Clock Manipulation / Time Travel
            EnsureTimeIntegrity();

            // 2. Check Premium Subscription Status
            if (!TryGet(PremiumSubscribedKey, out var subscribedVal) || 
                !bool.TryParse(subscribedVal, out var isSubscribed) || 
                !isSubscribed)
            {
                // Not subscribed: make sure trial status exists
                EnsureTrialStatus();
                return false;
            }

            // PACKAGED BUILD GUARD (Section 6.7)
            if (isPackaged && GetLicenseType() == "MockGrant")
            {
                _logger.LogWarning("Rejecting MockGrant in packaged build. Resetting to trial.");
                ResetToTrial();
                return false;
            }

            // 3. Verify Expiry Date
            if (!TryGet(PremiumExpiryKey, out var expiryVal) || 
                !DateTimeOffset.TryParse(expiryVal, out var expiryDate) ||
                expiryDate <= DateTimeOffset.MinValue.AddDays(1)) // Handles missing, invalid, and MinValue sentinel
            {
                _logger.LogWarning("Premium entry missing or has invalid/sentinel expiry date. Resetting to trial.");
                ResetToTrial();
                return false;
            }

            if (DateTimeOffset.UtcNow < expiryDate)
            {
                _logger.LogInformation("Premium subscription is active and valid. Expiry: {Expiry}", expiryDate);
                return true;
            }
            else
            {
                _logger.LogWarning("Premium subscription expired on {Expiry}. Restoring trial status.", expiryDate);
                ResetToTrial();
                return false;
            }
        }

        /// <summary>
        /// Activates premium subscription status with the given expiry date.
        /// </summary>
        public void ActivatePremium(DateTimeOffset expiryDate, bool isMockGrant = false, string licenseType = "Unknown")
        {
            // Past or present expiries are rejected so an activation never starts already expired.
            if (expiryDate <= DateTimeOffset.UtcNow)
            {
                _logger.LogWarning("ActivatePremium called with past or present expiry date {Expiry}. Ignoring.", expiryDate);
                return;
            }

            Set(PremiumSubscribedKey, "true");
            Set(PremiumExpiryKey, expiryDate.ToString("O")); // round-trip ISO 8601
            Set(TrialStatusKey, "Premium");
            // A mock grant is always stored as "MockGrant", whatever licenseType was passed, so
            // the packaged-build guard can detect it.
            Set(LicenseTypeKey, isMockGrant ? "MockGrant" : licenseType);

            _logger.LogInformation("Premium activated. LicenseType={LicenseType} Expiry={Expiry}", licenseType, expiryDate);
        }

        /// <summary>
        /// Returns the license type set at activation time, used for packaged-build guard.
        /// </summary>
        public string GetLicenseType()
        {
            EnsureLoaded();
            return TryGet(LicenseTypeKey, out var v) && !string.IsNullOrEmpty(v) ? v : "Unknown";
        }

        /// <summary>
        /// Resets state to 7-day trial (for expired or undone actions).
        /// </summary>
        public void ResetToTrial()
        {
            Set(PremiumSubscribedKey, "false");
            // MinValue marks a reset; expiry readers treat it as no date.
            Set(PremiumExpiryKey, DateTimeOffset.MinValue.ToString("O"));
            Set(TrialStatusKey, "Active");
        }

        /// <summary>
        /// Returns current trial state: "Active", "Expired", or "Premium".
        /// </summary>
        public string GetTrialStatus()
        {
            EnsureLoaded();
            if (TryGet(TrialStatusKey, out var status) && !string.IsNullOrEmpty(status))
            {
                return status;
            }
            return "Active";
        }

        /// <summary>
        /// Ensures trial status exists on load. Always defaults to Active.
        /// </summary>
        private void EnsureTrialStatus()
        {
            // Always ensure trial status is Active so the app never blocks
            if (!TryGet(TrialStatusKey, out var status) || string.IsNullOrEmpty(status))
            {
                // Status is written only when missing or empty; an existing value is kept.
                Set(TrialStatusKey, "Active");
            }
            
            // Record the first-launch timestamp
            if (!TryGet(TrialStartDateKey, out var dateStr) || string.IsNullOrEmpty(dateStr))
            {
                Set(TrialStartDateKey, DateTimeOffset.UtcNow.ToString("O"));
            }
        }

        /// <summary>
        /// Always returns false — the app never locks down.
        /// </summary>
        public bool IsTrialExpired()
        {
            return false;
        }

        public int GetTrialDaysRemaining()
        {
            EnsureLoaded();
            if (!TryGet(TrialStartDateKey, out var dateStr) || 
                !DateTimeOffset.TryParse(dateStr, out var startDate))
            {
                // A missing or unparsable start date reports zero days left.
                return 0;
            }

            // Prevent clock set backwards abuse
            if (startDate > DateTimeOffset.UtcNow.AddDays(1))
            {
                return 0;
            }

            var elapsed = DateTimeOffset.UtcNow - startDate;
            // Truncates toward zero: with 2.9 days elapsed, 7 - 2 = 5 days remain.
            int remaining = TrialDurationDays - (int)elapsed.TotalDays;
            return Math.Max(0, remaining);
        }

        /// <summary>
        /// Returns the stored premium expiry date, or <c>null</c> if it is missing, invalid or the reset sentinel.
        /// </summary>
        public DateTimeOffset? GetPremiumExpiryDate()
        {
            EnsureLoaded();
            if (TryGet(PremiumExpiryKey, out var expiryVal)
                && DateTimeOffset.TryParse(expiryVal, out var expiry) 
                && expiry > DateTimeOffset.MinValue.AddDays(1))
            {
                return expiry;
            }
            return null;
        }

        /// <summary>
        /// Returns remaining whole days on premium license, or 0 if expired.
        /// Returns <see cref="int.MaxValue"/> for perpetual licenses (expiry year 9000 or later).
        /// </summary>
        public int GetPremiumDaysRemaining()
        {
            EnsureTimeIntegrity();
            var expiry = GetPremiumExpiryDate();
            if (!expiry.HasValue) return 0;

            // Expiry years of 9000 or later count as perpetual and avoid a huge day count.
            if (expiry.Value.Year >= 9000) return int.MaxValue;

            int remaining = (int)(expiry.Value - DateTimeOffset.UtcNow).TotalDays;
            return Math.Max(0, remaining);
        }

        /// <summary>
        /// Anti-tamper: detects if user set clock backwards since last check.
        /// </summary>
        private void EnsureTimeIntegrity()
        {
            var now = DateTimeOffset.UtcNow;
            if (TryGet("LastCheckedTime", out var lastStr) && 
                DateTimeOffset.TryParse(lastStr, out var lastChecked))
            {
                // Five minutes of backward drift is tolerated, so small clock corrections do not
                // trigger a reset.
                if (now < lastChecked.AddMinutes(-5))
                {
                    _logger.LogWarning("Time manipulation detected! Clock moved backwards from {Last} to {Now}.", lastChecked, now);
                    // Use DateTimeOffset.MinValue as the trial start to force immediate trial expiration
                    Set(TrialStartDateKey, DateTimeOffset.MinValue.ToString("O")); 
                    ResetToTrial();
                }
            }
            // Written on every call, so each status check also saves the settings file.
            Set("LastCheckedTime", now.ToString("O"));
        }

        // Active Scan Checkpoint Persistence and Resumability

        /// <summary>
        /// Saves an interrupted scan checkpoint to persistent settings storage.
        /// </summary>
        public void SaveActiveScanCheckpoint(Models.ActiveScanCheckpoint checkpoint)
        {
            try
            {
                var json = System.Text.Json.JsonSerializer.Serialize(checkpoint);
                EnsureLoaded();
                // Fast in-memory cache set to immediately notify tasks
                _cache[ActiveScanCheckpointKey] = json;

                // Dispatch disk flush to background thread
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // Background writes share the file lock with Save, so file writes never
                        // overlap, though their order is not fixed.
                        lock (_fileLock)
                        {
                            var dictSnapshot = new Dictionary<string, string>(_cache, StringComparer.OrdinalIgnoreCase);
                            var diskJson = System.Text.Json.JsonSerializer.Serialize(dictSnapshot, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                            File.WriteAllText(_settingsPath, diskJson);
                        }
                    }
                    catch (Exception dbEx)
                    {
                        _logger.LogDebug(dbEx, "Background checkpoint save error.");
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to serialize ActiveScanCheckpoint.");
            }
        }

        /// <summary>
        /// Retrieves an active scan checkpoint from persistent settings storage if present.
        /// </summary>
        public Models.ActiveScanCheckpoint? GetActiveScanCheckpoint()
        {
            try
            {
                if (TryGet(ActiveScanCheckpointKey, out var json) && !string.IsNullOrWhiteSpace(json))
                {
                    return System.Text.Json.JsonSerializer.Deserialize<Models.ActiveScanCheckpoint>(json);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to deserialize ActiveScanCheckpoint.");
            }
            return null;
        }

        /// <summary>
        /// Clears the active scan checkpoint after successful scan completion or user discard.
        /// </summary>
        public void ClearActiveScanCheckpoint()
        {
            Remove(ActiveScanCheckpointKey);
        }
    }
}
