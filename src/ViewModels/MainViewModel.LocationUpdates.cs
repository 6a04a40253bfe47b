/*
 * Resolves a photo's coordinates to a place name, then spreads that name to nearby photos that
 * have no real name, to the albums holding them and, best effort, to the files' EXIF data. It also
 * applies face identity results, keeps a debounced count of selected identities and reports face
 * clustering progress. ResolveLocationAsync runs the lookup inside a progress token, updates
 * albums through the recursive UpdateAlbumLocation and starts the EXIF writes without awaiting
 * them. The profile id captured at the start is checked before each write, so switching profiles
 * stops the remaining writes. UI-bound changes are posted through _dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Writes one file at a time. A failure is logged at debug level and skipped, so one read-only
    /// file does not stop the rest.
    /// </summary>
    private async Task WriteLocationMetadataAsync(List<PhotoScore> photosToWrite, string? loc, int activeProfileAtStart)
    {
        foreach (var p in photosToWrite)
        {
            try
            {
                if (CurrentProfileId != activeProfileAtStart) break;
                await _exifWriterService.WriteLocationMetadataAsync(p.FilePath, p.Latitude, p.Longitude, loc);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to write location metadata back to {File}", p.FilePath);
            }
        }
    }

    private void UpdateAlbumLocations(List<PhotoScore> nearbyPhotos, string? loc)
    {
        // Case-insensitive, so paths differing only in letter case still match.
        var nearbyPathSet = new HashSet<string>(nearbyPhotos.Select(p => p.FilePath), StringComparer.OrdinalIgnoreCase);

        // Include albums from both source and displayed collections to catch updated/generated albums
        var albumsToUpdate = new List<EventAlbum>(EventAlbums);
        if (DisplayedEventAlbums != null)
        {
            foreach (var a in DisplayedEventAlbums)
            {
                // Skips albums already taken from EventAlbums, so one present in both collections
                // is updated only once.
                if (!albumsToUpdate.Contains(a)) albumsToUpdate.Add(a);
            }
        }

        foreach (var album in albumsToUpdate)
        {
            UpdateAlbumLocation(album, nearbyPathSet, loc);
        }
    }

    private void UpdateAlbumLocation(EventAlbum album, HashSet<string> nearbyPathSet, string? loc)
    {
        // Only a placeholder or empty name is replaced, so an album keeps a real name it already
        // has. Geo properties are still recalculated for every matching album.
        if (album.Photos != null && album.Photos.Any(p => nearbyPathSet.Contains(p.FilePath)))
        {
            if (string.IsNullOrWhiteSpace(album.DominantLocationName) || album.DominantLocationName == "Unknown" || album.DominantLocationName == "Scenic Spot")
            {
                album.DominantLocationName = loc;
            }
            album.RecalculateGeoProperties();
        }
        
        // Recurses into sub-albums whether or not the parent matched, since a sub-album can hold
        // matching photos.
        if (album.SubAlbums != null)
        {
            foreach (var sub in album.SubAlbums)
            {
                UpdateAlbumLocation(sub, nearbyPathSet, loc);
            }
        }
    }

    private async Task ResolveLocationAsync(PhotoScore target)
    {
        var activeProfileAtStart = CurrentProfileId;

        async Task ResolveAndSpreadLocationAsync(PhotoScore p)
        {
            // A photo without coordinates is looked up as NaN, which resolves to no name.
            var result = await _locationService.GetLocationNameAsync(p.Latitude ?? double.NaN, p.Longitude ?? double.NaN);
            // A null or empty result leaves every photo and album unchanged.
            if (!string.IsNullOrEmpty(result))
            {
                p.LocationName = result;

                // Identify similar photos
                var nearbyPhotos = _allPhotosList.Where(p => 
                    p.Latitude.HasValue && p.Longitude.HasValue && 
                    (string.IsNullOrEmpty(p.LocationName) || p.LocationName == "Unknown" || p.LocationName == "Unresolved" || p.LocationName == "Scenic Spot" || p.LocationName == "Office" || p.LocationName == "Event Hall" || p.LocationName == "Seaside") && 
                    Math.Abs(p.Latitude.Value - target.Latitude!.Value) < 0.005 && 
                    Math.Abs(p.Longitude.Value - target.Longitude!.Value) < 0.005).ToList();

                // The window is 0.005 degrees on each axis around the target. A photo at latitude
                // 48.8530 against a target at 48.8566 (difference 0.0036) qualifies, but one at
                // 48.8620 (difference 0.0054) does not.
                if (nearbyPhotos.Count > 0)
                {
                    foreach (var np in nearbyPhotos)
                    {
                        // Names of nearby photos are set on the dispatcher thread, while p's name
                        // was set directly above.
                        _dispatcher?.TryEnqueue(() => np.LocationName = result);
                    }
                    UpdateAlbumLocations(nearbyPhotos, result);
                    _dispatcher?.TryEnqueue(() => ApplyFilter(-1));

                    // BEST-EFFORT: Write location back to the source file's EXIF.
                    // NEVER block the operation if the file is read-only.
                    var photosToWrite = new List<PhotoScore> { p };
                    photosToWrite.AddRange(nearbyPhotos);
                    // Not awaited. Per-file exceptions are caught inside
                    // WriteLocationMetadataAsync, so the discarded task does not fault on them.
                    _ = WriteLocationMetadataAsync(photosToWrite, result, activeProfileAtStart);
                }
            }
        }

        var progressToken = BeginProgress("Resolving Location", "Resolving location");
        try
        {
            await ResolveAndSpreadLocationAsync(target);
        }
        finally
        {
            // Runs even if the lookup throws, so the progress indicator is always closed.
            EndProgress(progressToken);
        }
    }

    private void RecalculateUpdatedAlbumGeoProperties(List<PhotoScore> updates)
    {
        void recalculate(IEnumerable<EventAlbum> albums)
        {
            foreach (var album in albums)
            {
                // updates.Contains is a linear scan, so the cost grows with album photos times
                // updates. An album present in both collections is recalculated twice.
                if (album.Photos.Any(p => updates.Contains(p)))
                {
                    album.RecalculateGeoProperties();
                }
                if (album.SubAlbums.Count > 0)
                {
                    recalculate(album.SubAlbums);
                }
            }
        }

        recalculate(EventAlbums);
        recalculate(DisplayedEventAlbums);
    }

    private void AddSuggestedFaces(List<DetectedFace> similarFaces)
    {
        // Deduplicates only against existing suggestions. The set is not extended inside the loop.
        var existingIds = new HashSet<int>(SuggestedFaces.Select(f => f.Id));
        foreach (var face in similarFaces)
        {
            if (!existingIds.Contains(face.Id))
            {
                SuggestedFaces.Add(face);
            }
        }
        // Raised by name because HasSuggestedFaces is not set directly here.
        OnPropertyChanged("HasSuggestedFaces");
    }

    private void ApplyFaceIdentities(List<FaceIdentity> identities, int totalFaces, int identifiedFaces)
    {
        TotalFacesCount = totalFaces;
        IdentifiedFacesCount = identifiedFaces;

        // Stored before UpdateGlobalStats and ApplyFacesFilterAndSort so both work on the new
        // list.
        _allFaceIdentities = identities;

        // Detect duplicate named groups
        HasDuplicateNamedIdentities = identities
                                        .Where(f => !string.IsNullOrWhiteSpace(f.Name) && !f.Name.Equals("Unknown Person", StringComparison.OrdinalIgnoreCase))
                                        .GroupBy(f => f.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                                        .Any(g => g.Count() > 1);

        UpdateGlobalStats();
        ApplyFacesFilterAndSort();
        StatusText = $"Identities: {identities.Count}, Total Faces: {totalFaces}, Identified: {identifiedFaces}";
    }

    [ObservableProperty]
    private int _selectedFaceIdentitiesCount = 0;

    private int _updateFaceSelectionToken = 0;

    public void UpdateFaceIdentityGlobalSelectionState()
    {
        // Debounce: each call bumps the token, and after the delay only the latest call posts a
        // count. Three calls within ProgressThrottleMs produce one update.
        var token = Interlocked.Increment(ref _updateFaceSelectionToken);
        _ = Task.Run(async () =>
        {
            await Task.Delay(ProgressThrottleMs);
            if (token == _updateFaceSelectionToken)
            {
                _dispatcher?.TryEnqueue(() =>
                {
                    SelectedFaceIdentitiesCount = FaceIdentities.Count(f => f.IsSelected);
                });
            }
        });
    }

    private async Task ClusterFacesWithProgressAsync(FaceRecognitionService faceRecognition)
    {
        await faceRecognition.ClusterFacesAsync(FaceMatchThreshold, count =>
        {
            // The callback can run off the UI thread, so the report is marshalled through the
            // dispatcher.
            _dispatcher?.TryEnqueue(() => ReportClusteringProgress(count));
        });
    }

    private void ReportClusteringProgress(int count)
    {
        StatusText = $"Clustered {count} faces...";
        // Progress is held at 50 while the count changes.
        UpdateProgress(50d, $"Clustered {count} faces...", "");
    }
}
