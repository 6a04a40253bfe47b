using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Services;

/// <summary>
/// Reads the culler's first page straight from a folder's cache database on disk: the best
/// photos by OverallScore (served by the idx_score index).
/// </summary>
public static class DbCullerPaginationService
{
    public const int PageSize = 2500;

    public static List<PhotoScore> GetTop2500PhotoScores(string folderPath, ILogger logger)
    {
        var result = new List<PhotoScore>();
        var dbPath = CacheService.GetFolderDbPath(folderPath);
        // A folder with no cache database yet yields an empty page, not an error.
        if (string.IsNullOrEmpty(dbPath) || !File.Exists(dbPath))
        {
            logger.LogDebug("No cache database opened yet for {Folder}; pagination page is empty.", folderPath);
            return result;
        }

        try
        {
            // ReadOnly opens the existing file without creating or changing it.
            using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM PhotoCache ORDER BY OverallScore DESC LIMIT @limit";
            cmd.Parameters.AddWithValue("@limit", PageSize);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                try
                {
                    var fi = new FileInfo(reader.GetString(reader.GetOrdinal("FilePath")));
                    // Rows whose file is gone from disk are skipped, so the page can hold fewer
                    // than PageSize entries.
                    if (!fi.Exists) continue;
                    result.Add(CacheService.ReadScore(reader, fi));
                }
                catch (Exception ex)
                {
                    // One unreadable row is logged and skipped; the rest of the page is still
                    // read.
                    logger.LogWarning(ex, "Failed to read cached score for the pagination page");
                }
            }
        }
        catch (Exception ex)
        {
            // Rows read before a failure are still returned.
            logger.LogError(ex, "Failed to read the top {Count} photos from {Db}", PageSize, dbPath);
        }

        logger.LogInformation("Pagination page: {Count} top photos read from {Db}", result.Count, dbPath);
        return result;
    }
}
