/*
 * Tests face clustering, identity management, the people grid and contact linking. Face rows and
 * made-up 128-float embeddings are written straight through CacheService; then MainViewModel
 * commands and FaceRecognitionService calls are driven, and the database and the view model's
 * lists and counters are checked. Most tests start their own host and library folder through
 * OpenAsync, seed rows with AddFaceAsync and AddIdentityAsync, and must call LoadFacesTabAsync
 * before reading FaceIdentities. Each embedding is 1 on one axis, optionally tilted toward a
 * partner axis, so the axis and wobble chosen fix the angle between any two faces. The last test
 * checks that detection entry points give empty or null results when the model file is not found.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using OpenCvSharp;
using PhotoOrganizerAI.CloudStandIn;
using PhotoOrganizerAI.Helpers;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.ViewModels;
using Xunit;

namespace PhotoOrganizerAI.Tests;

/// <summary>
/// Faces and people on face rows and embeddings written through CacheService; the
/// detection models are absent here.
/// </summary>
public class FaceTests
{
    /// <summary>
    /// Holds what one test needs from a single host: the view model, and the cache and face service
    /// from the same container, so rows written through Cache are the ones the view model reads,
    /// plus the folder the photos go in.
    /// </summary>
    private sealed record Library(MainViewModel Vm, CacheService Cache, FaceRecognitionService Faces, string Folder);

    /// <summary>
    /// Initializes the view model before FolderPath is set, then waits on
    /// InitialCacheLoadTaskForTests. Rows the test writes afterwards are then not raced by the load
    /// that follows the folder change.
    /// </summary>
    private static async Task<Library> OpenAsync()
    {
        var services = AppHost.Start();
        var vm = services.ViewModel();
        var cache = services.GetRequiredService<CacheService>();
        await vm.InitializeGlobalAsync();
        var folder = AppHost.NewFolder();
        vm.FolderPath = folder; // the library folder the faces belong to, as the user picks it
        await vm.InitialCacheLoadTaskForTests;
        return new Library(vm, cache, services.GetRequiredService<FaceRecognitionService>(), folder);
    }

    /// <summary>
    /// A 32x32 mid-grey three-channel image encoded as JPEG, shared as the face crop and the
    /// contact photo; it is an empty array if encoding fails. Later tests compare stored crops and
    /// photos with it byte for byte.
    /// </summary>
    private static readonly byte[] Crop = Cv2.ImEncode(".jpg", new Mat(32, 32, MatType.CV_8UC3, Scalar.All(128)), out var b) ? b : [];

    /// <summary>A 128-float embedding pointing along one axis, tilted slightly by wobble.</summary>
    private static byte[] Embedding(int axis, float wobble = 0f)
    {
        // Example: axis 0 with wobble 0.7 gives v[0]=1 and v[64]=0.7, which is atan(0.7), about 35
        // degrees off axis 0. Faces on different axes with no wobble are 90 degrees apart.
        var v = new float[128];
        v[axis] = 1f;
        v[(axis + 64) % 128] = wobble;
        // Reinterprets the floats as raw bytes, 128 x 4 = 512 of them, the form
        // DetectedFace.Embedding and the identity embeddings take here.
        return MemoryMarshal.AsBytes(v.AsSpan()).ToArray();
    }

    /// <summary>Writes a small photo file and an unassigned face row for it; returns the face id.</summary>
    private static async Task<int> AddFaceAsync(Library lib, string name, int axis, float wobble = 0f, double quality = 0.5)
    {
        var path = Path.Combine(lib.Folder, name + ".jpg");
        // The image is written only when absent, so several faces can share one photo. It also
        // keeps the pixels of a photo already written by ScanPhotosAsync.
        if (!File.Exists(path)) AppHost.WriteImage(lib.Folder, name + ".jpg", axis, 48);
        // Every face gets the same 32x32 box and grey crop; only the photo, embedding and quality
        // differ. The default quality of 0.5 counts as high quality for
        // GetUnassignedHighQualityFacesAsync in the tests below.
        return await lib.Cache.SaveDetectedFaceAsync(new DetectedFace
        {
            PhotoPath = path,
            BoundingBox = new Rect(4, 4, 32, 32),
            Embedding = Embedding(axis, wobble),
            FaceCropBytes = Crop,
            QualityScore = quality
        });
    }

    /// <summary>Creates an identity on the axis and assigns the given faces to it.</summary>
    private static async Task<int> AddIdentityAsync(Library lib, string name, int axis, params int[] faceIds)
    {
        // The identity's own embedding lies exactly on the axis, whatever wobble its faces have.
        // faceIds may be empty, which leaves an identity with no faces.
        var id = await lib.Cache.CreateIdentityAsync(name, Embedding(axis), Crop);
        await lib.Cache.AssignFacesToIdentityAsync(faceIds.ToList(), id);
        return id;
    }

    private static async Task LoadFacesTabAsync(MainViewModel vm)
    {
        // Opening the Faces tab (index 3) reloads the identities.
        vm.SelectedTabIndex = 0;
        // Clearing first makes the wait below see the freshly loaded list rather than the old one.
        // Going through tab 0 makes selecting tab 3 a real change even when it was already
        // selected.
        vm.FaceIdentities.Clear();
        vm.SelectedTabIndex = 3;
        // Returns only once at least one identity is listed, so a test that has none shown would
        // hang here until the helper gives up.
        await AppHost.Until(() => vm.FaceIdentities.Count > 0);
    }

    /// <summary>Ids of the identities, without the reserved "Unknown Person" row 0 every database has.</summary>
    private static IEnumerable<int> Ids(IEnumerable<FaceIdentity> identities) => identities.Where(i => i.Id > 0).Select(i => i.Id);

    /// <summary>
    /// Single throws unless the identity is listed exactly once, so this also asserts that it is
    /// visible under the current filter.
    /// </summary>
    private static FaceIdentity Shown(MainViewModel vm, int id) => vm.FaceIdentities.Single(f => f.Id == id);

    /// <summary>Writes the photos and scans them into the library and its grid, before faces are added to them.</summary>
    private static async Task ScanPhotosAsync(Library lib, params string[] names)
    {
        // Each photo is drawn with its own value, 20 plus its index, which keeps them clear of the
        // small axes the face helpers use.
        for (int i = 0; i < names.Length; i++) AppHost.WriteImage(lib.Folder, names[i] + ".jpg", 20 + i, 48);
        // Scanning adds the photos to the library and the grid. Later tests rely on this for
        // TotalPhotos, DisplayedPhotos and FilteredCount.
        await lib.Vm.ScanCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task BackgroundClusteringGroupsNearEmbeddingsAndSeparatesFarOnes()
    {
        var lib = await OpenAsync();
        // Group a sits on axis 0 at about 0, 5.7 and 11.3 degrees (atan 0, 0.1, 0.2).
        await AddFaceAsync(lib, "a1", 0, 0.00f); await AddFaceAsync(lib, "a2", 0, 0.10f); await AddFaceAsync(lib, "a3", 0, 0.20f);
        // Group b sits on axis 1 at about 2.9 and 8.5 degrees. Axes 0, 1 and 2 are orthogonal, so
        // the groups are 90 degrees apart.
        await AddFaceAsync(lib, "b1", 1, 0.05f); await AddFaceAsync(lib, "b2", 1, 0.15f);
        // A lone face on axis 2 must end up as an identity of its own.
        await AddFaceAsync(lib, "c1", 2);
        // TrySetResult tolerates the event firing more than once.
        var clustered = new TaskCompletionSource();
        lib.Faces.FacesClustered += (_, _) => clustered.TrySetResult();
        var statuses = new List<string>();
        // The status event is raised from the background loop's thread, so the list is locked
        // while it is written.
        lib.Faces.BackgroundStatusChanged += (_, s) => { lock (statuses) statuses.Add(s); };
        using var stop = new CancellationTokenSource();

        // The scan's last stage wakes the background loop, which clusters at once.
        var loop = Task.Run(() => lib.Faces.StartBackgroundProcessingLoopAsync(stop.Token));
        lib.Faces.TriggerBackgroundClustering();
        // Fails with a timeout if clustering does not finish within ten seconds.
        await clustered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        stop.Cancel();
        // Awaiting the loop after cancelling makes sure it has stopped before the database is
        // read.
        await loop;

        // Groups are sorted by size, 3, 2 and 1 faces, so each can be matched to its expected
        // photos whatever order the identity ids come in.
        var groups = (await lib.Cache.GetAllIdentitiesAsync()).Where(i => i.Id > 0)
            .Select(i => i.AssociatedFaces.Select(f => Path.GetFileNameWithoutExtension(f.PhotoPath)).Order().ToArray())
            .OrderByDescending(g => g.Length).ToList();
        Assert.Equal(3, groups.Count);
        Assert.Equal(["a1", "a2", "a3"], groups[0]);
        Assert.Equal(["b1", "b2"], groups[1]);
        Assert.Equal(["c1"], groups[2]);
        // Every face was put into an identity, so none remain unassigned.
        Assert.Empty(await lib.Cache.GetUnassignedHighQualityFacesAsync());
        // The people counted are the three, not the reserved "Unknown Person" row 0.
        Assert.Contains("(Identities: 0, Faces: 0/6)", statuses[0]);
        Assert.Equal(3, lib.Faces.LastMonitoredPeopleCount);
    }

    [Fact]
    public async Task AutoMergeJoinsNearIdentitiesButNeverTwoDifferentlyNamedPeople()
    {
        var lib = await OpenAsync();
        // Kim and Lee are 70 degrees apart; the unnamed identity lies 35 degrees from each.
        int kim = await AddIdentityAsync(lib, "Kim", 0, await AddFaceAsync(lib, "kim", 0));
        // Wobble 2.747 is tan 70 degrees, putting the second named identity 70 degrees from the
        // first (cosine about 0.34).
        int lee = await lib.Cache.CreateIdentityAsync("Lee", Embedding(0, 2.747f), Crop);
        await lib.Cache.AssignFacesToIdentityAsync([await AddFaceAsync(lib, "lee", 0, 2.747f)], lee);
        // Wobble 0.700 is tan 35 degrees; the unnamed identity has a blank name and lies 35
        // degrees from both named ones (cosine about 0.82).
        int unknown = await lib.Cache.CreateIdentityAsync("", Embedding(0, 0.700f), Crop);
        await lib.Cache.AssignFacesToIdentityAsync([await AddFaceAsync(lib, "unk", 0, 0.700f)], unknown);

        await lib.Faces.AutoMergeIdentitiesAsync();

        var byName = (await lib.Cache.GetAllIdentitiesAsync()).Where(i => i.Id > 0).ToDictionary(i => i.Name, i => i.AssociatedFaces.Count);
        // Dictionary equality also proves that only two identities remain. The unnamed one was
        // merged into the first named one, and the two names stayed apart.
        Assert.Equal(new Dictionary<string, int> { ["Kim"] = 2, ["Lee"] = 1 }, byName);
    }

    [Fact]
    public async Task IdentitiesListSortsSearchesAndCounts()
    {
        var lib = await OpenAsync();
        int alice = await AddIdentityAsync(lib, "Alice", 0, await AddFaceAsync(lib, "al1", 0));
        // Unnamed identities are given blank names and differ only in face count: three, two and
        // one.
        int three = await AddIdentityAsync(lib, "", 1, await AddFaceAsync(lib, "t1", 1), await AddFaceAsync(lib, "t2", 1), await AddFaceAsync(lib, "t3", 1));
        int two = await AddIdentityAsync(lib, "", 2, await AddFaceAsync(lib, "w1", 2), await AddFaceAsync(lib, "w2", 2));
        int single = await AddIdentityAsync(lib, "", 3, await AddFaceAsync(lib, "s1", 3));
        // This face belongs to no identity, so it counts toward TotalFacesCount but not
        // IdentifiedFacesCount.
        await AddFaceAsync(lib, "u1", 4); // not yet in any identity
        var vm = lib.Vm;

        await LoadFacesTabAsync(vm);

        // Named first, then by face count; the single unnamed face is hidden by default.
        Assert.Equal([alice, three, two], vm.FaceIdentities.Select(f => f.Id));
        // The named identity with one face counts as recurring along with the two multi-face ones,
        // while the single counts is one: only the one-face unnamed identity.
        Assert.Equal(3, vm.RecurringIdentitiesCount);
        // The reserved "Unknown Person" row 0 is no person: neither listed nor counted.
        Assert.Equal((4, 1), (vm.TotalPeople, vm.SinglePhotoIdentitiesCount));
        // 1+3+2+1 assigned faces plus the unassigned one give 8 faces, 7 of them identified.
        Assert.Equal((8, 7), (vm.TotalFacesCount, vm.IdentifiedFacesCount));

        // Setting the sort option re-sorts the list at once, with no reload.
        vm.SelectedFacesSortOption = "Face Count (Ascending)";
        Assert.Equal([alice, two, three], vm.FaceIdentities.Select(f => f.Id));

        // Name search ignores case: "ALI" finds the one named identity.
        vm.FacesSearchQuery = "ALI";
        Assert.Equal([alice], vm.FaceIdentities.Select(f => f.Id));
        vm.FacesSearchQuery = "count:>=2";
        // The ascending sort chosen above still applies to search results.
        Assert.Equal([two, three], vm.FaceIdentities.Select(f => f.Id));
        vm.FacesSearchQuery = "is:single";
        // is:single shows the one-face unnamed identity even though such identities are hidden by
        // default.
        Assert.Equal([single], vm.FaceIdentities.Select(f => f.Id));
        vm.FacesSearchQuery = "count:<2";
        // count:<2 matches the one-face named identity as well as the unnamed one.
        Assert.Equal([alice, single], vm.FaceIdentities.Select(f => f.Id));
        vm.FacesSearchQuery = "";
        vm.ShowSinglePhotoFaces = true;
        // With the query cleared and single-photo faces shown, all four identities are listed.
        Assert.Equal(4, vm.FaceIdentities.Count);
    }

    [Fact]
    public async Task OpeningAnIdentityListsItsFacesAndSuggestions()
    {
        var lib = await OpenAsync();
        // Quality 0.9 against 0.3 decides the default order of the identity's faces: highest
        // first.
        int best = await AddFaceAsync(lib, "p1", 0, 0f, quality: 0.9);
        int worse = await AddFaceAsync(lib, "p2", 0, 0.1f, quality: 0.3);
        int id = await AddIdentityAsync(lib, "Pat", 0, best, worse);
        // Wobble 0.3 is about 16.7 degrees off axis 0, close enough to be suggested. The face on
        // axis 5 is 90 degrees away and is not.
        int near = await AddFaceAsync(lib, "near", 0, 0.3f);
        await AddFaceAsync(lib, "far", 5);
        var vm = lib.Vm;
        await LoadFacesTabAsync(vm);

        await vm.SelectFaceIdentityCommand.ExecuteAsync(Shown(vm, id));

        Assert.Equal(id, vm.SelectedFaceIdentity?.Id);
        Assert.Equal([best, worse], vm.SelectedIdentityFaces.Select(f => f.Id));
        Assert.Equal([near], vm.SuggestedFaces.Select(f => f.Id));
        Assert.True(vm.HasSuggestedFaces);

        vm.SelectedDetailSortOption = "Quality (Lowest first)";
        Assert.Equal([worse, best], vm.SelectedIdentityFaces.Select(f => f.Id));
        // Re-sorting the detail faces leaves no operation marked active.
        Assert.False(vm.IsOperationActive);

        // A dismissed suggestion stays dismissed when the identity is opened again.
        await vm.RemoveSuggestedFaceCommand.ExecuteAsync(vm.SuggestedFaces.Single());
        await vm.SelectFaceIdentityCommand.ExecuteAsync(Shown(vm, id));
        Assert.Empty(vm.SuggestedFaces);

        // Scrolling past the 1,500 preloaded faces loads the next ones, with id and crop, in the chosen sort;
        // a re-sort keeps them.
        var many = new List<int>();
        for (int i = 0; i < 1501; i++)
            many.Add(await lib.Cache.SaveDetectedFaceAsync(new DetectedFace { PhotoPath = Path.Combine(lib.Folder, "p1.jpg"), BoundingBox = new Rect(i, 4, 32, 32), FaceCropBytes = Crop, QualityScore = 0.1 + i / 2000.0 }));
        int crowd = await AddIdentityAsync(lib, "Crowd", 9, [.. many]);
        await LoadFacesTabAsync(vm);
        await vm.SelectFaceIdentityCommand.ExecuteAsync(Shown(vm, crowd));
        vm.SelectedDetailSortOption = "Quality (Lowest first)";
        // 1501 is one past the 1,500 preloaded faces, so this loads exactly one more. Under the
        // lowest-first sort the loaded set then starts with many[0].
        await vm.LoadMoreIdentityFacesCommand.ExecuteAsync(null);
        var next = vm.SelectedIdentityFaces[0];
        Assert.Equal(many[0], next.Id);
        Assert.Equal(Crop, next.FaceCropBytes);
        vm.SelectedDetailSortOption = "Quality (Highest first)";
        Assert.Equal(1501, vm.SelectedIdentityFaces.Count);
        // After switching to highest first, all 1501 faces are still there and the lowest-quality
        // one is last.
        Assert.Equal(many[0], vm.SelectedIdentityFaces[^1].Id);
    }

    [Fact]
    public async Task NamingAnIdentitySavesItAndSetsItsMainPicture()
    {
        var lib = await OpenAsync();
        int f1 = await AddFaceAsync(lib, "n1", 0), f2 = await AddFaceAsync(lib, "n2", 0, 0.2f);
        int id = await AddIdentityAsync(lib, "", 0, f1, f2);
        var vm = lib.Vm;
        await LoadFacesTabAsync(vm);
        await vm.SelectFaceIdentityCommand.ExecuteAsync(Shown(vm, id));

        var face2 = vm.SelectedIdentityFaces.Single(f => f.Id == f2);
        // The main picture becomes face2, so its embedding (axis 0, wobble 0.2) replaces the
        // identity's own pure-axis one.
        await vm.SetAsMainPictureCommand.ExecuteAsync(face2);
        vm.SelectedFaceIdentity!.Name = "Robin";
        vm.SelectedFaceIdentity.EmailAddress = "robin@example.test";
        await vm.SaveFaceIdentityCommand.ExecuteAsync(null);

        // Saving closes the open identity.
        Assert.Null(vm.SelectedFaceIdentity);
        var saved = (await lib.Cache.GetAllIdentitiesAsync()).Single(i => i.Id == id);
        Assert.Equal("Robin", saved.Name);
        Assert.Equal("robin@example.test", saved.EmailAddress);
        Assert.Equal(Embedding(0, 0.2f), saved.RepresentativeEmbedding);
    }

    [Fact]
    public async Task MergingIdentitiesMovesTheirFaces()
    {
        var lib = await OpenAsync();
        int target = await AddIdentityAsync(lib, "Kim", 0, await AddFaceAsync(lib, "k1", 0), await AddFaceAsync(lib, "k2", 0));
        int source = await AddIdentityAsync(lib, "", 7, await AddFaceAsync(lib, "x1", 7), await AddFaceAsync(lib, "x2", 7));
        var vm = lib.Vm;
        await LoadFacesTabAsync(vm);

        // The tuple is (source, target): the unnamed identity's faces move into the named one, and
        // the source identity is removed.
        await vm.ExecuteMergeIdentityCommand.ExecuteAsync(Tuple.Create(Shown(vm, source), Shown(vm, target)));

        Assert.Equal([target], Ids(await lib.Cache.GetAllIdentitiesAsync()));
        // Each face here has its own photo file, so the photo count equals the face count: 2 + 2.
        Assert.Equal(4, (await lib.Cache.GetPhotosForIdentityAsync(target)).Count);
        Assert.Equal([target], vm.FaceIdentities.Select(f => f.Id));
        Assert.Equal(4, vm.FaceIdentities[0].AssociatedFaces.Count);

        // Accepting the suggested faces of an open identity.
        int near = await AddFaceAsync(lib, "near", 0, 0.3f);
        await vm.SelectFaceIdentityCommand.ExecuteAsync(Shown(vm, target));
        Assert.Equal([near], vm.SuggestedFaces.Select(f => f.Id));
        // Accepting all suggestions assigns the near face to the open identity and empties the
        // suggestion list.
        await vm.MergeAllSuggestedFacesCommand.ExecuteAsync(null);
        Assert.Empty(vm.SuggestedFaces);
        Assert.Contains(vm.SelectedIdentityFaces, f => f.Id == near);
        Assert.Equal(5, (await lib.Cache.GetPhotosForIdentityAsync(target)).Count);
        vm.CloseFaceIdentityCommand.Execute(null);

        // Two identities with the same name become one.
        int twin = await AddIdentityAsync(lib, "kim", 3, await AddFaceAsync(lib, "t1", 3));
        // The new identity's name differs only in letter case, and it is still merged into the
        // existing target.
        await vm.MergeSameNameIdentitiesCommand.ExecuteAsync(null);
        Assert.Equal([target], Ids(vm.FaceIdentities));
        Assert.Equal(6, (await lib.Cache.GetPhotosForIdentityAsync(target)).Count);
    }

    [Fact]
    public async Task SelectedIdentitiesAreCountedMergedAndDeleted()
    {
        var lib = await OpenAsync();
        int kim = await AddIdentityAsync(lib, "Kim", 0, await AddFaceAsync(lib, "k1", 0));
        int other = await AddIdentityAsync(lib, "", 4, await AddFaceAsync(lib, "o1", 4), await AddFaceAsync(lib, "o2", 4));
        int third = await AddIdentityAsync(lib, "", 6, await AddFaceAsync(lib, "z1", 6), await AddFaceAsync(lib, "z2", 6));
        var vm = lib.Vm;
        await LoadFacesTabAsync(vm);

        vm.SelectAllFaceIdentitiesCommand.Execute(null);
        // The reserved row 0 is not selectable, so selecting all gives 3.
        await AppHost.Until(() => vm.SelectedFaceIdentitiesCount == 3);

        // Merging the selection into one of them.
        Shown(vm, third).IsSelected = false;
        // Only the first two identities stay selected, so the unnamed two-face identity is merged
        // into the named one: 1 + 2 faces.
        await vm.MergeSelectedFaceIdentitiesCommand.ExecuteAsync(Shown(vm, kim));
        Assert.Equal([kim, third], Ids(vm.FaceIdentities));
        Assert.Equal(3, Shown(vm, kim).AssociatedFaces.Count);

        // Deleting the selection keeps the faces, unassigned.
        Shown(vm, third).IsSelected = true;
        // Only the re-selected identity is deleted; the merge target survives, so the merge left
        // it unselected.
        await vm.DeleteSelectedFaceIdentitiesCommand.ExecuteAsync(null);
        Assert.Equal([kim], Ids(vm.FaceIdentities));
        // The deleted identity's two faces return to the unassigned pool.
        Assert.Equal(2, (await lib.Cache.GetUnassignedHighQualityFacesAsync()).Count);
        // What remains: one person; 3 + 2 = 5 faces, 3 of them identified.
        Assert.Equal((1, 5, 3), (vm.TotalPeople, vm.TotalFacesCount, vm.IdentifiedFacesCount));
        vm.ShowSinglePhotoFaces = true; // a deleted person does not come back on the next toggle
        Assert.Equal([kim], vm.FaceIdentities.Select(f => f.Id));
    }

    [Fact]
    public async Task RemovingFacesAndDeletingIdentitiesKeepsOrDeletesPhotos()
    {
        var lib = await OpenAsync();
        await ScanPhotosAsync(lib, "r1", "r2", "g1", "g2", "r3");
        int r1 = await AddFaceAsync(lib, "r1", 0), r2 = await AddFaceAsync(lib, "r2", 0);
        int keep = await AddIdentityAsync(lib, "Keep", 0, r1, r2);
        int gone = await AddIdentityAsync(lib, "Gone", 1, await AddFaceAsync(lib, "g1", 1), await AddFaceAsync(lib, "g2", 1));
        var vm = lib.Vm;
        await LoadFacesTabAsync(vm);

        // Remove one face, keeping its photo.
        await vm.SelectFaceIdentityCommand.ExecuteAsync(Shown(vm, keep));
        // The face leaves the identity while r1.jpg stays on disk.
        await vm.RemoveFaceKeepPhotoCommand.ExecuteAsync(vm.SelectedIdentityFaces.Single(f => f.Id == r1));
        Assert.Equal([r2], vm.SelectedIdentityFaces.Select(f => f.Id));
        Assert.Single(await lib.Cache.GetPhotosForIdentityAsync(keep));
        Assert.True(File.Exists(Path.Combine(lib.Folder, "r1.jpg")));
        // The person's card and the statistics follow.
        Assert.Single(Shown(vm, keep).AssociatedFaces);
        // Two people remain and the r1 face is now unassigned: 4 faces, 3 identified.
        Assert.Equal((2, 4, 3), (vm.TotalPeople, vm.TotalFacesCount, vm.IdentifiedFacesCount));

        // Remove another face with its photo.
        int r3 = await AddFaceAsync(lib, "r3", 0);
        await lib.Cache.AssignFacesToIdentityAsync([r3], keep);
        // The face was assigned behind the view model's back, so the tab is reloaded before the
        // identity is opened again.
        await LoadFacesTabAsync(vm);
        await vm.SelectFaceIdentityCommand.ExecuteAsync(Shown(vm, keep));
        await vm.RemoveFaceDeletePhotoCommand.ExecuteAsync(vm.SelectedIdentityFaces.Single(f => f.Id == r3));
        Assert.Equal([r2], vm.SelectedIdentityFaces.Select(f => f.Id));
        Assert.False(File.Exists(Path.Combine(lib.Folder, "r3.jpg")));
        Assert.Single(await lib.Cache.GetPhotosForIdentityAsync(keep));
        Assert.Single(Shown(vm, keep).AssociatedFaces);
        // r3.jpg and its face are gone, so the counts match the earlier ones and the grid's
        // FilteredCount is the four remaining scanned photos.
        Assert.Equal((2, 4, 3, 4), (vm.TotalPeople, vm.TotalFacesCount, vm.IdentifiedFacesCount, vm.FilteredCount));
        vm.CloseFaceIdentityCommand.Execute(null);

        // Delete an identity, keeping its photos; it does not come back on the next search.
        await vm.DeleteFaceIdentityKeepPhotosCommand.ExecuteAsync(Shown(vm, keep));
        Assert.DoesNotContain(vm.FaceIdentities, f => f.Id == keep);
        Assert.True(File.Exists(Path.Combine(lib.Folder, "r2.jpg")));
        // The deleted identity's r2 face becomes unassigned: 4 faces, only the two g faces still
        // identified.
        Assert.Equal((1, 4, 2), (vm.TotalPeople, vm.TotalFacesCount, vm.IdentifiedFacesCount));
        vm.FacesSearchQuery = "Keep";
        Assert.Empty(vm.FaceIdentities);
        vm.FacesSearchQuery = "";

        // Delete an identity with its photos.
        await vm.DeleteFaceIdentityAndPhotosCommand.ExecuteAsync(Shown(vm, gone));
        // Only the reserved row may remain, which Ids filters out.
        Assert.Empty(Ids(vm.FaceIdentities));
        Assert.False(File.Exists(Path.Combine(lib.Folder, "g1.jpg")));
        Assert.False(File.Exists(Path.Combine(lib.Folder, "g2.jpg")));
        Assert.Empty(Ids(await lib.Cache.GetAllIdentitiesAsync()));
        Assert.Equal(0, await lib.Cache.GetIdentifiedFacesCountAsync());
        // The deleted photos leave the library, its grid and their faces with them.
        Assert.Equal(2, vm.TotalPhotos);
        Assert.Equal(["r1.jpg", "r2.jpg"], vm.DisplayedPhotos.Select(p => p.FileName).Order());
        Assert.Equal(2, await lib.Cache.GetTotalFacesCountAsync()); // r1 and r2, unassigned
        Assert.Equal((0, 2, 0, 2), (vm.TotalPeople, vm.TotalFacesCount, vm.IdentifiedFacesCount, vm.FilteredCount));
    }

    [Fact]
    public async Task OutliersFarFromTheCentroidAreFlaggedAndRemoved()
    {
        var lib = await OpenAsync();
        // in1 and in2 lie at 0 and about 11.3 degrees on axis 0; the third face is on axis 8, 90
        // degrees from both, far from the group's centroid.
        int in1 = await AddFaceAsync(lib, "i1", 0), in2 = await AddFaceAsync(lib, "i2", 0, 0.2f), stray = await AddFaceAsync(lib, "o1", 8);
        int id = await AddIdentityAsync(lib, "Lee", 0, in1, in2, stray);
        var vm = lib.Vm;
        await LoadFacesTabAsync(vm);
        await vm.SelectFaceIdentityCommand.ExecuteAsync(Shown(vm, id));

        Assert.True(vm.HasOutliersInSelectedIdentity);
        Assert.Equal(1, vm.OutliersCountInSelectedIdentity);
        Assert.True(vm.SelectedIdentityFaces.Single(f => f.Id == stray).IsOutlier);

        // Only the flagged face is removed; its photo is not checked here.
        await vm.RemoveAllOutliersFromSelectedIdentityCommand.ExecuteAsync(null);

        Assert.Equal([in1, in2], vm.SelectedIdentityFaces.Select(f => f.Id).Order());
        Assert.Equal(2, (await lib.Cache.GetPhotosForIdentityAsync(id)).Count);
        Assert.False(vm.HasOutliersInSelectedIdentity);
    }

    [Fact]
    public async Task ReclusteringRebuildsIdentitiesFromTheFaces()
    {
        var lib = await OpenAsync();
        // One wrong identity holds faces of two people.
        await AddIdentityAsync(lib, "Mixed", 0, await AddFaceAsync(lib, "m1", 0), await AddFaceAsync(lib, "m2", 0, 0.1f),
                               await AddFaceAsync(lib, "m3", 9), await AddFaceAsync(lib, "m4", 9, 0.1f));
        var vm = lib.Vm;
        await LoadFacesTabAsync(vm);

        await vm.ReclusterFacesCommand.ExecuteAsync(null);

        // Reclustering replaces the identity with two groups of two. The count of two also shows
        // that the reserved row is not listed.
        Assert.Equal(2, vm.FaceIdentities.Count);
        Assert.All(vm.FaceIdentities, f => Assert.Equal(2, f.AssociatedFaces.Count));
        Assert.DoesNotContain(vm.FaceIdentities, f => f.Name == "Mixed");

        // Re-clustering one identity gives it back the same faces.
        var one = vm.FaceIdentities[0];
        var paths = one.AssociatedFaces.Select(f => f.PhotoPath).Order().ToList();
        // The reclustered identity may come back under a new id, so it is found by its set of
        // photo paths rather than by id.
        await vm.ReclusterSingleIdentityCommand.ExecuteAsync(one);
        Assert.Equal(2, vm.FaceIdentities.Count);
        Assert.Contains(vm.FaceIdentities, f => f.AssociatedFaces.Select(x => x.PhotoPath).Order().SequenceEqual(paths));
        Assert.False(vm.IsOperationActive);
    }

    [Fact]
    public async Task OpeningAPersonsPhotosSetsTheGridSearchAndOpensAFacesPhoto()
    {
        var lib = await OpenAsync();
        await ScanPhotosAsync(lib, "sam", "samantha", "u1", "u2");
        int id = await AddIdentityAsync(lib, "Sam", 0, await AddFaceAsync(lib, "sam", 0));
        int samantha = await AddIdentityAsync(lib, "Samantha", 1, await AddFaceAsync(lib, "samantha", 1));
        // Both faces of this identity are on u1.jpg, so its grid shows a single photo.
        int unnamed = await AddIdentityAsync(lib, "", 2, await AddFaceAsync(lib, "u1", 2), await AddFaceAsync(lib, "u1", 2, 0.1f));
        int unnamed2 = await AddIdentityAsync(lib, "", 3, await AddFaceAsync(lib, "u2", 3), await AddFaceAsync(lib, "u2", 3, 0.1f));
        var vm = lib.Vm;
        await LoadFacesTabAsync(vm);

        vm.OpenFaceInPhotoGridCommand.Execute(Shown(vm, id));

        // Opening a person switches to the grid (tab 0) and fills the grid search box with the
        // person's label.
        Assert.Equal("Person: Sam", vm.CullerSearchQuery);
        Assert.Equal(0, vm.SelectedTabIndex);
        Assert.False(vm.IsOperationActive);
        // The grid shows this person's photos only: not Samantha's, nor another unnamed person's.
        await AppHost.Until(() => vm.DisplayedPhotos.Select(p => p.FileName).SequenceEqual(["sam.jpg"]));
        vm.OpenFaceInPhotoGridCommand.Execute(Shown(vm, unnamed));
        await AppHost.Until(() => vm.DisplayedPhotos.Select(p => p.FileName).SequenceEqual(["u1.jpg"]));
        // The next unnamed person has the same search text and still gets their own photos.
        vm.OpenFaceInPhotoGridCommand.Execute(Shown(vm, unnamed2));
        // The grid follows the opened identity, not only its search text: both unnamed identities
        // have the same text.
        await AppHost.Until(() => vm.DisplayedPhotos.Select(p => p.FileName).SequenceEqual(["u2.jpg"]));
        Assert.False(vm.IsOperationActive);
        // With Samantha open, a typed "person: Sam" is not her name: it finds everyone named so.
        vm.OpenFaceInPhotoGridCommand.Execute(Shown(vm, samantha));
        vm.CullerSearchQuery = "person: Sam";
        // Once the text is typed over, it is read as a name search, and the prefix matches both
        // named people.
        await AppHost.Until(() => vm.DisplayedPhotos.Select(p => p.FileName).Order().SequenceEqual(["sam.jpg", "samantha.jpg"]));

        // A face's own photo opens in the system viewer.
        string? launched = null;
        // The stub records the path and reports success instead of starting a viewer. The finally
        // clears the static handler so other tests are unaffected.
        PhotoLauncher.LauncherHandler = (path, _) => { launched = path; return Task.FromResult(true); };
        try { await vm.OpenFaceSourcePhotoCommand.ExecuteAsync(new DetectedFace { PhotoPath = Path.Combine(lib.Folder, "sam.jpg") }); }
        finally { PhotoLauncher.LauncherHandler = null; }
        Assert.Equal(Path.Combine(lib.Folder, "sam.jpg"), launched);
    }

    [Fact]
    public async Task ClusteringLinksAContactAndRevertingTheLabelUndoesIt()
    {
        var lib = await OpenAsync();
        await AddFaceAsync(lib, "c1", 0); await AddFaceAsync(lib, "c2", 0, 0.1f);
        // The contact's embedding lies at wobble 0.05, between the two faces at 0 and 0.1 on axis
        // 0.
        await lib.Cache.SaveContactsAsync([new ContactInfo { Name = "Jo Contact", Email = "jo@example.test", Phone = "555", FaceEmbedding = Embedding(0, 0.05f) }]);
        // An identity with no faces, then given contact details directly.
        int ghost = await AddIdentityAsync(lib, "", 1);
        await lib.Cache.UpdateFaceIdentityContactAsync(ghost, "Ghost Contact", "ghost@example.test", null);
        var vm = lib.Vm;

        // The contact's face matches the new identity, which takes the contact's name.
        await lib.Faces.ClusterFacesAsync();
        await LoadFacesTabAsync(vm);
        var jo = vm.FaceIdentities.Single(f => f.Name == "Jo Contact");
        Assert.Equal(("jo@example.test", "555", true, 2), (jo.EmailAddress, jo.PhoneNumber, jo.IsUserVerified, jo.AssociatedFaces.Count));
        Assert.Equal(jo.Id, (await lib.Cache.GetContactsAsync()).Single().MatchedIdentityId);

        // Reverting both selected labels: the identity with faces goes back to unknown, the one without is purged.
        jo.IsSelected = true;
        Shown(vm, ghost).IsSelected = true;
        // Reverting one selected identity reverts every selected one.
        await vm.RevertIdentityContactLabelCommand.ExecuteAsync(jo);

        // The identity with faces keeps its row but drops its label and verification.
        Assert.Equal(("Unknown Person", "", false), (jo.Name, jo.EmailAddress, jo.IsUserVerified));
        Assert.DoesNotContain(vm.FaceIdentities, f => f.Id == ghost);
        var stored = (await lib.Cache.GetAllIdentitiesAsync()).Where(i => i.Id > 0).ToList();
        Assert.Equal([jo.Id], Ids(stored));
        Assert.Equal("Unknown Person", stored[0].Name);
        // Reverting also clears the contact's link to the identity.
        Assert.Null((await lib.Cache.GetContactsAsync()).Single().MatchedIdentityId);
    }

    [Fact]
    public async Task PeriodicContactSyncStoresTheAccountsContactsOncePerDay()
    {
        using var signIn = new SignInStandIn();
        using var cloud = new CloudApiStandIn();
        cloud.Contacts.Add(new StandInContact { DisplayName = "Ann Lee", GivenName = "Ann", FamilyName = "Lee", Email = "ann@standin.test", Photo = Crop });
        // One contact from each of the two lists; the sync must store both.
        cloud.OtherContacts.Add(new StandInContact { DisplayName = "Cy Ray", Email = "cy@standin.test", Photo = Crop });
        var (services, vm) = await AppHost.StartWithStandInsAsync(signIn, cloud);
        await vm.LoginGoogleCommand.ExecuteAsync(null);
        var cache = services.GetRequiredService<CacheService>();

        // Once the signed-in profile is loaded, the account's contacts and other contacts are fetched with its
        // token, their photos with them.
        await AppHost.Until(async () => (await cache.GetContactsAsync(vm.CurrentProfileId)).Count == 2);
        // The contacts call carried the token that sign-in handed out.
        Assert.Equal(signIn.LastAccessToken, cloud.LastBearerToken);
        var contacts = await cache.GetContactsAsync(vm.CurrentProfileId);
        Assert.Equal(["Ann Lee", "Cy Ray"], contacts.Select(c => c.Name).Order());
        Assert.All(contacts, c => Assert.Equal(Crop, c.PhotoBytes));

        // Contacts synced within the last day are not fetched again.
        cloud.Contacts.Add(new StandInContact { DisplayName = "Bo Day", Email = "bo@standin.test" });
        // A third contact was added on the cloud side, but the last sync was within the day, so
        // nothing is fetched and the count stays 2.
        await vm.CheckAndSyncContactsPeriodicallyAsync();
        Assert.Equal(2, (await cache.GetContactsAsync(vm.CurrentProfileId)).Count);
    }

    [Fact]
    public async Task WithoutModelFilesDetectionFindsNothingAndDoesNotThrow()
    {
        var lib = await OpenAsync();
        var photo = AppHost.WriteImage(lib.Folder, "portrait.jpg", 1);
        using var aligned = new Mat(112, 112, MatType.CV_8UC3, Scalar.All(100));

        // Neither model file name resolves to an existing file in the test environment.
        Assert.False(File.Exists(FaceRecognitionService.ResolveModelPath("face_detection_yunet_2026may.onnx", "face_detection_yunet.onnx")));
        // Each detection entry point, by path, by bytes and by aligned 112x112 image, gives empty
        // or null instead of throwing.
        Assert.Empty(await lib.Faces.ProcessImageForFacesAsync(photo));
        Assert.Empty(await lib.Faces.ProcessImageBytesForFacesAsync(File.ReadAllBytes(photo)));
        Assert.Null(await lib.Faces.ExtractFaceEmbeddingFromImageBytesAsync(File.ReadAllBytes(photo)));
        Assert.Null(lib.Faces.ComputeFaceEmbeddingFrom112x112Mat(aligned));
    }
}
