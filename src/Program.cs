using Microsoft.UI.Xaml;

namespace PhotoOrganizerAI;

/// <summary>
/// The start that the XAML compiler would otherwise generate in App.g.i.cs (DISABLE_XAML_GENERATED_MAIN is set).
/// App's constructor runs ProgramInitializer, which registers the COM wrappers and the dispatcher's synchronization context.
/// </summary>
public static class Program
{
    [STAThread]
    private static void Main() => Application.Start(_ => new App());
}
