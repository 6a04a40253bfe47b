namespace PhotoOrganizerAI.Models;

/// <summary>
/// A photo's culling verdict, stored as INTEGER in PhotoCache.Status (a reset writes 0, Keep).
/// </summary>
public enum PhotoStatus
{
    Keep,
    Review,
    Blurry,
    PoorFocus,
    ClosedEyes,
    Duplicate,
    Similar,
    Pending,
    WeakAi,
    TooSmall,
    Screenshot,
    Reject,
}
