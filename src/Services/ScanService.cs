/*
 * Builds a scored list of the photos in a folder, reusing cached scores where they are still valid
 * and analyzing only new or changed files. ScanFolderAsync discovers files and can wipe the cache
 * while carrying albums across. It then compares the disk against the cache to purge deleted
 * entries and hands the surviving cached scores, plus the files that still need work, to
 * AnalyzeAndReturnAsync. That method runs a channel pipeline: a producer feeds FileInfos, a worker
 * decodes and scores each one, and a consumer queues saves, updates the checkpoint and throttles
 * progress. Once the pipeline drains and the cache is flushed, duplicate detection regroups every
 * score and re-saves only those whose grouping changed.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Utilities;
using OpenCvSharp;

namespace PhotoOrganizerAI.Services;

/// <summary>
/// Orchestrates the photo scanning pipeline:
///   File discovery + cache check
///   Decoding and AI analysis (parallel channels)
///   Duplicate detection + persistence
/// Throttles progress updates to at most one per [ProgressThrottleMs].
/// </summary>
public class ScanService : IDisposable
{
    private readonly ILogger<ScanService> _logger;
    private readonly ImageAnalysisService _analysis;
    private readonly CacheService _cache;
    private readonly LocationService _locationService;
    private readonly FaceRecognitionService _faceRecognition;
    /// <summary>
    /// Optional dependencies stay null when the five-argument constructor is used, so the code
    /// below checks them for null before use.
    /// </summary>
    private readonly IHardwareClassificationService? _hardwareClassification;
    private readonly GpuAccelerationService? _gpuService;
    private readonly MultimodalVisionService? _multimodalVision;
    private readonly LocalSettingsService? _settingsService;
    private bool _disposed;
    /// <summary>
    /// Only the pipeline consumer applies this throttle; the photo whose count equals the total is
    /// always reported regardless of timing.
    /// </summary>
    private const int ProgressThrottleMs = 50; // ~20 events/sec

    /// <summary>
    /// Raised from the consumer's thread-pool task, and only on throttled ticks, so most photos do
    /// not raise it individually during a large scan.
    /// </summary>
    public event EventHandler<PhotoScore>? PhotoScored;
    /// <summary>
    /// Raised by ReportProgress together with the caller's IProgress, and during the pipeline this
    /// happens on a background thread.
    /// </summary>
    public event EventHandler<ScanProgress>? ProgressChanged;

    /// <summary>
    /// The most-recently quarantined files list.
    /// </summary>
    public IReadOnlyList<string> LastQuarantinedFiles { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Full path to the quarantine folder created by the last culling operation, or null if unknown.
    /// </summary>
    public string? LastQuarantineDirectory { get; private set; }

    /// <summary>
    /// Chains to the full constructor with every optional service set to null.
    /// </summary>
    public ScanService(
        ILogger<ScanService> logger,
        ImageAnalysisService analysis,
        CacheService cache,
        LocationService locationService,
        FaceRecognitionService faceRecognition)
        : this(logger, analysis, cache, locationService, faceRecognition, null, null, null, null)
    {
    }

    /// <summary>
    /// Stores references only and does no work, so InitializeAsync on the cache is first called by
    /// ScanFolderAsync.
    /// </summary>
    public ScanService(
        ILogger<ScanService> logger,
        ImageAnalysisService analysis,
        CacheService cache,
        LocationService locationService,
        FaceRecognitionService faceRecognition,
        IHardwareClassificationService? hardwareClassification = null,
        GpuAccelerationService? gpuService = null,
        MultimodalVisionService? multimodalVision = null,
        LocalSettingsService? settingsService = null)
    {
        _logger = logger;
        _analysis = analysis;
        _cache = cache;
        _locationService = locationService;
        _faceRecognition = faceRecognition;
        _hardwareClassification = hardwareClassification;
        _gpuService = gpuService;
        _multimodalVision = multimodalVision;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Only the path where every file is already cached sorts by OverallScore descending. The other
    /// paths return cached scores first and newly analyzed ones after them, in the order the
    /// consumer received them.
    /// </summary>
    public virtual async Task<List<PhotoScore>> ScanFolderAsync(
        ScanSettings settings,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default,
        PauseToken pauseToken = default)
    {
        // 0. Prep cache for folder
        await _cache.InitializeAsync(settings.FolderPath);

        // 0b. Force Re-Scan — backup albums first, then delete DB and recreate
        if (settings.ForceRescan)
        {
            // Albums are read before the database is deleted and recreated, because the recreate
            // step would otherwise take them with it.
            ReportProgress(progress, 0, 0, "Backing up virtual event albums…", "");
            var preservedAlbums = await _cache.LoadAlbumsAsync(settings.FolderPath, new Dictionary<string, PhotoScore>(StringComparer.OrdinalIgnoreCase));

            ReportProgress(progress, 0, 0, "Recreating cache for rescan…", "");
            await _cache.DeleteAndRecreateDbAsync();

            // Restoration is skipped when the backup came back null or empty, so a rescan of a
            // folder with no albums writes nothing back.
            if (preservedAlbums != null && preservedAlbums.Count > 0)
            {
                ReportProgress(progress, 0, 0, "Restoring virtual event albums…", "");
                await _cache.SaveAlbumsAsync(settings.FolderPath, preservedAlbums);
            }
        }

        // 1. Stage A: Lightning-fast Discovery (FileInfo discovery as single source of truth)
        ReportProgress(progress, 0, 0, "Stage 1/6: Discovering photos…", "");
        // Discovery swallows its own errors and returns an empty list, so an unreadable root
        // folder ends up in the "No photos found" branch below.
        var diskFileInfos = DiscoverFilesWithInfo(settings);
        var diskCount = diskFileInfos.Count;

        // The checkpoint is cleared so an earlier interrupted scan is not offered for resume once
        // the folder turns out to be empty.
        if (diskCount == 0)
        {
            ReportProgress(progress, 0, 0, "No photos found", "");
            _settingsService?.ClearActiveScanCheckpoint();
            return new List<PhotoScore>();
        }

        // Initialize / restore active scan checkpoint
        if (_settingsService != null && !string.IsNullOrEmpty(settings.FolderPath))
        {
            // The previous count is kept only for the same folder (compared case-insensitively)
            // and only without a forced rescan. For example, a checkpoint for this folder holding
            // ScannedFiles = 300 starts the new checkpoint at 300; a different folder starts it at
            // 0.
            var activeScan = _settingsService.GetActiveScanCheckpoint();
            int restoredCount = (activeScan != null &&
                                 string.Equals(activeScan.FolderPath, settings.FolderPath, StringComparison.OrdinalIgnoreCase) &&
                                 !settings.ForceRescan)
                                 ? activeScan.ScannedFiles
                                 : 0;

            // The checkpoint is written before any analysis starts, with a fresh start time and a
            // snapshot of the scan options, and the consumer later updates its ScannedFiles.
            _settingsService.SaveActiveScanCheckpoint(new ActiveScanCheckpoint
            {
                FolderPath = settings.FolderPath,
                TotalFiles = diskCount,
                ScannedFiles = restoredCount,
                StartTimeUtc = DateTime.UtcNow,
                ForceRescan = settings.ForceRescan,
                EnableFaceDetection = settings.EnableFaceDetection,
                FaceMatchThreshold = settings.FaceMatchThreshold,
                EnableDuplicateDetection = settings.EnableDuplicateDetection,
                EnableSimilarityDetection = settings.EnableSimilarityDetection,
                DuplicateThreshold = settings.DuplicateThreshold,
                SimilarityThreshold = settings.SimilarityThreshold,
                IsCullerPaginationEnabled = settings.IsCullerPaginationEnabled
            });
        }

        // Pre-flight: incremental set-comparison scan
        if (!settings.ForceRescan)
        {
            ReportProgress(progress, 0, 0, "Stage 1/6: Checking for changes…", "");

            // Extensions are normalized to carry a leading dot (for example "jpg" becomes ".jpg")
            // so they match Path.GetExtension; DiscoverFilesWithInfo applies the same rule, which
            // keeps both sets comparable.
            var supportedExts = settings.SupportedExtensions
                .Select(e => e.StartsWith('.') ? e : "." + e)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var cachedPaths = await _cache.GetCachedPathsAsync();
            // Cached entries whose extension is no longer selected leave the comparison entirely.
            // They are not purged as deleted, and they are not counted in dbCount.
            cachedPaths.RemoveWhere(p => !supportedExts.Contains(Path.GetExtension(p)));

            // A case-insensitive set gives constant-time membership tests when each cached path is
            // checked against the disk.
            var diskPathSet = new HashSet<string>(diskFileInfos.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var fi in diskFileInfos) diskPathSet.Add(fi.FullName);

            var deletedPaths = new List<string>();
            // A path counts as deleted when it is in the cache but was not found on disk during
            // this discovery.
            foreach (var path in cachedPaths)
            {
                if (!diskPathSet.Contains(path))
                    deletedPaths.Add(path);
            }

            if (deletedPaths.Count > 0)
            {
                _logger.LogInformation(
                    "Pre-flight: {Count} file(s) removed from disk — purging from DB.",
                    deletedPaths.Count);
                ReportProgress(progress, 0, 0,
                    $"Stage 1/6: Removing {deletedPaths.Count} deleted photo(s) from database…", "");
                // After the purge the same paths come out of the local set, so dbCount and the
                // new-file test below see only surviving entries.
                await _cache.DeleteFromCacheAsync(deletedPaths);
                foreach (var deleted in deletedPaths)
                    cachedPaths.Remove(deleted);
            }

            // A file counts as new when its full path has no cache entry at all. Files that are
            // cached but changed are detected separately below.
            var newFileInfos = diskFileInfos.Where(fi => !cachedPaths.Contains(fi.FullName)).ToList();
            int newCount = newFileInfos.Count;
            int dbCount = cachedPaths.Count;

            // Even with nothing new, each cached file must still be validated against its current
            // FileInfo before its score can be reused.
            if (newCount == 0)
            {
                ReportProgress(progress, 0, 0, "Stage 1/6: Loading cached photos…", "");
                await _cache.LoadAllCachedScoresAsync();

                var validCached = new List<PhotoScore>(dbCount);
                var modifiedFileInfos = new List<FileInfo>();

                foreach (var fi in diskFileInfos)
                {
                    // A null result is treated as a file changed since it was cached, and that
                    // file is queued for re-analysis instead of being reused.
                    var cachedScore = _cache.TryGetCachedScore(fi.FullName, fi);
                    if (cachedScore != null)
                    {
                        validCached.Add(cachedScore);
                    }
                    else
                    {
                        modifiedFileInfos.Add(fi);
                    }
                }

                // When every disk file has a valid cached score, the method flushes, clears the
                // checkpoint and returns without starting the pipeline or duplicate detection.
                if (modifiedFileInfos.Count == 0)
                {
                    int finalCachedCount = validCached.Count;
                    ReportProgress(progress, finalCachedCount, finalCachedCount,
                        $"Loaded {finalCachedCount:N0} photos from cache", "");
                    await _cache.FlushToDiskAsync();
                    _settingsService?.ClearActiveScanCheckpoint();
                    return validCached.OrderByDescending(p => p.OverallScore).ToList();
                }
                else
                {
                    _logger.LogInformation(
                        "Pre-flight: {Count} file(s) modified on disk — re-analyzing.",
                        modifiedFileInfos.Count);
                    ReportProgress(progress, 0, 0,
                        $"Stage 1/6: Found {modifiedFileInfos.Count} modified photo(s) — re-analyzing…", "");
                    // The total counts reused plus re-analyzed files. For example, 1,000 files
                    // with 3 modified gives 997 cached, 3 to analyze and a total of 1,000.
                    return await AnalyzeAndReturnAsync(settings, validCached, modifiedFileInfos, validCached.Count + modifiedFileInfos.Count, progress, ct, pauseToken);
                }
            }
            else
            {
                _logger.LogInformation(
                    "Pre-flight: {New} new file(s) + {Db} already cached.",
                    newCount, dbCount);
                // Progress starts at the number of cached entries out of all disk files, so the
                // bar does not restart from zero for an incremental scan.
                ReportProgress(progress, dbCount, diskCount,
                    $"Stage 1/6: Found {newCount:N0} new photo(s) ({dbCount:N0} already scanned) — scanning only new…", "");

                await _cache.LoadAllCachedScoresAsync();

                var mixedCached = new List<PhotoScore>(dbCount);
                // The list starts with the never-cached files, and cached files that fail
                // validation are appended to it in the loop.
                var mixedNewFiles = new List<FileInfo>(newFileInfos);

                // Only cached paths need validation here; files missing from the cache are already
                // in mixedNewFiles.
                foreach (var fi in diskFileInfos)
                {
                    if (cachedPaths.Contains(fi.FullName))
                    {
                        var cachedScore = _cache.TryGetCachedScore(fi.FullName, fi);
                        if (cachedScore != null)
                        {
                            mixedCached.Add(cachedScore);
                        }
                        else
                        {
                            mixedNewFiles.Add(fi);
                        }
                    }
                }

                // For example, 1,000 files on disk with 50 new and 20 stale gives 930 cached plus
                // 70 to analyze, for a total of 1,000.
                int finalTotal = mixedCached.Count + mixedNewFiles.Count;

                return await AnalyzeAndReturnAsync(settings, mixedCached, mixedNewFiles, finalTotal, progress, ct, pauseToken);
            }
        }
        else
        {
            // With a forced rescan nothing is reused: every discovered file goes to analysis with
            // an empty cached list, after the cache is loaded as on the other paths.
            ReportProgress(progress, 0, 0, "Loading cache…", "");
            await _cache.LoadAllCachedScoresAsync();
            return await AnalyzeAndReturnAsync(settings, new List<PhotoScore>(), diskFileInfos, diskCount, progress, ct, pauseToken);
        }
    }

    // -- Stage B+C: Hybrid Parallel Pipeline with Bounded Backpressure Channels ----------

    private async Task<List<PhotoScore>> AnalyzeAndReturnAsync(
        ScanSettings settings,
        List<PhotoScore> cached,
        List<FileInfo> newFiles,
        int total,
        IProgress<ScanProgress>? progress,
        CancellationToken ct,
        PauseToken pauseToken = default)
    {
        // The result list is seeded either with the paginated top scores or with the cached scores
        // passed in. When pagination is on and returns results, the cached list is not used at
        // all.
        var allScores = new List<PhotoScore>(total);
        if (settings.IsCullerPaginationEnabled)
        {
            // If the paginated query returns nothing, the code falls back to the caller's cached
            // scores so the result is not left empty.
            var pagedTop = DbCullerPaginationService.GetTop2500PhotoScores(settings.FolderPath, _logger);
            if (pagedTop.Count > 0)
            {
                allScores.AddRange(pagedTop);
            }
            else
            {
                allScores.AddRange(cached);
            }
        }
        else
        {
            allScores.AddRange(cached);
        }

        // Whatever was seeded becomes the offset for progress, so the first new photo is reported
        // as cachedCount + 1.
        int cachedCount = allScores.Count;
        int newCount = newFiles.Count;

        // The background writer that EnqueueSave feeds runs for the whole scan.
        _cache.StartWriteQueue();

        // The pipeline runs only when files need analysis; otherwise control goes straight to
        // duplicate detection.
        if (newCount > 0)
        {
            // Workers add to this collection concurrently, so it must be thread-safe; it is read
            // only after all stages finish.
            var damagedFiles = new ConcurrentBag<string>();
            // A bounded capacity of 512 with Wait makes the producer block once it is that far
            // ahead. This stops discovery from outrunning decoding. It has a single writer (the
            // producer) and allows several readers (the workers).
            var chDiscovery = Channel.CreateBounded<FileInfo>(new BoundedChannelOptions(512)
            {
                SingleReader = false,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });

            // The inverse shape: any number of workers write, and only the persistence consumer
            // reads. A capacity of 256 holds back workers whenever saving falls behind.
            var chDbSave = Channel.CreateBounded<PhotoScore>(new BoundedChannelOptions(256)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            });

            // Scores arrive here in the order the consumer read them, and that order becomes the
            // order of new results in the returned list.
            var newResults = new ConcurrentQueue<PhotoScore>();
            int processed = 0;
            // Both tick values are read and written through Interlocked so the throttling checks
            // stay consistent.
            long lastTick = Environment.TickCount64;
            long lastCheckpointTick = Environment.TickCount64;

            // STAGE 1: File Discovery Producer Task
            var pDiscovery = Task.Run(async () =>
            {
                // Cancellation and pause are checked before each write, and WriteAsync itself
                // waits while the channel is full.
                try
                {
                    foreach (var fi in newFiles)
                    {
                        ct.ThrowIfCancellationRequested();
                        await pauseToken.WaitWhilePausedAsync(ct);
                        await chDiscovery.Writer.WriteAsync(fi, ct);
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.LogDebug("Producer (File Discovery) canceled.");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Producer Stage (Disk Discovery) error");
                }
                finally
                {
                    // Completing the writer in finally lets the workers' ReadAllAsync end even
                    // after cancellation or an error; without it the workers would wait forever.
                    chDiscovery.Writer.Complete();
                }
            }, ct);

            // STAGE 2 & 3: High-Performance calibrated single-pass fused processing pipeline
            int workerCount = 1;
            // Starts workerCount tasks that all read the same discovery channel, which its options
            // allow because SingleReader is false.
            var workerTasks = Enumerable.Range(0, workerCount).Select(_ => Task.Run(async () =>
            {
                try
                {
                    // The loop ends once the producer has completed the writer and the buffer has
                    // been drained.
                    await foreach (var fi in chDiscovery.Reader.ReadAllAsync(ct))
                    {
                        await pauseToken.WaitWhilePausedAsync(ct);

                        // Vanished or non-image files are skipped silently: they produce no score,
                        // are not saved and do not advance the processed count.
                        if (!fi.Exists || !ImageFileExtensions.IsImage(fi.FullName)) continue;

                        // These are declared outside the try so the finally block can release
                        // whatever was acquired before a failure.
                        PhotoScore? score = null;
                        Mat? workMat = null;
                        byte[]? fileBytes = null;
                        try
                        {
                            // The byte buffer returned here is handed back to ArrayPool.Shared
                            // below, so it must not be kept after this iteration.
                            var (fileBytes2, rawScore, successBytes, _) = await _analysis.LoadBytesAndExifAsync(fi, ct);

                            fileBytes = fileBytes2;
                            score = rawScore;

                            // Unreadable files are still saved, with Review status, so they appear
                            // in the results; they are also listed as damaged.
                            if (!successBytes)
                            {
                                damagedFiles.Add(fi.FullName);
                                score.Status = PhotoStatus.Review;
                                await chDbSave.Writer.WriteAsync(score, ct);
                                continue;
                            }

                            // Outside the trial scan area (judged on the taken date just read): not scanned.
                            if (settings.ScanArea?.Invoke(score) == false) continue;

                            // Execute Decoding + Metadata + Quality + Thumbnails + Blur into one unified spatial pass
                            var (mat2, score2, decodeSuccess) = await _analysis.DecodeAndPrepareWorkMatAsync(fi, fileBytes, score, ct);

                            // From here this iteration owns the Mat, and the finally block
                            // disposes it.
                            workMat = mat2;
                            score = score2;

                            // The buffer is returned as soon as decoding is done so it is not held
                            // through the heavy metrics, and it is nulled so the finally block
                            // does not return it a second time.
                            if (fileBytes != null)
                            {
                                ArrayPool<byte>.Shared.Return(fileBytes);
                                fileBytes = null;
                            }

                            // A failed or empty decode is handled like a failed read: the file is
                            // marked Review, saved and recorded as damaged.
                            if (!decodeSuccess || workMat == null || workMat.Empty())
                            {
                                damagedFiles.Add(fi.FullName);
                                score.Status = PhotoStatus.Review;
                                await chDbSave.Writer.WriteAsync(score, ct);
                                continue;
                            }

                            // Run spatial compute layer utilizing pre-allocated OpenCV buffers
                            _analysis.RunComputeIntensiveMetrics(workMat, score, settings, ct);

                            // Thumbnail generation (fused thumbnail extraction utilizing acceleration downscale pipeline)
                            try
                            {
                                // With a GPU service the Mat is downscaled to 512; otherwise
                                // GetAnalysisMat supplies the Mat, and using disposes it after
                                // encoding.
                                using var sharedThumb = _gpuService != null
                                    ? _gpuService.DownscaleToThumbnailMat(workMat, 512)
                                    : GpuAccelerationService.GetAnalysisMat(workMat);

                                // If the downscaled Mat is empty, the full working Mat is encoded
                                // instead, at JPEG quality 80.
                                Cv2.ImEncode(".jpg", !sharedThumb.Empty() ? sharedThumb : workMat, out var thumbJpeg, new ImageEncodingParam(ImwriteFlags.JpegQuality, 80));
                                // The thumbnail property is set only when encoding actually
                                // produced bytes.
                                if (thumbJpeg != null && thumbJpeg.Length > 0)
                                {
                                    score.GeneratedThumbnailBytes = thumbJpeg;
                                }
                            }
                            catch (Exception thumbEx)
                            {
                                // A thumbnail failure is logged at trace level only; the photo
                                // continues through the pipeline without GeneratedThumbnailBytes.
                                _logger.LogTrace(thumbEx, "Direct thumbnail generation skipped for {Path}", score.FilePath);
                            }

                            // Semantic Multimodal Vision indexing
                            if (_multimodalVision != null)
                            {
                                // Embedding or indexing failures are contained here so they never
                                // mark the photo as damaged.
                                try
                                {
                                    var embedding = _multimodalVision.GenerateImageEmbedding(workMat);
                                    _multimodalVision.IndexPhoto(score.FilePath, embedding);
                                }
                                catch (Exception semanticEx)
                                {
                                    _logger.LogTrace(semanticEx, "Multimodal vision indexing skipped for {Path}", score.FilePath);
                                }
                            }

                            // On a forced rescan the user's keep flag is copied from the cache
                            // onto the fresh score, so that choice survives re-analysis.
                            if (settings.ForceRescan && _cache.GetUserKeepFlag(score.FilePath))
                            {
                                score.IsUserKeep = true;
                            }

                            // A location name already in the cache is reused, and the score keeps
                            // whatever it had when none is cached.
                            var cachedLoc = _cache.GetCachedLocationName(score.FilePath);
                            if (!string.IsNullOrEmpty(cachedLoc))
                            {
                                score.LocationName = cachedLoc;
                            }

                            // Fully processed scores are written to the save channel, which may
                            // wait while the consumer catches up.
                            await chDbSave.Writer.WriteAsync(score, ct);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown so the outer handler ends the worker,
                            // instead of the file being recorded as damaged.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // On any other error the file is recorded as damaged. If a score was
                            // produced, it is saved with Review status, and a failure during that
                            // save is swallowed.
                            damagedFiles.Add(fi.FullName);
                            _logger.LogError(ex, "Fused pipeline error processing {File}", fi.FullName);
                            if (score != null)
                            {
                                score.Status = PhotoStatus.Review;
                                try { await chDbSave.Writer.WriteAsync(score, ct); }
                                catch (Exception) { }
                            }
                        }
                        finally
                        {
                            // The finally block also runs on continue. It returns the buffer when
                            // an early failure kept it and disposes the Mat in every case.
                            if (fileBytes != null)
                            {
                                try { ArrayPool<byte>.Shared.Return(fileBytes); }
                                catch (Exception) { }
                            }
                            if (workMat != null)
                            {
                                try { workMat.Dispose(); }
                                catch (Exception) { }
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Worker exceptions are absorbed here, so the worker tasks finish without
                    // faulting and the continuation below always completes the save channel.
                    _logger.LogDebug("Fused worker canceled.");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Fused worker encountered an error.");
                }
            }, ct)).ToList();

            // The continuation runs after every worker finishes, however it ended, and completes
            // the save channel so the consumer's loop can end.
            var pAnalysis = Task.WhenAll(workerTasks).ContinueWith(_ => chDbSave.Writer.Complete());

            // STAGE 4: Database Persistence Consumer Task
            var pService = Task.Run(async () =>
            {
                // The flush delegate is created once, on the first checkpoint, and reused for
                // every later background flush.
                Func<Task>? flushToDiskAsync = null;
                try
                {
                    // The consumer loop ends when the save channel is completed and drained, or
                    // when the token is cancelled.
                    await foreach (var processedScore in chDbSave.Reader.ReadAllAsync(ct))
                    {
                        // Each score goes to the background write queue started earlier, and is
                        // also collected for the returned list.
                        _cache.EnqueueSave(processedScore);
                        newResults.Enqueue(processedScore);

                        // This is the overall position including cached photos. For example, with
                        // 930 cached, the fifth new photo gives 935.
                        var current = cachedCount + Interlocked.Increment(ref processed);

                        // Trigger periodic checkpoint save every 5s or on the last photo
                        long postFlushTick = Environment.TickCount64;
                        // The checkpoint is saved when 5,000 ms have passed since the last save,
                        // or when the position reaches the total.
                        if (postFlushTick - Interlocked.Read(ref lastCheckpointTick) >= 5000 ||
                            current == total)
                        {
                            Interlocked.Exchange(ref lastCheckpointTick, postFlushTick);

                            if (_settingsService != null)
                            {
                                // The checkpoint is re-read and only its ScannedFiles is updated;
                                // if it has been cleared, nothing is written.
                                var activeScan = _settingsService.GetActiveScanCheckpoint();
                                if (activeScan != null)
                                {
                                    activeScan.ScannedFiles = current;
                                    _settingsService.SaveActiveScanCheckpoint(activeScan);
                                }
                            }

                            flushToDiskAsync ??= async () =>
                            {
                                try { await _cache.FlushToDiskAsync(); }
                                catch (Exception flushEx) { _logger.LogDebug(flushEx, "Periodic background FlushToDiskAsync completed with notice."); }
                            };
                            // The flush is fire-and-forget so the consumer is not blocked, and its
                            // exceptions are caught and logged inside the delegate.
                            _ = Task.Run(flushToDiskAsync);
                        }

                        // The test uses the overall position, which includes cached photos. With
                        // 1,000 cached, the first non-blocking generation-1 collection happens at
                        // the 500th new photo, then every 1,500 after that.
                        if (current % 1500 == 0)
                        {
                            GC.Collect(1, GCCollectionMode.Optimized, blocking: false);
                        }

                        // Progress reports and PhotoScored share this 50 ms throttle; photos
                        // processed between ticks raise neither.
                        if (postFlushTick - Interlocked.Read(ref lastTick) >= ProgressThrottleMs ||
                            current == total)
                        {
                            Interlocked.Exchange(ref lastTick, postFlushTick);

                            ReportProgress(progress, current, total,
                                $"Stage 2-3/6: Decoding & AI Analysis ({newCount:N0} new photos)…",
                                Path.GetFileName(processedScore.FilePath));

                            PhotoScored?.Invoke(this, processedScore);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // If the consumer stops on an error or cancellation, anything still in the
                    // channel is neither saved nor collected.
                    _logger.LogDebug("DB Persistence consumer canceled.");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Database Persistence error");
                }
            }, ct);

            // pAnalysis is the continuation task, so this waits for the workers and the channel
            // completion as well as the producer and consumer.
            await Task.WhenAll(pDiscovery, pAnalysis, pService);

            // Ensure ALL background batch saves in CacheService complete before duplicate detection reads them
            await _cache.FlushAndWaitAsync();

            // Cancellation surfaces here as an exception after every stage has drained, which
            // skips the checkpoint clearing at the end so the checkpoint remains.
            ct.ThrowIfCancellationRequested();

            // Damaged files are reported once, in a single log entry that lists all their paths.
            if (!damagedFiles.IsEmpty)
            {
                _logger.LogWarning(
                    "Skipped {Count} damaged/unreadable file(s) during scan:\n{Files}",
                    damagedFiles.Count,
                    string.Join("\n", damagedFiles));
            }

            // Aggregate all processed scores from fused pipeline
            allScores.AddRange(newResults);
        }

        // This second check also covers the path where nothing needed analysis.
        ct.ThrowIfCancellationRequested();

        // Duplicate / Similar Detection (skipped when pagination is enabled)
        if (!settings.IsCullerPaginationEnabled)
        {
            // Duplicate detection runs over the complete list, cached and new together.
            ReportProgress(progress, total, total, "Stage 4/6: Finding duplicates…", "");

            // Snapshot the duplicate state so only photos whose grouping changed are saved again
            var previousDupState = new Dictionary<string, (string? GroupId, PhotoStatus Status, bool IsBest)>(StringComparer.OrdinalIgnoreCase);
            // The indexer is used so a path that appears twice overwrites its entry rather than
            // throwing.
            foreach (var s in allScores)
            {
                previousDupState[s.FilePath] = (s.DuplicateGroupId, s.Status, s.IsBestInGroup);
            }

            // Detection runs on the thread pool. The comparison below reads the same score objects
            // afterwards, so any grouping changes made to them are visible there.
            await Task.Run(() => _analysis.FindDuplicatesAndSimilar(allScores,
                settings.DuplicateThreshold, settings.SimilarityThreshold));

            // A photo is dirty when its group id, status or best-in-group flag differs from the
            // snapshot. For example, a photo that moves from no group into a new group is
            // re-saved, and one whose three values are unchanged is not.
            var dirtyPhotos = allScores
                .Where(s => previousDupState.TryGetValue(s.FilePath, out var prev)
                    ? prev.GroupId != s.DuplicateGroupId || prev.Status != s.Status || prev.IsBest != s.IsBestInGroup
                    : s.DuplicateGroupId != null || s.Status == PhotoStatus.Duplicate || s.Status == PhotoStatus.Similar)
                .ToList();

            _logger.LogInformation(
                "Stage 6: {Cached} from cache + {New} newly analyzed = {Total} total",
                cachedCount, newCount, allScores.Count);

            ReportProgress(progress, total, total,
                "Stage 4/6: Updating duplicate groups…", $"{dirtyPhotos.Count} dirty photos to update");

            if (dirtyPhotos.Count > 0)
            {
                // Only changed photos are queued, which keeps rescans of large, mostly unchanged
                // folders cheap.
                _cache.EnqueueSaveBatch(dirtyPhotos);
            }

            // All queued writes, including the dirty batch, must finish before the scores are
            // returned to the caller.
            await Task.Run(() => _cache.FlushAndWaitAsync());
            ReportProgress(progress, total, total, "Stage 4/6: Duplicate detection complete", "");
        }
        else
        {
            ReportProgress(progress, total, total, "Stage 4/6: Pagination enabled — skipping duplicate matrix build…", "");
        }

        // The summary reports new and cached counts, where the cached count is whatever seeded the
        // list, including paginated results.
        ReportProgress(progress, total, total,
            "Stage 5/6: Complete: " + newCount + " new, " + cachedCount + " from cache",
            "New this scan: " + newCount + " | From cache: " + cachedCount);

        // The checkpoint is cleared only here, after a scan that completed without an exception.
        _settingsService?.ClearActiveScanCheckpoint();
        // The list holds cached or paginated scores first, then new scores in consumer order.
        return allScores;
    }

    // -─ File Discovery ───────────────────────────────────────────────────

    /// <summary>
    /// Scans the folder tree and returns the raw FileInfo objects for every matching file.
    /// Used as the single source of truth for both the pre-flight count and the analysis pass.
    /// </summary>
    private List<FileInfo> DiscoverFilesWithInfo(ScanSettings settings)
    {
        // Any error during discovery discards partial results and returns an empty list.
        try
        {
            // Extensions are normalized the same way as in the pre-flight check because
            // FileInfo.Extension includes the leading dot.
            var extensions = settings.SupportedExtensions
                .Select(e => e.StartsWith('.') ? e : "." + e)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // AttributesToSkip = 0 includes hidden and system files, and inaccessible folders are
            // skipped rather than aborting the walk. With Win32 matching, "*.*" matches every
            // file, and only the extension set does the filtering.
            var dirInfo = new DirectoryInfo(settings.FolderPath);
            // ToList runs inside the try, so errors raised during lazy enumeration are caught as
            // well.
            return dirInfo
                .EnumerateFiles("*.*", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = 0,
                    MatchType = MatchType.Win32
                })
                .Where(fi => extensions.Contains(fi.Extension))
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "File discovery error");
            return new List<FileInfo>();
        }
    }

    // -– Helpers ----------------------------------------------------------

    private void ReportProgress(
        IProgress<ScanProgress>? progress,
        int current, int total,
        string stage, string file)
    {
        // The same ScanProgress instance goes to both the caller's progress and the
        // ProgressChanged event.
        var info = new ScanProgress
        {
            Current = current,
            Total = total,
            Stage = stage,
            CurrentFile = file
        };
        // Fire to the caller's IProgress<T>
        progress?.Report(info);
        // Fire to the service-level ProgressChanged event
        ProgressChanged?.Invoke(this, info);
    }

    // -─ Bulk / single delete ──────────────────────────────

    /// <summary>
    /// Permanently deletes a single photo from disk.
    /// </summary>
    public virtual Task DeletePhotoAsync(string filePath)
    {
        // All work is synchronous, and the method returns an already-completed task.
        try
        {
            if (File.Exists(filePath))
            {
                // Resetting attributes to Normal lets a read-only file be deleted.
                File.SetAttributes(filePath, FileAttributes.Normal);
                File.Delete(filePath);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, and the cache entry is left untouched by this
            // method.
            _logger.LogError(ex, "Delete failed: {File}", filePath);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Bulk delete using parallel disk operations, then removes the entries from the cache.
    /// </summary>
    public virtual async Task DeletePhotosAsync(IEnumerable<string> filePaths, Action<int, int>? progressCallback = null)
    {
        // Paths that do not exist are dropped, so they are neither deleted nor removed from the
        // cache.
        var paths = filePaths.Where(File.Exists).ToList();
        var failed = new ConcurrentBag<string>();
        if (paths.Count > 0)
        {
            int total = paths.Count;
            int current = 0;

            // Deletes run in parallel with up to one task per processor.
            await Parallel.ForEachAsync(paths, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, async (path, ct) =>
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception ex)
                {
                    failed.Add(path);
                    _logger.LogError(ex, "Delete failed: {File}", path);
                }

                // The callback fires on every tenth deletion and on the last one; for example, 25
                // files report 10, 20 and 25. It runs on worker threads, so calls can arrive out
                // of order.
                int c = System.Threading.Interlocked.Increment(ref current);
                if (c % 10 == 0 || c == total)
                {
                    progressCallback?.Invoke(c, total);
                }

                // This await only gives the async lambda something to await.
                await Task.CompletedTask;
            });
        }

        // Only files actually deleted are removed from the cache, so failed deletions keep their
        // entries.
        paths.RemoveAll(p => failed.Contains(p));
        await _cache.DeleteFromCacheAsync(paths);
    }

    /// <summary>
    /// Removes the specified photo entries ONLY from the SQLite cache, leaving physical files on disk intact.
    /// </summary>
    public virtual async Task RemovePhotosFromCacheOnlyAsync(IEnumerable<string> filePaths)
    {
        // The sequence is materialized once and handed to the cache as a list.
        var list = filePaths.ToList();
        await _cache.DeleteFromCacheAsync(list);
    }

    /// <summary>
    /// Only sets the flag, and calls after the first return immediately.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
    }

    // -- Adaptive Storage Latency Controller ---------------------------------

    /// <summary>
    /// Monitors I/O execution times and adjusts the concurrency limit:
    /// scales down under slow I/O and scales up for fast storage.
    /// </summary>
    private sealed class AdaptiveIoLimiter
    {
        /// <summary>
        /// The semaphore starts with the clamped initial limit as its count and uses the upper
        /// bound as its maximum.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;
        private int _currentMax;
        private readonly int _minAllowed;
        private readonly int _maxAllowed;
        private long _totalLatencyMs;
        private int _sampleCount;
        private readonly object _lock = new object();

        /// <summary>
        /// For example, an initial limit of 32 becomes 16 and 1 becomes 2 with the default bounds.
        /// </summary>
        public AdaptiveIoLimiter(int initialLimit, int minLimit = 2, int maxLimit = 16)
        {
            _currentMax = Math.Clamp(initialLimit, minLimit, maxLimit);
            _minAllowed = minLimit;
            _maxAllowed = maxLimit;
            _semaphore = new SemaphoreSlim(_currentMax, _maxAllowed);
        }

        /// <summary>
        /// The caller must dispose the returned object to release the slot it acquired.
        /// </summary>
        public async Task<IDisposable> AcquireAsync(CancellationToken ct)
        {
            await _semaphore.WaitAsync(ct);
            return new Releaser(_semaphore);
        }

        /// <summary>
        /// Latencies are summed under a lock, and the decision is made once per batch of 24
        /// samples.
        /// </summary>
        public void ReportLatency(long latencyMs)
        {
            lock (_lock)
            {
                _totalLatencyMs += latencyMs;
                _sampleCount++;

                // Evaluate concurrency threshold after 24 samples to smooth out transient file caches
                if (_sampleCount >= 24)
                {
                    // Integer division gives the average. For example, 24 samples totalling 4,800
                    // ms average 200, which is above 180, so _currentMax drops by one. A total of
                    // 600 ms averages 25, below 35, so it rises by one.
                    long avg = _totalLatencyMs / _sampleCount;
                    _totalLatencyMs = 0;
                    _sampleCount = 0;

                    if (avg > 180 && _currentMax > _minAllowed)
                    {
                        // Slow I/O detected (HDD seek or congested network segment) — throttle down
                        _currentMax--;
                    }
                    else if (avg < 35 && _currentMax < _maxAllowed)
                    {
                        // Highly responsive I/O detected (NVMe SSD) — open further channels
                        _currentMax++;
                    }
                }
            }
        }

        /// <summary>
        /// Returns exactly one semaphore slot, however many times it is disposed.
        /// </summary>
        private sealed class Releaser : IDisposable
        {
            private readonly SemaphoreSlim _sem;
            /// <summary>
            /// An int flag is used so Interlocked.Exchange can make the release happen only on the
            /// first Dispose.
            /// </summary>
            private int _disposed;
            public Releaser(SemaphoreSlim sem) => _sem = sem;
            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                {
                    _sem.Release();
                }
            }
        }
    }
}
