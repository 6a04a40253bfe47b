/*
 * Drives the progress overlay for long operations and holds the view model's profile, paging,
 * filter and compare-mode state. A caller starts an operation through BeginProgressOnUi with a
 * token, then reports through UpdateProgress and closes through EndProgress. The token must still
 * equal _progressToken for a begin, or for any non-negative end, to take effect. Update and end
 * re-post themselves to the dispatcher when called off the UI thread. The shared state is
 * _operationStartTicks and a one-second DispatcherTimer, which keep the elapsed-time text current
 * between updates. InitializeGlobalAsync sets up the profiles database and restores the last
 * active profile.
 */
using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using PhotoOrganizerAI.Helpers;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
	private void BeginProgressOnUi(int token, string title, string text, bool indeterminate)
	{
		// A token that no longer matches _progressToken is ignored, so a late begin cannot reopen
		// the overlay.
		if (token != _progressToken) return;
		IsOperationActive = true;
		IsOperationCancellable = false;
		IsOperationIndeterminate = indeterminate;
		OperationProgress = 0;
		OperationProgressPercentText = string.Empty;
		OperationTitle = title;
		OperationProgressText = text;
		OperationCurrentFile = string.Empty;
		OperationElapsedText = "Time Elapsed: 00:00:00";
		_operationStartTicks = Environment.TickCount64;
		try {
			// Any timer left from an earlier operation is stopped before it is replaced, so only
			// one timer ticks at a time.
			_operationTimer?.Stop();
			_operationTimer = new DispatcherTimer();
			_operationTimer.Interval = TimeSpan.FromSeconds(1);
			_operationTimer.Tick += (s, e) =>
			{
				// Ticks do nothing once the operation is inactive or EndProgress has reset the
				// start ticks to 0.
				if (IsOperationActive && _operationStartTicks > 0) {
					var ms = Environment.TickCount64 - _operationStartTicks;
					OperationElapsedText = $"Time Elapsed: {TimeSpan.FromMilliseconds(ms):hh\\:mm\\:ss}";
				}
			};
			_operationTimer.Start();
		} catch (Exception ex) {
			_logger?.LogTrace(ex, "Operation DispatcherTimer initialization skipped (test/non-UI environment).");
		}
	}

	public void EndProgress(int token = -1)
	{
		if (_dispatcher != null && !_dispatcher.HasThreadAccess) {
			_dispatcher.TryEnqueue(() => EndProgress(token));
			return;
		}
		// The default token of -1 ends progress whatever _progressToken holds, and a non-negative
		// token must match it.
		if (token >= 0 && token != _progressToken) return;
		IsOperationActive = false;
		IsOperationIndeterminate = false;
		OperationProgress = 0;
		OperationProgressText = string.Empty;
		OperationCurrentFile = string.Empty;
		OperationElapsedText = string.Empty;
		try {
			_operationTimer?.Stop();
			_operationTimer = null;
		} catch (Exception ex) {
			_logger?.LogTrace(ex, "Operation DispatcherTimer stop ignored.");
		}
		_operationStartTicks = 0;
	}

	public void UpdateProgress(double percent, string text, string currentFile = "")
	{
		if (_dispatcher != null && !_dispatcher.HasThreadAccess) {
			_dispatcher.TryEnqueue(() => UpdateProgress(percent, text, currentFile));
			return;
		}
		IsOperationIndeterminate = false;
		// Out-of-range values are clamped, so 140 shows as 100 and "100%", and -5 shows as 0; F0
		// rounds 42.6 to "43%".
		OperationProgress = Math.Clamp(percent, 0, 100);
		OperationProgressPercentText = $"{OperationProgress:F0}%";
		OperationProgressText = text;
		// An empty currentFile keeps the file name shown earlier rather than clearing it.
		if (!string.IsNullOrEmpty(currentFile))
			OperationCurrentFile = currentFile;
		if (_operationStartTicks > 0) {
			// The elapsed text is refreshed immediately and does not wait for the next tick, so
			// 3,725,000 ms shows as 01:02:05.
			var ms = Environment.TickCount64 - _operationStartTicks;
			OperationElapsedText = $"Time Elapsed: {TimeSpan.FromMilliseconds(ms):hh\\:mm\\:ss}";
		}
	}

	[ObservableProperty] private int _filterThreshold = -100000;
	[ObservableProperty] private bool _showBucket = false;
	[ObservableProperty] private bool _forceRescan = false;
	[ObservableProperty] private bool _autoWriteLocationToExif = false;
	[ObservableProperty] private string _statusText = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(UserAppDataFolderPath))]
	private string? _activeProfileEmail;

	public string UserAppDataFolderPath
	{
		get
		{
			// Splitting on invalid file-name characters and joining with underscores turns "a:b"
			// into "a_b", and a blank email falls back to "local@local".
			string folderName = string.IsNullOrWhiteSpace(ActiveProfileEmail)
				? "local@local"
				: string.Join("_", ActiveProfileEmail.Split(Path.GetInvalidFileNameChars()));
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoOrganizerAI", folderName);
		}
	}

	[ObservableProperty] private bool _isLoggingIn = false;
	[ObservableProperty] private string _microsoftSignInText = "Sign in with Microsoft Account";
	[ObservableProperty] private string _googleSignInText = "Sign in with Google Account";
	[ObservableProperty] private bool _isGeocoding = false;
	[ObservableProperty] private string _deviceInfo = "";

	[RelayCommand]
	private void ClearHistory()
	{
		_activityLogService?.ClearHistory();
	}

	public event Action<string>? ShowSettingsRequested;
	public event System.Action? RequestPhotoGridFocus;

	public void TriggerPhotoGridFocus()
	{
		RequestPhotoGridFocus?.Invoke();
	}

	[RelayCommand]
	private async Task OpenSettingsJsonAsync()
	{
		try {
			// Exceptions thrown by the subscribed handler are logged here, whereas OpenSettings
			// lets them propagate.
			ShowSettingsRequested?.Invoke(_settingsService.SettingsPath);
		} catch (Exception ex) {
			_logger.LogError(ex, "Failed displaying in-app settings JSON viewer.");
		}
	}

	[RelayCommand]
	private void OpenSettings()
	{
		ShowSettingsRequested?.Invoke(_settingsService.SettingsPath);
	}

	public async Task InitializeGlobalAsync()
	{
		// 1. Init global SQLite profiles database
		await _cacheService.InitializeGlobalAsync();

		// 2. Load local profiles list
		await LoadProfilesAsync();

		// 3. Check if a profile was active and restore it
		var lastProfile = await _cacheService.GetLastActiveProfileAsync();
		// With no last profile, CurrentProfileId stays at 0 and no app state is reloaded.
		if (lastProfile != null)
		{
			// Both the view model and the cache service get the profile id before
			// ReloadAppStateAsync runs.
			CurrentProfileId = lastProfile.Id;
			_cacheService.ActiveProfileId = lastProfile.Id;
			await ReloadAppStateAsync(lastProfile);
		}
	}

	[ObservableProperty] private int _currentProfileId = 0;
	[ObservableProperty] private string _activeProfileName = string.Empty;
	[ObservableProperty] private string _headerDisplayName = "Guest";
	[ObservableProperty] private byte[]? _activeProfilePictureBytes = null;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SubscriptionUsageText))]
	private int _totalPhotos = 0;
	/// <summary>True when the active profile has at least one scanned photo.</summary>
	public bool HasScannedPhotos => TotalPhotos > 0;
    [ObservableProperty] private int _filteredCount = 0;
	[ObservableProperty] private int _selectedCount = 0;
	[ObservableProperty] private bool _hasResults = false;
	[ObservableProperty] private bool _hasSelection = false;
	[ObservableProperty] private int _currentPage = 1;
	[ObservableProperty] private int _totalPages = 1;
	[ObservableProperty] private int _pageSize = 50;

	[ObservableProperty] private string _pageImageCountText = "0 of 0";

	public string ProgressPercentText => $"{ProgressPercent}%";

	// Compare Mode
	[ObservableProperty] private bool _compareMode = false;
	/// <summary>
	/// Both photos are nullable, so either one may be unset while compare mode is on.
	/// </summary>
	[ObservableProperty] private PhotoScore? _comparePhotoA;
	[ObservableProperty] private PhotoScore? _comparePhotoB;
}
