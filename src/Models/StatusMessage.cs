/*
 * Status entry with a fresh id and a local-time timestamp, where Id, Timestamp, Severity and
 * Message are serialized and the JsonIgnore members derive display text, glyph and brush from
 * them.
 */
using System;
using System.Text.Json.Serialization;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using PhotoOrganizerAI.Utilities;

namespace PhotoOrganizerAI.Models;



public class StatusMessage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public StatusSeverity Severity { get; set; }
    public string Message { get; set; } = string.Empty;
    
    /// <summary>
    /// Both strings convert Timestamp through TimeZoneHelper.ToIst before formatting, as a 24-hour
    /// time and an abbreviated-month date.
    /// </summary>
    [JsonIgnore] public string TimeString => TimeZoneHelper.ToIst(Timestamp).ToString("HH:mm:ss");
    [JsonIgnore] public string DateString => TimeZoneHelper.ToIst(Timestamp).ToString("MMM dd, yyyy");

    [JsonIgnore]
    public string IconGlyph => Severity switch
    {
        StatusSeverity.Success => "\uE73E", // CheckMark
        StatusSeverity.Warning => "\uE7BA", // Warning
        StatusSeverity.Error => "\uEA39",   // ErrorBadge
        _ => "\uE946"                       // Info
    };

    /// <summary>
    /// A new brush is built on every read, and any severity not listed here gets light blue.
    /// </summary>
    [JsonIgnore]
    public SolidColorBrush IconBrush => Severity switch
    {
        StatusSeverity.Success => new SolidColorBrush(Colors.LightGreen),
        StatusSeverity.Warning => new SolidColorBrush(Colors.Orange),
        StatusSeverity.Error => new SolidColorBrush(Colors.Red),
        _ => new SolidColorBrush(Colors.LightBlue)
    };
}
