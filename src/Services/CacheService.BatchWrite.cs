/*
 * Writes batches of photo scores, with their face rows, into the SQLite database on _memConnection
 * in one transaction, then stores any generated thumbnails in a separate thumbnail database.
 * WriteBatchAsync holds _dbWriteLock for the whole run and takes _thumbLock inside it, so the lock
 * order is always the write lock first, then the thumbnail lock. If the main transaction fails,
 * each score is retried on its own through WriteSingleCoreAsync while the write lock is still
 * held. SaveScoreAsync sends a single score down the same path. UpdateCachedTimestamp changes only
 * the in-memory dictionaries and never touches the database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Services
{
    public partial class CacheService : IDisposable
    {
        // ── Batch write (one transaction per batch) ───────────────────────────
        private async Task WriteBatchAsync(List<PhotoScore> batch)
        {
            // An empty batch or a missing connection returns before the lock is taken, so nothing
            // is written and _isDirty stays as it was.
            if (batch.Count == 0 || _memConnection == null)
            {
                return;
            }

            // The lock is awaited outside the try so the finally releases it only once it has
            // really been acquired; the per-item fallback below also runs under it.
            await _dbWriteLock.WaitAsync();
            try
            {
                // Any failure in the score inserts, the face rows or the commit jumps to the
                // per-item retry. Because the transaction is in a using block, disposing it
                // uncommitted rolls back every row written so far in this batch.
                try
                {
                    using var tx = _memConnection.BeginTransaction();
                    using var cmd = _memConnection.CreateCommand();
                    cmd.Transaction = tx;

                    // INSERT OR REPLACE makes a row that conflicts on a unique or primary key
                    // replace the old row instead of failing. AverageHash and DiffHash are always
                    // written as literal 0 here.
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

                    // Parameters are created once and reused for every row by reassigning Value,
                    // so each row in the loop costs only an execute.
                    var pPath = cmd.Parameters.Add("@path", SqliteType.Text);
                    var pSz = cmd.Parameters.Add("@sz", SqliteType.Integer);
                    var pMod = cmd.Parameters.Add("@mod", SqliteType.Text);
                    var pOv = cmd.Parameters.Add("@ov", SqliteType.Real);
                    var pSh = cmd.Parameters.Add("@sh", SqliteType.Real);
                    var pFo = cmd.Parameters.Add("@fo", SqliteType.Real);
                    var pEx = cmd.Parameters.Add("@ex", SqliteType.Real);
                    var pCo = cmd.Parameters.Add("@co", SqliteType.Real);
                    var pFa = cmd.Parameters.Add("@fa", SqliteType.Real);
                    var pEy = cmd.Parameters.Add("@ey", SqliteType.Real);
                    var pSm = cmd.Parameters.Add("@sm", SqliteType.Real);
                    var pHf = cmd.Parameters.Add("@hf", SqliteType.Integer);
                    var pFc = cmd.Parameters.Add("@fc", SqliteType.Integer);
                    var pSt = cmd.Parameters.Add("@st", SqliteType.Integer);
                    var pPh = cmd.Parameters.Add("@ph", SqliteType.Integer);
                    var pGid = cmd.Parameters.Add("@gid", SqliteType.Text);
                    var pBi = cmd.Parameters.Add("@bi", SqliteType.Integer);
                    var pW = cmd.Parameters.Add("@w", SqliteType.Integer);
                    var pH = cmd.Parameters.Add("@h", SqliteType.Integer);
                    var pDt = cmd.Parameters.Add("@dt", SqliteType.Text);
                    var pSc = cmd.Parameters.Add("@sc", SqliteType.Text);
                    var pUk = cmd.Parameters.Add("@uk", SqliteType.Integer);
                    var pLr = cmd.Parameters.Add("@lr", SqliteType.Integer);
                    var pGr = cmd.Parameters.Add("@gr", SqliteType.Integer);
                    var pSc2 = cmd.Parameters.Add("@sc2", SqliteType.Integer);
                    var pRe = cmd.Parameters.Add("@re", SqliteType.Integer);
                    var pDs = cmd.Parameters.Add("@ds", SqliteType.Text);
                    var pCMake = cmd.Parameters.Add("@cmake", SqliteType.Text);
                    var pCModel = cmd.Parameters.Add("@cmodel", SqliteType.Text);
                    var pAper = cmd.Parameters.Add("@aper", SqliteType.Text);
                    var pFocal = cmd.Parameters.Add("@focal", SqliteType.Text);
                    var pShutter = cmd.Parameters.Add("@shutter", SqliteType.Text);
                    var pIso = cmd.Parameters.Add("@iso", SqliteType.Integer);
                    var pLat = cmd.Parameters.Add("@lat", SqliteType.Real);
                    var pLon = cmd.Parameters.Add("@lon", SqliteType.Real);
                    var pLocName = cmd.Parameters.Add("@locname", SqliteType.Text);
                    var pPid = cmd.Parameters.Add("@pid", SqliteType.Integer);

                    // One round-trip ("O") timestamp is taken for the whole batch and used both as
                    // ScannedAt and as the thumbnail CachedAt.
                    var now = DateTime.UtcNow.ToString("O");
                    foreach (var score in batch)
                    {
                        pPath.Value = score.FilePath;
                        pSz.Value = score.FileSizeBytes;
                        string modified;
                        // A default LastModifiedUtc counts as unset, so the file's last write time
                        // is read instead. If that read throws, the current UTC time is stored so
                        // the row still gets a value.
                        if (score.LastModifiedUtc != default)
                        {
                            modified = score.LastModifiedUtc.ToString("O");
                        }
                        else
                        {
                            try
                            {
                                modified = new FileInfo(score.FilePath).LastWriteTimeUtc.ToString("O");
                            }
                            catch (Exception fileEx)
                            {
                                _logger.LogTrace(fileEx, "Failed to retrieve LastWriteTimeUtc for {Path} in batch update, defaulting to UtcNow.", score.FilePath);
                                modified = DateTime.UtcNow.ToString("O");
                            }
                        }
                        pMod.Value = modified;
                        // NaN or infinite scores are stored as 0.0, so a score of NaN lands in the
                        // column as 0.0 and the REAL columns always hold finite numbers.
                        pOv.Value = double.IsNaN(score.OverallScore) || double.IsInfinity(score.OverallScore) ? 0.0 : score.OverallScore;
                        pSh.Value = double.IsNaN(score.SharpnessScore) || double.IsInfinity(score.SharpnessScore) ? 0.0 : score.SharpnessScore;
                        pFo.Value = double.IsNaN(score.FocusScore) || double.IsInfinity(score.FocusScore) ? 0.0 : score.FocusScore;
                        pEx.Value = double.IsNaN(score.ExposureScore) || double.IsInfinity(score.ExposureScore) ? 0.0 : score.ExposureScore;
                        pCo.Value = double.IsNaN(score.CompositionScore) || double.IsInfinity(score.CompositionScore) ? 0.0 : score.CompositionScore;
                        pFa.Value = double.IsNaN(score.FaceQualityScore) || double.IsInfinity(score.FaceQualityScore) ? 0.0 : score.FaceQualityScore;
                        pEy.Value = double.IsNaN(score.EyeOpenScore) || double.IsInfinity(score.EyeOpenScore) ? 0.0 : score.EyeOpenScore;
                        pSm.Value = double.IsNaN(score.SmileScore) || double.IsInfinity(score.SmileScore) ? 0.0 : score.SmileScore;
                        pHf.Value = score.HasFaces ? 1 : 0;
                        pFc.Value = score.FaceCount;
                        pSt.Value = (int)score.Status;
                        // SQLite integers are signed 64-bit, so the hash is cast to long before it
                        // is bound.
                        pPh.Value = (long)score.PerceptualHash;
                        // A parameter needs DBNull.Value to write SQL NULL; the cast to object
                        // lets the ?? operator combine a string with DBNull.
                        pGid.Value = score.DuplicateGroupId ?? (object)DBNull.Value;
                        pBi.Value = score.IsBestInGroup ? 1 : 0;
                        pW.Value = score.Width;
                        pH.Value = score.Height;
                        pDt.Value = score.DateTaken.ToString("O");
                        pSc.Value = now;
                        pUk.Value = score.IsUserKeep ? 1 : 0;
                        pLr.Value = score.IsLowResolution ? 1 : 0;
                        pGr.Value = score.IsGrainy ? 1 : 0;
                        pSc2.Value = (int)score.SceneType;
                        pRe.Value = score.HasRedEye ? 1 : 0;
                        // DetectedSubject falls back to an empty string, while the camera and
                        // location text fields below fall back to NULL.
                        pDs.Value = score.DetectedSubject ?? string.Empty;
                        pCMake.Value = score.CameraMake ?? (object)DBNull.Value;
                        pCModel.Value = score.CameraModel ?? (object)DBNull.Value;
                        pAper.Value = score.Aperture ?? (object)DBNull.Value;
                        pFocal.Value = score.FocalLength ?? (object)DBNull.Value;
                        pShutter.Value = score.ShutterSpeed ?? (object)DBNull.Value;
                        pIso.Value = score.ISO ?? (object)DBNull.Value;
                        // Unlike the scores, a missing or non-finite coordinate becomes NULL
                        // rather than 0, so "no location" stays apart from a real 0° position.
                        pLat.Value = !score.Latitude.HasValue || double.IsNaN(score.Latitude.Value) || double.IsInfinity(score.Latitude.Value) ? DBNull.Value : score.Latitude.Value;
                        pLon.Value = !score.Longitude.HasValue || double.IsNaN(score.Longitude.Value) || double.IsInfinity(score.Longitude.Value) ? DBNull.Value : score.Longitude.Value;
                        pLocName.Value = score.LocationName ?? (object)DBNull.Value;
                        // The profile id comes from ActiveProfileId at write time, not from the
                        // score object.
                        pPid.Value = ActiveProfileId;
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Faces
                    using var cmdDelFaces = _memConnection.CreateCommand();
                    cmdDelFaces.Transaction = tx;
                    cmdDelFaces.CommandText = "DELETE FROM Faces WHERE PhotoPath = @path";
                    var pDelPath = cmdDelFaces.Parameters.Add("@path", SqliteType.Text);

                    using var cmdFace = _memConnection.CreateCommand();
                    cmdFace.Transaction = tx;
                    cmdFace.CommandText = @"
                    INSERT INTO Faces (PhotoPath, BoundingBox, Embedding, FaceCrop, QualityScore, EmotionLabel, AgeGroup)
                    VALUES (@path, @bbox, @embed, @crop, @quality, @emotion, @age);";

                    var fPath = cmdFace.Parameters.Add("@path", SqliteType.Text);
                    var fBbox = cmdFace.Parameters.Add("@bbox", SqliteType.Text);
                    var fEmbed = cmdFace.Parameters.Add("@embed", SqliteType.Blob);
                    var fCrop = cmdFace.Parameters.Add("@crop", SqliteType.Blob);
                    var fQual = cmdFace.Parameters.Add("@quality", SqliteType.Real);
                    var fEmotion = cmdFace.Parameters.Add("@emotion", SqliteType.Text);
                    var fAge = cmdFace.Parameters.Add("@age", SqliteType.Text);

                    foreach (var score in batch)
                    {
                        // A null face list leaves the stored faces untouched. A non-null list,
                        // even an empty one, first deletes all face rows for the path, so an empty
                        // list clears that photo's faces.
                        if (score.ExtractedFaces == null) continue;
                        pDelPath.Value = score.FilePath;
                        await cmdDelFaces.ExecuteNonQueryAsync();

                        if (score.ExtractedFaces.Count > 0)
                        {
                            foreach (var face in score.ExtractedFaces)
                            {
                                // The face's own PhotoPath wins when set; the delete above always
                                // uses score.FilePath.
                                fPath.Value = face.PhotoPath ?? score.FilePath;
                                // The bounding box is stored as comma-separated text
                                // "X,Y,Width,Height", for example "10,20,64,64".
                                fBbox.Value = $"{face.BoundingBox.X},{face.BoundingBox.Y},{face.BoundingBox.Width},{face.BoundingBox.Height}";
                                // Null or zero-length embeddings and crops are both stored as
                                // NULL.
                                fEmbed.Value = face.Embedding != null && face.Embedding.Length > 0 ? face.Embedding : DBNull.Value;
                                fCrop.Value = face.FaceCropBytes != null && face.FaceCropBytes.Length > 0 ? face.FaceCropBytes : DBNull.Value;
                                fQual.Value = face.QualityScore;
                                // Null or empty emotion and age labels are both stored as
                                // "Neutral".
                                fEmotion.Value = string.IsNullOrEmpty(face.EmotionLabel) ? "Neutral" : face.EmotionLabel;
                                fAge.Value = string.IsNullOrEmpty(face.AgeGroup) ? "Neutral" : face.AgeGroup;
                                await cmdFace.ExecuteNonQueryAsync();
                            }
                        }
                    }

                    // The commit makes the scores and faces of the batch land together. Thumbnails
                    // are written afterwards in a separate transaction, so a thumbnail failure
                    // cannot undo the committed scores.
                    await tx.CommitAsync();

                    if (_thumbConnection != null)
                    {
                        // This lock is taken while _dbWriteLock is still held.
                        await _thumbLock.WaitAsync();
                        try
                        {
                            using var thumbTx = _thumbConnection.BeginTransaction();
                            using var cmdThumb = _thumbConnection.CreateCommand();
                            cmdThumb.Transaction = thumbTx;
                            // Every thumbnail in this path is stored with TargetSize 600.
                            cmdThumb.CommandText = @"
                            INSERT OR REPLACE INTO ThumbnailCache_V3 (FilePath, TargetSize, ThumbnailData, CachedAt)
                            VALUES (@tpath, 600, @tdata, @tdate);";
                            var ptPath = cmdThumb.Parameters.Add("@tpath", SqliteType.Text);
                            var ptData = cmdThumb.Parameters.Add("@tdata", SqliteType.Blob);
                            var ptDate = cmdThumb.Parameters.Add("@tdate", SqliteType.Text);

                            bool hasThumbs = false;
                            foreach (var score in batch)
                            {
                                if (score.GeneratedThumbnailBytes != null && score.GeneratedThumbnailBytes.Length > 0)
                                {
                                    hasThumbs = true;
                                    ptPath.Value = score.FilePath;
                                    ptData.Value = score.GeneratedThumbnailBytes;
                                    ptDate.Value = now; // Fresh timestamp
                                    await cmdThumb.ExecuteNonQueryAsync();
                                }
                            }
                            // Commit runs only if at least one thumbnail was inserted; otherwise
                            // the empty transaction is just disposed.
                            if (hasThumbs)
                            {
                                await thumbTx.CommitAsync();
                            }
                        }
                        catch (Exception thumbEx)
                        {
                            // Thumbnail errors are logged and swallowed here, so they never reach
                            // the outer catch and never trigger the per-item retry of already
                            // committed scores.
                            _logger.LogWarning(thumbEx, "Failed to batch save thumbnails to disk cache");
                        }
                        finally
                        {
                            _thumbLock.Release();
                        }
                    }

                    // MEMORY OPTIMIZATION: Release thumbnail bytes and face data after a successful batch write to free managed allocations.
                    foreach (var score in batch)
                    {
                        // The bytes and faces are dropped only on this success path. After the
                        // fallback below they stay on the score objects.
                        score.GeneratedThumbnailBytes = null;
                        if (score.ExtractedFaces != null)
                        {
                            score.ExtractedFaces.Clear();
                            score.ExtractedFaces = null;
                        }
                    }

                    // Set only after the score transaction has committed; the fallback path does
                    // not set it itself.
                    _isDirty = true;
                }
                catch (Exception ex)
                {
                    // Each score is rewritten on its own through WriteSingleCoreAsync, so one bad
                    // item cannot block the others. Per-item failures are logged and swallowed, so
                    // write errors never escape this method.
                    _logger.LogWarning(ex, "Batch write failed ({Count} items). Retrying individually...", batch.Count);
                    foreach (var score in batch)
                    {
                        try { await WriteSingleCoreAsync(score); }
                        catch (Exception ex2) { _logger.LogError(ex2, "Failed to write single photo: {File}", score.FilePath); }
                    }
                }
            }
            finally
            {
                // Released whether the batch succeeded, fell back or threw, so later writers are
                // not blocked.
                _dbWriteLock.Release();
            }
        }

        /// <summary>
        /// A single score goes through the full batch path, including the per-item retry if its
        /// one-item transaction fails.
        /// </summary>
        public async Task SaveScoreAsync(PhotoScore score) =>
            await WriteBatchAsync(new List<PhotoScore> { score });

        /// <summary>
        /// Only entries already in the in-memory caches are changed; a path that is not cached is
        /// ignored and nothing is written to the database.
        /// </summary>
        public void UpdateCachedTimestamp(string filePath, DateTime lastModifiedUtc)
        {
            // The cached score object is changed in place, so every holder of that reference sees
            // the new timestamp.
            if (_cachedScores.TryGetValue(filePath, out var cached))
            {
                cached.LastModifiedUtc = lastModifiedUtc;
            }
            // ContainsKey before the indexer keeps this an update only, so an unknown path is
            // never added to _cachedLastModified.
            if (_cachedLastModified.ContainsKey(filePath))
            {
                _cachedLastModified[filePath] = lastModifiedUtc;
            }
        }
    }
}
