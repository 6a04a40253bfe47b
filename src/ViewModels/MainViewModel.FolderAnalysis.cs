/*
 * Finds groups of duplicate and near-duplicate photos for one folder and turns them into audit
 * clusters with a suggested keeper. A snapshot of the library is indexed by path and by name plus
 * size. The folder's photos come from the caller's list or a disk scan, and any photo still
 * lacking a score or perceptual hash is analysed in parallel. Disk photos and related library
 * photos form one pool, which passes through exact, hash-similarity and time-burst layers that
 * share a set of claimed paths, so each photo lands in at most one group.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Groups are appended to results, which is then replaced with a sorted copy, so the caller's
    /// variable ends up on a new list that still holds any groups it had before. A non-empty
    /// diskMissingPhotos is used instead of scanning folderPath; null or empty triggers the scan.
    /// </summary>
    private void RunFolderAnalysis(string folderPath, List<PhotoScore>? diskMissingPhotos, ref List<AuditClusterGroup> results)
    {
        UpdateProgress(5, "Gathering photos from library & disk...", $"Analyzing {Path.GetFileName(folderPath)}");

        // 1. Gather photos from the current library session FIRST (to cross-match)
        List<PhotoScore> allPhotos;
        lock (_allPhotosLock)
        {
            // The first non-empty source wins: the master list, then Photos, then every album's
            // photos flattened. Deleted entries are dropped, and ToList yields a fresh list, so
            // the rest of the method works on this snapshot outside the lock.
            allPhotos = (_allPhotosList.Count > 0 ? _allPhotosList :
                         Photos.Count > 0 ? Photos.ToList() :
                         EventAlbums.SelectMany(a => a.Photos).ToList())
                        .Where(p => !p.IsDeleted)
                        .ToList();
        }

        // Keyed by full path ignoring case; if two library entries share a path, the later one
        // wins. Membership here later decides a photo's origin and breaks keeper ties toward
        // library copies.
        var albumPathMap = new Dictionary<string, PhotoScore>(StringComparer.OrdinalIgnoreCase);
        var albumFileMap = new Dictionary<string, List<PhotoScore>>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in allPhotos)
        {
            if (!string.IsNullOrEmpty(p.FilePath))
            {
                albumPathMap[p.FilePath] = p;
                // The key joins the lower-cased name and byte size, e.g. "img_0012.jpg_2048000". A
                // list longer than one means the library holds several same-name, same-size
                // copies, which later marks an item's origin as Both.
                var key = $"{p.FileName.ToLowerInvariant()}_{p.FileSizeBytes}";
                if (!albumFileMap.TryGetValue(key, out var list))
                {
                    list = new List<PhotoScore>();
                    albumFileMap[key] = list;
                }
                list.Add(p);
            }
        }

        // 2. Gather photos from disk
        var diskPhotos = new List<PhotoScore>();
        // A caller-supplied list skips the scan and the library and cache lookups below; its
        // entries are used as they are.
        if (diskMissingPhotos != null && diskMissingPhotos.Count > 0)
        {
            diskPhotos.AddRange(diskMissingPhotos);
        }
        else
        {
            try
            {
                // ToList runs the whole enumeration here, so a failure while listing the folder
                // lands in the outer catch with no photos added.
                var imageFiles = Directory.EnumerateFiles(folderPath, "*.*", ReadableSubfolders)
                                          .Where(f => AuditImageExtensions.Contains(Path.GetExtension(f)))
                                          .ToList();

                foreach (var file in imageFiles)
                {
                    // A file the library already knows reuses the library's entry, keeping its
                    // scores and hashes; step 3 recomputes them only if the score or hash is
                    // missing.
                    if (albumPathMap.TryGetValue(file, out var matched))
                    {
                        diskPhotos.Add(matched);
                    }
                    else
                    {
                        PhotoScore? cached = null;
                        FileInfo? info = null;
                        // A failing FileInfo or cache query is only traced; the file still gets an
                        // entry below, with size 0 if no FileInfo was built.
                        try
                        {
                            info = new FileInfo(file);
                            if (_cacheService != null)
                            {
                                cached = _cacheService.TryGetCachedScore(file, info);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogTrace(ex, "Could not query FileInfo / cache for {File}", file);
                        }

                        if (cached != null)
                        {
                            diskPhotos.Add(cached);
                        }
                        else
                        {
                            // Scores and hashes are not set here, so step 3 picks the entry up if
                            // its OverallScore is at most zero or its hash is zero. Without file
                            // info, the modification time falls back to the current UTC time.
                            var ps = new PhotoScore
                            {
                                FilePath = file,
                                Status = PhotoStatus.Review,
                                FileSizeBytes = info?.Length ?? 0,
                                LastModifiedUtc = info?.LastWriteTimeUtc ?? DateTime.UtcNow
                            };
                            diskPhotos.Add(ps);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed scanning folder for clustering: {Folder}", folderPath);
            }
        }

        // 3. Compute scores and perceptual signatures that are still missing
        var unscanned = diskPhotos.Where(p => p.OverallScore <= 0 || p.PerceptualHash == 0).ToList();
        int processedCount = 0;
        int totalUnscanned = unscanned.Count;
        // Uses the core count limited to 2..8 threads: 1 core gives 2, 6 give 6, 16 give 8.
        var poolParallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 8) };

        var state = new PhotoAnalysisState(this) { totalUnscanned = totalUnscanned };
        // The scan's own analysis, with the scan's face settings.
        var scoringEngine = App.Services.GetRequiredService<ImageAnalysisService>();
        var scanSettings = new ScanSettings { EnableFaceDetection = EnableFaceDetection, FaceDetectionMaxImageSize = (int)FaceDetectionMaxImageSize };

        if (totalUnscanned > 0)
        {
            // Parallel.ForEach returns only after every photo is handled. Each photo is checked
            // against the cache again. On a miss it is analysed synchronously, blocking the worker
            // on AnalyzePhotoAsync.
            Parallel.ForEach(unscanned, poolParallelOptions, photo =>
            {
                try
                {
                    var cached = _cacheService?.TryGetCachedScore(photo.FilePath, new FileInfo(photo.FilePath));
                    // A cache hit copies the twelve score, hash and grouping fields but leaves
                    // date and location unchanged; a fresh analysis below also sets DateTaken,
                    // Latitude and Longitude.
                    if (cached != null)
                    {
                        photo.PerceptualHash = cached.PerceptualHash;
                        photo.DHash = cached.DHash;
                        photo.AverageHash = cached.AverageHash;
                        photo.WHash = cached.WHash;
                        photo.SharpnessScore = cached.SharpnessScore;
                        photo.ExposureScore = cached.ExposureScore;
                        photo.ContrastScore = cached.ContrastScore;
                        photo.FaceCount = cached.FaceCount;
                        photo.TechnicalQuality = cached.TechnicalQuality;
                        photo.OverallScore = cached.OverallScore;
                        photo.DuplicateGroupId = cached.DuplicateGroupId;
                        photo.IsSmartKeeper = cached.IsSmartKeeper;
                    }
                    else
                    {
                        // The photo gets the scores, hashes, date and place a scan would give it.
                        var scored = scoringEngine.AnalyzePhotoAsync(photo.FilePath, scanSettings).GetAwaiter().GetResult();
                        photo.PerceptualHash = scored.PerceptualHash;
                        photo.DHash = scored.DHash;
                        photo.AverageHash = scored.AverageHash;
                        photo.WHash = scored.WHash;
                        photo.SharpnessScore = scored.SharpnessScore;
                        photo.ExposureScore = scored.ExposureScore;
                        photo.ContrastScore = scored.ContrastScore;
                        photo.FaceCount = scored.FaceCount;
                        photo.TechnicalQuality = scored.TechnicalQuality;
                        photo.OverallScore = scored.OverallScore;
                        photo.DuplicateGroupId = scored.DuplicateGroupId;
                        photo.IsSmartKeeper = scored.IsSmartKeeper;
                        photo.DateTaken = scored.DateTaken;
                        photo.Latitude = scored.Latitude;
                        photo.Longitude = scored.Longitude;
                    }
                }
                catch (Exception ex)
                {
                    // A failed photo keeps its previous values. With a zero hash it skips both
                    // hash layers and can only group by id, by name and size, or by time.
                    _logger?.LogWarning(ex, "Headless clustering scoring failed for {Path}", photo.FilePath);
                }
                finally
                {
                    // Counting in finally means failures still advance the counter, so the last
                    // photo always triggers the closing progress report.
                    var current = Interlocked.Increment(ref processedCount);
                    if (current % 16 == 0 || current == totalUnscanned)
                    {
                        // This phase spans 15 to 55 percent, reported at every 16th photo and the
                        // last. With 32 photos, photo 16 shows 15 + 16/32 × 40 = 35 percent and
                        // 50% in the detail.
                        var pct = 15 + (double)current / totalUnscanned * 40.0;
                        UpdateProgress(pct, $"Computing signatures: {current} of {totalUnscanned}", $"{photo.FileName} ({current * 100 / totalUnscanned}%)");
                    }
                }
            });
        }
        else
        {
            UpdateProgress(55, "All photo scores and perceptual signatures loaded from cache", $"Total photos: {diskPhotos.Count}");
        }

        // 4. Assemble candidate pool: disk photos plus related library photos
        var analysisPool = new List<PhotoScore>();
        // Deduplicates the pool by path ignoring case; the first entry for a path wins, and disk
        // photos are added before library photos.
        var poolSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddToPool(PhotoScore p)
        {
            if (string.IsNullOrEmpty(p.FilePath)) return;
            if (poolSet.Add(p.FilePath))
            {
                analysisPool.Add(p);
            }
        }

        foreach (var p in diskPhotos)
        {
            AddToPool(p);
        }

        // These sets describe the folder's photos so that library photos stored elsewhere can join
        // when they share a group id, a file name or a hash.
        var diskGroupIds = new HashSet<string>(diskPhotos.Where(d => !string.IsNullOrEmpty(d.DuplicateGroupId))
                                                         .Select(d => d.DuplicateGroupId), StringComparer.OrdinalIgnoreCase);
        var diskFileNames = new HashSet<string>(diskPhotos.Where(d => !string.IsNullOrEmpty(d.FileName))
                                                          .Select(d => d.FileName), StringComparer.OrdinalIgnoreCase);
        var diskExactHashes = new HashSet<ulong>(diskPhotos.Where(d => d.PerceptualHash != 0)
                                                           .Select(d => d.PerceptualHash));
        var diskHashBuckets = state.diskHashBuckets;
        state.diskExactHashes = diskExactHashes;
        foreach (var d in diskPhotos)
        {
            if (d.PerceptualHash != 0)
            {
                // Hashes are bucketed by their top 16 bits, e.g. 0xABCD1234_00000000 goes under
                // 0xABCD0000_00000000. The buckets and the exact-hash set sit on state, whose
                // MatchesDiskHash is consulted below.
                var prefix = d.PerceptualHash & 0xFFFF000000000000UL;
                if (!diskHashBuckets.TryGetValue(prefix, out var hashes))
                {
                    hashes = new List<ulong>();
                    diskHashBuckets[prefix] = hashes;
                }
                hashes.Add(d.PerceptualHash);
            }
        }

        foreach (var p in allPhotos)
        {
            bool inFolder = !string.IsNullOrEmpty(p.FolderPath) && p.FolderPath.Contains(folderPath, StringComparison.OrdinalIgnoreCase);
            bool sharesGroup = !string.IsNullOrEmpty(p.DuplicateGroupId) && diskGroupIds.Contains(p.DuplicateGroupId);
            bool sharesName = !string.IsNullOrEmpty(p.FileName) && diskFileNames.Contains(p.FileName);
            bool sharesHash = p.PerceptualHash != 0 && state.MatchesDiskHash(p.PerceptualHash);
            // A library photo joins when its folder path contains the analysed path as a substring
            // (ignoring case), or when it shares a group id, name or hash with a disk photo. With
            // 500 or fewer library photos, every one joins.
            if (inFolder || sharesGroup || sharesName || sharesHash || allPhotos.Count <= 500)
            {
                AddToPool(p);
            }
        }

        // 5. Perform Multi-Layer Clustering (Exact -> Similar hash -> Time Bursts)
        UpdateProgress(60, "Running multi-layer clustering algorithms...", $"Cross-matching {analysisPool.Count:N0} candidate photos");
        
        // Despite its name, this collects groups from every layer. Because each layer skips paths
        // already in processed, the groups stay disjoint.
        var exactGroups = new List<List<PhotoScore>>();
        var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        
        // Layer 1: Exact Duplicates by DuplicateGroupId
        var byGroup = analysisPool.Where(p => !string.IsNullOrEmpty(p.DuplicateGroupId))
                                  .GroupBy(p => p.DuplicateGroupId);
        // Only ids shared by two or more photos form a group; single photos stay unclaimed for
        // later layers. Ids are compared with the default case-sensitive string comparison.
        foreach (var g in byGroup.ToList())
        {
            var list = g.ToList();
            if (list.Count > 1)
            {
                exactGroups.Add(list);
                foreach (var p in list) processed.Add(p.FilePath);
            }
        }
        
        // Layer 1B: Exact filename/size matches
        var byFile = analysisPool.Where(p => !processed.Contains(p.FilePath) && !string.IsNullOrEmpty(p.FileName))
                                 .GroupBy(p => $"{p.FileName.ToLowerInvariant()}_{p.FileSizeBytes}");
        // Uses the same name-and-size key as albumFileMap, so copies of a file in different
        // folders group here.
        foreach (var g in byFile.ToList())
        {
            var list = g.ToList();
            if (list.Count > 1)
            {
                exactGroups.Add(list);
                foreach (var p in list) processed.Add(p.FilePath);
            }
        }

        // Layer 1C: Exact PHash matches
        var byHash = analysisPool.Where(p => !processed.Contains(p.FilePath) && p.PerceptualHash != 0)
                                 .GroupBy(p => p.PerceptualHash);
        // Only bit-identical perceptual hashes group here; near matches are left to layer 2.
        foreach (var g in byHash.ToList())
        {
            var list = g.ToList();
            if (list.Count > 1)
            {
                exactGroups.Add(list);
                foreach (var p in list) processed.Add(p.FilePath);
            }
        }

        // Layer 2: Perceptual hash similarity within segment buckets
        var remaining = analysisPool.Where(p => !processed.Contains(p.FilePath) && p.PerceptualHash != 0).ToList();
        // Each hash is filed under its four 16-bit segments, with the segment index in bits 16–17
        // of the key so equal values at different positions stay apart. For example,
        // 0x0001000200030004 yields keys 0x00004, 0x10003, 0x20002 and 0x30001. Two photos are
        // compared only if at least one segment matches exactly.
        if (remaining.Count > 1)
        {
            // Index each hash under each of its four 16-bit segments
            // This acts as a high-speed spatial partition index (similar to LSH)
            var buckets = new Dictionary<ulong, List<PhotoScore>>();
            var bucketTrack = new Dictionary<ulong, HashSet<string>>();
            foreach (var p in remaining)
            {
                var possibleKeys = new ulong[]
                {
                    0x00000UL | (p.PerceptualHash & 0xFFFF),
                    0x10000UL | ((p.PerceptualHash >> 16) & 0xFFFF),
                    0x20000UL | ((p.PerceptualHash >> 32) & 0xFFFF),
                    0x30000UL | ((p.PerceptualHash >> 48) & 0xFFFF)
                };
                
                foreach (var key in possibleKeys)
                {
                    if (!bucketTrack.TryGetValue(key, out var seen))
                    {
                        seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        bucketTrack[key] = seen;
                    }
                    if (!seen.Add(p.FilePath)) continue;

                    if (!buckets.TryGetValue(key, out var bucketList))
                    {
                        bucketList = new List<PhotoScore>();
                        buckets[key] = bucketList;
                    }
                    bucketList.Add(p);
                }
            }

            // Grouping is greedy per bucket: the first unclaimed photo anchors a group, and each
            // later unclaimed photo with similarity of at least 0.88 to that anchor joins and is
            // claimed. Members are compared only with the anchor, and bucket visiting order can
            // change which photos group together.
            foreach (var bucket in buckets.Values)
            {
                if (bucket.Count <= 1) continue;
                for (int bi = 0; bi < bucket.Count; bi++)
                {
                    var anchor = bucket[bi];
                    if (processed.Contains(anchor.FilePath)) continue;
                    
                    var similarGroup = new List<PhotoScore> { anchor };
                    for (int bj = bi + 1; bj < bucket.Count; bj++)
                    {
                        var candidate = bucket[bj];
                        if (string.Equals(anchor.FilePath, candidate.FilePath, StringComparison.OrdinalIgnoreCase)) continue;
                        if (processed.Contains(candidate.FilePath)) continue;
                        
                        double sim = GpuAccelerationService.HashSimilarity(anchor.PerceptualHash, candidate.PerceptualHash);
                        if (sim >= 0.88)
                        {
                            similarGroup.Add(candidate);
                            processed.Add(candidate.FilePath);
                        }
                    }
                    
                    // An anchor with no match stays unclaimed. It can still form a group in
                    // another bucket or reach the time layer.
                    if (similarGroup.Count > 1)
                    {
                        processed.Add(anchor.FilePath);
                        exactGroups.Add(similarGroup);
                    }
                }
            }
        }
        
        // Layer 3: Time-Burst / Sequential capture Clusters
        var remainingTime = analysisPool.Where(p => !processed.Contains(p.FilePath))
                                        .OrderBy(p => p.DateTaken > DateTime.MinValue ? p.DateTaken : p.LastModifiedUtc.ToLocalTime())
                                        .ToList();
        // Photos are ordered by DateTaken when set, else by local modification time. A burst
        // chains consecutive photos at most 5 seconds apart in the same directory, so times 0, 4
        // and 8 s form one burst. A photo from another directory in between breaks the chain.
        if (remainingTime.Count > 1)
        {
            var burst = new List<PhotoScore> { remainingTime[0] };
            for (int i = 1; i < remainingTime.Count; i++)
            {
                var prev = burst[burst.Count - 1];
                var cur = remainingTime[i];
                
                var prevTime = prev.DateTaken > DateTime.MinValue ? prev.DateTaken : prev.LastModifiedUtc.ToLocalTime();
                var curTime = cur.DateTaken > DateTime.MinValue ? cur.DateTaken : cur.LastModifiedUtc.ToLocalTime();
                
                if (Math.Abs((curTime - prevTime).TotalSeconds) <= 5.0 && string.Equals(Path.GetDirectoryName(prev.FilePath), Path.GetDirectoryName(cur.FilePath), StringComparison.OrdinalIgnoreCase))
                {
                    burst.Add(cur);
                }
                else
                {
                    if (burst.Count > 1)
                    {
                        // A copy is stored because burst is cleared and reused for the next run.
                        exactGroups.Add(new List<PhotoScore>(burst));
                        foreach (var p in burst)
                        {
                            processed.Add(p.FilePath);
                        }
                    }
                    burst.Clear();
                    burst.Add(cur);
                }
            }
            // Flushes the final run, which the loop never closes.
            if (burst.Count > 1)
            {
                exactGroups.Add(new List<PhotoScore>(burst));
                foreach (var p in burst)
                {
                    processed.Add(p.FilePath);
                }
            }
        }

        // 6. Build AuditClusterGroups and rank keepers
        int clusterCounter = 0;
        for (int i = 0; i < exactGroups.Count; i++)
        {
            var group = exactGroups[i];
            if (group.Count <= 1) continue;
            clusterCounter++;
            
            var clusterGroup = new AuditClusterGroup
            {
                ClusterId = $"Cluster #{clusterCounter}"
            };

            // The keeper is the highest overall score, with the library's copy, then the larger
            // file, winning ties. On a full tie the sort is stable, so the first photo in group
            // order is kept.
            var sortedGroup = group.OrderByDescending(p => p.OverallScore)
                                   .ThenByDescending(p => albumPathMap.ContainsKey(p.FilePath))
                                   .ThenByDescending(p => p.FileSizeBytes)
                                   .First();

            var items = new List<AuditClusterItem>();
            bool hasLib = false;
            bool hasMissing = false;

            foreach (var img in group)
            {
                // Library photos are InLibrary, or Both when the library holds more than one entry
                // with the same name and size; photos not in the library are MissingOnDisk.
                bool inAlbum = albumPathMap.ContainsKey(img.FilePath);
                var origin = inAlbum ? AuditPhotoOrigin.InLibrary : AuditPhotoOrigin.MissingOnDisk;
                
                if (inAlbum)
                {
                    if (albumFileMap.TryGetValue($"{img.FileName.ToLowerInvariant()}_{img.FileSizeBytes}", out var matchCopy) && matchCopy.Count > 1)
                    {
                        origin = AuditPhotoOrigin.Both;
                    }
                    else
                    {
                        origin = AuditPhotoOrigin.InLibrary;
                    }
                }

                if (origin == AuditPhotoOrigin.InLibrary || origin == AuditPhotoOrigin.Both) hasLib = true;
                if (origin == AuditPhotoOrigin.MissingOnDisk || origin == AuditPhotoOrigin.Both) hasMissing = true;

                // Every member other than the keeper is a preselected duplicate. IsSimilar marks
                // duplicates within 10 points of the keeper's score, so against a keeper at 80, a
                // 72 is similar and a 69 is not.
                bool isKeeper = img == sortedGroup;
                bool isDup = !isKeeper;

                var item = new AuditClusterItem
                {
                    Photo = img,
                    Origin = origin,
                    IsKeeper = isKeeper,
                    IsDuplicate = isDup,
                    IsSimilar = isDup && Math.Abs(img.OverallScore - sortedGroup.OverallScore) < 10,
                    IsSelected = isDup
                };
                items.Add(item);
            }

            items = items.OrderByDescending(i => i.IsKeeper)
                         .ThenByDescending(i => i.Photo.OverallScore)
                         .ToList();

            foreach (var item in items)
            {
                clusterGroup.Items.Add(item);
            }

            // A cross match needs at least one library (or Both) item and one missing-on-disk
            // item.
            clusterGroup.HasCrossMatch = hasLib && hasMissing;
            clusterGroup.Title = $"Burst Group ({clusterGroup.Items.Count} photos)";
            
            // Every group here has at least two items, so Min always has values; the earliest item
            // time is the one shown.
            var firstTime = clusterGroup.Items.Min(i => i.DateTaken);
            clusterGroup.TimeRangeText = firstTime.ToString("yyyy-MM-dd HH:mm:ss");
            
            clusterGroup.RefreshMetrics();
            results.Add(clusterGroup);
            
            // This phase spans 70 to 100 percent, reported at every 16th group and the last. With
            // 32 groups, index 16 shows 70 + 17/32 × 30 ≈ 85.9 percent.
            if (i % 16 == 0 || i == exactGroups.Count - 1)
            {
                var pct = 70 + (double)(i + 1) / exactGroups.Count * 30;
                UpdateProgress(pct, $"Classifying cluster {clusterCounter} of {exactGroups.Count}", 
                    $"{clusterGroup.Title} · Keeper: {sortedGroup.FileName} (Score: {sortedGroup.OverallScore:F0})");
            }
        }

        // Sort results by highest recoverable value
        results = results.OrderByDescending(g => g.HasCrossMatch)
                         .ThenByDescending(g => g.TotalRecoverableBytes)
                         .ToList();

        // results is now the sorted copy, with cross-matched groups first and the rest by
        // recoverable bytes. The count shown includes any groups it held before the call.
        UpdateProgress(100, $"Analysis complete ({results.Count} duplicate clusters)", "Displaying results");
    }
}
