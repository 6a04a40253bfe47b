using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Windows.Services.Store;
using WinRT.Interop;

namespace PhotoOrganizerAI.Services
{
    public sealed record LicenseInfo(string RawType, string FriendlyName, string AccessPeriod, bool IsActive);

    public class StoreService
    {
        private readonly ILogger<StoreService> _logger;
        private readonly LocalSettingsService _settings;
        // Do NOT initialize _storeContext eagerly here; it is created lazily in GetStoreContext().
        private StoreContext? _storeContext;
        /// <summary>
        /// Null until InitializeMode runs. IsPackaged reads null as false.
        /// </summary>
        private bool? _isPackaged;
        private bool _isMockMode;

        // The bare Store ID of the main subscription Product.
        public const string SubscriptionStoreId = "9PDQ6X3GMQKR";

        // The bare Store ID of the Durable Item promo code add-on.
        public const string DurablePromoStoreId = "9PCK1TTPZXMX";

        public StoreService(ILogger<StoreService> logger, LocalSettingsService settings)
        {
            _logger = logger;
            _settings = settings;
            InitializeMode();
        }

        private void InitializeMode()
        {
            // Package.Current throws InvalidOperationException when the process has no package
            // identity, which is the normal case for an unpackaged build.
            try
            {
                // Check if we have package identity (Store build)
                _isPackaged = global::Windows.ApplicationModel.Package.Current != null;

                _logger.LogInformation("StoreService initialized. Packaged: {Packaged}, MockMode: {MockMode}",
                    _isPackaged, _isMockMode);
            }
            catch (InvalidOperationException)
            {
                // MockMode is only ever set by a test: an unpackaged build keeps the Store and local license checks.
                _isPackaged = false;
                _logger.LogInformation("Unpackaged build detected (expected). StoreService will keep using Store and local license checks.");
            }
            catch (Exception ex)
            {
                _isPackaged = false;
                // Reached only on an unexpected failure. MockMode is forced off so the Store and
                // local checks stay in effect.
                _isMockMode = false;
                _logger.LogWarning(ex, "Failed to determine package identity. StoreService will keep using Store and local license checks.");
            }
        }

        public bool IsMockMode
        {
            get => _isMockMode;
            set
            {
                _isMockMode = value;
                _logger.LogInformation("StoreService MockMode set to: {MockMode}", _isMockMode);
            }
        }

        public bool IsPackaged => _isPackaged ?? false;

        /// <summary>Event albums a trial keeps unlocked.</summary>
        public const int TrialAlbumsLimit = 100;

        public Task<int> GetTrialAlbumsLimitAsync() => Task.FromResult(TrialAlbumsLimit);

        /// <summary>Albums still open to the trial: none once it has expired.</summary>
        public Task<int> GetTrialAlbumRemainingAsync() => Task.FromResult(_settings.IsTrialExpired() ? 0 : TrialAlbumsLimit);

        /// <summary>
        /// Lazily retrieves the default StoreContext. Returns null in MockMode or when it cannot be retrieved.
        /// </summary>
        private StoreContext? GetStoreContext()
        {
            if (_isMockMode) return null;
            // The context is cached after the first successful fetch. A failed fetch leaves the
            // field null, so the next call tries again.
            if (_storeContext == null)
            {
                try
                {
                    _storeContext = StoreContext.GetDefault();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to retrieve default StoreContext.");
                }
            }
            return _storeContext;
        }

