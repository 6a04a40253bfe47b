/*
 * Produces square JPEG thumbnails and decoded BitmapImage objects for image files, backed by two
 * in-memory LRU caches and the disk store in CacheService. LoadThumbnailAsync checks the bitmap
 * cache, then the raw-byte cache, then the disk cache, and only then generates new bytes, first
 * through the Windows Shell and otherwise by an OpenCV center crop and resize. One semaphore,
 * sized from the processor count, limits concurrent generation across LoadThumbnailAsync and
 * GetThumbnailBytesAsync. Scan mode caps the memory caches at 200 bitmaps and 300 byte arrays, and
 * outside it storing never trims. Bitmap decoding is routed through UiDispatcher.
 */
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Logging;
using Microsoft.UI.Xaml.Media.Imaging;
using OpenCvSharp;
using PhotoOrganizerAI.Helpers;
using System.Collections.Concurrent;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace PhotoOrganizerAI.Services;

public class ThumbnailService : IDisposable
{
    /// <summary>
    /// Default edge length for LoadThumbnailAsync; generated fallback thumbnails are targetSize by
    /// targetSize squares.
    /// </summary>
    public const int UniversalThumbnailSize = 512;

    private readonly ILogger<ThumbnailService> _logger;
    private readonly CacheService _cache;
    /// <summary>
    /// Shared by both generation paths, so at most that many files are generated at once, whichever
    /// method asked.
    /// </summary>
    private readonly SemaphoreSlim _throttle;
    private bool _disposed;

    // ── Dual LRU cache capacities ──────────────────────────────────────────
    /// <summary>Bitmap cache cap during scan mode.</summary>
    private const int ScanModeBitmapCapacity = 200;
    /// <summary>Byte cache cap during scan mode.</summary>
    private const int ScanModeByteCapacity   = 300;

    /// <summary>
    /// Monotonic counter for bitmap-cache recency; a lower tick means an older entry, and
    /// Interlocked keeps values unique across threads.
    /// </summary>
    private long _accessTick;
    /// <summary>
    /// Volatile so that store calls on worker threads see a flag change made on another thread
    /// without a lock.
    /// </summary>
    private volatile bool _scanModeActive;

    // ── Scan mode control ──────────────────────────────────────────────────
    public bool IsScanModeActive => _scanModeActive;

    /// <summary>
    /// Sets the flag before trimming, so stores that run during the trim already apply the
    /// scan-mode caps.
    /// </summary>
    public void EnterScanMode()
    {
        _scanModeActive = true;
        TrimBitmapCache(ScanModeBitmapCapacity);
        TrimByteCache(ScanModeByteCapacity);
        _logger.LogDebug("ThumbnailService: scan mode active — highly restricted memory usage enabled (cap={Cap}).", ScanModeBitmapCapacity);
    }

    /// <summary>
    /// Only clears the flag; nothing is reloaded, and the caches then grow until RemoveFromMemory
    /// or ClearMemoryCache.
    /// </summary>
    public void ExitScanMode()
    {
        _scanModeActive = false;
        _logger.LogDebug("ThumbnailService: scan mode inactive — full in-memory cache enabled for instant scrolling.");
    }

    // ── L1: Bitmap cache — BitmapImage ─────────────────────────────────────
    private readonly ConcurrentDictionary<string, (BitmapImage Image, long Tick)> _lruBitmapCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Serializes trims of the bitmap cache so two callers do not both remove a batch of the same
    /// excess.
    /// </summary>
    private readonly object _bitmapTrimLock = new();
    /// <summary>
    /// Recency counter for the byte cache, kept apart from _accessTick; ticks are only compared
    /// within one cache.
    /// </summary>
    private long _byteAccessTick;

    // ── L1: Raw JPEG bytes cache ───────────────────────────────────────────
    private readonly ConcurrentDictionary<string, (byte[] Data, long Tick)> _memoryByteCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Serializes trims of the byte cache, as _bitmapTrimLock does for bitmaps.
    /// </summary>
    private readonly object _byteTrimLock = new();

    public ThumbnailService(ILogger<ThumbnailService> logger, CacheService cache)
    {
        _logger = logger;
        _cache = cache;
        // Example: on 2 cores this gives 4 slots, on 16 cores 16; the floor keeps small machines
        // at 4.
        var maxThumb = Math.Max(4, Environment.ProcessorCount);
        _throttle = new SemaphoreSlim(maxThumb, maxThumb);
    }

