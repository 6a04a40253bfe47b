/*
 * Defines observable models for faces found in photos and for the identities they are grouped
 * into. DetectedFace holds per-face data: bounding box, embedding and crop bytes, image size,
 * quality and pose values. FaceIdentity keeps its faces in AssociatedFaces and derives a
 * representative age group and sort weight from them. The [ObservableProperty] fields generate
 * properties that raise change notifications; plain properties and computed ones raise none.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using OpenCvSharp;

namespace PhotoOrganizerAI.Services;

public partial class DetectedFace : ObservableObject
{
    public int Id { get; set; }
    public int? IdentityId { get; set; }

    /// <summary>
    /// New faces start selected for merge, while identities default to not selected.
    /// </summary>
    [ObservableProperty]
    private bool _isSelectedForMerge = true;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private string _emotionLabel = "Neutral";

    [ObservableProperty]
    private string _ageGroup = "Neutral";

    [ObservableProperty]
    private bool _isOutlier;

    [ObservableProperty]
    private string _outlierReason = string.Empty;

    public string FileName => System.IO.Path.GetFileName(PhotoPath);
    /// <summary>
    /// QualityScore is formatted as a fraction of one: 0.874 becomes 87.4 and rounds to "87%".
    /// </summary>
    public string QualityPercent => $"{(QualityScore * 100):F0}%";
    public Rect BoundingBox { get; set; }
    public byte[] Embedding { get; set; } = Array.Empty<byte>();
    public string PhotoPath { get; set; } = "";
    public byte[] FaceCropBytes { get; set; } = Array.Empty<byte>();
    public int ImageWidth { get; set; }
    public int ImageHeight { get; set; }
    public double QualityScore { get; set; }
    public double RollAngle { get; set; }
    public double YawRatio { get; set; } = 0.5;
    public double PitchRatio { get; set; } = 0.5;
    public string PostureCategory { get; set; } = "Frontal_Level";
    public double AngleScore { get; set; } = 100.0;
}

public partial class FaceIdentity : ObservableObject
{
    public int Id { get; set; }

    [ObservableProperty]
    private string _name = "Unknown Person";

    [ObservableProperty]
    private string _emailAddress = "";

    [ObservableProperty]
    private string _phoneNumber = "";

    [ObservableProperty]
    private bool _isSelectedForMerge;

    /// <summary>
    /// CheckboxVisible has no backing field, so these attributes raise its notification whenever
    /// the selection or hover flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CheckboxVisible))]
    private bool _isSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CheckboxVisible))]
    private bool _isHovered;

    public bool CheckboxVisible => IsSelected || IsHovered;

    [ObservableProperty]
    private byte[] _bestFaceCrop = Array.Empty<byte>();

    public bool IsUserVerified { get; set; }
    public byte[] RepresentativeEmbedding { get; set; } = Array.Empty<byte>();
    public string SourcePhotoPath { get; set; } = "";
    public List<DetectedFace> AssociatedFaces { get; set; } = new();

    public List<byte[]> KnownEmbeddings { get; set; } = new();

    /// <summary>
    /// Picks the most frequent AgeGroup, recomputed on each read. For faces Child, Senior, Child
    /// the result is "Child". A tie goes to the group seen first, because GroupBy keeps first-seen
    /// order and OrderByDescending is stable. A null or empty list gives "Neutral".
    /// </summary>
    public string RepresentativeAge => AssociatedFaces != null && AssociatedFaces.Any() 
        ? AssociatedFaces.GroupBy(f => f.AgeGroup).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "Neutral" 
        : "Neutral";

    /// <summary>
    /// Labels not listed get the same weight as Neutral (4), which sorts them between Young Adult
    /// and Senior.
    /// </summary>
    public int AgeSortWeight => RepresentativeAge switch
    {
        "Child" => 1,
        "Teenager" => 2,
        "Young Adult" => 3,
        "Neutral" => 4,
        "Senior" => 5,
        _ => 4
    };
}
