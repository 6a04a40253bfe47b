/*
 * Persists analysed photo scores into SQLite caches, either in batches pulled from a channel or
 * one score at a time. DrainWriteQueueAsync reads queued PhotoScore items and passes them to
 * WriteBatchAsync in groups of up to 50. WriteSingleAsync waits on _dbWriteLock and then calls
 * WriteSingleCoreAsync. That method upserts the PhotoCache row and replaces its Faces rows in one
 * transaction on _memConnection, then stores any thumbnail through _thumbConnection under
 * _thumbLock. SaveDatabaseNameToPreferencesAsync records the database file name for the active
 * profile on the global connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Services;

public partial class CacheService : IDisposable
{
    // ── Async Channel Write Queue ────────────────────────────────────────────

    private async Task DrainWriteQueueAsync(Channel<PhotoScore> channel, CancellationToken ct)
    {
        // The list is sized to the flush threshold and reused after each Clear.
        var batch = new List<PhotoScore>(50);
        try
        {
            // Returns false once the writer has completed and the channel is empty, which ends the
            // loop; cancelling the token throws OperationCanceledException instead.
            while (await channel.Reader.WaitToReadAsync(ct))
            {
                // Takes everything already buffered without awaiting, so 120 queued items are
                // written as 50, then 50, then the remaining 20 at the partial flush below.
                while (channel.Reader.TryRead(out var item))
                {
                    batch.Add(item);
                    if (batch.Count >= 50)
                    {
                        await WriteBatchAsync(batch);
                        batch.Clear();
                    }
                }
                // Writes the partial batch before waiting again, so items do not sit unwritten
                // while the channel is idle.
                if (batch.Count > 0)
                {
                    await WriteBatchAsync(batch);
                    batch.Clear();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is treated as a normal stop and logged only at debug level, and the
            // finally block still flushes.
            _logger.LogDebug("DrainWriteQueueAsync cancelled.");
        }
        catch (Exception ex)
        {
            // Any other error ends draining and is logged without being rethrown, so the returned
            // task completes normally.
            _logger.LogError(ex, "DrainWriteQueueAsync encountered an error.");
        }
        finally
        {
            // If WriteBatchAsync threw, its Clear never ran, so that batch is retried here once,
            // along with anything gathered before cancellation.
            if (batch.Count > 0)
            {
                try
                {
                    await WriteBatchAsync(batch);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Final WriteBatchAsync failed in DrainWriteQueueAsync.");
                }
            }
        }
    }

    // ── Per-item write ───────────────────────────────────────────────────────

    private async Task WriteSingleCoreAsync(PhotoScore s)
    {
        // Without the in-memory connection there is nowhere to write, so the call quietly does
        // nothing.
        if (_memConnection is null) return;

        // The PhotoCache upsert and the Faces delete and insert share this transaction, so
        // disposing it without a commit after an error rolls back all of them together.
        using var tx = _memConnection.BeginTransaction();
        using var cmd = _memConnection.CreateCommand();
        cmd.Transaction = tx;
        // AverageHash and DiffHash are written as the literal 0 rather than taken from the score.
        cmd.CommandText = @"
                INSERT OR REPLACE INTO PhotoCache
                (FilePath,FileSize,LastModified,OverallScore,SharpnessScore,FocusScore,
                 ExposureScore,CompositionScore,FaceQualityScore,EyeOpenScore,SmileScore,
                 HasFaces,FaceCount,Status,PerceptualHash,AverageHash,DiffHash,
                 DuplicateGroupId,IsBestInGroup,Width,Height,DateTaken,ScannedAt,
                 IsUserKeep,IsLowResolution,IsGrainy,SceneType,HasRedEye,DetectedSubject,
                 CameraMake,CameraModel,Aperture,FocalLength,ShutterSpeed,ISO,Latitude,Longitude,LocationName,ProfileId)
                VALUES(@path,@sz,@mod,@ov,@sh,@fo,@ex,@co,@fa,@ey,@sm,
                       @hf,@fc,@st,@ph,0,0,@gid,@bi,@w,@h,@dt,@sc,@uk,@lr,@gr,@sc2,@re,@ds,
                       @cmake,@cmodel,@aper,@focal,@shutter,@iso,@lat,@lon,@locname,@pid)";

        // One round-trip "O" timestamp is used for both ScannedAt and the thumbnail's CachedAt.
        string now = DateTime.UtcNow.ToString("O");

        string lastModified;
        // A default DateTime means the value was never set, so the file's own write time is read.
        // If that read throws, the current time is used instead.
        if (s.LastModifiedUtc != default)
            lastModified = s.LastModifiedUtc.ToString("O");
        else
        {
            try { lastModified = new FileInfo(s.FilePath).LastWriteTimeUtc.ToString("O"); }
            catch (Exception ex)
            {
                _logger.LogTrace(ex, "Failed to retrieve LastWriteTimeUtc for {Path}, defaulting to UtcNow.", s.FilePath);
                lastModified = DateTime.UtcNow.ToString("O");
            }
        }

        cmd.Parameters.AddWithValue("@path", s.FilePath);
        cmd.Parameters.AddWithValue("@sz", s.FileSizeBytes);
        cmd.Parameters.AddWithValue("@mod", lastModified);
        // NaN or infinite scores are stored as 0.0, so every score column holds a finite number.
        cmd.Parameters.AddWithValue("@ov", double.IsNaN(s.OverallScore) || double.IsInfinity(s.OverallScore) ? 0.0 : s.OverallScore);
        cmd.Parameters.AddWithValue("@sh", double.IsNaN(s.SharpnessScore) || double.IsInfinity(s.SharpnessScore) ? 0.0 : s.SharpnessScore);
        cmd.Parameters.AddWithValue("@fo", double.IsNaN(s.FocusScore) || double.IsInfinity(s.FocusScore) ? 0.0 : s.FocusScore);
        cmd.Parameters.AddWithValue("@ex", double.IsNaN(s.ExposureScore) || double.IsInfinity(s.ExposureScore) ? 0.0 : s.ExposureScore);
        cmd.Parameters.AddWithValue("@co", double.IsNaN(s.CompositionScore) || double.IsInfinity(s.CompositionScore) ? 0.0 : s.CompositionScore);
        cmd.Parameters.AddWithValue("@fa", double.IsNaN(s.FaceQualityScore) || double.IsInfinity(s.FaceQualityScore) ? 0.0 : s.FaceQualityScore);
        cmd.Parameters.AddWithValue("@ey", double.IsNaN(s.EyeOpenScore) || double.IsInfinity(s.EyeOpenScore) ? 0.0 : s.EyeOpenScore);
        cmd.Parameters.AddWithValue("@sm", double.IsNaN(s.SmileScore) || double.IsInfinity(s.SmileScore) ? 0.0 : s.SmileScore);
        cmd.Parameters.AddWithValue("@hf", s.HasFaces ? 1 : 0);
        cmd.Parameters.AddWithValue("@fc", s.FaceCount);
        cmd.Parameters.AddWithValue("@st", (int)s.Status);
        // The hash is passed as a long because SQLite integers are signed 64-bit values.
        cmd.Parameters.AddWithValue("@ph", (long)s.PerceptualHash);
        // Null optional values become DBNull, so their columns store SQL NULL.
        cmd.Parameters.AddWithValue("@gid", s.DuplicateGroupId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@bi", s.IsBestInGroup ? 1 : 0);
        cmd.Parameters.AddWithValue("@w", s.Width);
        cmd.Parameters.AddWithValue("@h", s.Height);
        cmd.Parameters.AddWithValue("@dt", s.DateTaken.ToString("O"));
        cmd.Parameters.AddWithValue("@sc", now);
        cmd.Parameters.AddWithValue("@uk", s.IsUserKeep ? 1 : 0);
        cmd.Parameters.AddWithValue("@lr", s.IsLowResolution ? 1 : 0);
        cmd.Parameters.AddWithValue("@gr", s.IsGrainy ? 1 : 0);
        cmd.Parameters.AddWithValue("@sc2", (int)s.SceneType);
        cmd.Parameters.AddWithValue("@re", s.HasRedEye ? 1 : 0);
        // A missing subject is stored as an empty string, not as NULL like the camera fields
        // below.
        cmd.Parameters.AddWithValue("@ds", s.DetectedSubject ?? string.Empty);
        cmd.Parameters.AddWithValue("@cmake", s.CameraMake ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@cmodel", s.CameraModel ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@aper", s.Aperture ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@focal", s.FocalLength ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@shutter", s.ShutterSpeed ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@iso", s.ISO ?? (object)DBNull.Value);
        // Coordinates are stored only when present and finite; otherwise the column is NULL.
        cmd.Parameters.AddWithValue("@lat", s.Latitude.HasValue && !double.IsNaN(s.Latitude.Value) && !double.IsInfinity(s.Latitude.Value) ? s.Latitude.Value : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@lon", s.Longitude.HasValue && !double.IsNaN(s.Longitude.Value) && !double.IsInfinity(s.Longitude.Value) ? s.Longitude.Value : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@locname", s.LocationName ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@pid", ActiveProfileId);

        await cmd.ExecuteNonQueryAsync();

        // ── Insert extracted faces into the Faces table ──
        if (s.ExtractedFaces != null)
        {
            using (var cmdDelFaces = _memConnection.CreateCommand())
            {
                cmdDelFaces.Transaction = tx;
                cmdDelFaces.CommandText = "DELETE FROM Faces WHERE PhotoPath = @path";
                cmdDelFaces.Parameters.AddWithValue("@path", s.FilePath);
                await cmdDelFaces.ExecuteNonQueryAsync();
            }

            if (s.ExtractedFaces.Count > 0)
            {
                using (var cmdFace = _memConnection.CreateCommand())
                {
                    cmdFace.Transaction = tx;
                    cmdFace.CommandText = @"
                        INSERT INTO Faces (PhotoPath, BoundingBox, Embedding, FaceCrop, QualityScore, EmotionLabel, AgeGroup)
                        VALUES (@path, @bbox, @embed, @crop, @quality, @emotion, @age);";

                    // The parameters are created once and their values are reassigned for each
                    // face, so one command serves the whole loop.
                    var fPath = cmdFace.Parameters.Add("@path", SqliteType.Text);
                    var fBbox = cmdFace.Parameters.Add("@bbox", SqliteType.Text);
                    var fEmbed = cmdFace.Parameters.Add("@embed", SqliteType.Blob);
                    var fCrop = cmdFace.Parameters.Add("@crop", SqliteType.Blob);
                    var fQual = cmdFace.Parameters.Add("@quality", SqliteType.Real);
                    var fEmotion = cmdFace.Parameters.Add("@emotion", SqliteType.Text);
                    var fAge = cmdFace.Parameters.Add("@age", SqliteType.Text);

                    foreach (var f in s.ExtractedFaces)
                    {
                        // A face with no path of its own is attached to the photo being written.
                        fPath.Value = f.PhotoPath ?? s.FilePath;
                        // Stored as comma-separated X,Y,Width,Height, for example "10,20,64,64".
                        fBbox.Value = $"{f.BoundingBox.X},{f.BoundingBox.Y},{f.BoundingBox.Width},{f.BoundingBox.Height}";
                        // Empty arrays are stored as NULL, the same as missing ones.
                        fEmbed.Value = f.Embedding != null && f.Embedding.Length > 0 ? f.Embedding : (object)DBNull.Value;
                        fCrop.Value = f.FaceCropBytes != null && f.FaceCropBytes.Length > 0 ? f.FaceCropBytes : (object)DBNull.Value;
                        fQual.Value = f.QualityScore;
                        fEmotion.Value = !string.IsNullOrEmpty(f.EmotionLabel) ? f.EmotionLabel : (object)DBNull.Value;
                        fAge.Value = !string.IsNullOrEmpty(f.AgeGroup) ? f.AgeGroup : (object)DBNull.Value;

                        await cmdFace.ExecuteNonQueryAsync();
                    }
                }
            }

            // Drops the embeddings and crops from memory. A later write of the same object then
            // sees null and keeps the face rows already stored.
            s.ExtractedFaces.Clear();
            s.ExtractedFaces = null!;
        }

        // The score commits before the thumbnail is saved, so a thumbnail failure cannot undo it.
        await tx.CommitAsync();
        _isDirty = true;

        // ── Save thumbnail to dedicated ThumbnailCache_V3 connection ──
        if (s.GeneratedThumbnailBytes != null && s.GeneratedThumbnailBytes.Length > 0 && _thumbConnection is not null)
        {
            // _thumbLock guards the separate thumbnail connection independently of _dbWriteLock.
            await _thumbLock.WaitAsync();
            try
            {
                using var cmdThumb = _thumbConnection.CreateCommand();
                cmdThumb.CommandText = "INSERT OR REPLACE INTO ThumbnailCache_V3 (FilePath, TargetSize, ThumbnailData, CachedAt) VALUES (@p, 600, @d, @t)";
                cmdThumb.Parameters.AddWithValue("@p", s.FilePath);
                cmdThumb.Parameters.AddWithValue("@d", s.GeneratedThumbnailBytes);
                cmdThumb.Parameters.AddWithValue("@t", now);
                await cmdThumb.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                // Thumbnail failures are swallowed at trace level, so the score write still counts
                // as successful.
                _logger.LogTrace(ex, "WriteSingleCore: thumbnail save skipped");
            }
            finally
            {
                _thumbLock.Release();
            }
            // The bytes are released even if the save failed, so that thumbnail is not retried
            // from this object.
            s.GeneratedThumbnailBytes = null;
        }
    }

    private async Task WriteSingleAsync(PhotoScore s)
    {
        // Returns before taking the lock when there is no connection to write to.
        if (_memConnection is null) return;

        await _dbWriteLock.WaitAsync();
        try
        {
            await WriteSingleCoreAsync(s);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "WriteSingleAsync failed for {File}", s.FilePath);
            // The error is logged and rethrown, and the finally block still releases the lock.
            throw;
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    public async Task SaveDatabaseNameToPreferencesAsync()
    {
        // Without the global preferences connection, nothing is recorded.
        if (_globalConnection == null) return;

        // Only the file name is stored, not its directory.
        string dbName = Path.GetFileName(_diskPath);

        // For a new profile this inserts a row with the current StrictIsolation. For an existing
        // profile only DatabaseName changes, and its stored StrictIsolation is kept.
        using var cmd = new SqliteCommand(@"
                INSERT INTO AppPreferences (ProfileId, StrictIsolation, DatabaseName)
                VALUES (@pid, @strict, @dbname)
                ON CONFLICT(ProfileId) DO UPDATE SET DatabaseName=excluded.DatabaseName;", _globalConnection);

        cmd.Parameters.AddWithValue("@pid", ActiveProfileId);
        cmd.Parameters.AddWithValue("@strict", StrictIsolation ? 1 : 0);
        cmd.Parameters.AddWithValue("@dbname", dbName);

        await cmd.ExecuteNonQueryAsync();
        _isDirty = true;
    }
}
