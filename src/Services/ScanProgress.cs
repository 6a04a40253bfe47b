/*
 * Holds scan counters, stage and file name, and derives percentages from them.
 */
using System;

namespace PhotoOrganizerAI.Services;

public class ScanProgress
{
    public int Current { get; set; }
    public int Total { get; set; }
    public string Stage { get; set; } = string.Empty;
    public string CurrentFile { get; set; } = string.Empty;

    /// <summary>
    /// A zero Total gives 0.
    /// </summary>
    public double Percentage => Total > 0 ? ((double)Current / Total) * 100.0 : 0.0;
    /// <summary>
    /// For example, 37 of 50 is 74 percent, which gives 70.
    /// </summary>
    public int RoundedPercent => (int)(Math.Floor(Percentage / 10.0) * 10.0); // Rounds down to a 10% step
}
