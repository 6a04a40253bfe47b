/*
 * Wraps one PhotoScore as a row in the audit tables, adding observable origin, selection and role
 * flags and deriving display text and color strings from the photo. The toolkit raises a change
 * notification only for the flag that was set, not for derived texts such as OriginBadge or
 * RoleBadge, so a view sees their new values only when it reads them again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace PhotoOrganizerAI.Models;

/// <summary>
/// ViewModel wrapper for PhotoScore in duplicate/similar audit tables.
/// </summary>
public partial class AuditClusterItem : ObservableObject
{
    /// <summary>
    /// Must be set in the object initializer; nearly every derived member dereferences it.
    /// </summary>
    public required PhotoScore Photo { get; set; }

    [ObservableProperty]
    private AuditPhotoOrigin _origin = AuditPhotoOrigin.MissingOnDisk;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isKeeper;

    [ObservableProperty]
    private bool _isDuplicate;

    [ObservableProperty]
    private bool _isSimilar;

    /// <summary>
    /// A plain property: setting it raises no change notification.
    /// </summary>
    public bool IsMissingFile { get; set; }

    /// <summary>
    /// The album copy this item is compared with, if the audit found one.
    /// </summary>
    public AuditClusterItem? MatchingAlbumItem { get; set; }

    public string ComparisonResult { get; set; } = string.Empty;

    private string? _filePath;
    private string? _fileName;

    /// <summary>
    /// The photo's own path and name unless the audit sets them, e.g. after moving the file.
    /// </summary>
    public string FilePath { get => _filePath ?? Photo.FilePath; set => _filePath = value; }
    public string FileName { get => _fileName ?? Photo.FileName; set => _fileName = value; }
    public string FolderPath => Photo.FolderPath ?? string.Empty;
    
    /// <summary>
    /// Falls back from the photo's taken date to its modification time converted to local time, and
    /// then to DateTime.MinValue, which FormattedDate shows as "No Date".
    /// </summary>
    public DateTime DateTaken
    {
        get
        {
            if (Photo.DateTaken != default)
            {
                return Photo.DateTaken;
            }
            if (Photo.LastModifiedUtc != default)
            {
                return Photo.LastModifiedUtc.ToLocalTime();
            }
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// The month abbreviation follows the current culture.
    /// </summary>
    public string FormattedDate => DateTaken != DateTime.MinValue && DateTaken != default
        ? DateTaken.ToString("MMM d, yyyy · HH:mm:ss")
        : "No Date";
    
    public string FormattedSize
    {
        get
        {
            double mb = Photo.FileSizeBytes / (1024.0 * 1024.0);
            // Uses the same 1 MB cut-off as the group's recoverable size, so files under 1 MB are
            // shown in whole KB.
            return mb >= 1.0 ? $"{mb:F1} MB" : $"{(Photo.FileSizeBytes / 1024.0):F0} KB";
        }
    }

    /// <summary>
    /// This is empty when either dimension is zero or negative.
    /// </summary>
    public string FormattedDimensions => Photo.Width > 0 && Photo.Height > 0
        ? $"{Photo.Width} × {Photo.Height}"
        : string.Empty;

    public double PhotoValueScore => Photo.PhotoValueScore;
    /// <summary>
    /// Any one of the three face signals selects the value-score text; ExtractedFaces is
    /// null-checked before its count is read.
    /// </summary>
    public string FormattedScore => (Photo.HasFaces || Photo.FaceCount > 0 || (Photo.ExtractedFaces != null && Photo.ExtractedFaces.Count > 0))
        ? $"Value: {Photo.PhotoValueScore:F0} (Score: {Photo.OverallScore:F0})"
        : $"Score: {Photo.OverallScore:F0} · Sharp: {Photo.SharpnessScore:F0}";

    public string PortraitEngagementSummary => Photo.PortraitAttributesSummary;

    public bool HasPortraitSummary => !string.IsNullOrWhiteSpace(PortraitEngagementSummary);

    /// <summary>
    /// The default arm covers any origin value other than the three listed.
    /// </summary>
    public string OriginBadge => Origin switch
    {
        AuditPhotoOrigin.InAlbums => "IN ALBUMS",
        AuditPhotoOrigin.MissingOnDisk => "MISSING IN ALBUMS",
        AuditPhotoOrigin.Both => "EXISTS IN BOTH (ALBUM & DISK)",
        _ => "UNKNOWN"
    };

    public string OriginBackgroundHex => Origin switch
    {
        AuditPhotoOrigin.InAlbums => "#2E7D32", // Green
        AuditPhotoOrigin.MissingOnDisk => "#E65100", // Deep Orange
        AuditPhotoOrigin.Both => "#00838F", // Cyan
        _ => "#424242" // Gray
    };

    public string RoleBadge
    {
        get
        {
            // Keeper outranks duplicate, which outranks similar, so an item flagged as both keeper
            // and duplicate shows as keeper; RoleBackgroundHex follows the same order.
            if (IsKeeper) return "👑 KEEPER (BEST)";
            if (IsDuplicate) return "🗑\uFE0F DUP (LOWER SCORE)";
            if (IsSimilar) return "📸 SIMILAR";
            return "PHOTO";
        }
    }

    public string RoleBackgroundHex
    {
        get
        {
            if (IsKeeper) return "#F59E0B"; // Amber
            if (IsDuplicate) return "#EF4444"; // Red
            if (IsSimilar) return "#3B82F6"; // Blue
            return "#6B7280"; // Gray
        }
    }
}
