using System.Reflection;
using System.Runtime.CompilerServices;

namespace PhotoOrganizerAI.Tests;

/// <summary>
/// Without Windows, every WinRT activation (DispatcherQueue.GetForCurrentThread, new DispatcherTimer,
/// new ContentDialog ...) builds a WinRT.WinRTModule whose constructor throws a catchable DllNotFoundException,
/// but whose finalizer then throws again on the GC thread and kills the test host. One module made without its
/// constructor, never finalized, is installed up front so no such half-built module is ever created.
/// </summary>
internal static class NoWinRtModule
{
    [ModuleInitializer]
    internal static void Install()
    {
        var type = typeof(WinRT.IObjectReference).Assembly.GetType("WinRT.WinRTModule")!;
        var module = RuntimeHelpers.GetUninitializedObject(type);
        GC.SuppressFinalize(module);
        type.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, module);
    }
}
