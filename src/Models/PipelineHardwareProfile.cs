/*
 * Carries the worker counts and channel capacities for a staged pipeline, plus a target saturation
 * fraction, and formats them all as one log line.
 */
namespace PhotoOrganizerAI.Models;

public class PipelineHardwareProfile
{
    // Target Saturation
    public double TargetSaturation { get; set; } = 0.85;

    public int IoWorkers { get; set; }
    public int DecodeWorkers { get; set; }
    public int DecodeSemaphoreBound { get; set; }
    public int GpuStagingSlots { get; set; }
    public int ComputeWorkers { get; set; }
    public int CleanupWorkers { get; set; }

    /// <summary>
    /// ToString shortens these channel capacities to Disc, Bytes, Dec, Comp and DB.
    /// </summary>
    public int DiscoveryChannelCapacity { get; set; }
    public int BytesChannelCapacity { get; set; }
    public int DecodedChannelCapacity { get; set; }
    public int ComputedChannelCapacity { get; set; }
    public int DbSaveChannelCapacity { get; set; }

    public override string ToString()
    {
        // P0 prints the fraction as a whole percentage, so the default 0.85 shows as 85% under an
        // en-US culture.
        return $"Saturation: {TargetSaturation:P0} | " +
               $"Workers: [I/O={IoWorkers}, Decode={DecodeWorkers} (Sem={DecodeSemaphoreBound}), GPU Slots={GpuStagingSlots}, Compute={ComputeWorkers}, Cleanup={CleanupWorkers}] | " +
               $"Channels: [Disc={DiscoveryChannelCapacity}, Bytes={BytesChannelCapacity}, Dec={DecodedChannelCapacity}, Comp={ComputedChannelCapacity}, DB={DbSaveChannelCapacity}]";
    }
}
