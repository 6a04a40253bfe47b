namespace PhotoOrganizerAI.Services;

/// <summary>
/// The machine's hardware class; each value equals the share of the pipeline's full load, in percent.
/// </summary>
public enum HardwareTier
{
    Tier1_20Percent = 20,
    Tier2_40Percent = 40,
    Tier3_60Percent = 60,
    Tier4_80Percent = 80,
    Tier5_100Percent = 100,
}
