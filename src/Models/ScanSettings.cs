using System;
using System.Collections.Generic;

namespace PhotoOrganizerAI.Models;



public class ScanSettings
{
    public string FolderPath { get; set; } = string.Empty;
    public bool UseGpu { get; set; } = true;
    /// <summary>
    /// Separate from PipelineHardwareProfile.TargetSaturation, which defaults to 0.85 instead.
    /// </summary>
    public double TargetHardwareSaturation { get; set; } = 0.95;
    public PipelineHardwareProfile? HardwareProfile { get; set; }
    public bool EnableFaceDetection { get; set; }
    public bool IsCullerPaginationEnabled { get; set; } = false;
    /// <summary>
    /// Twice the core count, capped at 64; on 8 cores this gives 16, on 48 cores it gives 64.
    /// </summary>
    public int MaxParallelism { get; set; } = Math.Min(Environment.ProcessorCount * 2, 64);
    
    /// <summary>
    /// Toggles the decode throttle semaphore.
    /// </summary>
    public bool EnableDecodeSemaphore { get; set; } = true;

    /// <summary>
    /// The concurrency cap applied when EnableDecodeSemaphore is true. Defaults to ProcessorCount.
    /// </summary>
    public double DecodeSemaphoreBound { get; set; } = Environment.ProcessorCount;
    
    /// <summary>
    /// Target max display pixel edge size for thumbnails.
    /// </summary>
    public int ThumbnailSize { get; set; } = 512;

    /// <summary>
    /// Max edge size for images used in face detection.
    /// </summary>
    public int FaceDetectionMaxImageSize { get; set; } = 512;
    
    public double FaceMatchThreshold { get; set; } = 0.36;
    public bool EnableEyeDetection { get; set; } = true;

    public bool EnableDuplicateDetection { get; set; } = true;
    public bool EnableSimilarityDetection { get; set; } = true;
    /// <summary>
    /// Duplicate threshold sits above the similarity threshold, so any pair counted as a duplicate
    /// also passes the similarity test.
    /// </summary>
    public double SimilarityThreshold { get; set; } = 0.92;
    public double DuplicateThreshold { get; set; } = 0.99;
    
    /// <summary>
    /// The trial scan area: when set, a photo it answers false for (by its folder and taken date) is not scanned.
    /// </summary>
    public Func<PhotoScore, bool>? ScanArea { get; set; }

    public bool CacheResults { get; set; } = true;
    public bool ForceRescan { get; set; } = false;
    public bool UseWatcher { get; set; } = true;
    
    /// <summary>
    /// Null means no preloaded scores were supplied.
    /// </summary>
    public List<PhotoScore>? PreloadedScores { get; set; }
    
    /// <summary>
    /// Shares the static array by default, so changing an element here changes DefaultExtensions
    /// for every settings instance.
    /// </summary>
    public string[] SupportedExtensions { get; set; } = DefaultExtensions;
    
    public static readonly string[] DefaultExtensions = new[]
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".tiff", ".tif", ".webp",
        ".heic", ".heif", ".cr2", ".nef", ".arw", ".dng"
    };
}
