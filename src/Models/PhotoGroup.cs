/*
 * Holds a list of photo scores under a fresh GUID string, flagged as a duplicate group or a
 * similar group.
 */
using System.Collections.Generic;
using System.Linq;

namespace PhotoOrganizerAI.Models;



public class PhotoGroup
{
    public string GroupId { get; set; } = System.Guid.NewGuid().ToString();
    public List<PhotoScore> Photos { get; set; } = new();
    /// <summary>
    /// Null when Photos is empty, otherwise the photo with the highest PhotoValueScore.
    /// </summary>
    public PhotoScore? BestPhoto => Photos.Count > 0 ? Photos.MaxBy(p => p.PhotoValueScore) : null;
    public bool IsDuplicateGroup { get; set; }
    public bool IsSimilarGroup { get; set; }
}
