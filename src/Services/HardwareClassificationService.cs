/*
 * Estimates how capable the host machine is and turns that into three cached results: a readable
 * hardware summary, a five-step tier from a points score, and worker counts and channel capacities
 * for a multi-stage processing pipeline. All three read the same Hardware.Info object, which the
 * constructor fills on a background task. Calls made before that task finishes fall back to
 * Environment.ProcessorCount, runtime memory data or fixed defaults wherever the hardware data is
 * missing or zero. When the refresh completes it clears every cache so the next call recomputes
 * from the refreshed figures, and it rebuilds the description at once for its log line.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using Hardware.Info;

namespace PhotoOrganizerAI.Services
{
    public class HardwareClassificationService : IHardwareClassificationService
    {
        private readonly ILogger<HardwareClassificationService> _logger;
        /// <summary>
        /// Shared source of CPU, memory and video-controller data for every method; its lists and
        /// memory status are refreshed only by the background task started in the constructor.
        /// </summary>
        private readonly IHardwareInfo _hardwareInfo;
        /// <summary>
        /// Per-result caches, where null means not computed yet; each public method fills its own,
        /// and the background refresh sets all three back to null.
        /// </summary>
        private HardwareTier? _cachedTier;
        private string? _cachedDescription;
        private PipelineHardwareProfile? _cachedProfile;

        public HardwareClassificationService(ILogger<HardwareClassificationService> logger)
        {
            _logger = logger;
            _hardwareInfo = new HardwareInfo();

            // Refresh hardware diagnostics in the background to avoid blocking the calling thread.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    _hardwareInfo.RefreshCPUList(true, 500, true);
                    _hardwareInfo.RefreshMemoryStatus();
                    _hardwareInfo.RefreshVideoControllerList(true);

                    // Reset cached tier and profile so they re-evaluate with updated, accurate hardware parameters
                    _cachedTier = null;
                    _cachedDescription = null;
                    _cachedProfile = null;

                    // GetHardwareDescription runs after the reset, so both the logged text and the
                    // newly cached description come from the refreshed data.
                    _logger.LogInformation("Background hardware diagnostics refreshed: {Desc}", GetHardwareDescription());
                }
                catch (Exception ex)
                {
                    // A failed refresh leaves the caches and the collected data as they were, and
                    // the methods keep using their fallbacks.
                    _logger.LogWarning(ex, "Failed to asynchronously refresh HardwareInfo");
                }
            });
        }

        public string GetHardwareDescription()
        {
            if (_cachedDescription != null)
            {
                return _cachedDescription;
            }

            // Only the first CPU entry is used; without one, the name and thread count both come
            // from Environment.ProcessorCount.
            var cpu = _hardwareInfo.CpuList?.FirstOrDefault();
            string cpuName = cpu?.Name ?? $"System Processor ({Environment.ProcessorCount} Cores)";
            uint threads = cpu?.NumberOfLogicalProcessors ?? (uint)Environment.ProcessorCount;

            // RAM in whole gigabytes by integer division, so a machine reporting 17,000,000,000
            // bytes shows as 15GB; 16 stays when neither the hardware data nor the runtime reports
            // a positive total.
            ulong ramGb = 16;
            if (_hardwareInfo.MemoryStatus.TotalPhysical > 0)
            {
                ramGb = _hardwareInfo.MemoryStatus.TotalPhysical / (1024 * 1024 * 1024);
            }
            else
            {
                // Used only when the hardware data reports zero total memory; the GC's figure is
                // the runtime's view of memory available to the process.
                var gcInfo = System.GC.GetGCMemoryInfo();
                if (gcInfo.TotalAvailableMemoryBytes > 0)
                {
                    ramGb = (ulong)(gcInfo.TotalAvailableMemoryBytes / (1024L * 1024 * 1024));
                }
            }

            // The first video controller names the GPU; with no controllers a fixed placeholder
            // name is shown.
            string gpuName = _hardwareInfo.VideoControllerList?.FirstOrDefault()?.Name ?? "DirectML Direct3D 12 GPU";
            // An accelerator is recognised only by a case-insensitive substring match on
            // video-controller names; ClassifySystem repeats the same substring list, so both must
            // change together.
            var npu = _hardwareInfo.VideoControllerList?.FirstOrDefault(v =>
                v.Name != null && (
                    v.Name.Contains("NPU", StringComparison.OrdinalIgnoreCase) ||
                    v.Name.Contains("Neural", StringComparison.OrdinalIgnoreCase) ||
                    v.Name.Contains("AI Boost", StringComparison.OrdinalIgnoreCase) ||
                    v.Name.Contains("Hexagon", StringComparison.OrdinalIgnoreCase) ||
                    v.Name.Contains("IPU", StringComparison.OrdinalIgnoreCase) ||
                    v.Name.Contains("Ryzen AI", StringComparison.OrdinalIgnoreCase)
                ));

            if (npu != null)
            {
                _cachedDescription = $"CPU: {cpuName} ({threads} threads), RAM: {ramGb}GB, GPU: {gpuName}, NPU: {npu.Name}";
            }
            else
            {
                _cachedDescription = $"CPU: {cpuName} ({threads} threads), RAM: {ramGb}GB, GPU: {gpuName}";
            }

            return _cachedDescription;
        }

        /// <summary>
        /// Scores RAM, logical threads, first-GPU memory and accelerator presence, then maps the
        /// total to a tier. Example: 16GB RAM (30) + 8 threads (30) + 4GB adapter RAM (20) = 80,
        /// giving Tier4_80Percent; a matching accelerator adds 15 for 95 and Tier5_100Percent.
        /// Scores range from 25 (10 + 10 + 5), which lands in Tier1, to 115.
        /// </summary>
        public HardwareTier ClassifySystem()
        {
            if (_cachedTier.HasValue) return _cachedTier.Value;

            try
            {
                uint threads = _hardwareInfo.CpuList.FirstOrDefault()?.NumberOfLogicalProcessors ?? (uint)Environment.ProcessorCount;
                ulong ramBytes = _hardwareInfo.MemoryStatus.TotalPhysical;
                // Same rounding down to whole gigabytes and 16GB default as the description, but
                // without the runtime memory fallback.
                ulong ramGb = ramBytes > 0 ? ramBytes / (1024ul * 1024 * 1024) : 16;

                // AdapterRAM of the first controller only; no controller counts as 0 bytes and
                // earns the minimum 5 points.
                ulong gpuRam = _hardwareInfo.VideoControllerList.FirstOrDefault()?.AdapterRAM ?? 0;

                bool hasNpu = _hardwareInfo.VideoControllerList.Any(v =>
                    v.Name != null && (
                        v.Name.Contains("NPU", StringComparison.OrdinalIgnoreCase) ||
                        v.Name.Contains("Neural", StringComparison.OrdinalIgnoreCase) ||
                        v.Name.Contains("AI Boost", StringComparison.OrdinalIgnoreCase) ||
                        v.Name.Contains("Hexagon", StringComparison.OrdinalIgnoreCase) ||
                        v.Name.Contains("IPU", StringComparison.OrdinalIgnoreCase) ||
                        v.Name.Contains("Ryzen AI", StringComparison.OrdinalIgnoreCase)
                    ));

                int score = 0;
                if (ramGb >= 32) score += 40;
                else if (ramGb >= 16) score += 30;
                else if (ramGb >= 8) score += 20;
                else score += 10;

                if (threads >= 16) score += 40;
                else if (threads >= 8) score += 30;
                else if (threads >= 4) score += 20;
                else score += 10;

                if (gpuRam >= 4ul * 1024 * 1024 * 1024) score += 20;
                else if (gpuRam >= 2ul * 1024 * 1024 * 1024) score += 15;
                else score += 5;

                if (hasNpu) score += 15;

                HardwareTier tier;
                if (score >= 90) tier = HardwareTier.Tier5_100Percent;
                else if (score >= 70) tier = HardwareTier.Tier4_80Percent;
                else if (score >= 50) tier = HardwareTier.Tier3_60Percent;
                else if (score >= 30) tier = HardwareTier.Tier2_40Percent;
                else tier = HardwareTier.Tier1_20Percent;

                // Only a successful classification is cached; the Tier1 fallback in the catch
                // block is returned uncached, so a later call tries again.
                _cachedTier = tier;
                _logger.LogInformation("Hardware classified as {Tier} (Score: {Score}). {Desc}", tier, score, GetHardwareDescription());
                return tier;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to classify hardware. Defaulting to Tier 1.");
                return HardwareTier.Tier1_20Percent;
            }
        }

        /// <summary>
        /// Computes the optimal multi-stage pipeline bounds dynamically based on host CPU, RAM, and GPU metrics
        /// so that processing saturates to a configurable safe limit (default 85%) without starving the OS.
        /// </summary>
        public PipelineHardwareProfile GetOptimalPipelineBounds(double targetSaturation = 0.85)
        {
            // Reuse needs the cached saturation within 0.01 of the request. The cached value is
            // the clamped one, so a request outside 0.50 to 0.95 does not match it and is
            // recomputed on each call.
            if (_cachedProfile != null && Math.Abs(_cachedProfile.TargetSaturation - targetSaturation) < 0.01)
            {
                return _cachedProfile;
            }

            try
            {
                int threads = (int)(_hardwareInfo.CpuList.FirstOrDefault()?.NumberOfLogicalProcessors ?? (uint)Environment.ProcessorCount);
                // Fewer than two reported logical processors is replaced by
                // Environment.ProcessorCount.
                if (threads < 2) threads = Environment.ProcessorCount;

                ulong ramBytes = _hardwareInfo.MemoryStatus.TotalPhysical;
                // Unlike ClassifySystem, RAM and VRAM stay fractional here; missing or zero values
                // become 16GB and 2GB.
                double ramGb = ramBytes > 0 ? ramBytes / (1024.0 * 1024 * 1024) : 16.0;

                var gpu = _hardwareInfo.VideoControllerList.FirstOrDefault();
                double gpuVramGb = gpu != null && gpu.AdapterRAM > 0 ? gpu.AdapterRAM / (1024.0 * 1024 * 1024) : 2.0;

                // A request below 0.50 or above 0.95 is pulled to that bound before any count is
                // derived.
                double saturation = Math.Clamp(targetSaturation, 0.50, 0.95); // clamp range safeguard

                // Scale pipeline properties safely scaled by logical cores, RAM headroom, and VRAM limits
                int ioWorkers = Math.Clamp((int)Math.Round(threads * 2.0 * saturation), 6, 48);
                // Example with 8 threads at 0.85: IO = round(13.6) = 14, decode = round(6.8) = 7,
                // compute = round(10.2) = 10, cleanup = round(3.4) = 3 raised to its floor of 4.
                // With 16GB RAM and the 2GB VRAM default, the semaphore bound is round(9.07) = 9
                // and staging slots round(3.4) = 3, raised to 4. Math.Round sends halves to the
                // even neighbour, so 2.5 becomes 2.
                int decodeWorkers = Math.Clamp((int)Math.Round(threads * 1.0 * saturation), 4, 32);

                // Semaphore bounds permit hardware decoding concurrently while keeping RAM buffer ceilings low
                int decodeSemaphoreBound = Math.Clamp((int)Math.Round((ramGb * saturation) / 1.5), 4, 24);

                // GPU staging slots coordinate async GPU upload transfers without memory contention
                int gpuStagingSlots = Math.Clamp((int)Math.Round(gpuVramGb * saturation * 2.0), 4, 16);

                // Compute workers safely run inference using multi-threaded concurrency
                int computeWorkers = Math.Clamp((int)Math.Round(threads * 1.5 * saturation), 4, 64);
                int cleanupWorkers = Math.Clamp((int)Math.Round(threads * 0.5 * saturation), 4, 12);

                // Channel capacities are small buffers to prevent RAM consumption spikes
                int discoveryCap = 1000;
                // Each middle buffer is twice one stage's worker count, kept between 8 and 32; the
                // 8-thread example gives bytes 14, decoded 20 and computed 8.
                int bytesCap = Math.Clamp(decodeWorkers * 2, 8, 32);
                int decodedCap = Math.Clamp(computeWorkers * 2, 8, 32);
                int computedCap = Math.Clamp(cleanupWorkers * 2, 8, 32);
                // Discovery and database-save buffers are fixed at 1000 whatever the hardware.
                int dbSaveCap = 1000;

                var profile = new PipelineHardwareProfile
                {
                    IoWorkers = ioWorkers,
                    DecodeWorkers = decodeWorkers,
                    DecodeSemaphoreBound = decodeSemaphoreBound,
                    GpuStagingSlots = gpuStagingSlots,
                    ComputeWorkers = computeWorkers,
                    CleanupWorkers = cleanupWorkers,
                    DiscoveryChannelCapacity = discoveryCap,
                    BytesChannelCapacity = bytesCap,
                    DecodedChannelCapacity = decodedCap,
                    ComputedChannelCapacity = computedCap,
                    DbSaveChannelCapacity = dbSaveCap,
                    TargetSaturation = saturation
                };

                _logger.LogInformation("Configured 85% Hardware Pipeline Profile: {Profile}", profile);
                _cachedProfile = profile;
                return profile;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error computing optimal hardware pipeline bounds. Falling back to default profile.");
                // The fallback is cached like a computed profile, so later calls within 0.01 of
                // its saturation get it back without retrying. Its saturation is stored unclamped,
                // and its three middle capacities of 300 lie above the 32 ceiling used in the
                // computed path.
                var fallback = new PipelineHardwareProfile
                {
                    IoWorkers = Math.Clamp(Environment.ProcessorCount, 4, 16),
                    DecodeWorkers = Math.Clamp(Environment.ProcessorCount, 4, 12),
                    DecodeSemaphoreBound = 8,
                    GpuStagingSlots = 6,
                    ComputeWorkers = Math.Clamp(Environment.ProcessorCount, 4, 24),
                    CleanupWorkers = 4,
                    DiscoveryChannelCapacity = 1000,
                    BytesChannelCapacity = 300,
                    DecodedChannelCapacity = 300,
                    ComputedChannelCapacity = 300,
                    DbSaveChannelCapacity = 1000,
                    TargetSaturation = targetSaturation
                };
                _cachedProfile = fallback;
                return fallback;
            }
        }
    }
}
