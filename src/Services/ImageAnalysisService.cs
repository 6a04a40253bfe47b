/*
 * Scores photos for quality and groups near-duplicates. A photo moves through
 * LoadBytesAndExifAsync, which reads small files into a pooled buffer and fills EXIF fields, then
 * DecodeAndPrepareWorkMatAsync, which decodes a work mat and sets size and composition.
 * RunComputeIntensiveMetrics, or its batch variant, then fills focus, exposure, hash, scene,
 * faces, posture, overall score and status, and FinalizeScoreAndCleanup disposes the mat.
 * AnalyzePhotoAsync runs these steps in that order for one file. FindDuplicatesAndSimilar later
 * compares the stored perceptual hashes across a whole list, then marks groups, winners and
 * penalised copies on the same PhotoScore objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Utilities;
using OpenCvSharp;
using MetadataExtractor;

namespace PhotoOrganizerAI.Services
{
    /// <summary>
    /// Its public steps are virtual and pass a PhotoScore forward, each adding fields to it, so
    /// they must run in pipeline order. The decode step needs FileSizeBytes from the load step. The
    /// metrics step needs the work mat and CompositionScore from the decode step.
    /// </summary>
    public class ImageAnalysisService : IDisposable
    {
        private readonly ILogger<ImageAnalysisService> _logger;
        private readonly GpuAccelerationService _gpu;
        private readonly SceneClassifierService _sceneClassifier;
        private readonly LocationService _locationService;
        private readonly FaceRecognitionService _faceRecognitionService;
        /// <summary>
        /// Set by Dispose; nothing else in this class reads it.
        /// </summary>
        private bool _disposed;
        public static void UpdateSemaphoreSettings(bool enable, int bound) { }

        /// <summary>
        /// Only stores the injected services; it does no other work, so building an instance opens
        /// no files and loads no models.
        /// </summary>
        public ImageAnalysisService(ILogger<ImageAnalysisService> logger, GpuAccelerationService gpu, SceneClassifierService sceneClassifier, LocationService locationService, FaceRecognitionService faceRecognitionService)
        {
            _logger = logger;
            _gpu = gpu;
            _sceneClassifier = sceneClassifier;
            _locationService = locationService;
            _faceRecognitionService = faceRecognitionService;
        }

        /// <summary>
        /// Returns Success false only for files that ImageFileExtensions does not accept; read
        /// failures are logged and still return Success true with null bytes. When FileBytes is not
        /// null it is an ArrayPool array that may be longer than the file, so callers must use
        /// Score.FileSizeBytes for the real length. The caller owns returning it to the pool.
        /// </summary>
        public virtual async Task<(byte[]? FileBytes, PhotoScore Score, bool Success, long FileLoadTimeMs)> LoadBytesAndExifAsync(FileInfo fi, CancellationToken ct = default)
        {
            string filePath = fi.FullName;
            PhotoScore score = new PhotoScore() { FilePath = filePath };

            if (!ImageFileExtensions.IsImage(filePath))
            {
                score.OverallScore = 0;
                score.Status = PhotoStatus.Review;
                return (null, score, false, 0L);
            }

            score.FileSizeBytes = fi.Length;
            score.LastModifiedUtc = fi.LastWriteTimeUtc;
            // DateTaken starts as the file's write time, so a photo with no EXIF date still gets a
            // usable date; RefreshExifAsync overwrites it when EXIF holds one.
            score.DateTaken = fi.LastWriteTimeUtc;

            byte[]? fileBytes = null;
            long fileLoadTimeMs = 0L;

            // Only small non-GIF files are read into memory up front
            if (Path.GetExtension(filePath).ToLowerInvariant() != ".gif" && fi.Length > 0 && fi.Length < 80 * 1024)
            {
                // Environment.TickCount64 counts milliseconds, so fileLoadTimeMs is the wall time
                // of the read, including failed reads, because the finally block sets it.
                long fileLoadStart = Environment.TickCount64;
                try
                {
                    using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 16384, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    {
                        // The cast to int cannot overflow here, because the enclosing check limits
                        // the length to under 81,920 bytes (80 * 1024).
                        int length = (int)fs.Length;
                        // Rent may hand back a larger array, for example 65,536 bytes for a
                        // 50,000-byte file. The bytes past the file's length are not part of the
                        // image.
                        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(length);
                        try
                        {
                            int totalRead = 0;
                            // ReadAsync may return fewer bytes than asked for, so the loop keeps
                            // reading until the file length is reached. It stops early if the
                            // stream reports end of file.
                            while (totalRead < length)
                            {
                                int bytesRead = await fs.ReadAsync(buffer.AsMemory(totalRead, length - totalRead), ct);
                                if (bytesRead == 0) break;
                                totalRead += bytesRead;
                            }
                            fileBytes = buffer;
                        }
                        catch
                        {
                            // On a failed read the buffer goes straight back to the pool and
                            // fileBytes stays null. The outer catch then logs the error and the
                            // method continues with EXIF read from disk.
                            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                            throw;
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[ProducerConsumer] Failed to read file bytes for {File}", filePath);
                }
                finally
                {
                    fileLoadTimeMs = Environment.TickCount64 - fileLoadStart;
                }
            }

            try
            {
                // With null bytes, RefreshExifAsync opens the file itself. With a buffer, it
                // parses the metadata from memory without a second disk read.
                await RefreshExifAsync(score, fileBytes);
            }
            catch
            {
                // Only an exception escaping the EXIF step lands here. The buffer has not reached
                // a caller yet, so it is returned to the pool before rethrowing.
                if (fileBytes != null) System.Buffers.ArrayPool<byte>.Shared.Return(fileBytes);
                throw;
            }

            return (fileBytes, score, true, fileLoadTimeMs);
        }

        public virtual async Task<(Mat? WorkMat, PhotoScore Score, bool Success)> DecodeAndPrepareWorkMatAsync(FileInfo fi, byte[]? fileBytes, PhotoScore score, CancellationToken ct = default)
        {
            Mat? workMat = null;
            int wMat = 0;
            int hMat = 0;

            // The decoder receives the pooled bytes when present and the true file size from the
            // load step. It reports the original pixel size separately from the mat it returns.
            var decodeResult = await ImageDecoder.LoadAccelerated1024MatAsync(fi.FullName, fileBytes, 512, (int)score.FileSizeBytes);
            workMat = decodeResult.Mat1024;
            wMat = decodeResult.originalWidth;
            hMat = decodeResult.originalHeight;

            // A missing or empty mat marks the photo for review with score 0. Success false tells
            // the caller to skip the metric steps.
            if (workMat == null || workMat.Empty())
            {
                score.OverallScore = 0;
                score.Status = PhotoStatus.Review;
                workMat?.Dispose();
                return (null, score, false);
            }

            // The original dimensions from the decoder are preferred. The work mat's own size is
            // used only when the decoder reports 0 or less.
            score.Width = wMat > 0 ? wMat : workMat.Width;
            score.Height = hMat > 0 ? hMat : workMat.Height;
            // Composition is computed on the work mat, so its pixel-count bonus depends on the
            // decoded mat's size, not on the stored original Width and Height.
            score.CompositionScore = ComputeCompositionScore(workMat);

            return (workMat, score, true);
        }

        /// <summary>
        /// Does nothing for a null or empty mat. Otherwise it fills every metric field on score,
        /// and the order matters. Posture reads the faces found just before it, and status reads
        /// the overall score computed just before it.
        /// </summary>
        public virtual void RunComputeIntensiveMetrics(Mat work, PhotoScore score, ScanSettings settings, CancellationToken ct = default)
        {
            if (work == null || work.Empty()) return;
            ct.ThrowIfCancellationRequested();

            // The out values are mapped by position: the first to FocusScore, the second to
            // SharpnessScore and the fourth to ExposureScore. The third, a Laplacian variance, is
            // not used on this path.
            _gpu.ComputeClassicalMetrics(work, out double sharp, out double grad, out double laplVar, out double contrast);
            score.FocusScore = sharp;
            score.SharpnessScore = grad;
            score.ExposureScore = contrast;
            // Resolution and grain are measured on the full-size image; the work mat is downscaled.
            using (var full = Cv2.ImRead(score.FilePath, ImreadModes.Color))
                if (!full.Empty()) ComputeGrainAndResolutionMetrics(full, score);

            // The 64-bit perceptual hash stored here is what FindDuplicatesAndSimilar later
            // buckets and compares. A hash of 0 leaves the photo out of duplicate grouping.
            score.PerceptualHash = _gpu.ComputePerceptualHash(work);
            var (sceneType, subject) = _sceneClassifier.ClassifyAndDetectSubject(work);
            score.SceneType = sceneType;
            score.DetectedSubject = subject;

            if (settings.EnableFaceDetection)
            {
                // The face service gets the work mat, the path and the configured maximum size. A
                // null or empty result is treated as no faces.
                score.ExtractedFaces = _faceRecognitionService.ProcessMatForFaces(work, score.FilePath, settings.FaceDetectionMaxImageSize);
                if (score.ExtractedFaces != null && score.ExtractedFaces.Count > 0)
                {
                    score.HasFaces = true;
                    score.FaceCount = score.ExtractedFaces.Count;
                    // A face-quality value already set on the score is kept; only 0 is replaced by
                    // the default of 85.
                    if (score.FaceQualityScore == 0) score.FaceQualityScore = 85.0;
                    // SceneType is a flag set, so this clears only the Landscape bit and keeps any
                    // other scene flags.
                    score.SceneType &= ~SceneType.Landscape; // Remove landscape if faces present
                }
                else
                {
                    score.HasFaces = false;
                    score.FaceCount = 0;
                    // The ??= keeps any list already on the score and creates an empty one only
                    // when it is null, so later code can rely on ExtractedFaces not being null.
                    score.ExtractedFaces ??= new List<DetectedFace>();
                }
            }
            else
            {
                score.HasFaces = false;
                score.FaceCount = 0;
                score.ExtractedFaces ??= new List<DetectedFace>();
            }

            // Posture uses the highest-quality face when one exists, so it must run after the face
            // step above.
            PopulatePostureAndAngle(score);
            // DetermineStatus checks OverallScore, so the score is computed first.
            score.OverallScore = ComputeOverallScore(score);
            score.Status = DetermineStatus(score);
        }

        /// <summary>
        /// Batch variant of RunComputeIntensiveMetrics: computes classical metrics per image,
        /// classifies all scenes in one call, then runs faces, posture and scoring per image.
        /// </summary>
        public virtual void RunComputeIntensiveMetricsBatch(IReadOnlyList<(PhotoScore score, Mat work)> batch, ScanSettings settings, CancellationToken ct = default)
        {
            if (batch == null || batch.Count == 0) return;
            ct.ThrowIfCancellationRequested();

            // Entries with a null or empty mat are dropped here, and their scores are left
            // untouched by every stage below.
            var valid = batch.Where(x => x.work != null && !x.work.Empty()).ToList();
            if (valid.Count == 0) return;

            // Stage 1: classical metrics + hash
            foreach (var (score, work) in valid)
            {
                _gpu.ComputeClassicalMetrics(work, out double focus, out double sharpness, out double variance, out double exposure);
                score.FocusScore = focus;
                score.SharpnessScore = sharpness;
                score.ExposureScore = exposure;
                score.PerceptualHash = _gpu.ComputePerceptualHash(work);

                // Grain and resolution are judged from the work mat's own Laplacian variance. The
                // single-image path instead re-reads the full-size file, so the two paths can flag
                // the same photo differently.
                ApplyGrainAndResolutionFlags(work, score, variance); // reuse variance from classical metrics
            }

            // Stage 2: scene classification for the whole batch
            var workMats = valid.Select(x => x.work).ToList();
            // Scene results are matched to the valid entries by index, so workMats must keep the
            // same order as valid.
            var sceneResults = _sceneClassifier.ClassifyAndDetectSubjectBatch(workMats);

            // Stage 3: faces + final posture + scoring per image
            for (int i = 0; i < valid.Count; i++)
            {
                var (score, work) = valid[i];
                // If the classifier returns fewer results than inputs, the extra images get
                // SceneType.None and an empty subject instead of an index error.
                var (sceneType, subject) = i < sceneResults.Count ? sceneResults[i] : (SceneType.None, string.Empty);
                score.SceneType = sceneType;
                score.DetectedSubject = subject;

                if (settings.EnableFaceDetection)
                {
                    score.ExtractedFaces = _faceRecognitionService.ProcessMatForFaces(work, score.FilePath, settings.FaceDetectionMaxImageSize);
                    if (score.ExtractedFaces != null && score.ExtractedFaces.Count > 0)
                    {
                        score.HasFaces = true;
                        score.FaceCount = score.ExtractedFaces.Count;
                        if (score.FaceQualityScore == 0) score.FaceQualityScore = 85.0;
                        score.SceneType &= ~SceneType.Landscape;
                    }
                    else
                    {
                        score.HasFaces = false;
                        score.FaceCount = 0;
                        score.ExtractedFaces ??= new List<DetectedFace>();
                    }
                }
                else
                {
                    score.HasFaces = false;
                    score.FaceCount = 0;
                    score.ExtractedFaces ??= new List<DetectedFace>();
                }

                PopulatePostureAndAngle(score);
                score.OverallScore = ComputeOverallScore(score);
                score.Status = DetermineStatus(score);
            }
        }

        /// <summary>
        /// Measures the Laplacian variance on a central 1000x1000 crop when both sides exceed 1000
        /// pixels, and on the whole image otherwise. For a 4000x3000 image the crop starts at x
        /// 1500, y 1000. The crop is a view into img and is disposed straight after use.
        /// </summary>
        private void ComputeGrainAndResolutionMetrics(Mat img, PhotoScore score)
        {
            int CENTER_ROI_SIZE = 1000;
            double laplacianVariance;
            if (img.Width > CENTER_ROI_SIZE && img.Height > CENTER_ROI_SIZE)
            {
                int x = (img.Width - CENTER_ROI_SIZE) / 2;
                int y = (img.Height - CENTER_ROI_SIZE) / 2;
                using (var roi = new Mat(img, new Rect(x, y, CENTER_ROI_SIZE, CENTER_ROI_SIZE)))
                {
                    laplacianVariance = _gpu.ComputeLaplacianVariance(roi);
                }
            }
            else
            {
                laplacianVariance = _gpu.ComputeLaplacianVariance(img);
            }
            ApplyGrainAndResolutionFlags(img, score, laplacianVariance);
        }

        /// <summary>
        /// Both flags are only ever set to true, never cleared. The resolution test uses the stored
        /// original size when known: 1600x900 is 1,440,000 pixels, below 1,500,000, so it is
        /// flagged low resolution. Grain needs a variance above 800 together with a FocusScore
        /// below 45, so FocusScore must already be set.
        /// </summary>
        private static void ApplyGrainAndResolutionFlags(Mat img, PhotoScore score, double variance)
        {
            long pixelCount = score.Width > 0 && score.Height > 0 ? (long)score.Width * score.Height : (long)img.Width * img.Height;
            if (pixelCount < 1500000) score.IsLowResolution = true;
            if (variance > 800 && score.FocusScore < 45) score.IsGrainy = true;
        }

        /// <summary>
        /// Only disposes the work mat; score is not changed here.
        /// </summary>
        public virtual void FinalizeScoreAndCleanup(Mat work, PhotoScore score)
        {
            work?.Dispose();
        }

        /// <summary>
        /// Runs the whole single-file pipeline. Both early returns hand back the score as filled so
        /// far, already set to review with score 0. The CPU-heavy metrics run on the thread pool.
        /// </summary>
        public virtual async Task<PhotoScore> AnalyzePhotoAsync(FileInfo fi, ScanSettings settings, CancellationToken ct = default)
        {
            string filePath = fi.FullName;
            try
            {
                var (fileBytes, score, successBytes, fileLoadTimeMs) = await LoadBytesAndExifAsync(fi, ct);
                if (!successBytes) return score;

                var (workMat, decodedScore, successDecode) = await DecodeAndPrepareWorkMatAsync(fi, fileBytes, score, ct);
                if (!successDecode || workMat == null) return decodedScore;

                await Task.Run(() => this.RunComputeIntensiveMetrics(workMat, decodedScore, settings, ct), ct);

                FinalizeScoreAndCleanup(workMat, decodedScore);
                return decodedScore;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any error other than cancellation is logged and replaced by a fresh review
                // score. Fields already filled on the pipeline's score object, such as the EXIF
                // data, are not carried into it.
                _logger.LogWarning(ex, "Analysis failed: {File}", filePath);
                return new PhotoScore { FilePath = filePath, OverallScore = 0.0, Status = PhotoStatus.Review };
            }
        }

        public virtual async Task<PhotoScore> AnalyzePhotoAsync(string filePath, ScanSettings settings, CancellationToken ct = default)
        {
            var fi = new FileInfo(filePath);
            return await AnalyzePhotoAsync(fi, settings, ct);
        }

        /// <summary>
        /// Fills date, exposure settings, camera and GPS fields from EXIF, parsing from fileBytes
        /// when given and from the file on disk otherwise. Parse errors and absent metadata are
        /// logged at debug level and leave the score unchanged. A missing file or empty path
        /// returns with no changes.
        /// </summary>
        public async Task RefreshExifAsync(PhotoScore score, byte[]? fileBytes = null)
        {
            await Task.Run(() =>
            {
                try
                {
                    if (string.IsNullOrEmpty(score.FilePath) || !File.Exists(score.FilePath)) return;

                    // Limits the memory stream to the real file length inside a possibly larger
                    // pooled array. For a 50,000-byte file in a 65,536-byte buffer, 50,000 bytes
                    // are used. If the size is unknown or larger than the buffer, the whole buffer
                    // is used.
                    int bytesToUse = score.FileSizeBytes > 0 && score.FileSizeBytes <= fileBytes?.Length
                        ? (int)score.FileSizeBytes
                        : fileBytes?.Length ?? 0;

                    Stream stream;
                    if (fileBytes != null)
                    {
                        stream = new MemoryStream(fileBytes, 0, bytesToUse, writable: false);
                    }
                    else
                    {
                        stream = File.OpenRead(score.FilePath);
                    }

                    using (stream)
                    {
                        var directories = MetadataExtractor.ImageMetadataReader.ReadMetadata(stream);
                        var exifSub = directories.OfType<MetadataExtractor.Formats.Exif.ExifSubIfdDirectory>().FirstOrDefault();
                        if (exifSub != null)
                        {
                            // DateTimeOriginal wins, and DateTimeDigitized is tried only when it
                            // is missing.
                            if (exifSub.TryGetDateTime(MetadataExtractor.Formats.Exif.ExifDirectoryBase.TagDateTimeOriginal, out var dto)) score.DateTaken = dto;
                            else if (exifSub.TryGetDateTime(MetadataExtractor.Formats.Exif.ExifDirectoryBase.TagDateTimeDigitized, out var dtd)) score.DateTaken = dtd;
                            if (exifSub.TryGetInt32(MetadataExtractor.Formats.Exif.ExifDirectoryBase.TagIsoEquivalent, out var iso)) score.ISO = iso;
                            var shutter = exifSub.GetDescription(MetadataExtractor.Formats.Exif.ExifDirectoryBase.TagExposureTime); if (!string.IsNullOrWhiteSpace(shutter)) score.ShutterSpeed = shutter;
                            var apt = exifSub.GetDescription(MetadataExtractor.Formats.Exif.ExifDirectoryBase.TagFNumber); if (!string.IsNullOrWhiteSpace(apt)) score.Aperture = apt;
                            var fl = exifSub.GetDescription(MetadataExtractor.Formats.Exif.ExifDirectoryBase.TagFocalLength); if (!string.IsNullOrWhiteSpace(fl)) score.FocalLength = fl;
                        }
                        var ifd0 = directories.OfType<MetadataExtractor.Formats.Exif.ExifIfd0Directory>().FirstOrDefault();
                        if (ifd0 != null)
                        {
                            string? make = ifd0.GetDescription(MetadataExtractor.Formats.Exif.ExifDirectoryBase.TagMake);
                            if (!string.IsNullOrWhiteSpace(make)) score.CameraMake = make.Trim();
                            
                            string? model = ifd0.GetDescription(MetadataExtractor.Formats.Exif.ExifDirectoryBase.TagModel);
                            if (!string.IsNullOrWhiteSpace(model)) score.CameraModel = model.Trim();
                            
                            // IFD0's DateTime applies only while DateTaken is still default.
                            // LoadBytesAndExifAsync sets it to the file write time first, so on
                            // that path this branch does not change it.
                            if (score.DateTaken == default && ifd0.TryGetDateTime(MetadataExtractor.Formats.Exif.ExifDirectoryBase.TagDateTime, out var dt)) score.DateTaken = dt;
                        }
                        var gps = directories.OfType<MetadataExtractor.Formats.Exif.GpsDirectory>().FirstOrDefault();
                        if (gps != null)
                        {
                            var loc = gps.GetGeoLocation();
                            // A location at exactly 0,0 is treated as no location and leaves
                            // Latitude and Longitude as they were.
                            if (loc != null && !loc.IsZero) { score.Latitude = loc.Latitude; score.Longitude = loc.Longitude; }
                        }
                    }
                }
                catch (Exception ex) { _logger.LogDebug(ex, "EXIF metadata extraction failed or not present for {Path}", score.FilePath); }
            });
        }

        /// <summary>
        /// Starts at 50 and adds up to 20 for closeness to a common aspect ratio, losing 30 points
        /// of that bonus per unit of distance. Pixel count adds 20 or 10 or takes off 10, and the
        /// result is clamped to 0 to 100. For 4000x3000, the aspect 1.3333 is about 0.0003 from
        /// 1.333, which gives nearly 20; 12 million pixels add another 20, for about 90.
        /// </summary>
        private double ComputeCompositionScore(Mat img)
        {
            double score = 50.0;
            double aspect = (double)img.Width / img.Height;
            double bestAspect = new[] { 1.5, 1.333, 1.777, 1.0, 0.75 }.Min(r => Math.Abs(aspect - r));
            score += Math.Max(0, 20 - bestAspect * 30);
            long pixels = (long)img.Width * img.Height;
            if (pixels >= 12_000_000) score += 20; else if (pixels >= 6_000_000) score += 10; else if (pixels < 1_000_000) score -= 10;
            return Math.Min(100, Math.Max(0, score));
        }

        /// <summary>
        /// Each set of weights adds up to 1.0, so metrics on a 0 to 100 scale give a 0 to 100
        /// result before penalties. With no faces, sharpness 60, focus 50, exposure 70 and
        /// composition 80 give 21 + 12.5 + 17.5 + 12 = 63. A low-resolution flag then lowers that
        /// to 43.
        /// </summary>
        public double ComputeOverallScore(PhotoScore s)
        {
            double sharp = s.SharpnessScore;
            double focus = s.FocusScore;
            double exp = s.ExposureScore;
            double comp = s.CompositionScore;
            double final;
            if (s.HasFaces)
            {
                // With faces, face quality and eye openness carry 48 percent of the weight, and
                // cut-off faces cost a further 15 points.
                final = sharp * 0.18 + focus * 0.14 + exp * 0.14 + s.FaceQualityScore * 0.28 + s.EyeOpenScore * 0.20 + comp * 0.06;

                if (s.HasCutFaces) final = Math.Max(0, final - 15.0);
                
            }
            else
            {
                final = sharp * 0.35 + focus * 0.25 + exp * 0.25 + comp * 0.15;
            }

            // The penalties add up and each one clamps at 0; the final line also caps the result
            // at 100.
            if (s.IsLowResolution) final = Math.Max(0, final - 20.0);
            if (s.IsGrainy) final = Math.Max(0, final - 15.0);

            return Math.Max(0, Math.Min(100, final));
        }
        /// <summary>
        /// The checks run in order and the first match wins. A user keep overrides everything, so a
        /// blurry photo the user kept stays Keep. Sharpness below 15 is reported as Blurry before
        /// focus or eyes are checked.
        /// </summary>
        private PhotoStatus DetermineStatus(PhotoScore s)
        {
            if (s.IsUserKeep) return PhotoStatus.Keep;
            if (s.SharpnessScore < 15) return PhotoStatus.Blurry;
            if (s.FocusScore < 20) return PhotoStatus.PoorFocus;
            if (s.HasFaces && s.EyeOpenScore < 30) return PhotoStatus.ClosedEyes;
            if (s.OverallScore < 40) return PhotoStatus.Review;
            return PhotoStatus.Keep;
        }

        /// <summary>
        /// Groups photos whose perceptual hashes meet dupThreshold (a duplicate) or simThreshold
        /// (similar), measured by GpuAccelerationService.HashSimilarity against each group's first
        /// photo. It changes status, keep flags, scores, group ids and SimilarPhotoPaths on the
        /// objects in the list. Null entries, entries without a path and entries with a zero hash
        /// are skipped.
        /// </summary>
        public void FindDuplicatesAndSimilar(List<PhotoScore> photos, double dupThreshold = 0.99, double simThreshold = 0.92)
        {
            if (photos == null || photos.Count == 0) return;

            // Groups are worked out afresh on every run: a photo leaves its old group, and a copy
            // marked by an earlier run gets back its unpenalised score and status before regrouping.
            foreach (var p in photos)
            {
                if (p == null) continue;
                p.DuplicateGroupId = null;
                p.IsBestInGroup = false;
                p.SimilarPhotoPaths.Clear();
                if (p.Status is PhotoStatus.Duplicate or PhotoStatus.Similar)
                {
                    // The score is recomputed from its parts, which removes the earlier 20-point
                    // group penalty. Status is set again from that score.
                    p.OverallScore = ComputeOverallScore(p);
                    p.Status = DetermineStatus(p);
                }
            }

            var buckets = new Dictionary<ulong, List<PhotoScore>>();
            var bucketTrack = new Dictionary<ulong, HashSet<PhotoScore>>();

            // A photo is added to a bucket at most once. The HashSet check makes a repeat key,
            // such as the shift-0 key being equal to the first key, a no-op.
            void AddToBucket(ulong key, PhotoScore item)
            {
                if (!buckets.TryGetValue(key, out var list))
                {
                    buckets[key] = list = new List<PhotoScore>();
                    bucketTrack[key] = new HashSet<PhotoScore>();
                }
                if (bucketTrack[key].Add(item))
                    list.Add(item);
            }

            foreach (var p in photos)
            {
                if (p == null || string.IsNullOrEmpty(p.FilePath) || p.PerceptualHash == 0) continue;

                // Bucket on the upper 40 bits of the hash
                AddToBucket(p.PerceptualHash & 0xFFFFFFFFFF000000UL, p);

                // Additional buckets on the hash shifted by 0, 4, 8 and 12 bits
                for (int shift = 0; shift < 4; shift++)
                {
                    // Each shift moves higher hash bits into the masked range. At a shift of 4 the
                    // key holds the original bits 28 to 63, so hashes that differ only in bits 24
                    // to 27 still meet in one bucket.
                    AddToBucket((p.PerceptualHash >> (shift * 4)) & 0xFFFFFFFFFF000000UL, p);
                }
            }

            // Paths are compared case-insensitively. Once a photo joins a group it is skipped in
            // every later bucket, so it belongs to at most one group.
            var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int groupCounter = 0;

            foreach (var chunk in buckets.Values)
            {
                for (int i = 0; i < chunk.Count; i++)
                {
                    var p1 = chunk[i];
                    if (processed.Contains(p1.FilePath)) continue;

                    List<PhotoScore> group = new List<PhotoScore> { p1 };
                    HashSet<PhotoScore> actualDups = new HashSet<PhotoScore>() { p1 };

                    // Stays true only while every match meets dupThreshold. A single merely
                    // similar photo sends the group to the per-category branch below.
                    bool onlyExactDups = true;

                    for (int j = i + 1; j < chunk.Count; j++)
                    {
                        var p2 = chunk[j];
                        if (processed.Contains(p2.FilePath)) continue;
                        
                        // Each candidate is compared with p1 only, not with the other members, so
                        // two members of a group may be less alike than either is to p1.
                        double sim = GpuAccelerationService.HashSimilarity(p1.PerceptualHash, p2.PerceptualHash);
                        if (sim >= dupThreshold)
                        {
                            actualDups.Add(p2);
                            group.Add(p2);
                            // A matched p2 is marked processed at once, so later loop iterations
                            // and other buckets cannot pull it into a second group.
                            processed.Add(p2.FilePath!);
                        }
                        else if (sim >= simThreshold)
                        {
                            onlyExactDups = false;
                            group.Add(p2);
                            processed.Add(p2.FilePath!);
                        }
                    }

                    if (group.Count > 1)
                    {
                        processed.Add(p1.FilePath!);
                        string groupId = $"G{++groupCounter}";
                        foreach (var p in group)
                        {
                            // Photos whose posture was never set get the face-based or
                            // aspect-based posture now, since the grouping below depends on it.
                            if (string.IsNullOrEmpty(p.PostureCategory) || p.PostureCategory == "Unknown")
                                PopulatePostureAndAngle(p);
                        }

                        bool hasDocument = group.Any(p => p.SceneType.HasFlag(SceneType.Document));
                        // True when the group holds more than one distinct known posture; empty
                        // values and "Unknown" are not counted.
                        bool hasVariedPosture = group.Select(p => p.PostureCategory).Where(c => !string.IsNullOrEmpty(c) && c != "Unknown").Distinct().Count() > 1;

                        // Groups with a document, or exact duplicates all in the same posture,
                        // keep exactly one photo. Every other member becomes a Duplicate and loses
                        // 20 points.
                        if (hasDocument || (!hasVariedPosture && onlyExactDups))
                        {
                            // A kept photo (the user's choice, or an earlier run's best) stays the
                            // best, so a rescan neither undoes the choice nor penalises it again.
                            // Ties are broken by OverallScore and then by file size, so the larger
                            // file wins between otherwise equal copies.
                            PhotoScore best = group.OrderByDescending(p => p.IsUserKeep)
                                                   .ThenByDescending(p => p.PhotoValueScore)
                                                   .ThenByDescending(p => p.OverallScore)
                                                   .ThenByDescending(p => p.FileSizeBytes)
                                                   .First();

                            // The winner is marked as a user keep. A later run therefore ranks it
                            // first again.
                            best.IsUserKeep = true;
                            best.Status = PhotoStatus.Keep;
                            best.IsBestInGroup = true;

                            foreach (var p in group)
                            {
                                if (p != best)
                                {
                                    p.IsUserKeep = false;
                                    p.Status = PhotoStatus.Duplicate;
                                    p.IsBestInGroup = false;
                                    p.OverallScore = Math.Max(0, p.OverallScore - 20.0);
                                }
                                p.DuplicateGroupId = groupId;
                                // Each member lists the paths of all other members. A group of
                                // three gives each photo two paths.
                                foreach (var other in group.Where(x => x != p))
                                    p.SimilarPhotoPaths.Add(other.FilePath!);
                            }
                        }
                        else
                        {
                            // Photos with closed or weak eyes are left out of winner selection,
                            // unless every photo in the group has that problem, in which case the
                            // whole group is used.
                            var validGroup = group.Where(p => !IsBadSmileOrBlink(p)).ToList();
                            var evalGroup = validGroup.Count > 0 ? validGroup : group;

                            // Splits the group by posture, adding the scene when it is not None.
                            // For example, a face-less landscape shot gives
                            // "Scene_Landscape_Landscape". Each split keeps its own winner, so
                            // distinct poses or scenes survive together.
                            var bestChunk = group
                                            .GroupBy(p => p.SceneType != SceneType.None ? $"{p.PostureCategory}_{p.SceneType}" : p.PostureCategory)
                                            .ToList();

                            // The overall winner is the only photo marked IsBestInGroup; the other
                            // category winners are kept but not marked best.
                            PhotoScore overallWinner = evalGroup.OrderByDescending(p => p.PhotoValueScore)
                                                                .ThenByDescending(p => p.OverallScore)
                                                                .ThenByDescending(p => p.AngleQualityScore)
                                                                .First();

                            HashSet<PhotoScore> getWinners = new HashSet<PhotoScore>();
                            foreach (var catChunk in bestChunk)
                            {
                                var catValid = catChunk.Where(p => !IsBadSmileOrBlink(p)).ToList();
                                var baseList = catValid.Count > 0 ? catValid : catChunk.ToList();
                                // Within a category, ties on PhotoValueScore go to the higher
                                // blend of 70 percent OverallScore and 30 percent angle quality.
                                var catWinner = baseList.OrderByDescending(p => p.PhotoValueScore)
                                                        .ThenByDescending(p => p.OverallScore * 0.7 + p.AngleQualityScore * 0.3)
                                                        .ThenByDescending(p => p.OverallScore)
                                                        .First();
                                getWinners.Add(catWinner);
                            }

                            var hsKeep = new HashSet<PhotoScore>(getWinners);
                            foreach (var p in group)
                            {
                                // A category winner with bad eyes is kept only when the whole
                                // group has bad eyes. Otherwise it falls to the last branch and is
                                // penalised like any other loser.
                                if (hsKeep.Contains(p) && !IsBadSmileOrBlink(p))
                                {
                                    p.IsUserKeep = true;
                                    p.Status = PhotoStatus.Keep;
                                    p.IsBestInGroup = (p == overallWinner);
                                }
                                else if (hsKeep.Contains(p) && validGroup.Count == 0)
                                {
                                    p.IsUserKeep = true; // forced 
                                    p.Status = PhotoStatus.Keep;
                                    p.IsBestInGroup = (p == overallWinner);
                                }
                                else
                                {
                                    p.IsUserKeep = false;
                                    // Losers that matched p1 at dupThreshold become Duplicate, and
                                    // the others become Similar; both lose 20 points, clamped at
                                    // 0.
                                    p.Status = actualDups.Contains(p) ? PhotoStatus.Duplicate : PhotoStatus.Similar;
                                    p.IsBestInGroup = false;
                                    p.OverallScore = Math.Max(0, p.OverallScore - 20.0);
                                }
                                p.DuplicateGroupId = groupId;
                                foreach (var other in group.Where(x => x != p))
                                    p.SimilarPhotoPaths.Add(other.FilePath!);
                            }
                        }
                    }
                    // Marks p1 as processed only when it formed a group, so later buckets can
                    // still pair it otherwise.
                    if (group.Count > 1) processed.Add(p1.FilePath!);
                }
            }
        }

        /// <summary>
        /// A face with a known posture supplies all pose fields and returns early. Otherwise the
        /// posture comes from the aspect ratio with a 15 percent margin. 4000x3000 is Landscape
        /// because 4000 is at least 3450, while 1000x1100 is Square because neither side is 1.15
        /// times the other. The pose angle fields are not changed on that fallback path.
        /// </summary>
        public void PopulatePostureAndAngle(PhotoScore score)
        {
            // Extract posture from the highest-quality face if available
            if (score.ExtractedFaces != null && score.ExtractedFaces.Count > 0)
            {
                var primaryFace = score.ExtractedFaces.MaxBy(f => f.QualityScore);
                if (primaryFace != null && !string.IsNullOrEmpty(primaryFace.PostureCategory))
                {
                    score.PostureCategory = primaryFace.PostureCategory;
                    // A face angle score of 0 or less is replaced by the default of 85.
                    score.AngleQualityScore = primaryFace.AngleScore > 0 ? primaryFace.AngleScore : 85.0;
                    score.PoseRollAngle = primaryFace.RollAngle;
                    score.PoseYawRatio = primaryFace.YawRatio;
                    score.PosePitchRatio = primaryFace.PitchRatio;
                    return;
                }
            }

            // Fallback for images WITHOUT faces or where primary face posture was not classified

            var fallbackCategory = score.Width >= score.Height * 1.15 ? "Landscape" :
                                 score.Height >= score.Width * 1.15 ? "Portrait" : "Square";

            score.PostureCategory = "Scene_" + fallbackCategory;
            // Without a usable face, the composition score is used as the angle quality, or 75
            // when composition is 0.
            score.AngleQualityScore = score.CompositionScore > 0 ? score.CompositionScore : 75.0;
        }
        /// <summary>
        /// Only records that disposal happened; the injected services are not disposed here.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// Only photos with faces can count as bad. The photo counts as bad when eye openness is
        /// below 40, when its status is already ClosedEyes, or when the smile is below 15 and eye
        /// openness is below 50. For example, eyes at 45 with a smile of 10 count as bad.
        /// </summary>
        internal static bool IsBadSmileOrBlink(PhotoScore p)
        {
            return p.HasFaces && (p.EyeOpenScore < 40 || p.Status == PhotoStatus.ClosedEyes || (p.SmileScore < 15 && p.EyeOpenScore < 50));
        }
    }
}
