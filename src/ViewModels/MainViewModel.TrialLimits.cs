/*
 * Marks which albums fall outside the trial limit, shows modal dialogs on the UI thread, moves
 * photos between albums by drag and drop, and keeps thumbnails and the album cache in step for the
 * main view model. Albums form a tree of EventAlbum nodes, each with Photos and SubAlbums, and
 * several methods walk that tree recursively to gather photos or albums. After a change, the tree
 * is copied with CloneAlbumsSnapshot and the copy goes to the cache service, and save failures are
 * logged rather than thrown. The dialog methods post their work to a dispatcher queue and wait on
 * a TaskCompletionSource until that work finishes. The trial filter guards itself with two
 * Interlocked int flags, and its finally block sets both back to 0.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        // Interlocked flags of the trial-limit pass: a re-sort in progress, and an album load.
        private int _resortStatus;
        /// <summary>
        /// 0 means free. The trial filter claims it by swapping 0 for 1 and releases it by writing
        /// 0.
        /// </summary>
        private int _isLoadingAlbums;

        private async Task SaveEventAlbumsToCacheAsync()
        {
            // The snapshot is taken before the await, so the save uses the tree as it stood when
            // the call began.
            var snapshot = CloneAlbumsSnapshot();
            try
            {
                await _cacheService.SaveAlbumsAsync(FolderPath, snapshot);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save albums to cache after context-menu unmerge.");
            }
        }

        private void FilterAlbumsByTrialLimit()
        {
            // Fire-and-forget: the caller does not wait, and any failure is logged inside the
            // async method.
            _ = Task.Run(FilterAlbumsByTrialLimitAsync);
        }

        private async Task FilterAlbumsByTrialLimitAsync()
        {
            // CompareExchange returns the old value, so the loop ends only once the field reads 2.
            // From 0 it is set to 2 and the loop exits on the next pass, about 100 ms later. While
            // another value is held, it keeps polling.
            while (Interlocked.CompareExchange(ref _resortStatus, 2, 0) != 2)
            {
                await Task.Delay(100);
            }
            // Spins every 200 ms until the 0-to-1 swap succeeds, so only one holder of this flag
            // works on the album tree at a time.
            while (Interlocked.CompareExchange(ref _isLoadingAlbums, 1, 0) != 0)
            {
                await Task.Delay(200);
            }

            try
            {
                // Collects only albums that hold at least one photo, in depth-first order. A
                // parent with photos comes before its own sub-albums, and the list index decides
                // which albums the trial limit cuts off.
                var leafAlbums = new List<EventAlbum>();
                void Collect(EventAlbum a)
                {
                    if (a.Photos != null && a.Photos.Count > 0) leafAlbums.Add(a);
                    if (a.SubAlbums != null)
                    {
                        foreach (var s in a.SubAlbums)
                        {
                            Collect(s);
                        }
                    }
                }

                // ToList copies the top-level collection, so the walk runs over a fixed set of
                // top-level albums even if that collection changes during the awaits below.
                foreach (var album in EventAlbums.ToList())
                {
                    Collect(album);
                }

                bool isSubscribed = await _storeService.CheckSubscriptionAsync();
                int limit = await _storeService.GetTrialAlbumsLimitAsync();
                int remaining = 0;
                if (!isSubscribed)
                {
                    // Only read when not subscribed; for a subscriber remaining stays 0 and is not
                    // used.
                    remaining = await _storeService.GetTrialAlbumRemainingAsync();
                }

                if (isSubscribed)
                {
                    foreach (var album in leafAlbums)
                    {
                        album.IsAlbumLimited = false;
                    }
                }
                else
                {
                    // Albums before index remaining stay as they are, and every album from that
                    // index on is flagged. For example, with remaining 3 and 5 leaf albums, albums
                    // at indexes 3 and 4 become limited. When remaining is at least the count,
                    // nothing changes.
                    if (remaining < leafAlbums.Count)
                    {
                        for (int i = remaining; i < leafAlbums.Count; i++)
                        {
                            leafAlbums[i].IsAlbumLimited = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to filter albums by trial limit");
            }
            finally
            {
                // Both flags are reset here, whether the filter succeeds or fails, so a failure
                // cannot keep later calls polling for the flags.
                Interlocked.Exchange(ref _resortStatus, 0);
                Interlocked.Exchange(ref _isLoadingAlbums, 0);
            }
        }

        private async Task ShowDatabaseCorruptionDialogAsync()
        {
            // Lets the caller await the dialog even though it runs inside a lambda on the UI
            // thread. Every path inside the lambda completes it.
            var tcs = new TaskCompletionSource();

            DispatcherQueue? dispatcher = App.MainWindow?.DispatcherQueue;

            if (dispatcher != null)
            {
                dispatcher.TryEnqueue(async () =>
                {
                    try
                    {
                        var xamlRoot = App.MainWindow?.Content?.XamlRoot;
                        if (xamlRoot == null)
                        {
                            // With no XAML root the dialog cannot be shown, so the task is
                            // completed and the caller goes on without it.
                            tcs.TrySetResult();
                            return;
                        }
                        var dialog = new ContentDialog
                        {
                            Title = "Database Corruption Detected",
                            Content = "Take backup of database,as profile and DB data will be reset.",
                            CloseButtonText = "OK",
                            DefaultButton = ContentDialogButton.Close,
                            XamlRoot = xamlRoot
                        };
                        await dialog.ShowAsync();
                    }
                    catch (Exception dialogEx)
                    {
                        _logger.LogWarning(dialogEx, "Failed to display database corruption dialog.");
                    }
                    finally
                    {
                        // Completes the task once the dialog is closed or has failed to show, so
                        // the awaiting caller resumes in both cases.
                        tcs.TrySetResult();
                    }
                });
            }
            else
            {
                // With no window dispatcher, nothing is shown and the method returns after this.
                tcs.TrySetResult();
            }

            await tcs.Task;
        }

        /// <summary>
        /// Shown where a trial limit is reached. Buying goes through the one purchase flow,
        /// PurchasePremiumAsync. Without a window there is nothing to show and it returns at once.
        /// </summary>
        private async Task ShowTrialUpgradeDialogAsync(string title, string message)
        {
            var tcs = new TaskCompletionSource();
            // The view model's own dispatcher is preferred, and the main window's queue is used
            // when it is null.
            var dispatcherQueue = _dispatcher ?? App.MainWindow?.DispatcherQueue;
            if (dispatcherQueue == null)
            {
                return;
            }

            dispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    var xamlRoot = App.MainWindow?.Content?.XamlRoot;
                    if (xamlRoot == null)
                    {
                        // SetResult here and the TrySetResult in finally do not clash, because
                        // TrySetResult does nothing once the task is complete.
                        tcs.SetResult();
                        return;
                    }

                    string buyStr = $"⭐ Buy Premium ($24.99/one-time)";
                    string upgradeMessage = $"{message}\n\nUnlock unlimited photos and albums forever for just $24.99 (one-time purchase, no subscription).";

                    var dialog = new ContentDialog
                    {
                        Title = title,
                        Content = upgradeMessage,
                        PrimaryButtonText = buyStr,
                        CloseButtonText = "Keep Trial",
                        DefaultButton = ContentDialogButton.Primary,
                        XamlRoot = xamlRoot
                    };
                    
                    var result = await dialog.ShowAsync();
                    if (result == ContentDialogResult.Primary)
                    {
                        // The purchase runs inside the same lambda, so the caller's await also
                        // lasts until the purchase flow finishes.
                        await PurchasePremiumAsync(xamlRoot);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error displaying trial upgrade dialog.");
                }
                finally
                {
                    tcs.TrySetResult();
                }
            });

            // Resumes only after the lambda's finally block has run.
            await tcs.Task;
        }

        /// <summary>
        /// Moves photos whose file paths match, ignoring case, into destAlbum. The search covers
        /// top-level albums and one level of sub-albums. Moved photos are removed from the source
        /// album, and clones are added to the destination.
        /// </summary>
        private async Task HandleMovePhotosDragDropAsync(List<string> filePaths, EventAlbum destAlbum, string? sourceAlbumGuid)
        {
            try
            {
                var photosToMove = new List<PhotoScore>();
                foreach (var album in EventAlbums)
                {
                    if (album.Photos != null)
                    {
                        foreach (var p in album.Photos)
                        {
                            if (filePaths.Contains(p.FilePath, StringComparer.OrdinalIgnoreCase))
                            {
                                // A photo whose path matches in more than one album is added to
                                // the move list only once.
                                if (!photosToMove.Contains(p))
                                {
                                    photosToMove.Add(p);
                                }
                            }
                        }
                    }
                    if (album.SubAlbums != null)
                    {
                        foreach (var subAlbum in album.SubAlbums)
                        {
                            if (subAlbum.Photos != null)
                            {
                                foreach (var p in subAlbum.Photos)
                                {
                                    if (filePaths.Contains(p.FilePath, StringComparer.OrdinalIgnoreCase))
                                    {
                                        if (!photosToMove.Contains(p))
                                        {
                                            photosToMove.Add(p);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // No matching photos means no albums change, no save happens and the status text
                // is left as it was.
                if (photosToMove.Count == 0) return;

                // The destination is always re-dated and notified, even if every photo was already
                // in it.
                var modifiedAlbums = new HashSet<EventAlbum> { destAlbum };

                EventAlbum? sourceAlbum = null;
                if (!string.IsNullOrEmpty(sourceAlbumGuid))
                {
                    // Finds the source album by GUID among top-level albums and their direct
                    // sub-albums. The result is null when the GUID is empty or matches no album,
                    // and then nothing is removed from any album.
                    sourceAlbum = EventAlbums
                        .SelectMany(a => new[] { a }.Concat(a.SubAlbums ?? new ObservableCollection<EventAlbum>()))
                        .FirstOrDefault(a => a.AlbumGuid == sourceAlbumGuid);
                }

                // The set starts with the destination's current paths, so a photo already there is
                // not added twice. Each path added during the loop is also stopped from being
                // added again.
                var destFilePaths = new HashSet<string>(destAlbum.Photos.Select(p => p.FilePath), StringComparer.OrdinalIgnoreCase);

                foreach (var photo in photosToMove)
                {
                    // When source and destination are the same album, nothing is removed, and the
                    // duplicate check below keeps the album unchanged.
                    if (sourceAlbum != null && sourceAlbum != destAlbum)
                    {
                        var localPhoto = sourceAlbum.Photos.FirstOrDefault(p => p.FilePath.Equals(photo.FilePath, StringComparison.OrdinalIgnoreCase));
                        if (localPhoto != null)
                        {
                            sourceAlbum.Photos.Remove(localPhoto);
                            modifiedAlbums.Add(sourceAlbum);
                        }
                    }

                    // A photo already in the destination is still removed from the source above.
                    // If one of two moved photos already exists in the destination, both leave the
                    // source but only one is added.
                    if (!destFilePaths.Contains(photo.FilePath))
                    {
                        destFilePaths.Add(photo.FilePath);

                        // A clone is added rather than the original object, so the destination
                        // holds its own instance, and its thumbnail is loaded on its own if not
                        // yet loaded.
                        var clonedPhoto = photo.Clone();
                        destAlbum.Photos.Add(clonedPhoto);

                        if (!clonedPhoto.ThumbnailLoaded)
                        {
                            _ = LoadThumbnailAsync(clonedPhoto, 512);
                        }
                    }
                }

                foreach (var album in modifiedAlbums)
                {
                    // The date range is rebuilt from the earliest and latest DateTaken, formatted
                    // in the general short date and time pattern. An album left empty gets an
                    // empty range.
                    var sortedPhotos = album.Photos.OrderBy(p => p.DateTaken).ToList();
                    album.DateRangeText = sortedPhotos.Count > 0
                        ? $"{sortedPhotos.First().DateTaken:g} - {sortedPhotos.Last().DateTaken:g}"
                        : string.Empty;
                    album.NotifyChanges();
                }

                // Album order may change once date ranges shift, so the albums are re-sorted in
                // place before the snapshot is taken.
                SortAlbumsChronologicallyInPlace();

                // The snapshot is cloned on the current thread before Task.Run, so the background
                // save does not read the live collections.
                var snapshot = CloneAlbumsSnapshot();
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _cacheService.SaveAlbumsAsync(FolderPath, snapshot);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to save albums to cache after move/drag-drop operation.");
                    }
                });

                // The count includes photos that were already in the destination and so were not
                // added again.
                StatusText = $"Successfully moved {photosToMove.Count} photo(s) to '{destAlbum.Name}'.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to move photos drag-drop");
                // The exception is logged, then rethrown so the caller still sees the failure.
                throw;
            }
        }

        private void RemoveFromListById(ObservableCollection<PhotoScore> photos, PhotoScore photo)
        {
            ClearThumbnailCache();
        }

        private List<PhotoScore> GetAllPhotos()
        {
            var list = new List<PhotoScore>();
            // Walks every nesting level, unlike the move search, and adds photos from parents and
            // sub-albums alike.
            void AddRecursive(EventAlbum a)
            {
                if (a.Photos != null) list.AddRange(a.Photos);
                if (a.SubAlbums != null)
                {
                    foreach (var s in a.SubAlbums)
                    {
                        AddRecursive(s);
                    }
                }
            }
            foreach (var album in EventAlbums)
            {
                AddRecursive(album);
            }
            return list;
        }

        /// <summary>
        /// Drops the thumbnails of every photo in every album at any depth and marks each photo as
        /// not loaded, so later loads fetch them again.
        /// </summary>
        public void ClearThumbnailCache()
        {
            var photos = new List<PhotoScore>();
            void Collect(EventAlbum a)
            {
                if (a.Photos != null) photos.AddRange(a.Photos);
                if (a.SubAlbums != null)
                {
                    foreach (var s in a.SubAlbums)
                    {
                        Collect(s);
                    }
                }
            }
            // Photos are gathered first and cleared afterwards, so the tree walk is done before
            // any photo changes.
            foreach (var album in EventAlbums.ToList())
            {
                Collect(album);
            }

            foreach (var photo in photos)
            {
                photo.ClearThumbnailForce();
                photo.Thumbnail = null;
                photo.ThumbnailLoaded = false;
            }
        }

        /// <summary>
        /// Saves a snapshot the caller has already made. A failure is logged and not passed on to
        /// the caller.
        /// </summary>
        private async Task SaveEventAlbumsToCacheAsync(List<EventAlbum> snapshot)
        {
            try
            {
                await _cacheService.SaveAlbumsAsync(FolderPath, snapshot);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save albums to cache after unmerge.");
            }
        }
    }
}
