using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using OpenCvSharp;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace PhotoOrganizerAI.Utilities;

/// <summary>
/// Preview decoding pipeline.
/// Decodes files to low-res in-memory <see cref="Mat"/> buffers, using OpenCV directly for
/// common formats and the WinRT BitmapDecoder for everything else.
/// </summary>
public static class ImageDecoder
{
    /// <summary>
    /// File extensions that are tried first with cv2.imdecode / cv2.imread, without WinRT.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> FastDirectFormats =
        new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".webp", ".bmp" };

    /// <summary>
    /// Decodes File to a low-res <see cref="Mat"/> (width limited to <paramref name="targetWidth"/> px).
    /// Uses a tiered fast-path hierarchy:
    ///   1. Direct cv2.imdecode / cv2.imread for JPEG/PNG/WEBP/BMP — no WinRT.
    ///   2. WinRT BitmapDecoder.GetPreviewAsync when the image is wider than the target and
    ///      the embedded preview is at least 480x480.
    ///   3. Full oriented WinRT decode.
    ///   4. Desperate cv2.imdecode fallback over the full byte array, then cv2.imread.
    /// </summary>
    public static async Task<(Mat? Mat1024, int originalWidth, int originalHeight)> LoadAccelerated1024MatAsync(string filePath, byte[]? fileBytes = null, int targetWidth = 512, int actualLength = 0)
    {
        // An empty path returns before any decode, even when bytes are supplied.
        if (string.IsNullOrEmpty(filePath)) return (null, 0, 0);

        var ext = Path.GetExtension(filePath);

        // ===== TIER 1: FAST-PATH direct cv2 decode for JPEG/PNG/WebP/BMP =====
        if (FastDirectFormats.Contains(ext))
        {
            // Any exception here is swallowed so that an unreadable fast-format file still reaches
            // the WinRT and fallback tiers.
            try
            {
                // Prefer provided bytes (trimmed to actualLength)
                if (fileBytes != null && fileBytes.Length > 0)
                {
                    // actualLength lets callers pass a pooled buffer larger than the data; zero or
                    // an out-of-range value means use the whole array.
                    int len = actualLength > 0 && actualLength <= fileBytes.Length
                        ? actualLength : fileBytes.Length;
                    var fullMat = Cv2.ImDecode(fileBytes.AsSpan(0, len), ImreadModes.Color);
                    if (fullMat != null && !fullMat.Empty())
                        return DownscaleIfNeeded(fullMat, targetWidth);
                }
                // Try direct file read
                else if (File.Exists(filePath))
                {
                    var fullMat = Cv2.ImRead(filePath, ImreadModes.Color);
                    if (fullMat != null && !fullMat.Empty())
                        return DownscaleIfNeeded(fullMat, targetWidth);
                }
            }
            catch { }
        }

        try
        {
            IRandomAccessStream? stream = null;
            Stream? baseStream = null;

            // Supplied bytes take priority over the path; the file is opened only when no bytes
            // are given.
            if (fileBytes != null && fileBytes.Length > 0)
            {
                int len = actualLength > 0 && actualLength <= fileBytes.Length ? actualLength : fileBytes.Length;
                baseStream = new MemoryStream(fileBytes, 0, len, writable: false);
                stream = baseStream.AsRandomAccessStream();
            }
            else if (File.Exists(filePath))
            {
                // FileShare.ReadWrite lets the file be opened while another process still has it
                // open for writing.
                baseStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true);
                stream = baseStream.AsRandomAccessStream();
            }

            if (stream != null)
            {
                // baseStream is disposed alongside the WinRT wrapper; both are null only when
                // neither bytes nor file exist, which the check above excludes.
                using (baseStream)
                using (stream)
                {
                    var decoder = await BitmapDecoder.CreateAsync(stream);
                    int origW = (int)decoder.OrientedPixelWidth;
                    int origH = (int)decoder.OrientedPixelHeight;

                    // Zero oriented dimensions skip tiers 2 and 3 and fall through to the cv2
                    // fallbacks.
                    if (origW > 0 && origH > 0)
                    {
                        // ===== TIER 2: embedded preview when the full image is wider than needed =====
                        // GetPreviewAsync returns a smaller preview image that can be decoded
                        // without decompressing the full image.
                        if (origW > targetWidth)
                        {
                            try
                            {
                                using var previewStream = await decoder.GetPreviewAsync();
                                if (previewStream != null && previewStream.Size > 0)
                                {
                                    var previewDecoder = await BitmapDecoder.CreateAsync(previewStream);
                                    int pw = (int)previewDecoder.OrientedPixelWidth;
                                    int ph = (int)previewDecoder.OrientedPixelHeight;
                                    // Previews smaller than 480 on either side are rejected so
                                    // thumbnails stay sharp enough; the full decode is used
                                    // instead.
                                    if (pw >= 480 && ph >= 480)
                                    {
                                        // The returned size is that of the full image, not the
                                        // preview, so callers always see true dimensions.
                                        var (previewMat, _, _) = await DecodeBitmapDecoderToMatAsync(previewDecoder, targetWidth);
                                        if (previewMat != null && !previewMat.Empty())
                                            return (previewMat, origW, origH);
                                    }
                                }
                            }
                            catch { /* preview or downscale failed — fall through to full decode */ }
                        }

                        // ===== TIER 3: Full decode with orientation applied =====
                        var (mat, _, _) = await DecodeBitmapDecoderToMatAsync(decoder, targetWidth);
                        if (mat != null && !mat.Empty())
                            return (mat, origW, origH);
                    }
                }
            }
        }
        catch { }

        // Desperate Fallback: try raw cv2 decode from full byte array
        if (fileBytes != null && fileBytes.Length > 0)
        {
            try
            {
                // These bytes may already have failed in tier 1; this retry matters for formats
                // outside the fast list.
                int len = actualLength > 0 && actualLength <= fileBytes.Length ? actualLength : fileBytes.Length;
                var fullMat = Cv2.ImDecode(fileBytes.AsSpan(0, len), ImreadModes.Color);
                if (fullMat != null && !fullMat.Empty())
                    return DownscaleIfNeeded(fullMat, targetWidth);
            }
            catch { }
        }

        // Last-chance direct file read
        if (File.Exists(filePath))
        {
            try
            {
                var fullMat = Cv2.ImRead(filePath, ImreadModes.Color);
                if (fullMat != null && !fullMat.Empty())
                    return DownscaleIfNeeded(fullMat, targetWidth);
            }
            catch { }
        }

        // (null, 0, 0) means every tier failed.
        return (null, 0, 0);
    }

    private static async Task<(Mat? Mat, int origW, int origH)> DecodeBitmapDecoderToMatAsync(BitmapDecoder decoder, int targetWidth)
    {
        int origW = (int)decoder.OrientedPixelWidth;
        int origH = (int)decoder.OrientedPixelHeight;
        int pixelW = (int)decoder.PixelWidth;
        int pixelH = (int)decoder.PixelHeight;

        if (origW <= 0 || origH <= 0 || pixelW <= 0 || pixelH <= 0)
            return (null, 0, 0);

        // Compute target dimensions based on longest edge
        int longest = Math.Max(origW, origH);
        // Scaling uses the longest edge, so a 4000x3000 photo with targetWidth 512 gets scale
        // 0.128, giving 512x384.
        double scale = longest > targetWidth
            ? (double)targetWidth / longest
            : 1.0;

        // Scaled sizes are computed on raw pixel dimensions because BitmapTransform scales before
        // orientation is applied; Max(1, ...) prevents a zero-size transform.
        uint scaledW = (uint)Math.Max(1, (int)Math.Round(pixelW * scale));
        uint scaledH = (uint)Math.Max(1, (int)Math.Round(pixelH * scale));

        var transform = new BitmapTransform
        {
            ScaledWidth = scaledW,
            ScaledHeight = scaledH,
            InterpolationMode = BitmapInterpolationMode.Linear
        };

        // Use ExifOrientationMode.RespectExifOrientation so rotated images
        // are returned in their display orientation.
        var pixelProvider = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Ignore,
            transform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.DoNotColorManage);

        var pixels = pixelProvider.DetachPixelData();
        if (pixels == null || pixels.Length == 0)
            return (null, origW, origH);

        // When orientation swaps width and height, the decoded buffer has swapped dimensions.
        // We must match that swap to create the correct byte-stride Mat.
        bool orientedSwapApplied = origW == pixelH && origH == pixelW;
        int decodedW = (int)(orientedSwapApplied ? scaledH : scaledW);
        int decodedH = (int)(orientedSwapApplied ? scaledW : scaledH);

        // The decoder can return a padded buffer (>= W*H*4). Only reject if undersized.
        if (pixels.Length < decodedW * decodedH * 4)
        {
            // If the swapped layout does not fit, the unswapped layout is tried before rejecting
            // the buffer.
            if (pixels.Length >= (int)(scaledW * scaledH * 4))
            {
                decodedW = (int)scaledW;
                decodedH = (int)scaledH;
            }
            else
            {
                return (null, origW, origH);
            }
        }

        // Pinning keeps the GC from moving pixels while the Mat points into it.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            // Create Mat over the WinRT byte buffer (zero-copy), convert to a new Mat before unpin
            using var bgraMat = Mat.FromPixelData(decodedH, decodedW, MatType.CV_8UC4, handle.AddrOfPinnedObject());
            // CvtColor writes into a new Mat that owns its data, so the result stays valid after
            // the handle is freed.
            var bgrMat = new Mat();
            Cv2.CvtColor(bgraMat, bgrMat, ColorConversionCodes.BGRA2BGR);
            return (bgrMat, origW, origH);
        }
        finally
        {
            handle.Free();
        }
    }

    private static (Mat? Mat1024, int originalWidth, int originalHeight) DownscaleIfNeeded(Mat fullMat, int targetWidth)
    {
        int origW = fullMat.Width;
        int origH = fullMat.Height;
        // Only width is checked here, unlike the WinRT path, so tall portraits up to targetWidth
        // wide are returned at full height.
        if (origW <= targetWidth)
            return (fullMat, origW, origH);

        double scale = (double)targetWidth / origW;
        // Height is truncated, not rounded: 1000x751 at width 512 gives 512x384.
        int newH = (int)(origH * scale);
        var resized = new Mat();
        Cv2.Resize(fullMat, resized, new OpenCvSharp.Size(targetWidth, newH), 0, 0, InterpolationFlags.Area);
        // The input Mat is disposed only when a resized copy replaces it; otherwise the caller
        // receives the same instance.
        fullMat.Dispose();
        return (resized, origW, origH);
    }

    /// <summary>Helper function to load preview equivalent.</summary>
    public static async Task<Mat> LoadImageAsync(string filePath)
    {
        var (mat, _, _) = await LoadAccelerated1024MatAsync(filePath);
        // The result can be null despite the non-nullable return type when every decode tier
        // fails.
        return mat!;
    }

    /// <summary>Helper function to decode from provided bytes.</summary>
    public static async Task<Mat> LoadImageFromBytesAsync(byte[] bytes, string filePath)
    {
        var (mat, _, _) = await LoadAccelerated1024MatAsync(filePath, bytes);
        return mat!;
    }
}
