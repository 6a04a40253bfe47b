// FaceCluster is the older name of FaceIdentity, still used by MainViewModel.FaceClusters.
global using FaceCluster = PhotoOrganizerAI.Services.FaceIdentity;

using System.Collections.Generic;
using System.Linq;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Services;

public partial class FaceIdentity
{
    /// <summary>
    /// Set when a note was saved for the identity and still waits for the next clustering.
    /// </summary>
    public bool IsNotesPending { get; set; }

    public IEnumerable<string> SamplePhotos => AssociatedFaces.Select(f => f.PhotoPath);

    public List<PhotoScore> AllPhotos { get; set; } = new();
}
