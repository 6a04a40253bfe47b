using System;
using System.IO;
using System.Text.Json;

namespace PhotoOrganizerAI.Services;

public enum SettingsStorageMode
{
    Default,
    Custom
}

/// <summary>
/// Where the settings file lives: the default app-data folder or a folder the user chose
/// (MainView.OpenSettings_Click). The choice itself is kept in the default folder.
/// </summary>
public sealed class SettingsStore
{
    public static string DefaultSettingsDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoOrganizerAI");

    private static string StoreFile => Path.Combine(DefaultSettingsDirectory, "settings_location.json");

    public static SettingsStore Instance { get; } = Load();

    /// <summary>The settings file's name in a chosen folder.</summary>
    public const string SettingsFileName = "photo_organizer_settings.json";

    public SettingsStorageMode Mode { get; set; } = SettingsStorageMode.Default;
    public string CustomFolder { get; set; } = string.Empty;
    public string Tag { get; set; } = string.Empty;

    /// <summary>The settings file in the chosen folder, or null in Default mode.</summary>
    public string? CustomSettingsPath => Mode == SettingsStorageMode.Custom && CustomFolder.Length > 0 ? Path.Combine(CustomFolder, SettingsFileName) : null;

    public void SetAndPersist(SettingsStorageMode mode, string customFolder, string tag)
    {
        Mode = mode;
        CustomFolder = customFolder;
        Tag = tag;
        Directory.CreateDirectory(DefaultSettingsDirectory);
        File.WriteAllText(StoreFile, JsonSerializer.Serialize(this));
    }

    private static SettingsStore Load()
    {
        try
        {
            if (File.Exists(StoreFile))
                return JsonSerializer.Deserialize<SettingsStore>(File.ReadAllText(StoreFile)) ?? new SettingsStore();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        return new SettingsStore();
    }
}
