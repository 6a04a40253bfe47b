using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

namespace PhotoOrganizerAI.Views;

public static class ScrollViewerExtensions
{
    /// <summary>
    /// Jumps to a vertical offset without animation and completes once the dispatcher has run the
    /// layout that follows, so positions measured afterwards are current.
    /// </summary>
    public static Task ScrollToAsync(this ScrollViewer scrollViewer, double offset)
    {
        scrollViewer.ChangeView(null, offset, null, disableAnimation: true);
        var done = new TaskCompletionSource();
        if (!scrollViewer.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => done.TrySetResult()))
            done.TrySetResult();
        return done.Task;
    }
}
