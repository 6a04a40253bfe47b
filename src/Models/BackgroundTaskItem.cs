using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace PhotoOrganizerAI.Models;

/// <summary>
/// ViewModel for a background long-running task (e.g., photo scan, face detection).
/// </summary>
public partial class BackgroundTaskItem : ObservableObject
{
    /// <summary>
    /// Fixed at construction, so it identifies the task across name or status changes.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString();
    
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private double _progress;

    /// <summary>
    /// Starts indeterminate; set false once Progress holds real values.
    /// </summary>
    [ObservableProperty]
    private bool _isIndeterminate = true;

    [ObservableProperty]
    private string _status = "Running...";
}
