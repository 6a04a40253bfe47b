namespace PhotoOrganizerAI.Models;

/// <summary>
/// Where a photo found by a folder audit already stands.
/// </summary>
public enum AuditPhotoOrigin
{
    MissingOnDisk,
    InAlbums,
    Both,
    // The view model's names for a photo already in the albums; the badges, counts and columns know only InAlbums.
    ExistingInAlbum = InAlbums,
    InLibrary = InAlbums,
    InAlbumOnly = InAlbums,
}
