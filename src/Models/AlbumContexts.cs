using System.Collections.Generic;

namespace PhotoOrganizerAI.Models;

// State carried by ref through the view model's recursive helpers (MainViewModel.Helpers).

public struct AlbumCountContext
{
    public int count;
}

public struct AlbumTreeCountContext
{
    public int count;
}

public struct SelectedCollectionContext
{
    public HashSet<string> selectedPaths;
    public List<PhotoScore> selectedPhotos;
}

public struct DeleteEmptyFoldersContext
{
    public List<string> deletedList;
}

public struct LocateDuplicatesContext
{
    public Dictionary<ulong, List<PhotoScore>> buckets;
    public Dictionary<ulong, HashSet<string>> bucketTrack;
}

public struct BucketSearchStateContext
{
    public HashSet<ulong> albumHashes;
    public Dictionary<ulong, List<ulong>> albumBuckets;
}
