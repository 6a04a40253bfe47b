using System;
using System.Numerics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Helpers;

/// <summary>
/// Visual-tree lookups and the tile hover animations shared by the grid, album and face views.
/// The animations run on the element's composition visual, scaled about its centre.
/// </summary>
public static class UIHelper
{
    private const float HoverScale = 1.04f;
    private const float PressedScale = 0.97f;

    /// <summary>
    /// Depth-first search below parent for the first T, or the first T with the given x:Name.
    /// </summary>
    public static T? FindChild<T>(DependencyObject parent, string? childName = null) where T : DependencyObject
    {
        if (parent == null) return null;

        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            if (child is T typedChild && (childName == null || (child is FrameworkElement element && element.Name == childName)))
            {
                return typedChild;
            }

            var childResult = FindChild<T>(child, childName);
            if (childResult != null)
                return childResult;
        }
        return null;
    }

    /// <summary>
    /// DataContext takes precedence over Tag when both hold a PhotoScore.
    /// </summary>
    public static PhotoScore? GetPhotoScoreFromSender(object sender)
    {
        if (sender is FrameworkElement fe)
        {
            if (fe.DataContext is PhotoScore p) return p;
            if (fe.Tag is PhotoScore p2) return p2;
        }
        return null;
    }

    public static void AnimateTileHoverEnter(FrameworkElement tile, float lift = 0f, int durationMs = 180)
    {
        AnimateTile(tile, HoverScale, HoverScale, lift, durationMs);
    }

    public static void AnimateTileHoverExit(FrameworkElement tile, int durationMs = 200)
    {
        AnimateTile(tile, 1f, 1f, 0f, durationMs);
    }

    public static void AnimateTileHoverPressed(FrameworkElement tile, int durationMs = 100)
    {
        AnimateTile(tile, PressedScale, PressedScale, 0f, durationMs);
    }

    /// <summary>
    /// Returns a pressed tile to its hover state.
    /// </summary>
    public static void AnimateTileHoverReleased(FrameworkElement tile, float lift = 0f, int durationMs = 150)
    {
        AnimateTile(tile, HoverScale, HoverScale, lift, durationMs);
    }

    public static void AnimateTileScale(FrameworkElement tile, float scaleX, float scaleY, int durationMs = 150)
    {
        AnimateTile(tile, scaleX, scaleY, 0f, durationMs);
    }

    /// <summary>
    /// Animates the tile's scale, and its upward lift in pixels, from wherever they stand now.
    /// </summary>
    private static void AnimateTile(FrameworkElement tile, float scaleX, float scaleY, float lift, int durationMs)
    {
        if (tile == null) return;

        var visual = ElementCompositionPreview.GetElementVisual(tile);
        var compositor = visual.Compositor;
        visual.CenterPoint = new Vector3((float)tile.ActualWidth / 2f, (float)tile.ActualHeight / 2f, 0f);

        var duration = TimeSpan.FromMilliseconds(Math.Max(1, durationMs));
        var scale = compositor.CreateVector3KeyFrameAnimation();
        scale.InsertKeyFrame(1f, new Vector3(scaleX, scaleY, 1f));
        scale.Duration = duration;
        visual.StartAnimation("Scale", scale);

        ElementCompositionPreview.SetIsTranslationEnabled(tile, true);
        var translation = compositor.CreateVector3KeyFrameAnimation();
        translation.InsertKeyFrame(1f, new Vector3(0f, -lift, 0f));
        translation.Duration = duration;
        visual.StartAnimation("Translation", translation);
    }
}
