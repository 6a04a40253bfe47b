/*
 * Gathers the fixed values an About dialog shows: app version, build date, profile, licenses, face
 * detection settings and hardware tier. The constructor takes these values as arguments with
 * defaults and sets getter-only properties once, so they do not change while the dialog is open.
 * Each lookup that touches the package, the assembly file or the hardware service sits in its own
 * try block, so a failure gives a fallback string instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging;

using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PhotoOrganizerAI.Services;
using Windows.Graphics;

namespace PhotoOrganizerAI.Views;

public sealed partial class AboutDialog : ContentDialog
{
    private readonly ILogger<AboutDialog>? _logger;

    public string AppVersion { get; }
    public string BuildDate { get; }
    public string ProfileName { get; }
    public string ProfileEmail { get; }

    public string SubscriptionStatus { get; }
    public IReadOnlyList<LicenseInfo> AllLicenses { get; }

    /// <summary>
    /// With one license this reads "1 active license", with three "3 active licenses", and with
    /// none "No active licenses".
    /// </summary>
    public string LicensesExpanderHeader => AllLicenses.Count > 0
        ? $"{AllLicenses.Count} active license{(AllLicenses.Count == 1 ? "" : "s")}"
        : "No active licenses";

    public string HardwareClassification { get; }
    public string HardwareSpecs { get; }
    public Visibility FaceDetectionEnabled { get; }
    public Visibility FaceDetectionDisabled { get; }
    public string FaceThreshold { get; }

    public AboutDialog(
        string subscriptionStatus,
        string daysRemainingText = "",
        string licenseType = "",
        IReadOnlyList<LicenseInfo>? allLicenses = null,
        string profileName = "",
        string profileEmail = "",
        int totalPhotos = 0,
        int totalPeople = 0,
        int totalAlbums = 0,
        int totalWithLocation = 0,
        string libraryFolder = "",
        string databaseName = "PhotoOrganizerAI.db",
        bool faceDetectionEnabled = true,
        double faceMatchThreshold = 0.36)
    {
        // The logger stays null when App.Services is null or has no registration, which is why
        // every log call uses the null-conditional operator.
        _logger = App.Services?.GetService(typeof(ILogger<AboutDialog>)) as ILogger<AboutDialog>;

        this.InitializeComponent();
        SubscriptionStatus = subscriptionStatus;
        // A null argument becomes an empty array, so the Count checks in the expander header never
        // meet null.
        AllLicenses = allLicenses ?? Array.Empty<LicenseInfo>();
        ProfileName = string.IsNullOrWhiteSpace(profileName) ? "Local User" : profileName;
        ProfileEmail = string.IsNullOrWhiteSpace(profileEmail) ? "No account signed in" : profileEmail;
        // The two Visibility properties always hold opposite values, so exactly one of the enabled
        // or disabled elements is visible.
        FaceDetectionEnabled = faceDetectionEnabled ? Visibility.Visible : Visibility.Collapsed;
        FaceDetectionDisabled = faceDetectionEnabled ? Visibility.Collapsed : Visibility.Visible;
        // F2 gives two decimals, so the default 0.36 shows "Threshold: 0.36" and 0.4 shows
        // "Threshold: 0.40".
        FaceThreshold = $"Threshold: {faceMatchThreshold:F2}";

        // Version (Package.Current.Id.Version, with assembly version fallback)
        try
        {
            // Package.Current throws when the app runs without package identity, which sends
            // control to the assembly-version fallback.
            var version = Windows.ApplicationModel.Package.Current.Id.Version;
            AppVersion = $"Version {version.Major}.{version.Minor}.{version.Build}";
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Package version query fallback");
            AppVersion = "Version " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown");
        }

        // Build date
        try
        {
            // The assembly file's last write time stands in for the build date. If reading it
            // fails, today's date is shown.
            var fileInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);
            BuildDate = fileInfo.LastWriteTime.ToString("yyyy-MM-dd");
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Assembly build date fallback");
            BuildDate = DateTime.Now.ToString("yyyy-MM-dd");
        }

        // Hardware Classification
        try
        {
            var hwSvc = App.Services?.GetService(typeof(IHardwareClassificationService)) as IHardwareClassificationService;
            if (hwSvc != null)
            {
                var tier = hwSvc.ClassifySystem();
                // Any tier not listed here shows the Base text.
                HardwareClassification = tier switch
                {
                    HardwareTier.Tier5_100Percent => "Tier 5 — Maximum",
                    HardwareTier.Tier4_80Percent => "Tier 4 — High",
                    HardwareTier.Tier3_60Percent => "Tier 3 — Balanced",
                    HardwareTier.Tier2_40Percent => "Tier 2 — Standard",
                    _ => "Tier 1 — Base"
                };
                HardwareSpecs = hwSvc.GetHardwareDescription();
            }
            else
            {
                // A missing service gives "Auto-Tuned", which differs from the "Unknown" text used
                // when the service throws.
                HardwareClassification = "Auto-Tuned";
                HardwareSpecs = "Hardware classification unavailable.";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Hardware detection error");
            HardwareClassification = "Unknown";
            HardwareSpecs = "Hardware specs unavailable.";
        }
    }
}