        public void InitializeWithWindow(IntPtr hwnd)
        {
            if (_isMockMode)
            {
                _logger.LogInformation("StoreService.InitializeWithWindow ignored in MockMode.");
                return;
            }

            try
            {
                var context = GetStoreContext();
                if (context != null)
                {
                    // Desktop apps must give the StoreContext an owner window before Store UI,
                    // such as the purchase sheet, can be shown. Call this before
                    // RequestSubscriptionPurchaseAsync.
                    WinRT.Interop.InitializeWithWindow.Initialize(context, hwnd);
                    _logger.LogInformation("StoreService successfully initialized StoreContext with HWND: {Hwnd}", hwnd);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize StoreContext with window handle.");
            }
        }

        /// <summary>
        /// Dual-layer subscription check:
        /// 1. Primary: Queries Microsoft Store active app licenses if packaged.
        /// 2. Fallback: Checks local cached settings if Store query fails.
        /// 3. Mock: Returns true if MockMode is activated.
        /// </summary>
        public virtual async Task<bool> CheckSubscriptionAsync()
        {
            if (_isMockMode)
            {
                _logger.LogInformation("CheckSubscriptionAsync: MockMode active. Simulating active premium.");
                // Each call in MockMode renews a 30-day mock grant from the current time.
                _settings.ActivatePremium(DateTimeOffset.UtcNow.AddDays(30), isMockGrant: true, licenseType: "MockGrant");
                return true;
            }

            try
            {
                var context = GetStoreContext();
                if (context == null)
                {
                    _logger.LogWarning("CheckSubscriptionAsync: StoreContext unavailable in packaged build. Falling back to local settings.");
                    return _settings.VerifyAndGetSubscriptionStatus(isPackaged: true);
                }
                
                _logger.LogInformation("Querying Microsoft Store for application license...");

                // GetAppLicenseAsync returns the current app's full license bundle,
                // which includes durable add-on IAPs (e.g., Durable Promo Item).
                var appLicense = await context.GetAppLicenseAsync();

                if (appLicense == null)
                {
                    _logger.LogWarning("Retrieved null app license from Microsoft Store. Falling back to local settings.");
                    return _settings.VerifyAndGetSubscriptionStatus(isPackaged: true);
                }

                // Find the license to activate. Priority is given to the license with the latest ExpirationDate.
                // This way, if the user has both an Add-on promo code license and a standard Product subscription license,
                // we activate the more valuable (later expiring) one!
                string bestLicenseType = "";
                // MinValue means any active add-on beats the start value when there is no paid
                // base licence.
                DateTimeOffset bestExpiry = DateTimeOffset.MinValue;
                bool foundAny = false;

                // A trial base licence never counts as premium. A paid one seeds bestExpiry, so an
                // add-on only replaces it if it expires later.
                if (appLicense.IsActive && !appLicense.IsTrial)
                {
                    bestLicenseType = "BaseProduct";
                    bestExpiry = appLicense.ExpirationDate;
                    foundAny = true;
                    _logger.LogInformation("Found base product license. Expiry: {Expiry}", bestExpiry);
                }

                // Check durable add-on licenses. AddOnLicenses is keyed by InAppOfferToken.
                foreach (var addon in appLicense.AddOnLicenses)
                {
                    // Null entries are skipped. Add-ons are compared only with each other and with
                    // the base licence, never summed: the one with the latest ExpirationDate wins,
                    // and a tie keeps the earlier pick, because the check needs a strictly later
                    // date.
                    var license = addon.Value;
                    if (license == null) continue;

                    // Pick the addon license only if it expires AFTER the best license found so far.
                    if (license.IsActive && license.ExpirationDate > bestExpiry)
                    {
                        // SkuStoreId is formatted as "ProductId/SkuId".
                        // Extract only the bare Product ID.
                        string bareSkuStoreId;
                        if (license.SkuStoreId != null && license.SkuStoreId.Contains('/'))
                        {
                            // Keeps the text before the first slash, for example "9ABC/0010" gives
                            // "9ABC".
                            bareSkuStoreId = license.SkuStoreId.Substring(0, license.SkuStoreId.IndexOf('/'));
                        }
                        else
                        {
                            // With no slash the whole SkuStoreId is used. When SkuStoreId is null,
                            // the offer token is used instead.
                            bareSkuStoreId = license.SkuStoreId ?? license.InAppOfferToken;
                        }

                        _logger.LogInformation("Addon {Key} ExtendedJson: {Json}",
                            addon.Key, license.ExtendedJsonData);

                        // Build the license type token. Use bareSkuStoreId for detecting which specific add-on this is.
                        var detectedToken = !string.IsNullOrEmpty(license.InAppOfferToken)
                            ? license.InAppOfferToken
                            : addon.Key;

                        // Stored as "Addon:{bareSkuStoreId}:{token}", for example
                        // "Addon:9ABC:promo". GetAllActiveLicensesAsync later splits this on the
                        // first colon after the prefix, so the token may contain colons but the
                        // bare ID must not.
                        var licenseType = $"Addon:{bareSkuStoreId}:{detectedToken}";

                        bestLicenseType = licenseType;
                        bestExpiry = license.ExpirationDate;
                        foundAny = true;
                    }
                }

                if (foundAny)
                {
                    _settings.ActivatePremium(bestExpiry, isMockGrant: false, licenseType: bestLicenseType);
                    _logger.LogInformation("Premium granted via best license: {Type} until {Expiry}",
                        bestLicenseType, bestExpiry);
                    return true;
                }

                // If Store returned ZERO add-on licenses, this is most likely a transient
                // Store API glitch rather than a genuine state where the user has no entitlements.
                // To prevent a single bad Store reply from wiping a legitimate local activation,
                // fall back to local settings as the source of truth.
                if (appLicense.AddOnLicenses.Count == 0)
                {
                    // We only reach this point when the base licence is inactive or a trial and no
                    // add-on is active. An empty add-on list defers to the locally stored grant
                    // instead of revoking it.
                    _logger.LogWarning("Store returned 0 add-ons. This may be a transient Store API issue. " +
                                       "Falling back to local settings rather than resetting.");
                    return _settings.VerifyAndGetSubscriptionStatus(isPackaged: true);
                }

                // Store returned add-ons but none matched an active licence.
                _logger.LogInformation("No matching active add-on license found. Resetting to trial.");
                // Local premium is cleared only when the Store answered with at least one add-on
                // and none of them are active.
                _settings.ResetToTrial();
                return false;
            }
            catch (Exception ex)
            {
                // Fallback: Read from local settings if Store call fails (e.g. network error)
                _logger.LogError(ex, "Failed to check subscription license from Microsoft Store. Falling back to local settings.");
                return _settings.VerifyAndGetSubscriptionStatus(isPackaged: true);
            }

        }

        /// <summary>
        /// Queries Microsoft Store for ALL currently active licenses (base product + add-ons).
        /// Returns a list of active licenses with human-readable names and access periods.
        /// </summary>
        public async Task<IReadOnlyList<LicenseInfo>> GetAllActiveLicensesAsync()
        {
            if (_isMockMode)
            {
                // MockMode always reports exactly one active lifetime entry and skips the Store.
                return new[] { new LicenseInfo("MockGrant", "Developer Mock Grant", "Lifetime access (mock)", true) };
            }

            var results = new List<LicenseInfo>();

            try
            {
                var context = GetStoreContext();
                if (context == null)
                {
                    _logger.LogWarning("GetAllActiveLicensesAsync: StoreContext unavailable.");
                    // With no StoreContext the list comes back empty, and no local fallback is
                    // applied.
                    return results;
                }

                var appLicense = await context.GetAppLicenseAsync();
                if (appLicense == null)
                {
                    return results;
                }

                if (appLicense.IsActive && !appLicense.IsTrial)
                {
                    results.Add(new LicenseInfo("BaseProduct", "Base Product License", BuildAccessPeriodText("BaseProduct", appLicense.ExpirationDate), true));
                }

                foreach (var addon in appLicense.AddOnLicenses)
                {
                    var license = addon.Value;
                    if (license == null) continue;

                    if (license.IsActive)
                    {
                        string bareSkuStoreId;
                        if (license.SkuStoreId != null && license.SkuStoreId.Contains('/'))
                            bareSkuStoreId = license.SkuStoreId.Substring(0, license.SkuStoreId.IndexOf('/'));
                        else
                            bareSkuStoreId = license.SkuStoreId ?? license.InAppOfferToken;

                        var detectedToken = !string.IsNullOrEmpty(license.InAppOfferToken)
                            ? license.InAppOfferToken
                            : addon.Key;

                        // This is display text only. Its order and separators differ from the
                        // "Addon:id:token" value stored by CheckSubscriptionAsync.
                        var rawType = $"Addon: {detectedToken} / {bareSkuStoreId}";
                        var fName = BuildAddonFriendlyName(bareSkuStoreId, detectedToken);
                        var access = BuildAccessPeriodText($"Addon:{bareSkuStoreId}", license.ExpirationDate);

                        results.Add(new LicenseInfo(rawType, fName, access, true));
                    }
                }

                // Fallback: if Store-query returned nothing, but local settings still considers
                // premium valid, surface that grant so the user sees an accurate picture
                // instead of an empty list.
                if (results.Count == 0 && _settings.VerifyAndGetSubscriptionStatus(IsPackaged))
                {
                    // The local grant is shown only when the Store listed no active licence and
                    // local settings still report premium as valid.
                    var localType = _settings.GetLicenseType();
                    var localExpiry = _settings.GetPremiumExpiryDate();
                    var fallbackFriendly = "Premium License";
                    var fallbackAccess = localExpiry.HasValue ? BuildAccessPeriodText(localType, localExpiry.Value) : "Active";
                    
                    if (localType.StartsWith("Addon:", StringComparison.OrdinalIgnoreCase))
                    {
                        var stripped = localType.Substring("Addon:".Length);
                        var parts = stripped.Split(':', 2);
                        var skuId = parts[0];
                        // A stored value with no second colon leaves the token empty.
                        var offerToken = parts.Length > 1 ? parts[1] : "";
                        fallbackFriendly = BuildAddonFriendlyName(skuId, offerToken);
                        // For an unrecognised add-on, the generic name is replaced by one that
                        // shows its offer token.
                        if (fallbackFriendly == "Add-on" && !string.IsNullOrEmpty(offerToken))
                        {
                            fallbackFriendly = $"Add-on ({offerToken})";
                        }
                    }
                    else if (localType == "BaseProduct")
                    {
                        fallbackFriendly = "Base Product License";
                    }

                    _logger.LogInformation("GetAllActiveLicensesAsync: Store returned no add-ons but local settings has a valid premium grant ({Type}). Surfacing it.", localType);
                    results.Add(new LicenseInfo(localType, fallbackFriendly, fallbackAccess, true));
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed. Any entries added before the exception are still returned.
                _logger.LogError(ex, "GetAllActiveLicensesAsync: Failed to query Store.");
            }

            return results;
        }

        private static string BuildAddonFriendlyName(string bareId, string? inAppOfferToken)
        {
            // IDs are compared case-insensitively with the two known Store IDs. Anything else gets
            // the generic "Add-on" name.
            if (string.Equals(bareId, DurablePromoStoreId, StringComparison.OrdinalIgnoreCase))
            {
                return "Durable Promo Add-on";
            }

            if (string.Equals(bareId, SubscriptionStoreId, StringComparison.OrdinalIgnoreCase))
            {
                return "Premium License ($24.99 One-Time)";
            }

            return "Add-on";
        }

        private static string BuildAccessPeriodText(string rawType, DateTimeOffset expiry)
        {
            // Expiry dates in 2050 or later count as lifetime. The 100-year mock purchase always
            // lands here.
            if (expiry.Year >= 2050)
            {
                return "Lifetime access";
            }

            // Partial days are truncated and past dates are clamped to 0. So 1.9 days shows "1 day
            // remaining", and 0.5 days or an expired date shows "Expiring soon".
            var totalDays = Math.Max(0, (int)(expiry - DateTimeOffset.UtcNow).TotalDays);
            if (totalDays <= 0)
            {
                return "Expiring soon";
            }

            return $"{totalDays} day{(totalDays == 1 ? "" : "s")} remaining";
        }

        /// <summary>
        /// Prompts the user with Microsoft Store's purchase sheet for the lifetime subscription.
        /// </summary>
        public async Task<StorePurchaseStatus> RequestSubscriptionPurchaseAsync()
        {
            if (_isMockMode)
            {
                _logger.LogInformation("RequestSubscriptionPurchaseAsync: MockMode active. Simulating purchase (mock grant, lifetime).");
                await Task.Delay(1000);
                // A 100-year expiry makes BuildAccessPeriodText show "Lifetime access".
                _settings.ActivatePremium(DateTimeOffset.UtcNow.AddYears(100), isMockGrant: true, licenseType: "Unknown");
                return StorePurchaseStatus.Succeeded;
            }

            try
            {
                var context = GetStoreContext();
                if (context == null)
                {
                    _logger.LogWarning("RequestSubscriptionPurchaseAsync: StoreContext unavailable. Cannot complete purchase.");
                    // A missing StoreContext is reported as NetworkError, so callers treat it like
                    // a connectivity failure.
                    return StorePurchaseStatus.NetworkError;
                }

                _logger.LogInformation("Requesting purchase of premium subscription (Store ID: {StoreId})...", SubscriptionStoreId);
                
                var result = await context.RequestPurchaseAsync(SubscriptionStoreId);
                _logger.LogInformation("Store purchase result received: {Status}", result.Status);

                // AlreadyPurchased also refreshes the local grant. The result of
                // CheckSubscriptionAsync is ignored, and the Store status is returned unchanged.
                if (result.Status == StorePurchaseStatus.Succeeded || result.Status == StorePurchaseStatus.AlreadyPurchased)
                {
                    await CheckSubscriptionAsync();
                }

                return result.Status;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to complete subscription purchase request via Windows Store API.");
                // Any exception from the purchase flow is reported to callers as ServerError.
                return StorePurchaseStatus.ServerError;
            }
        }
    }
}
