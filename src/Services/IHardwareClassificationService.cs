/*
 * Declares the hardware contract: a HardwareTier rating, a description text, and pipeline bounds
 * for a target saturation, 0.85 by default.
 */
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Services
{
    public interface IHardwareClassificationService
    {
        HardwareTier ClassifySystem();
        string GetHardwareDescription();
        PipelineHardwareProfile GetOptimalPipelineBounds(double targetSaturation = 0.85);
    }
}
