namespace PhotoOrganizerAI.Models;

/// <summary>
/// Scene flags found by the scene classifier, stored as INTEGER in PhotoCache.SceneType (0 when unclassified).
/// </summary>
[Flags]
public enum SceneType
{
    None = 0,
    Document = 1,
    Mountain = 2,
    Water = 4,
    Rain = 8,
    Landscape = 16,
    /// <summary>Not classified: the same value as None.</summary>
    Unknown = None,
    /// <summary>As a filter, every scene: each photo's SceneType has this flag.</summary>
    All = None,
}
