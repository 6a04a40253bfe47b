/*
 * Opens an image file with the system's default handler by trying five launch methods in turn and
 * returning at the first that starts a process or reports success. An optional replaceable handler
 * takes over entirely once the file is known to exist. Each failed tier logs a warning and falls
 * through to the next, and only the last tier can return false after trying. A separate registry
 * check tests whether the user's chosen handler for the extension looks like Photos.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using PhotoOrganizerAI.Utilities;
using Windows.Storage;
using Windows.System;

namespace PhotoOrganizerAI.Helpers;

public static class PhotoLauncher
{
    /// <summary>
    /// Name of the environment variable that carries the path into cmd.exe, so cmd expands it from
    /// the child's environment and the path text never appears in the Arguments string.
    /// </summary>
    private const string LaunchPathVariable = "PHOTO_LAUNCH_PATH";

    /// <summary>
    /// When set, it replaces all five tiers: it is called only after the existence check, and its
    /// result is returned unchanged.
    /// </summary>
    public static Func<string, ILogger?, Task<bool>>? LauncherHandler { get; set; }

    public static async Task<bool> LaunchPhotoAsync(string filePath, ILogger? logger = null)
    {
        // A null, blank or missing path returns false before the handler or any tier runs.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            logger?.LogWarning("LaunchPhotoAsync: File does not exist or path is empty: '{Path}'", filePath);
            return false;
        }

        if (LauncherHandler != null)
        {
            return await LauncherHandler(filePath, logger);
        }

        string? folderPath = Path.GetDirectoryName(filePath);
        // Uses the file's folder only when it exists. An empty value makes process starts use the
        // current directory and makes tier 4 skip the neighbouring-files query.
        string targetWorkingDir = !string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath) ? folderPath : string.Empty;

        // Tier 1: cmd.exe /c start "" "path"
        try
        {
            // The empty quoted argument fills start's window-title slot, so the quoted path that
            // follows is taken as the target. CreateNoWindow keeps the cmd console hidden.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c start \"\" \"%{LaunchPathVariable}%\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = targetWorkingDir
            };
            psi.Environment[LaunchPathVariable] = filePath;
            // Success means cmd.exe started, not that a viewer opened. The process object is
            // disposed without waiting, and a null result falls through to tier 2.
            using var proc = Process.Start(psi);
            if (proc != null)
            {
                logger?.LogInformation("Successfully launched photo via cmd.exe start: '{Path}'", filePath);
                return true;
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "cmd.exe start launch failed for '{Path}', attempting direct Shell execution", filePath);
        }

        // Tier 2: Direct Process.Start(FileName = filePath, UseShellExecute = true)
        try
        {
            // Shell execution on the path itself opens it through the file association for its
            // extension.
            var psi = new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true,
                WorkingDirectory = targetWorkingDir
            };
            using var proc = Process.Start(psi);
            if (proc != null)
            {
                logger?.LogInformation("Successfully launched photo via direct OS Shell execution: '{Path}'", filePath);
                return true;
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Direct OS Shell execution failed for '{Path}', attempting explorer.exe invocation", filePath);
        }

        // Tier 3: explorer.exe "path"
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{filePath}\"",
                UseShellExecute = false,
                WorkingDirectory = targetWorkingDir
            };
            using var proc = Process.Start(psi);
            if (proc != null)
            {
                logger?.LogInformation("Successfully launched photo via explorer.exe: '{Path}'", filePath);
                return true;
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "explorer.exe launch failed for '{Path}', attempting WinRT fallback", filePath);
        }

        // Tier 4: WinRT fallback with NeighboringFilesQuery
        try
        {
            // Throws if the path cannot be opened as a StorageFile, which skips straight to tier
            // 5.
            var file = await StorageFile.GetFileFromPathAsync(filePath);

            var options = new LauncherOptions();
            try
            {
                if (!string.IsNullOrEmpty(targetWorkingDir))
                {
                    var folder = await StorageFolder.GetFolderFromPathAsync(targetWorkingDir);
                    // Lists the folder's files with extensions from ImageFileExtensions.Allowed,
                    // so the launched viewer can step through sibling images.
                    var queryOptions = new Windows.Storage.Search.QueryOptions(
                        Windows.Storage.Search.CommonFileQuery.DefaultQuery,
                        ImageFileExtensions.Allowed);
                    options.NeighboringFilesQuery = folder.CreateFileQueryWithOptions(queryOptions);
                }
            }
            catch (Exception ex)
            {
                // A failure here only loses the neighbour list, and the launch still goes ahead
                // with default options.
                logger?.LogDebug(ex, "Could not attach NeighboringFilesQuery for '{Path}'", filePath);
            }

            bool success = await Launcher.LaunchFileAsync(file, options);
            // A false result falls through to tier 5 without logging a warning.
            if (success)
            {
                logger?.LogInformation("Successfully launched photo via WinRT Launcher with NeighboringFilesQuery: '{Path}'", filePath);
                return true;
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "WinRT LaunchFileAsync with NeighboringFilesQuery failed for '{Path}'", filePath);
        }

        // Tier 5: Final fallback WinRT default launch
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(filePath);
            bool success = await Launcher.LaunchFileAsync(file);
            logger?.LogInformation("Launched photo via fallback WinRT LaunchFileAsync: '{Path}', success: {Success}", filePath, success);
            // The last tier returns the launcher's own result, true or false. Only an exception
            // yields the error log below.
            return success;
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "All photo launch mechanisms failed for '{Path}'", filePath);
            return false;
        }
    }

    /// <summary>
    /// Returns false only when the extension has a UserChoice ProgId containing neither "AppX" nor
    /// "Photos", ignoring case. For example, a ProgId containing "AppX" passes on to the check for
    /// the ms-photos key under HKCR. If there is no extension or no UserChoice, only that key
    /// decides the result. A registry exception returns true.
    /// </summary>
    private static bool IsWindowsPhotosDefaultOrRegistered(string filePath, ILogger? logger)
    {
        try
        {
            string? ext = Path.GetExtension(filePath);
            if (!string.IsNullOrEmpty(ext))
            {
                using var key = Registry.CurrentUser.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{ext}\UserChoice");
                if (key != null)
                {
                    string? progId = key.GetValue("ProgId") as string;
                    if (!string.IsNullOrEmpty(progId))
                    {
                        if (!progId.Contains("AppX", StringComparison.OrdinalIgnoreCase) &&
                            !progId.Contains("Photos", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }
                }
            }
            // If no UserChoice entry or Photos is chosen, verify the ms-photos handler registration exists.
            using var photoHandler = Registry.ClassesRoot.OpenSubKey("ms-photos");
            return photoHandler != null;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "Failed to read file association registry for '{Path}', assuming Photos registered", filePath);
            return true;
        }
    }
}
