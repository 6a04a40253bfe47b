/*
 * Supplies image-analysis helpers and ONNX Runtime session setup for photo processing, with an
 * OpenCV UMat path gated by a GPU flag and a plain Mat path as fallback. The constructor turns on
 * OpenCV optimizations, marks the GPU as available, and starts a background task that enumerates
 * video controllers with Hardware.Info, sorts them by name into NPU or non-NPU entries and
 * publishes the list. Until that task finishes, the list holds one placeholder device 0 and no NPU
 * is reported. CreateOptimizedSessionOptions reads the published list to pick a DirectML device
 * for each session index. The blur, focus, exposure and Laplacian metrics and the three 64-bit
 * hashes each work on OpenCV Mats on their own, and HammingDistance and HashSimilarity compare the
 * hashes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Debug = System.Diagnostics.Debug;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using OpenCvSharp;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;

namespace PhotoOrganizerAI.Services
{
    /// <summary>
    /// Hardware acceleration service leveraging OpenCvSharp4 optimized image processing operations
    /// combined with a DML/NPU execution provider pathway for ONNX Runtime neural networks.
    /// </summary>
    public class GpuAccelerationService : IDisposable
    {
        #region Fields

        private readonly ILogger<GpuAccelerationService> _logger;
        /// <summary>
        /// Set true as soon as OpenCV optimizations are enabled, before any device discovery; it
        /// gates the UMat branches of the metric methods and whether CreateOptimizedSessionOptions
        /// attaches DirectML at all.
        /// </summary>
        private bool _gpuAvailable;
        private volatile bool _disposed;
        /// <summary>
        /// Starts at 8 in the constructor and is kept between 4 and 32 by ConfigureStagingSlots;
        /// volatile so a value written on one thread is seen by others.
        /// </summary>
        private volatile int _currentStagingSlots;
        /// <summary>
        /// Replaced as a whole by DiscoverComputeDevices through Volatile.Write and read through
        /// Volatile.Read, so readers see either the placeholder or the complete discovered list,
        /// never a half-built one. The static s_defaultDevices declared below is initialized before
        /// any instance exists, so this initializer never sees null.
        /// </summary>
        private IReadOnlyList<ComputeDeviceInfo> _availableDevices = s_defaultDevices;

        /// <summary>
        /// Width cap for analysis Mats and the default long-side cap for thumbnails; for example a
        /// 2048×1536 image becomes 512×384.
        /// </summary>
        public const int MaxAnalysisWidth = 512;

        #endregion

        #region Properties

        /// <summary>
        /// Whether GPU acceleration via DirectML (Direct3D 12) is available.
        /// </summary>
        public bool GpuAvailable => _gpuAvailable;

        /// <summary>
        /// Thread-safe list of dynamically discovered DirectML compute devices (includes both GPU and NPU).
        /// </summary>
        public IReadOnlyList<ComputeDeviceInfo> AvailableDevices => Volatile.Read(ref _availableDevices);

        /// <summary>
        /// Whether a Neural Processing Unit (NPU) is present and registered as a DirectML compute device.
        /// </summary>
        public bool NpuAvailable { get; private set; }

        /// <summary>
        /// Device ID of the primary discrete/integrated hardware GPU (default is 0).
        /// </summary>
        public int PrimaryGpuDeviceId { get; private set; } = 0;

        /// <summary>
        /// Device ID of the dynamically discovered NPU accelerator, or -1 if NPU is unavailable.
        /// </summary>
        public int NpuDeviceId { get; private set; } = -1;

        /// <summary>
        /// Human-readable description of the active accelerator hardware.
        /// </summary>
        public string DeviceInfo { get; private set; } = "CPU";

        #endregion

        #region Constructor

        /// <summary>
        /// Creates a new GPU acceleration service.
        /// </summary>
        public GpuAccelerationService(ILogger<GpuAccelerationService> logger)
        {
            _logger = logger;
            _currentStagingSlots = 8;
            // Runs synchronously only up to launching the background discovery task, so
            // construction does not wait for hardware enumeration.
            InitializeGpu();
        }

        /// <summary>
        /// Initializes GPU/DirectML capabilities and attempts to detect high-performance GPUs and NPUs.
        /// </summary>
        private void InitializeGpu()
        {
            try
            {
                // If enabling OpenCV's optimized code paths throws, the catch below puts the
                // service in CPU mode and no discovery task is started.
                Cv2.SetUseOptimized(true);
                _gpuAvailable = true;
                DeviceInfo = "DirectML GPU (Direct3D 12) + AVX2 SIMD";

                // The task is not awaited, so DeviceInfo, NpuAvailable and the device list change
                // some time after construction; its own try/catch logs discovery errors instead of
                // letting them escape the task.
                _ = Task.Run(() =>
                {
                    try
                    {
                        DiscoverComputeDevices();

                        if (NpuAvailable)
                        {
                            // DiscoverComputeDevices has already published its list at this point,
                            // so this reads the discovered entries rather than the placeholder.
                            var npuDevice = _availableDevices.FirstOrDefault(d => d.IsNpu);
                            DeviceInfo = $"NPU ({npuDevice?.Name ?? "DirectML NPU"}) + GPU Acceleration";
                        }
                        else if (_availableDevices.Count > 0)
                        {
                            var names = string.Join(", ", _availableDevices.Select(d => d.Name));
                            // With two adapters named A and B the text becomes "GPU Acceleration
                            // (A, B)".
                            DeviceInfo = $"GPU Acceleration ({names})";
                        }
                        else
                        {
                            DeviceInfo = "GPU (DirectML Direct3D 12)";
                        }

                        _logger.LogInformation("GpuAccelerationService initialized. Device: {Info}. Discovered {Count} DirectML compute device(s).",
                            DeviceInfo, _availableDevices.Count);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Background device discovery encountered an error.");
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to initialize GpuAccelerationService optimizations.");
                // CPU fallback state: UMat branches and DirectML attachment are turned off, and
                // DeviceInfo reports the logical core count instead.
                _gpuAvailable = false;
                DeviceInfo = $"CPU: {Environment.ProcessorCount} cores (AVX2 SIMD Fallback)";
            }
        }

        /// <summary>
        /// Discovers GPU and NPU DirectML compute devices using Hardware.Info.
        /// </summary>
        private void DiscoverComputeDevices()
        {
            // Built locally and published once at the end, so other threads never observe a
            // partially filled list.
            var devices = new List<ComputeDeviceInfo>();
            bool npuDetected = false;
            int npuId = -1;

            try
            {
                var hardwareInfo = new Hardware.Info.HardwareInfo();
                hardwareInfo.RefreshVideoControllerList(true);

                // A controller's position in enumeration order becomes its DeviceId, which
                // CreateOptimizedSessionOptions later passes straight to the DirectML provider.
                int deviceIdCounter = 0;
                foreach (var controller in hardwareInfo.VideoControllerList)
                {
                    string name = controller.Name ?? "Unknown Adapter";
                    // Classification is a case-insensitive substring match on the adapter name;
                    // any keyword hit marks the adapter as an NPU, and NPU status takes priority
                    // over the GPU keywords below.
                    bool isNpu = name.Contains("NPU", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("Neural", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("AI Boost", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("Hexagon", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("IPU", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("Ryzen AI", StringComparison.OrdinalIgnoreCase);

                    // The GPU keyword test is skipped for NPUs; adapters matching neither keyword
                    // list are still kept as non-NPU devices.
                    bool isGpu = !isNpu && (
                                 name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("GeForce", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("RTX", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("Arc", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("Iris", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("Adreno", StringComparison.OrdinalIgnoreCase) ||
                                 name.Contains("Graphics", StringComparison.OrdinalIgnoreCase));

                    // The fourth argument, isGpu || !isNpu, reduces to !isNpu, so every adapter
                    // not named like an NPU gets that flag whether or not it matched a GPU
                    // keyword.
                    devices.Add(new ComputeDeviceInfo(deviceIdCounter, name, isNpu, isGpu || !isNpu, controller.AdapterRAM));

                    // Only the first NPU found is recorded; later NPU-named adapters stay in the
                    // list but do not change NpuDeviceId.
                    if (isNpu && npuId == -1)
                    {
                        npuDetected = true;
                        npuId = deviceIdCounter;
                        _logger.LogInformation("NPU compute accelerator detected: '{Name}' (Device ID: {Id})", name, deviceIdCounter);
                    }
                    deviceIdCounter++;
                }

                // Keeps the published list non-empty: with no controllers reported, a single
                // placeholder device 0 is used.
                if (devices.Count == 0)
                {
                    devices.Add(new ComputeDeviceInfo(0, "DirectML Primary Device 0", false, true, 0));
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Hardware compute device discovery error. Defaulting to Primary DirectML Device 0.");
                // Adapters added before the failure are kept; the placeholder is added only when
                // none were.
                if (devices.Count == 0)
                {
                    devices.Add(new ComputeDeviceInfo(0, "DirectML Device 0", false, true, 0));
                }
            }

            // Both properties are written before the list is published with Volatile.Write, so a
            // thread that reads the new list through Volatile.Read also sees these values.
            NpuAvailable = npuDetected;
            NpuDeviceId = npuId;
            // The wrapped local list is referenced nowhere else after this point, so the published
            // view does not change underneath readers.
            Volatile.Write(ref _availableDevices, devices.AsReadOnly());
        }

        // Small static fallback list used while background discovery populates the real device list.
        private static readonly IReadOnlyList<ComputeDeviceInfo> s_defaultDevices =
            new ComputeDeviceInfo[] { new ComputeDeviceInfo(0, "DirectML Primary Device 0", false, true, 0) };

        /// <summary>
        /// NoInlining keeps the DirectML call in its own compiled method, so a failure to bind or
        /// run the provider surfaces as an exception at the call sites in
        /// CreateOptimizedSessionOptions, inside their try blocks.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void TryAppendDmlProvider(Microsoft.ML.OnnxRuntime.SessionOptions options, int deviceId)
        {
            options.AppendExecutionProvider_DML(deviceId);
        }

        /// <summary>
        /// Creates optimized session options with dynamic round-robin device placement over discovered GPUs and NPUs.
        /// </summary>
        public SessionOptions CreateOptimizedSessionOptions(int sessionIndex = 0)
        {
            // The DirectML execution provider does not support memory pattern optimization or
            // parallel execution, so both are set this way before it is attached.
            var options = new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                EnableMemoryPattern = false,
                ExecutionMode = ExecutionMode.ORT_SEQUENTIAL
            };

            // Snapshot taken once so the count check and the indexing below use the same list even
            // if discovery publishes meanwhile. Before discovery finishes this is the one-entry
            // placeholder and NpuAvailable is false, so every session goes to device 0.
            var devices = Volatile.Read(ref _availableDevices);
            // Without GPU support the options carry no DirectML provider and ONNX Runtime uses its
            // default CPU provider.
            if (!_gpuAvailable || devices.Count == 0)
                return options;

            // Round-robin device assignment: even indices go to the NPU, odd indices to the primary GPU;
            // without an NPU, sessions rotate across the discovered devices.
            int targetDeviceId = 0;

            if (NpuAvailable && NpuDeviceId >= 0)
            {
                // Example with an NPU at DeviceId 2: sessionIndex 0, 2 and 4 get device 2, while
                // 1, 3 and 5 get PrimaryGpuDeviceId, which stays 0 in this class.
                targetDeviceId = (sessionIndex % 2 == 0) ? NpuDeviceId : PrimaryGpuDeviceId;
            }
            else if (devices.Count > 1)
            {
                // Example with three devices and no NPU: sessionIndex 4 gives 4 % 3 = 1, so
                // devices[1].DeviceId is used. With a single device targetDeviceId stays 0.
                targetDeviceId = devices[sessionIndex % devices.Count].DeviceId;
            }

            try
            {
                TryAppendDmlProvider(options, targetDeviceId);
                _logger.LogDebug("DirectML session #{Index} attached to device ID {DeviceId}", sessionIndex, targetDeviceId);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "DirectML provider failed on device ID {DeviceId}, falling back to device 0 / CPU", targetDeviceId);
                // A failure on device 0 itself is not retried; the options come back without
                // DirectML and the session runs on CPU.
                if (targetDeviceId != 0)
                {
                    try
                    {
                        TryAppendDmlProvider(options, 0);
                    }
                    catch (Exception fallbackEx)
                    {
                        _logger.LogDebug(fallbackEx, "Fallback to DirectML device 0 also failed. Using CPU.");
                    }
                }
            }

            // The caller owns the returned SessionOptions and must dispose it.
            return options;
        }

        /// <summary>
        /// Dynamically resizes the number of GPU staging textures (slots) based on adaptive pipeline feedback.
        /// </summary>
        public void ConfigureStagingSlots(int slotCount)
        {
            // Example: 2 becomes 4, 50 becomes 32, 12 stays 12.
            _currentStagingSlots = Math.Clamp(slotCount, 4, 32);
        }

        /// <summary>
        /// Downscale image using hardware optimized resizing for neural network inputs.
        /// </summary>
        public virtual Task<Mat> DownscaleToAnalysisMatAsync(Mat img, CancellationToken ct = default)
        {
            // Images already within the cap are cloned, so the caller gets an independent Mat to
            // dispose in either branch. The task is completed synchronously; no work runs on
            // another thread.
            if (img.Width <= MaxAnalysisWidth)
                return Task.FromResult(img.Clone());

            // Only width is capped; height follows the same ratio and is truncated, e.g. 3000×2001
            // gives scale 0.17067 and height (int)341.5 = 341.
            double scale = (double)MaxAnalysisWidth / img.Width;
            int newHeight = (int)(img.Height * scale);
            var newSize = new Size(MaxAnalysisWidth, newHeight);

            var resized = new Mat();
            // Area interpolation averages source pixels, which suits shrinking.
            Cv2.Resize(img, resized, newSize, interpolation: InterpolationFlags.Area);

            return Task.FromResult(resized);
        }

        /// <summary>
        /// Downscale an already-decoded (and possibly rotated/cropped) working Mat
        /// so that its longer side fits the target size.
        /// </summary>
        public virtual Mat DownscaleToThumbnailMat(
            Mat workMat,
            int targetSize = MaxAnalysisWidth)
        {
            // Null or empty input yields a new empty Mat rather than an exception.
            if (workMat is null || workMat.Empty())
                return new Mat();

            // Unlike DownscaleToAnalysisMatAsync, the longer side is capped, so portrait images
            // are limited by their height.
            int longSide = Math.Max(workMat.Width, workMat.Height);
            if (longSide <= targetSize)
                return workMat.Clone();

            double scale = (double)targetSize / longSide;
            // Example: 1000×3000 with targetSize 512 gives scale 0.17067, w = 170 and h = 512;
            // Math.Max stops extreme ratios such as 10000×5 from producing a zero height (0.256
            // becomes 1).
            int w = Math.Max(1, (int)(workMat.Width * scale));
            int h = Math.Max(1, (int)(workMat.Height * scale));

            var thumb = new Mat();
            Cv2.Resize(
                workMat, thumb,
                new OpenCvSharp.Size(w, h),
                interpolation: InterpolationFlags.Area);

            return thumb;
        }

        /// <summary>
        /// Computes thumbnail analysis Mat on CPU.
        /// </summary>
        public static Mat GetAnalysisMat(Mat img)
        {
            // Same width-capped result as DownscaleToAnalysisMatAsync, but synchronous and static;
            // a clone is returned when no resize is needed.
            if (img.Width <= MaxAnalysisWidth)
                return img.Clone();

            double scale = (double)MaxAnalysisWidth / img.Width;
            int newHeight = (int)(img.Height * scale);
            var resized = new Mat();
            Cv2.Resize(img, resized, new Size(MaxAnalysisWidth, newHeight), interpolation: InterpolationFlags.Area);
            return resized;
        }

        /// <summary>
        /// Computes blur score (variance of Laplacian) using optimized OpenCL UMat processing.
        /// </summary>
        public double ComputeBlurScore(Mat image)
        {
            try
            {
                // UMat uses OpenCV's transparent API, which can run the Laplacian through OpenCL;
                // any failure in this branch is caught and the CPU version recomputes the score.
                if (_gpuAvailable)
                {
                    using var gpuSrc = new UMat();
                    using var gpuLap = new UMat();
                    // Multi-channel input is converted as BGR; single-channel input is cloned so
                    // the using disposal never touches the caller's Mat.
                    using var tempSrc = image.Channels() > 1
                        ? image.CvtColor(ColorConversionCodes.BGR2GRAY)
                        : image.Clone();
                    tempSrc.CopyTo(gpuSrc);
                    // 16-bit signed output keeps the negative Laplacian responses that an 8-bit
                    // unsigned result would clip to zero.
                    Cv2.Laplacian(gpuSrc, gpuLap, MatType.CV_16S);
                    Cv2.MeanStdDev(gpuLap, out _, out Scalar stdDev);
                    // Variance of the Laplacian divided by 5 and capped at 100: a standard
                    // deviation of 15 gives 225 / 5 = 45, and any deviation above about 22.4
                    // saturates at 100.
                    return Math.Min(100, stdDev.Val0 * stdDev.Val0 / 5);
                }

                return ComputeBlurScoreCpu(image);
            }
            catch (Exception ex)
            {
                _logger.LogTrace(ex, "GPU blur score computation failed, falling back to CPU.");
                return ComputeBlurScoreCpu(image);
            }
        }

        /// <summary>
        /// Same computation as the UMat branch on plain Mats; also the fallback when that branch
        /// throws.
        /// </summary>
        private double ComputeBlurScoreCpu(Mat image)
        {
            using var gray = image.Channels() > 1
                ? image.CvtColor(ColorConversionCodes.BGR2GRAY)
                : image.Clone();
            using var lap = new Mat();
            Cv2.Laplacian(gray, lap, MatType.CV_16S);
            Cv2.MeanStdDev(lap, out _, out Scalar stdDev);
            return Math.Min(100, stdDev.Val0 * stdDev.Val0 / 5);
        }

        /// <summary>
        /// Computes 64-bit Perceptual Hash (pHash) using DCT.
        /// </summary>
        public ulong ComputePerceptualHash(Mat image)
        {
            try
            {
                using var resized = new Mat();
                // Resizing to 32×32 first makes the DCT input size independent of the source and
                // keeps the transform cheap.
                Cv2.Resize(image, resized, new Size(32, 32), interpolation: InterpolationFlags.Linear);

                using var gray = new Mat();
                if (resized.Channels() > 1)
                    Cv2.CvtColor(resized, gray, ColorConversionCodes.BGR2GRAY);
                else
                    resized.CopyTo(gray);

                using var float32 = new Mat();
                // Scale 1.0 and offset 0 only change the depth; Dct needs floating-point input.
                gray.ConvertTo(float32, MatType.CV_32F, 1.0 / 1.0, 0.0);

                using var dctMat = new Mat();
                Cv2.Dct(float32, dctMat);

                // The top-left 8×8 block holds the lowest frequencies; the DC term at (0,0) tracks
                // overall brightness and is skipped, leaving 63 coefficients to average.
                double avg = 0;
                for (int y = 0; y < 8; y++)
                {
                    for (int x = 0; x < 8; x++)
                    {
                        if (x == 0 && y == 0) continue;
                        avg += dctMat.At<float>(y, x);
                    }
                }
                avg /= 63.0;

                // Bits follow the loop's row-major order with (0,0) skipped, so bitIndex runs 0 to
                // 62 and bit 63 is always zero.
                ulong hash = 0;
                int bitIndex = 0;
                for (int y = 0; y < 8; y++)
                {
                    for (int x = 0; x < 8; x++)
                    {
                        if (x == 0 && y == 0) continue;
                        if (dctMat.At<float>(y, x) > avg)
                        {
                            hash |= (1UL << bitIndex);
                        }
                        bitIndex++;
                    }
                }

                return hash;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "ComputePerceptualHash failed for image — returning 0");
                // Any exception from OpenCV yields 0 instead of propagating.
                return 0UL;
            }
        }

        /// <summary>
        /// Computes 64-bit Average Hash (aHash).
        /// </summary>
        public ulong ComputeAverageHash(Mat image)
        {
            try
            {
                using var resized = new Mat();
                // Downscaling straight to 8×8 gives 64 samples, one per hash bit.
                Cv2.Resize(image, resized, new Size(8, 8), interpolation: InterpolationFlags.Linear);

                using var gray = new Mat();
                if (resized.Channels() > 1)
                    Cv2.CvtColor(resized, gray, ColorConversionCodes.BGR2GRAY);
                else
                    resized.CopyTo(gray);

                // Only the mean of the 64 gray values is used; pixel (y, x) sets bit y*8+x when
                // strictly brighter than it, so a uniform image hashes to 0.
                Cv2.MeanStdDev(gray, out Scalar avg, out _);
                double mean = avg.Val0;

                ulong hash = 0;
                for (int y = 0; y < 8; y++)
                {
                    for (int x = 0; x < 8; x++)
                    {
                        if (gray.At<byte>(y, x) > mean)
                        {
                            hash |= (1UL << (y * 8 + x));
                        }
                    }
                }

                return hash;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "ComputeAverageHash failed for image — returning 0");
                return 0UL;
            }
        }

        /// <summary>
        /// Computes 64-bit Difference Hash (dHash) accelerated with OpenCL.
        /// </summary>
        public ulong ComputeDifferenceHash(Mat image)
        {
            try
            {
                if (_gpuAvailable)
                {
                    using var gpuInput = new UMat();
                    using var gpuResized = new UMat();
                    using var gpuGray = new UMat();

                    image.CopyTo(gpuInput);
                    // Size(9, 8) is width 9 and height 8, giving each row eight left-right
                    // neighbour pairs for 64 bits in total.
                    Cv2.Resize(gpuInput, gpuResized, new Size(9, 8), interpolation: InterpolationFlags.Linear);

                    // Resize keeps the channel count, so checking the original image decides
                    // whether the resized UMat needs conversion.
                    if (image.Channels() > 1)
                        Cv2.CvtColor(gpuResized, gpuGray, ColorConversionCodes.BGR2GRAY);
                    else
                        gpuResized.CopyTo(gpuGray);

                    using var gray = new Mat();
                    // Copied back to a Mat because At<byte> reads host memory pixel by pixel.
                    gpuGray.CopyTo(gray);

                    ulong hash = 0;
                    for (int y = 0; y < 8; y++)
                    {
                        for (int x = 0; x < 8; x++)
                        {
                            // Bit y*8+x is set when a pixel is darker than its right neighbour; a
                            // row that brightens steadily left to right sets all eight of its
                            // bits.
                            if (gray.At<byte>(y, x) < gray.At<byte>(y, x + 1))
                            {
                                hash |= (1UL << (y * 8 + x));
                            }
                        }
                    }
                    return hash;
                }

                // The CPU path mirrors the UMat branch step for step and has to keep the same bit
                // layout so hashes from both paths stay comparable.
                using var resizedCpu = new Mat();
                Cv2.Resize(image, resizedCpu, new Size(9, 8), interpolation: InterpolationFlags.Linear);

                using var grayCpu = new Mat();
                if (resizedCpu.Channels() > 1)
                    Cv2.CvtColor(resizedCpu, grayCpu, ColorConversionCodes.BGR2GRAY);
                else
                    resizedCpu.CopyTo(grayCpu);

                ulong hashCpu = 0;
                for (int y = 0; y < 8; y++)
                {
                    for (int x = 0; x < 8; x++)
                    {
                        if (grayCpu.At<byte>(y, x) < grayCpu.At<byte>(y, x + 1))
                        {
                            hashCpu |= (1UL << (y * 8 + x));
                        }
                    }
                }
                return hashCpu;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "ComputeDifferenceHash failed for image — returning 0");
                return 0UL;
            }
        }

        /// <summary>
        /// High-performance fused computation of Focus, Blur, Laplacian Variance and Exposure.
        /// </summary>
        public void ComputeClassicalMetrics(Mat img, out double focusScore, out double blurScore, out double laplacianVariance, out double exposureScore)
        {
            // Defaults returned for null or empty input; if a later step throws, values assigned
            // before the failure are kept and the rest stay at these defaults.
            focusScore = 0;
            blurScore = 0;
            laplacianVariance = 0;
            exposureScore = 50.0;

            if (img is null || img.Empty()) return;

            try
            {
                // 1. Convert to single-channel grayscale (CV_8UC1)
                using var gray = img.Channels() > 1 ? img.CvtColor(ColorConversionCodes.BGR2GRAY) : img.Clone();

                // 2. Compute Sobel Gradients Ix and Iy (CV_32F)
                using var gx = new Mat();
                using var gy = new Mat();
                // 3×3 Sobel derivatives in x and y, in 32-bit float so negative gradients survive;
                // Magnitude needs both inputs as the same float type.
                Cv2.Sobel(gray, gx, MatType.CV_32F, 1, 0, 3, 1.0, 0.0, BorderTypes.Default);
                Cv2.Sobel(gray, gy, MatType.CV_32F, 0, 1, 3, 1.0, 0.0, BorderTypes.Default);

                // 3. Compute Gradient Magnitude |grad I| = sqrt(Gx^2 + Gy^2)
                using var magnitude = new Mat();
                Cv2.Magnitude(gx, gy, magnitude);
                // Example: a mean gradient magnitude of 45 gives focusScore 15; means of 300 and
                // above hit the 100 cap.
                Cv2.MeanStdDev(magnitude, out Scalar meanMag, out _);
                
                // Scale mean gradient magnitude by 1/3.
                focusScore = Math.Min(100.0, meanMag.Val0 / 3.0);

                // 4. Compute Laplacian Convolution L (CV_16S)
                using var lap = new Mat();
                // ksize 1 uses OpenCV's 3×3 aperture; blurScore follows the same divide-by-5,
                // cap-at-100 rule as ComputeBlurScore, while laplacianVariance is returned
                // unscaled and uncapped.
                Cv2.Laplacian(gray, lap, MatType.CV_16S, ksize: 1, borderType: BorderTypes.Default);
                Cv2.MeanStdDev(lap, out _, out Scalar stdDevLap);
                laplacianVariance = stdDevLap.Val0 * stdDevLap.Val0;
                blurScore = Math.Min(100.0, laplacianVariance / 5.0);

                // 5. Compute Exposure / Mean Intensity metrics
                Cv2.MeanStdDev(gray, out Scalar meanGray, out Scalar stdDevGray);
                double meanIntensity = meanGray.Val0;
                double contrastIntensity = stdDevGray.Val0;

                // Distance from ideal 128 mean brightness
                double deviation = Math.Abs(meanIntensity - 128.0);
                // Balance falls linearly from 100 at mean 128 to 0 at mean 0 or 256; a mean of 64
                // gives 50.
                double balanceScore = 100.0 - (deviation / 128.0 * 100.0);

                // Dynamic range & contrast
                double contrastScore;
                // Piecewise contrast score from the gray standard deviation: 0–60 over 0–20,
                // 60–100 over 20–100, then down one point per unit above 100, floored at 0; the
                // pieces meet at 60 and 100. Example: 60 gives 60 + 40/80 × 40 = 80.
                if (contrastIntensity < 20.0)
                {
                    contrastScore = (contrastIntensity / 20.0) * 60.0;
                }
                else if (contrastIntensity > 100.0)
                {
                    contrastScore = Math.Max(0.0, 100.0 - (contrastIntensity - 100.0));
                }
                else
                {
                    contrastScore = 60.0 + ((contrastIntensity - 20.0) / 80.0) * 40.0;
                }

                // Clamping penalty: penalize clipped highlights (> 250) and deep shadows (< 5)
                int totalPixels = gray.Rows * gray.Cols;
                // Masks are nonzero where a pixel is above 250 or below 5; the penalty reaches its
                // full 50 points when every pixel is clipped.
                using var overExposed = gray.GreaterThan(250.0);
                using var underExposed = gray.LessThan(5.0);
                int overPx = Cv2.CountNonZero(overExposed);
                int underPx = Cv2.CountNonZero(underExposed);
                // The totalPixels check avoids division by zero.
                double clampingFraction = totalPixels > 0 ? (double)(overPx + underPx) / totalPixels : 0;
                double clampingPenalty = clampingFraction * 50.0;

                // Weighted 40% balance and 60% contrast minus the penalty, clamped to 0–100.
                // Example: balance 50, contrast 80 and 10% clipped pixels give 20 + 48 − 5 = 63.
                exposureScore = Math.Max(0.0, Math.Min(100.0, balanceScore * 0.4 + contrastScore * 0.6 - clampingPenalty));
            }
            catch (Exception ex)
            {
                // Errors are logged at trace level only; callers receive the defaults or partial
                // values described above.
                _logger.LogTrace(ex, "Fused classical metrics computation error.");
            }
        }

        /// <summary>
        /// Backward compatible classic metrics computation.
        /// </summary>
        public void ComputeClassicalMetrics(Mat img, out double focusScore, out double blurScore, out double laplacianVariance)
        {
            // Runs the full computation and discards the exposure output.
            ComputeClassicalMetrics(img, out focusScore, out blurScore, out laplacianVariance, out _);
        }

        public double ComputeFocusScore(Mat img)
        {
            // Runs the whole fused computation, including the Laplacian and exposure work, and
            // returns only the focus value.
            ComputeClassicalMetrics(img, out double focus, out _, out _);
            return focus;
        }

        public double ComputeExposureScore(Mat img)
        {
            try
            {
                // This branch repeats the exposure formula from ComputeClassicalMetrics; the
                // thresholds and weights of all three copies have to change together or the scores
                // will differ between methods.
                if (_gpuAvailable)
                {
                    using var gray = img.Channels() > 1 ? img.CvtColor(ColorConversionCodes.BGR2GRAY) : img.Clone();
                    using var gpuGray = new UMat();
                    gray.CopyTo(gpuGray);
                    Cv2.MeanStdDev(gpuGray, out Scalar mean, out Scalar stdDev);
                    var meanIntensity = mean.Val0;
                    var contrastIntensity = stdDev.Val0;

                    double deviation = Math.Abs(meanIntensity - 128.0);
                    double balanceScore = 100.0 - (deviation / 128.0 * 100.0);
                    double contrastScore;
                    if (contrastIntensity < 20.0)
                    {
                        contrastScore = (contrastIntensity / 20.0) * 60.0;
                    }
                    else if (contrastIntensity > 100.0)
                    {
                        contrastScore = Math.Max(0.0, 100.0 - (contrastIntensity - 100.0));
                    }
                    else
                    {
                        contrastScore = 60.0 + ((contrastIntensity - 20.0) / 80.0) * 40.0;
                    }

                    // img and gray share dimensions, so counting from img gives the gray pixel
                    // count.
                    int totalPixels = img.Rows * img.Cols;
                    using var gpuOver = new UMat();
                    using var gpuUnder = new UMat();
                    // Compare writes 255 where the condition holds and 0 elsewhere, so
                    // CountNonZero counts the clipped pixels.
                    Cv2.Compare(gpuGray, new Scalar(250), gpuOver, CmpTypes.GT);
                    Cv2.Compare(gpuGray, new Scalar(5), gpuUnder, CmpTypes.LT);
                    double clampingFraction = (double)(Cv2.CountNonZero(gpuOver) + Cv2.CountNonZero(gpuUnder)) / totalPixels;
                    double clampingPenalty = clampingFraction * 50.0;

                    return Math.Max(0.0, Math.Min(100.0, balanceScore * 0.4 + contrastScore * 0.6 - clampingPenalty));
                }

                return ComputeExposureScoreCpu(img);
            }
            catch (Exception ex)
            {
                _logger.LogTrace(ex, "GPU exposure score computation failed, falling back to CPU.");
                return ComputeExposureScoreCpu(img);
            }
        }

        /// <summary>
        /// Plain-Mat version of the same exposure score, used when GPU support is off or the UMat
        /// branch throws.
        /// </summary>
        private double ComputeExposureScoreCpu(Mat img)
        {
            using var gray = img.Channels() > 1 ? img.CvtColor(ColorConversionCodes.BGR2GRAY) : img.Clone();
            Cv2.MeanStdDev(gray, out Scalar mean, out Scalar stdDev);
            var meanIntensity = mean.Val0;
            var contrastIntensity = stdDev.Val0;

            double deviation = Math.Abs(meanIntensity - 128.0);
            double balanceScore = 100.0 - (deviation / 128.0 * 100.0);
            double contrastScore;
            if (contrastIntensity < 20.0)
            {
                contrastScore = (contrastIntensity / 20.0) * 60.0;
            }
            else if (contrastIntensity > 100.0)
            {
                contrastScore = Math.Max(0.0, 100.0 - (contrastIntensity - 100.0));
            }
            else
            {
                contrastScore = 60.0 + ((contrastIntensity - 20.0) / 80.0) * 40.0;
            }

            int totalPixels = img.Rows * img.Cols;
            using var overExposed = gray.GreaterThan(250.0);
            using var underExposed = gray.LessThan(5.0);
            double clampingFraction = (double)(Cv2.CountNonZero(overExposed) + Cv2.CountNonZero(underExposed)) / totalPixels;
            double clampingPenalty = clampingFraction * 50.0;

            return Math.Max(0.0, Math.Min(100.0, balanceScore * 0.4 + contrastScore * 0.6 - clampingPenalty));
        }

        public double ComputeLaplacianVariance(Mat image)
        {
            try
            {
                if (_gpuAvailable)
                {
                    using var gpuSrc = new UMat();
                    using var gpuLap = new UMat();
                    using var tempSrc = image.Channels() > 1
                        ? image.CvtColor(ColorConversionCodes.BGR2GRAY)
                        : image.Clone();
                    tempSrc.CopyTo(gpuSrc);

                    // 64-bit float output with no scaling: unlike ComputeBlurScore the raw
                    // variance is returned, so values are not limited to 100.
                    Cv2.Laplacian(gpuSrc, gpuLap, MatType.CV_64F);
                    Cv2.MeanStdDev(gpuLap, out _, out Scalar stdDev);
                    return stdDev.Val0 * stdDev.Val0;
                }

                return ComputeLaplacianVarianceCpu(image);
            }
            catch (Exception ex)
            {
                _logger.LogTrace(ex, "GPU laplacian variance computation failed, falling back to CPU.");
                return ComputeLaplacianVarianceCpu(image);
            }
        }

        /// <summary>
        /// CPU counterpart producing the same unscaled variance.
        /// </summary>
        private double ComputeLaplacianVarianceCpu(Mat image)
        {
            using var gray = image.Channels() > 1
                ? image.CvtColor(ColorConversionCodes.BGR2GRAY)
                : image.Clone();
            using var lap = new Mat();
            Cv2.Laplacian(gray, lap, MatType.CV_64F);
            Cv2.MeanStdDev(lap, out _, out Scalar stdDev);
            return stdDev.Val0 * stdDev.Val0;
        }

        /// <summary>
        /// Computes the Hamming Distance between two 64-bit hashes using SIMD hardware intrinsic POPCNT.
        /// </summary>
        public static int HammingDistance(ulong a, ulong b)
        {
            // XOR leaves a 1 where the hashes differ and PopCount counts them, giving a value from
            // 0 to 64.
            return BitOperations.PopCount(a ^ b);
        }

        /// <summary>
        /// Computes hash similarity percentage (0-1) for 64-bit hashes.
        /// </summary>
        public static double HashSimilarity(ulong a, ulong b)
        {
            int dist = HammingDistance(a, b);
            // Example: 8 differing bits give 1 − 8/64 = 0.875; identical hashes give 1.0.
            return 1.0 - (dist / 64.0);
        }

        /// <summary>
        /// Marks the service as disposed.
        /// </summary>
        public void Dispose()
        {
            // Only records the disposed state; a second call returns immediately.
            if (_disposed) return;
            _disposed = true;
        }
        
        #endregion
    }
}
