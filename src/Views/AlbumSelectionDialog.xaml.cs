/*
 * Lets the user pick albums to insert into a target album. The constructor narrows the given list
 * once to standalone candidates. The search box then re-filters that fixed list into the bound
 * FilteredAlbums collection. Callers read the choice through SelectedAlbums.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Xaml.Controls;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Views
{
    public sealed partial class AlbumSelectionDialog : ContentDialog
    {
        public ObservableCollection<EventAlbum> FilteredAlbums { get; } = new();

        // Hard-filtered once at construction time
        private readonly List<EventAlbum> _allAlbums;

        // The album being inserted into — excluded from results so it can never be its own child
        private readonly EventAlbum _targetAlbum;

        public AlbumSelectionDialog(List<EventAlbum> allAlbums, EventAlbum targetAlbum)
        {
            InitializeComponent();

            // Collect all albums that are already nested inside another album — they are
            // excluded from the selectable list
            var allSubAlbums = new HashSet<EventAlbum>();
            foreach (var album in allAlbums)
            {
                if (album.SubAlbums != null)
                    CollectSubAlbums(album);
            }
            // A candidate must not be the target, must have no sub-albums of its own, and must not
            // be nested under any album. For example, if A contains B and B contains C, then A, B
            // and C are all excluded.
            _allAlbums = allAlbums
                .Where(a =>
                    a != targetAlbum &&
                    (a.SubAlbums == null || !a.SubAlbums.Any()) &&
                    !allSubAlbums.Contains(a))
                .ToList();
            _targetAlbum = targetAlbum;

            Title = $"Insert into \"{targetAlbum.Name}\"";
            // Shows every candidate before any search text is typed.
            ApplyFilter(string.Empty);

            // Recurses depth-first so grandchildren are collected too, and the HashSet ignores
            // duplicates.
            void CollectSubAlbums(EventAlbum parent)
            {
                if (parent.SubAlbums == null) return;
                foreach (var sub in parent.SubAlbums)
                {
                    allSubAlbums.Add(sub);
                    CollectSubAlbums(sub);
                }
            }
        }

        /// <summary>
        /// Read from the list view's selection each time it is accessed; nothing is cached.
        /// </summary>
        public List<EventAlbum> SelectedAlbums =>
            AlbumsListView.SelectedItems.Cast<EventAlbum>().ToList();

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter(SearchBox.Text);
        }

        private void ApplyFilter(string query)
        {
            // Rebuilt from _allAlbums on each call, keeping their original order.
            FilteredAlbums.Clear();

            if (string.IsNullOrWhiteSpace(query))
            {
                foreach (var album in _allAlbums)
                    FilteredAlbums.Add(album);
                return;
            }

            // Trimmed, case-insensitive substring match, so "  Paris " matches "Paris Trip". A
            // null field never matches.
            var lowerQuery = query.Trim().ToLowerInvariant();

            var matches = _allAlbums.Where(a =>
                (a.Name?.ToLowerInvariant().Contains(lowerQuery) ?? false) ||
                (a.DateRangeText?.ToLowerInvariant().Contains(lowerQuery) ?? false) ||
                (a.DominantLocationName?.ToLowerInvariant().Contains(lowerQuery) ?? false) ||
                (a.ClusterEventName?.ToLowerInvariant().Contains(lowerQuery) ?? false));

            foreach (var match in matches)
                FilteredAlbums.Add(match);
        }
    }
}