    /// <summary>
    /// A hit writes back a fresh tick, which moves the entry to the newest end of the LRU order.
    /// </summary>
    public BitmapImage? GetCachedBitmap(string filePath)
    {
        if (_lruBitmapCache.TryGetValue(filePath, out var entry))
        {
            _lruBitmapCache[filePath] = (entry.Image, Interlocked.Increment(ref _accessTick));
            return entry.Image;
        }
        return null;
    }

    private void TrimBitmapCache(int targetCapacity)
    {
        // Cheap check outside the lock; repeated after taking it, because another thread may have
        // trimmed meanwhile.
        if (_lruBitmapCache.Count <= targetCapacity) return;

        lock (_bitmapTrimLock)
        {
            if (_lruBitmapCache.Count <= targetCapacity) return;

            // Works on a snapshot so the sort is not disturbed by concurrent writes; entries added
            // after it are never removed here.
            var snapshot = _lruBitmapCache.ToArray();
            var excess = snapshot.Length - targetCapacity;
            if (excess > 0)
            {
                // Removes 10 beyond the excess so the next few stores do not trigger another sort.
                // Example: 215 entries with target 200 gives excess 15, so the 25 oldest go,
                // leaving 190.
                var toRemove = snapshot
                    .OrderBy(kvp => kvp.Value.Tick)
                    .Take(excess + 10)
                    .Select(kvp => kvp.Key)
                    .ToList();

                foreach (var key in toRemove)
                {
                    _lruBitmapCache.TryRemove(key, out _);
                }
            }
        }
    }

    /// <summary>
    /// Same scheme as TrimBitmapCache with a margin of 20. Example: 330 entries with target 300
    /// gives excess 30, so the 50 oldest go, leaving 280.
    /// </summary>
    private void TrimByteCache(int targetCapacity)
    {
        if (_memoryByteCache.Count <= targetCapacity) return;

        lock (_byteTrimLock)
        {
            if (_memoryByteCache.Count <= targetCapacity) return;

            var snapshot = _memoryByteCache.ToArray();
            var excess = snapshot.Length - targetCapacity;
            if (excess > 0)
            {
                var toRemove = snapshot
                    .OrderBy(kvp => kvp.Value.Tick)
                    .Take(excess + 20)
                    .Select(kvp => kvp.Key)
                    .ToList();

                foreach (var key in toRemove)
                {
                    _memoryByteCache.TryRemove(key, out _);
                }
            }
        }
    }

    /// <summary>
    /// Overwrites any existing entry for the path; only in scan mode does a store above 200 entries
    /// trigger a trim.
    /// </summary>
    private void StoreBitmapLru(string filePath, BitmapImage bmp)
    {
        var tick = Interlocked.Increment(ref _accessTick);
        _lruBitmapCache[filePath] = (bmp, tick);

        if (_scanModeActive && _lruBitmapCache.Count > ScanModeBitmapCapacity)
        {
            TrimBitmapCache(ScanModeBitmapCapacity);
        }
    }

    /// <summary>
    /// Empty or null arrays are dropped so that a cache hit always yields usable bytes.
    /// </summary>
    private void StoreByteCacheLru(string filePath, byte[] data)
    {
        if (data == null || data.Length == 0) return;

        var tick = Interlocked.Increment(ref _byteAccessTick);
        _memoryByteCache[filePath] = (data, tick);

        if (_scanModeActive && _memoryByteCache.Count > ScanModeByteCapacity)
        {
            TrimByteCache(ScanModeByteCapacity);
        }
    }

    /// <summary>
    /// A hit refreshes the entry's tick; on a miss the out value is null despite the non-nullable
    /// type, so callers test the return value first.
    /// </summary>
    private bool TryGetByteCache(string filePath, out byte[] data)
    {
        if (_memoryByteCache.TryGetValue(filePath, out var entry) && entry.Data != null && entry.Data.Length > 0)
        {
            _memoryByteCache[filePath] = (entry.Data, Interlocked.Increment(ref _byteAccessTick));
            data = entry.Data;
            return true;
        }
        data = null!;
        return false;
    }

