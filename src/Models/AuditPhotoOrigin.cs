namespace PhotoOrganizerAI.Models;

/// <summary>
/// Where a photo found by a folder audit already stands.
/// </summary>
public enum AuditPhotoOrigin
{
    MissingOnDisk,
    InAlbums,
    Both,
    // The folder analysis' name for a photo already in the albums; the badges, counts and columns know only InAlbums.
    InLibrary = InAlbums,
}
