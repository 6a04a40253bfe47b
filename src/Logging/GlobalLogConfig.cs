using System;
using System.IO;
using System.IO.Compression;

namespace PhotoOrganizerAI.Logging;

/// <summary>
/// Central logging configuration for PhotoOrganizerAI.
/// </summary>
public static class GlobalLogConfig
{
    private static string? s_currentLogDirectory;
    private static readonly object s_dirLock = new();

    /// <summary>
    /// Gets or sets the current directory where log files are written.
    /// Automatically defaults to the per-user logs folder if not set.
    /// </summary>
    public static string CurrentLogDirectory
    {
        get
        {
            lock (s_dirLock)
            {
                // Resolved lazily on first read and cached; setting null or empty forces
                // resolution again on the next read.
                if (!string.IsNullOrEmpty(s_currentLogDirectory))
                    return s_currentLogDirectory!;

                s_currentLogDirectory = ResolveLogDirectory();
                return s_currentLogDirectory;
            }
        }
        set
        {
            lock (s_dirLock)
            {
                s_currentLogDirectory = value;
            }
        }
    }

    /// <summary>
    /// Changes the logging directory based on the authenticated user's email.
    /// </summary>
    public static void SetUser(string email)
    {
        lock (s_dirLock)
        {
            // Each invalid file-name character splits the email and is replaced by "_", so the
            // address becomes one folder name.
            string userId = string.IsNullOrWhiteSpace(email) ? "local@local" : string.Join("_", email.Split(Path.GetInvalidFileNameChars()));
            // Unlike ResolveLogDirectory, this does not create the folder; callers writing logs
            // must create it.
            s_currentLogDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PhotoOrganizerAI", userId, "logs");
        }
    }

    /// <summary>
    /// Resolves and creates the log directory by sniffing from the global database.
    /// </summary>
    private static string ResolveLogDirectory()
    {
        try
        {
            var localDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string userId = "local@local";
            
            // Before the user is loaded, sniff the last active user from Profiles.db
            try
            {
                var globalDbPath = Path.Combine(localDataFolder, "PhotoOrganizerAI", "Global", "Profiles.db");
                if (File.Exists(globalDbPath))
                {
                    using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={globalDbPath}");
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    // Picks the most recently active profile; an empty table yields null and keeps
                    // the local@local folder.
                    cmd.CommandText = "SELECT Email FROM Profiles ORDER BY LastActive DESC LIMIT 1";
                    var email = cmd.ExecuteScalar() as string;
                    if (!string.IsNullOrWhiteSpace(email))
                        userId = string.Join("_", email.Split(Path.GetInvalidFileNameChars()));
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[GlobalLogConfig] Could not determine user email from Profiles.db: {ex.Message}");
            }

            // Same layout as SetUser, so the folder chosen here matches the one used after sign-in
            // for that email.
            var logPath = Path.Combine(localDataFolder, "PhotoOrganizerAI", userId, "logs");
            Directory.CreateDirectory(logPath);
            return logPath;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[GlobalLogConfig] Primary log directory creation failed: {ex.Message}");
            // Used when the per-user folder cannot be built or created; the returned path may
            // still not exist if this create also fails.
            var fallback = Path.Combine(Path.GetTempPath(), "PhotoOrganizerAI", "logs");
            try { Directory.CreateDirectory(fallback); } catch (Exception ex2) { Console.Error.WriteLine($"[GlobalLogConfig] Fallback log directory creation failed: {ex2.Message}"); }
            return fallback;
        }
    }
}
