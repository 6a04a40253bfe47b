using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.ViewModels;

namespace PhotoOrganizerAI.Views.Tabs
{
    /// <summary>
    /// The Map tab: a WebView2 running Assets/Map/map.html. MainView navigates it with the tab and posts
    /// setTheme/applySettings when they change; this view sends them when the page loads, sends the photo
    /// markers (setPhotos) and opens a clicked date's album.
    /// </summary>
    public sealed partial class MapView : UserControl
    {
        public MainViewModel? ViewModel
        {
            get => (MainViewModel?)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(MainViewModel), typeof(MapView), new PropertyMetadata(null, OnViewModelChanged));

        public WebView2 PhotoMapWebViewElement => PhotoMapWebView;

        public MapView()
        {
            InitializeComponent();
        }

        private static void OnViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (MapView)d;
            if (e.OldValue is MainViewModel oldVm) oldVm.PropertyChanged -= view.ViewModel_PropertyChanged;
            if (e.NewValue is MainViewModel newVm) newVm.PropertyChanged += view.ViewModel_PropertyChanged;
        }

        private async void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.MapPhotos))
                await SendPhotosAsync();
        }

        private async void PhotoMapWebView_Loaded(object sender, RoutedEventArgs e)
        {
            await PhotoMapWebView.EnsureCoreWebView2Async();
            // The tab may have been selected before the WebView2 existed; MainView navigates only afterwards.
            if (ViewModel?.IsMapsTabSelected == true)
                PhotoMapWebView.CoreWebView2.Navigate(MapPageUri);
        }

        private static string MapPageUri =>
            new Uri(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Map", "map.html")).AbsoluteUri;

        private async void PhotoMapWebView_NavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (ViewModel is null || sender.Source?.AbsoluteUri != MapPageUri) return;
            Post(new { type = "setTheme", theme = ViewModel.AppTheme });
            Post(new { type = "applySettings", thumbSize = ViewModel.MapThumbnailPopupSize, maxThumbs = ViewModel.MapThumbnailCount, tileSize = ViewModel.MapTileSize });
            await SendPhotosAsync();
        }

        /// <summary>The page posts {type:"openDate", payload:"MMM dd, yyyy"} (the marker's date) when a marker is clicked.</summary>
        private void PhotoMapWebView_WebMessageReceived(WebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            try
            {
                using var doc = JsonDocument.Parse(args.WebMessageAsJson);
                if (doc.RootElement.TryGetProperty("type", out var type) && type.GetString() == "openDate"
                    && doc.RootElement.TryGetProperty("payload", out var payload))
                {
                    ViewModel?.OpenMapDateAlbumCommand.Execute(payload.GetString() ?? string.Empty);
                }
            }
            catch (JsonException)
            {
            }
        }

        /// <summary>
        /// Sends every located photo as a marker; the best MapThumbnailCount of them carry a base64 thumbnail.
        /// </summary>
        private async Task SendPhotosAsync()
        {
            // While another tab is shown the WebView2 holds about:blank; the markers are sent when the map page loads.
            if (ViewModel is null || PhotoMapWebView.Source?.AbsoluteUri != MapPageUri) return;
            var photos = ViewModel.MapPhotos.ToList();
            var thumbs = App.Services?.GetService(typeof(ThumbnailService)) as ThumbnailService;
            var withThumb = photos.OrderByDescending(p => p.OverallScore).Take(ViewModel.MapThumbnailCount).ToHashSet();

            var markers = new System.Collections.Generic.List<object>(photos.Count);
            foreach (var p in photos)
            {
                string? thumb = null;
                if (thumbs is not null && withThumb.Contains(p))
                {
                    var bytes = await thumbs.GetThumbnailBytesAsync(p.FilePath, ViewModel.MapThumbnailDpiTargetSize);
                    if (bytes is not null) thumb = Convert.ToBase64String(bytes);
                }
                markers.Add(new { lat = p.Latitude, lng = p.Longitude, date = p.DateTaken.ToString("MMM dd, yyyy"), name = p.FileName, thumb });
            }
            Post(new { type = "setPhotos", photos = markers });
        }

        private void Post(object message)
        {
            PhotoMapWebView.CoreWebView2?.PostWebMessageAsString(JsonSerializer.Serialize(message));
        }
    }
}
