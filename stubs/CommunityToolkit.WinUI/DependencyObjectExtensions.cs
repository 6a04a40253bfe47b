// Stands in for the FindDescendants extension of the CommunityToolkit.WinUI.Extensions package, which the
// NuGet feed here does not serve: only the member this program calls, written from its callers.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace CommunityToolkit.WinUI;

public static class DependencyObjectExtensions
{
    /// <summary>Every element of type T below the given element in the visual tree, depth first.</summary>
    public static IEnumerable<T> FindDescendants<T>(this DependencyObject element) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(element);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(element, i);
            if (child is T match) yield return match;
            foreach (var descendant in child.FindDescendants<T>()) yield return descendant;
        }
    }
}
