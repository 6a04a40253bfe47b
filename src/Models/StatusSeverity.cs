namespace PhotoOrganizerAI.Models;

/// <summary>
/// The severity of a status or activity-log message (serialised as a number in activity_log.json).
/// </summary>
public enum StatusSeverity
{
    Info,
    Success,
    Warning,
    Error,
}
