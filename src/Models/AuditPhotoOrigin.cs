namespace PhotoOrganizerAI.Models;

/// <summary>
/// Where a photo found by a folder audit already stands.
/// </summary>
public enum AuditPhotoOrigin
{
    MissingOnDisk,
    InAlbums,
    Both,
    ExistingInAlbum,
    InLibrary,
    InAlbumOnly,
}