    /// <summary>
    /// Either argument may be absent; each non-empty one goes to its own cache with a fresh tick.
    /// </summary>
    public void StoreInMemory(string filePath, byte[] data, BitmapImage? image = null)
    {
        if (data != null && data.Length > 0)
        {
            StoreByteCacheLru(filePath, data);
        }
        if (image != null)
        {
            StoreBitmapLru(filePath, image);
        }
    }

    /// <summary>
    /// Drops the path from both caches; the disk cache in CacheService is untouched.
    /// </summary>
    public void RemoveFromMemory(string filePath)
    {
        _lruBitmapCache.TryRemove(filePath, out _);
        _memoryByteCache.TryRemove(filePath, out _);
    }

    public void ClearMemoryCache()
    {
        _lruBitmapCache.Clear();
        _memoryByteCache.Clear();
    }

    /// <summary>
    /// Does nothing outside scan mode; inside it, trims both caches to their caps.
    /// </summary>
    public void TrimToWorkingSet()
    {
        if (_scanModeActive)
        {
            TrimBitmapCache(ScanModeBitmapCapacity);
            TrimByteCache(ScanModeByteCapacity);
        }
    }

    /// <summary>
    /// Copies thumbnails from the disk cache into the byte cache, stopping at a cap or on
    /// cancellation; failures are logged and not thrown.
    /// </summary>
    public async Task PreloadAllThumbnailsAsync(CancellationToken ct = default)
    {
        try
        {
            var thumbs = await _cache.GetAllThumbnailsAsync(ct);
            int count = 0;
            // The 10000 limit outside scan mode bounds only this preload loop, not later stores.
            var capacity = _scanModeActive ? ScanModeByteCapacity : 10000;
            foreach (var kvp in thumbs)
            {
                if (ct.IsCancellationRequested) break;
                StoreByteCacheLru(kvp.Key, kvp.Value);
                count++;

                if (count >= capacity) break;
            }
            _logger.LogInformation("Pushed {Count} thumbnails into high-speed in-memory cache.", count);
        }
        catch (OperationCanceledException)
        {
            _logger.LogTrace("PreloadAllThumbnailsAsync cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to preload thumbnails into memory");
        }
    }

    /// <summary>
    /// Returns null for missing or non-image files, on cancellation and on any failure, and never
    /// caches the result.
    /// </summary>
    public virtual async Task<BitmapImage?> LoadFullImageAsync(string filePath, int decodePixelWidth, CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(filePath)) return null;
            if (!Utilities.ImageFileExtensions.IsImage(filePath)) return null;

            // BitmapImage has to be created on the UI thread, so the load runs directly when
            // already there and is dispatched otherwise.
            if (UiDispatcher.HasThreadAccess)
            {
                return await LoadFullImageInternalAsync(filePath, decodePixelWidth, ct);
            }

            // The dispatched lambda sets this captured variable, and it is read only after
            // RunAsync has been awaited.
            BitmapImage? dispatched = null;
            await UiDispatcher.RunAsync(async () =>
            {
                dispatched = await LoadFullImageInternalAsync(filePath, decodePixelWidth, ct);
            });

