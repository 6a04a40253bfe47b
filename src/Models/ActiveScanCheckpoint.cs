/*
 * Holds a photo scan's folder paths, file counters, flags and vision thresholds as plain settable
 * properties with defaults; nothing here checks ranges or keeps ScannedFiles at or below
 * TotalFiles.
 */
using System;

namespace PhotoOrganizerAI.Models;

/// <summary>
/// Represents a snapshot checkpoint of an in-progress photo scan.
/// </summary>
public class ActiveScanCheckpoint
{
    public string FolderPath { get; set; } = string.Empty;
    public string EventAlbumFolderPath { get; set; } = string.Empty;
    public int TotalFiles { get; set; }
    public int ScannedFiles { get; set; }
    public bool ForceRescan { get; set; }
    public bool IsCullerPaginationEnabled { get; set; }
    /// <summary>
    /// Defaults to the moment this object is constructed, in UTC, not to when scanning actually
    /// begins.
    /// </summary>
    public DateTime StartTimeUtc { get; set; } = DateTime.UtcNow;

    // Vision & Similarity Deep Settings
    public bool EnableFaceDetection { get; set; } = true;
    public double FaceMatchThreshold { get; set; } = 0.36;
    public bool EnableDuplicateDetection { get; set; } = true;
    public bool EnableSimilarityDetection { get; set; } = true;
    public double DuplicateThreshold { get; set; } = 0.95;
    public double SimilarityThreshold { get; set; } = 0.85;
}
