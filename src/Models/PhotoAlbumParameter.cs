/*
 * Bundles one optional scored photo with one optional event album; either may be null.
 */
namespace PhotoOrganizerAI.Models
{
    public class PhotoAlbumParameter
    {
        public PhotoScore? Photo { get; set; }
        public EventAlbum? Album { get; set; }
    }
}