            return dispatched;
        }
        catch (OperationCanceledException)
        {
            _logger.LogTrace("LoadFullImageAsync cancelled for {File}", filePath);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LoadFullImageAsync failed for {File}", filePath);
            return null;
        }
    }

    private static async Task<BitmapImage> LoadFullImageInternalAsync(string filePath, int decodePixelWidth, CancellationToken ct)
    {
        // DecodePixelWidth has a floor of 64: a request of 0 or 30 decodes at 64 pixels wide.
        var bitmap = new BitmapImage
        {
            DecodePixelWidth = Math.Max(64, decodePixelWidth)
        };

        await using var fileStream = File.OpenRead(filePath);
        using var stream = fileStream.AsRandomAccessStream();

        await bitmap.SetSourceAsync(stream).AsTask(ct);
        return bitmap;
    }

    /// <summary>
    /// Lookup order runs from cheapest to dearest; each miss falls through to the next source, and
    /// any failure or cancellation returns null.
    /// </summary>
    public virtual async Task<BitmapImage?> LoadThumbnailAsync(string filePath, int targetSize = UniversalThumbnailSize, CancellationToken ct = default)
    {
        try
        {
            ct.ThrowIfCancellationRequested();

            if (GetCachedBitmap(filePath) is { } cached) return cached;

            // Bytes found here are decoded and promoted to the bitmap cache, then removed from the
            // byte cache so that only one copy stays in memory.
            if (TryGetByteCache(filePath, out var memoryBytes) && memoryBytes != null && memoryBytes.Length > 0)
            {
                var bitmap = await BytesToBitmapAsync(memoryBytes, targetSize, ct);
                if (bitmap != null)
                {
                    StoreBitmapLru(filePath, bitmap);
                    _memoryByteCache.TryRemove(filePath, out _);
                }
                return bitmap;
            }

            // Bytes from disk go to the bitmap cache only and are not added to the byte cache.
            var diskBytes = await _cache.GetThumbnailAsync(filePath, targetSize);
            if (diskBytes != null && diskBytes.Length > 0)
            {
                var bitmap = await BytesToBitmapAsync(diskBytes, targetSize, ct);
                if (bitmap != null)
                {
                    StoreBitmapLru(filePath, bitmap);
                }
                return bitmap;
            }

            // Generate new
            await _throttle.WaitAsync(ct);
            try
            {
                // Checked again after the wait, since another caller holding the semaphore may
                // have finished the same file meanwhile.
                if (GetCachedBitmap(filePath) is { } cached2) return cached2;

                byte[]? bytes;
                try
                {
                    bytes = await GenerateThumbnailBytesAsync(filePath, targetSize);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Thumbnail generation failed for {File}", filePath);
                    CrashLogger.Write(ex, $"ThumbnailGeneration:{filePath}");
                    return null;
                }

                // A failed generation is not cached, so the next request tries again.
                if (bytes == null || bytes.Length == 0) return null;

                // Stored in memory and on disk before decoding, so the bytes stay reusable even if
                // the decode below fails.
                StoreByteCacheLru(filePath, bytes);
                await _cache.SaveThumbnailAsync(filePath, targetSize, bytes);

                var bitmap = await BytesToBitmapAsync(bytes, targetSize, ct);
                if (bitmap != null)
                {
                    StoreBitmapLru(filePath, bitmap);
                }
                return bitmap;
            }
            finally { _throttle.Release(); }
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Thumbnail failed: {File}", filePath);
            return null;
        }
    }

    /// <summary>
    /// Runs on the thread pool to keep shell calls and OpenCV work off the caller's thread; any
    /// failure becomes null.
    /// </summary>
    private async Task<byte[]?> GenerateThumbnailBytesAsync(string filePath, int targetSize)
    {
        return await Task.Run(async () =>
        {
            try
            {
                if (!File.Exists(filePath)) return null;
                if (!Utilities.ImageFileExtensions.IsImage(filePath)) return null;

                // 1. Try Windows Shell thumbnail extraction
                try
                {
                    // Shell extraction comes first; any exception from it falls through to the
                    // OpenCV path.
                    var file = await StorageFile.GetFileFromPathAsync(filePath);
                    using StorageItemThumbnail? thumb = await file.GetThumbnailAsync(ThumbnailMode.PicturesView, (uint)targetSize, ThumbnailOptions.UseCurrentScale);
                    // Only a real image thumbnail is accepted; other thumbnail types are skipped
                    // and go to the fallback. The shell output is returned as is, without the
                    // square crop.
                    if (thumb != null && thumb.Type == ThumbnailType.Image)
                    {
                        // The buffer is sized from the thumbnail's reported byte length and filled
                        // by one LoadAsync and ReadBytes.
                        byte[] buffer = new byte[thumb.Size];
                        using var dataReader = new Windows.Storage.Streams.DataReader(thumb.GetInputStreamAt(0));
                        await dataReader.LoadAsync((uint)thumb.Size);
                        dataReader.ReadBytes(buffer);
                        return buffer;
                    }
                }
                catch (Exception winEx)
                {
                    _logger.LogTrace(winEx, "Native Windows thumbnail extraction failed for {File}, falling back to ImageDecoder", filePath);
                }

                // 2. Fallback: decode, center-crop and resize with OpenCV
                using Mat image = await Utilities.ImageDecoder.LoadImageAsync(filePath);

                // A null or empty Mat means the decoder could not read the file.
                if (image == null || image.Empty()) return null;

                // Center crop to a square. Example: 4000x3000 gives minDim 3000, x 500, y 0, so
                // 500 columns are cut from each side.
                int minDim = Math.Min(image.Width, image.Height);
                int x = (image.Width - minDim) / 2;
                int y = (image.Height - minDim) / 2;

                using var cropped = new Mat(image, new Rect(x, y, minDim, minDim));
                using var resized = new Mat();

                // Area interpolation when shrinking (3000 to 512), Cubic when enlarging a source
                // smaller than targetSize.
                var interp = minDim > targetSize
                    ? InterpolationFlags.Area
                    : InterpolationFlags.Cubic;
                Cv2.Resize(cropped, resized, new Size(targetSize, targetSize), 0, 0, interp);

                const int quality = 80;
                // Encoded as JPEG at quality 80; these bytes are what both caches and the disk
                // store hold.
                Cv2.ImEncode(".jpg", resized, out var encoded, [new ImageEncodingParam(ImwriteFlags.JpegQuality, quality)]);
                return encoded;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "GenerateThumbnailBytesAsync failed for {File}", filePath);
                return null;
            }
        });
    }

    /// <summary>
    /// targetSize 0 leaves DecodePixelWidth unset, so the image decodes at full size; null or empty
    /// input returns null without dispatching.
    /// </summary>
    public virtual async Task<BitmapImage?> BytesToBitmapAsync(byte[]? bytes, int targetSize = 0, CancellationToken ct = default)
    {
        if (bytes == null || bytes.Length == 0) return null;

        // Decoding is handed to UiDispatcher.RunAsync because the BitmapImage is created and set
        // there.
        return await UiDispatcher.RunAsync(async () =>
        {
            return await DecodeBitmapInternalAsync(bytes, targetSize, ct);
        });
    }

    /// <summary>
    /// Cancellation returns null silently; other errors are written to CrashLogger and also return
    /// null.
    /// </summary>
    private async Task<BitmapImage?> DecodeBitmapInternalAsync(byte[] bytes, int targetSize, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();

            // The bytes are copied into an in-memory WinRT stream, since SetSourceAsync takes a
            // random-access stream, not a byte array.
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            using (var writer = new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync().AsTask(ct);
            }
            // Rewinds the stream so SetSourceAsync reads from the first byte; the writer was
            // disposed just before, after StoreAsync had flushed the data.
            stream.Seek(0);

            BitmapImage bitmap = new();
            // Width floor of 64, as in LoadFullImageInternalAsync: a targetSize of 40 decodes at
            // 64.
            if (targetSize > 0)
                bitmap.DecodePixelWidth = Math.Max(64, targetSize);

            await bitmap.SetSourceAsync(stream).AsTask(ct);
            return bitmap;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            CrashLogger.Write(ex, "DecodeBitmapInternalAsync");
            return null;
        }
    }

    /// <summary>
    /// Works with the disk cache and generation only; neither memory cache is read or written. Its
    /// default size of 600 differs from UniversalThumbnailSize.
    /// </summary>
    public virtual async Task<byte[]?> GetThumbnailBytesAsync(string filePath, int targetSize = 600, CancellationToken ct = default)
    {
        try
        {
            var cached = await _cache.GetThumbnailAsync(filePath, targetSize);
            if (cached != null && cached.Length > 0) return cached;

            // Shares the throttle with LoadThumbnailAsync, so both count against one limit.
            await _throttle.WaitAsync(ct);
            try
            {
                // Second disk check after the wait, so concurrent requests for one file generate
                // it only once if the first saves before the others enter.
                cached = await _cache.GetThumbnailAsync(filePath, targetSize);
                if (cached != null && cached.Length > 0) return cached;

                var bytes = await GenerateThumbnailBytesAsync(filePath, targetSize);
                if (bytes == null || bytes.Length == 0) return null;

                await _cache.SaveThumbnailAsync(filePath, targetSize, bytes);
                return bytes;
            }
            finally { _throttle.Release(); }
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Thumbnail bytes failed: {File}", filePath);
            return null;
        }
    }

    /// <summary>
    /// Disposes the semaphore once; later calls do nothing, and neither cache is cleared.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _throttle.Dispose();
        _disposed = true;
    }
}
