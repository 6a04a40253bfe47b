/*
 * Forwards the faces tab's clicks, double-taps and context-menu actions to commands on the bound
 * MainViewModel, shows the merge dialog, drives the hover effects on face cards, and asks for more
 * faces when the grid is scrolled near its end. Every handler that touches the view model stops
 * when ViewModel is null. The hover handlers share a per-card cache, so each card's visual tree is
 * searched for its hover border only until it is found. Merging needs AddToIdentity_Click to run
 * first: it stores the source identity, which the search filter and the dialog's primary button
 * then read.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PhotoOrganizerAI.Helpers;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.ViewModels;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PhotoOrganizerAI.Views.Tabs
{
    public sealed partial class FacesView : UserControl
    {
        /// <summary>
        /// Backed by a dependency property so XAML can bind it; it starts as null.
        /// </summary>
        public MainViewModel? ViewModel
        {
            get => (MainViewModel?)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
        public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register("ViewModel", typeof(MainViewModel), typeof(FacesView), new PropertyMetadata(null));

        /// <summary>
        /// Keys are held weakly, so a cache entry is dropped once its card is collected rather than
        /// keeping the card alive.
        /// </summary>
        private readonly ConditionalWeakTable<FrameworkElement, FcHoverCache> _fcHoverCache = new();
        /// <summary>
        /// Records each scroll viewer that got the ViewChanged handler; only the key matters, so
        /// every value is the shared sentinel.
        /// </summary>
        private readonly ConditionalWeakTable<ScrollViewer, object> _subscribedScrollViewers = new();
        private static readonly object _sentinel = new();

        /// <summary>
        /// Holds the card's HoverBorder and, when that border's background is a
        /// RadialGradientBrush, the brush itself.
        /// </summary>
        private sealed class FcHoverCache
        {
            public RadialGradientBrush? Brush;
            public Border? HoverBorder;
        }

        /// <summary>
        /// Set when the merge dialog opens and read by the search filter and the primary button
        /// handler.
        /// </summary>
        FaceIdentity? _mergeSourceIdentity;

        public FacesView()
        {
            InitializeComponent();
        }

        private void FacesTab_Checked(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.SelectedTabIndex = 3;
            }
        }

        /// <summary>
        /// A toggle button flips its own IsChecked on click, so both buttons are set again here to
        /// keep exactly one of them checked.
        /// </summary>
        private void FaceViewToggle_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;
            // Already in face mode: the click would have unchecked this button, so it is checked
            // again and the view model is left alone.
            if (!ViewModel.IsFaceDetailShowingPhoto)
            {
                // Already Face → keep checked
                FaceViewToggleBtn.IsChecked = true;
                PhotoViewToggleBtn.IsChecked = false;
                return;
            }
            FaceViewToggleBtn.IsChecked = true;
            PhotoViewToggleBtn.IsChecked = false;
            ViewModel.IsFaceDetailShowingPhoto = false;
        }

        /// <summary>
        /// Mirrors FaceViewToggle_Click for the photo mode.
        /// </summary>
        private void PhotoViewToggle_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;
            if (ViewModel.IsFaceDetailShowingPhoto)
            {
                // Already Photo → keep checked
                PhotoViewToggleBtn.IsChecked = true;
                FaceViewToggleBtn.IsChecked = false;
                return;
            }
            PhotoViewToggleBtn.IsChecked = true;
            FaceViewToggleBtn.IsChecked = false;
            ViewModel.IsFaceDetailShowingPhoto = true;
        }

        /// <summary>
        /// GetOrCreateValue returns an empty cache on first use; the search is repeated while
        /// HoverBorder is still null, so a card whose template was not yet applied is searched
        /// again on a later event.
        /// </summary>
        private FcHoverCache GetOrCreateFaceCache(FrameworkElement card)
        {
            var c = _fcHoverCache.GetOrCreateValue(card);
            if (c.HoverBorder == null)
            {
                c.HoverBorder = UIHelper.FindChild<Border>(card, "HoverBorder");
                c.Brush = c.HoverBorder?.Background as RadialGradientBrush;
            }
            return c;
        }

        /// <summary>
        /// Attaches the scroll handler to the first ScrollViewer inside the grid.
        /// </summary>
        private void FacesGridView_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not DependencyObject d) return;
            var scroll = FindVisualChild<ScrollViewer>(d);
            if (scroll == null) return;
            // Removing before adding keeps a single handler when Loaded fires more than once.
            scroll.ViewChanged -= FacesGridView_ViewChanged;
            scroll.ViewChanged += FacesGridView_ViewChanged;
            _subscribedScrollViewers.AddOrUpdate(scroll, _sentinel);
        }

        /// <summary>
        /// Detaches the handler; the entry in _subscribedScrollViewers stays until the scroll
        /// viewer is collected.
        /// </summary>
        private void FacesGridView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is not DependencyObject d) return;
            var scroll = FindVisualChild<ScrollViewer>(d);
            if (scroll != null)
                scroll.ViewChanged -= FacesGridView_ViewChanged;
        }

        private void FacesGridView_ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
        {
            if (sender is ScrollViewer scroll)
            {
                // Fires within 50 pixels of the end: with ScrollableHeight 2000, an offset of 1950
                // or more loads more. When everything fits, ScrollableHeight is 0, so any view
                // change qualifies.
                if (scroll.VerticalOffset >= scroll.ScrollableHeight - 50)
                {
                    // CanExecute is asked first, so the command decides whether another load may
                    // start.
                    if (ViewModel != null && ViewModel.LoadMoreIdentityFacesCommand.CanExecute(null))
                        ViewModel.LoadMoreIdentityFacesCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Depth-first: each child is tested, then its descendants, before the next sibling; the
        /// parent itself is never tested and null means no match.
        /// </summary>
        private T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild) return typedChild;
                var result = FindVisualChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }

        private void FaceIdentity_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is FaceIdentity identity && ViewModel != null)
            {
                ViewModel.SelectFaceIdentityCommand.Execute(identity);
                // Marking the event handled stops the double-tap from bubbling to parent elements.
                e.Handled = true;
            }
        }

        private void Face_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is DetectedFace face && ViewModel != null)
            {
                ViewModel.OpenFaceSourcePhotoCommand.Execute(face);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handle "Set As Main Picture" context menu item click.
        /// </summary>
        private void SetAsMainPicture_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's DataContext is the face from the item template.
            if (sender is FrameworkElement element && element.DataContext is DetectedFace face && ViewModel != null)
            {
                ViewModel.SetAsMainPictureCommand.Execute(face);
            }
        }

        private void RemoveFaceKeepPhoto_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is DetectedFace face && ViewModel != null)
            {
                ViewModel.RemoveFaceKeepPhotoCommand.Execute(face);
            }
        }

        private void RemoveFaceDeletePhoto_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is DetectedFace face && ViewModel != null)
            {
                ViewModel.RemoveFaceDeletePhotoCommand.Execute(face);
            }
        }

        private void RemoveSuggestedFace_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is DetectedFace face && ViewModel != null)
            {
                ViewModel.RemoveSuggestedFaceCommand.Execute(face);
            }
        }

        /// <summary>
        /// Clear search box click handler.
        /// </summary>
        private void OnClearFacesSearchClick(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.FacesSearchQuery = string.Empty;
            }
        }

        /// <summary>
        /// Shows the hover border by opacity rather than visibility, after starting the enter
        /// animation.
        /// </summary>
        private void FaceCard_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not FrameworkElement card) return;
            UIHelper.AnimateTileHoverEnter(card, 0f, 180);

            // Cached visual tree lookup for HoverBorder and its brush.
            var cache = GetOrCreateFaceCache(card);
            if (cache.HoverBorder != null) cache.HoverBorder.Opacity = 1;
        }

        private void FaceCard_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not FrameworkElement card) return;
            UIHelper.AnimateTileHoverExit(card, 200);

            var cache = GetOrCreateFaceCache(card);
            if (cache.HoverBorder != null) cache.HoverBorder.Opacity = 0;
        }

        private void FaceCard_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not FrameworkElement card) return;

            // Cached Brush lookup — no visual tree walk per event.
            var cache = GetOrCreateFaceCache(card);
            // Cards without a radial brush get no pointer-following highlight.
            if (cache.Brush == null) return;

            var p = e.GetCurrentPoint(card).Position;
            // Converts the pointer to 0–1 coordinates relative to the card: X 50 on a 200-wide
            // card gives 0.25. A zero width falls back to 0.5, and Clamp holds positions just
            // outside the card to the edge.
            double x = Math.Clamp(card.ActualWidth > 0 ? p.X / card.ActualWidth : 0.5, 0, 1);
            double y = Math.Clamp(card.ActualHeight > 0 ? p.Y / card.ActualHeight : 0.5, 0, 1);
            var point = new Windows.Foundation.Point(x, y);
            // Moving Center and GradientOrigin together keeps the gradient round and centred on
            // the pointer.
            cache.Brush.Center = point;
            cache.Brush.GradientOrigin = point;
        }

        private void FaceCard_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not FrameworkElement card) return;
            UIHelper.AnimateTileHoverPressed(card, 100);
        }

        private void FaceCard_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not FrameworkElement card) return;
            UIHelper.AnimateTileHoverReleased(card, 0f, 150);
        }

        /// <summary>
        /// Builds the merge target list from every identity except the source, matched by Id, and
        /// clears the old search text.
        /// </summary>
        private async void AddToIdentity_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is FaceIdentity identity && ViewModel != null)
            {
                _mergeSourceIdentity = identity;
                MergeTargetListView.ItemsSource = ViewModel.FaceIdentities
                    .Where(f => f.Id != identity.Id)
                    .ToList();
                MergeSearchBox.Text = string.Empty;

                // A ContentDialog needs the XamlRoot of the page it appears over before ShowAsync.
                MergeIdentityDialog.XamlRoot = this.XamlRoot;
                await MergeIdentityDialog.ShowAsync();
            }
        }

        private void MergeSelectedIdentities_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is FaceIdentity identity && ViewModel != null)
            {
                ViewModel.MergeSelectedFaceIdentitiesCommand.Execute(identity);
            }
        }

        /// <summary>
        /// Passes no parameter; the command acts on the selection the view model already holds.
        /// </summary>
        private void DeleteSelectedIdentities_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.DeleteSelectedFaceIdentitiesCommand.Execute(null);
        }

        private void SelectAllIdentities_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.SelectAllFaceIdentitiesCommand.Execute(null);
        }

        private void DeselectAllIdentities_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.DeselectAllFaceIdentitiesCommand.Execute(null);
        }

        private void RevertContactLabel_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is FaceIdentity identity && ViewModel != null)
            {
                ViewModel.RevertIdentityContactLabelCommand.Execute(identity);
            }
        }

        private void DeleteIdentityKeepPhoto_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is FaceIdentity identity && ViewModel != null)
            {
                ViewModel.DeleteFaceIdentityKeepPhotosCommand.Execute(identity);
            }
        }

        private void DeleteIdentityAndPhoto_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is FaceIdentity identity && ViewModel != null)
            {
                ViewModel.DeleteFaceIdentityAndPhotosCommand.Execute(identity);
            }
        }

        private void MergeSearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            // Only typed input refilters, so setting Text in code, as AddToIdentity_Click does,
            // leaves the list as it is.
            if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput && ViewModel != null && _mergeSourceIdentity != null)
            {
                // The query is trimmed and lowercased: "Ann " becomes "ann" and matches a name
                // like "Joanna". An empty or blank query shows all identities except the source.
                var query = sender.Text?.Trim().ToLowerInvariant() ?? string.Empty;
                var filtered = ViewModel.FaceIdentities.Where(f => f.Id != _mergeSourceIdentity.Id);

                if (!string.IsNullOrWhiteSpace(query))
                {
                    // A substring match in name, email or phone is enough; a null field counts as
                    // no match.
                    filtered = filtered.Where(f =>
                        (f.Name?.ToLowerInvariant().Contains(query) ?? false) ||
                        (f.EmailAddress?.ToLowerInvariant().Contains(query) ?? false) ||
                        (f.PhoneNumber?.ToLowerInvariant().Contains(query) ?? false));
                }

                MergeTargetListView.ItemsSource = filtered.ToList();
            }
        }

        private void MergeIdentityDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // With no target selected, Cancel keeps the dialog open instead of closing it without
            // a merge.
            if (MergeTargetListView.SelectedItem is FaceIdentity targetIdentity &&
                _mergeSourceIdentity != null && ViewModel != null)
            {
                // The tuple is ordered source first, then target.
                var param = new Tuple<FaceIdentity, FaceIdentity>(_mergeSourceIdentity, targetIdentity);
                ViewModel.ExecuteMergeIdentityCommand.Execute(param);
            }
            else
            {
                args.Cancel = true;
            }
        }
    }
}
