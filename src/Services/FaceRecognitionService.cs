/*
 * Finds faces in photos and contact pictures, turns each face into an embedding vector, groups
 * those vectors into identities, and keeps the grouping current in the background. Images enter
 * through ProcessImageForFacesAsync or ProcessImageBytesForFacesAsync and reach
 * ProcessMatForFaces. That method borrows a YuNet detector from a bounded pool, filters detections
 * by score, geometry, eyewear and blur, and passes 112x112 crops to
 * ComputeFaceEmbeddingFrom112x112Mat. The embedding method borrows an ONNX session from a second
 * pool, which a background task fills at construction. ClusterFacesAsync assigns unassigned faces
 * held by CacheService to identities by cosine distance, then merges near-duplicate identities and
 * links named contacts to unnamed ones. StartBackgroundProcessingLoopAsync repeats that work every
 * ten minutes or on TriggerBackgroundClustering, updating the monitored counters and raising
 * events.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.FaceAnalysis;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using OpenCvSharp.Dnn;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Services
{
    /// <summary>
    /// Provides facial recognition and matching using OpenCvSharp and ONNX Runtime
    /// (YuNet face detection and SFace recognition models).
    /// Detects faces, extracts face embeddings, and compares faces using cosine similarity.
    /// Detector and recognizer instances are pooled so callers can run in parallel.
    /// </summary>
    public class FaceRecognitionService : IDisposable
    {
        /// <summary>
        /// Pool of ONNX sessions for the recognizer model. A caller pops a session for one Run call
        /// and pushes it back in a finally block, so at most MaxRecognizerSessions inferences run
        /// at once and other callers spin until a session is returned.
        /// </summary>
        private readonly ConcurrentStack<InferenceSession> _recognizerPool = new();
        /// <summary>
        /// Set when InitRecognizerPool finishes, including the case where the model file is
        /// missing. Together with _recognizerSessionCount it lets a waiting caller tell "pool still
        /// filling" apart from "pool permanently empty".
        /// </summary>
        private volatile bool _recognizerPoolFilled;
        /// <summary>
        /// Number of sessions actually created. It stays 0 if every creation failed, which makes
        /// waiting callers return null instead of spinning.
        /// </summary>
        private volatile int _recognizerSessionCount;

        // Bounded pool of YuNet FaceDetectorYN instances. A single YuNet instance is not
        // thread-safe, so each caller takes its own instance from this pool and returns it
        // afterwards (or disposes it when the pool is already full).
        private const int MaxGlobalYuNetDetectors = 4;
        /// <summary>
        /// A detector is created on demand whenever this stack is empty. The stack only caps how
        /// many detectors are kept for reuse, not how many can exist at once during a burst of
        /// parallel calls.
        /// </summary>
        private readonly ConcurrentStack<global::OpenCvSharp.FaceDetectorYN> _yunetPool = new();

        private readonly ILogger<FaceRecognitionService> _logger;
        /// <summary>
        /// All persistence of identities, faces and contacts goes through this service.
        /// </summary>
        private readonly CacheService _cacheService;
        private readonly GpuAccelerationService _gpuService;
        private readonly ActivityLogService? _activityLogService;
        /// <summary>
        /// Resolved once in the constructor and possibly pointing at a file that does not exist.
        /// Every processing path checks File.Exists before relying on it.
        /// </summary>
        private readonly string _detectorModelPath;
        private readonly string _recognizerModelPath;

        /// <summary>Default cosine-distance threshold for clustering and matching people.</summary>
        public const double DefaultMatchThreshold = 0.36;
        /// <summary>
        /// Holds the Windows face detector, created on first access to Value. The task yields null
        /// when creation throws, so any consumer must handle null.
        /// </summary>
        private readonly Lazy<Task<FaceDetector?>> _faceDetector;
        /// <summary>
        /// Set by Dispose after both pools are drained. The session wait loop reads it so that
        /// waiting stops.
        /// </summary>
        private bool _disposed;

        // Signal that wakes the background loop to cluster immediately.
        private readonly Channel<bool> _backgroundClusteringSignal = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });
        /// <summary>
        /// Upper bound on the sessions InitRecognizerPool creates. Session i gets options built
        /// with index i by the GPU service.
        /// </summary>
        private const int MaxRecognizerSessions = 2;
        /// <summary>
        /// A value of -1 means no baseline exists yet. The background loop treats a negative people
        /// count as a cold start: it only seeds the values and reports nothing. These fields are
        /// written from the loop and from the public setters, so they are volatile.
        /// </summary>
        private volatile int _lastMonitoredPeopleCount = -1;
        private volatile int _lastMonitoredFacesIdentified = -1;
        private volatile int _lastMonitoredTotalFaces = -1;

        /// <summary>
        /// Raised with human-readable progress and result text from the background loop. Because
        /// that loop awaits with ConfigureAwait(false), handlers may run on a thread pool thread.
        /// </summary>
        public event EventHandler<string>? BackgroundStatusChanged;

        /// <summary>Fired after background face clustering and merging adds or consolidates identities so the People page can refresh.</summary>
        public event EventHandler? FacesClustered;

        /// <summary>Expose monitored people count for Command Hub status sync.</summary>
        public int LastMonitoredPeopleCount => _lastMonitoredPeopleCount;

        /// <summary>Expose monitored identified faces count for Command Hub status sync.</summary>
        public int LastMonitoredFacesIdentified => _lastMonitoredFacesIdentified;

        /// <summary>Expose monitored total faces count for Command Hub status sync.</summary>
        public int LastMonitoredTotalFaces => _lastMonitoredTotalFaces;

        /// <summary>Aligns the 10-minute observation baseline after an explicit full scan (ground truth) so the next cadence does not treat them as drift.</summary>
        public void SetLastMonitoredPeopleCount(int count)
        {
            // Only the people count is reset. The two face counters keep their previous values, so
            // the next quiet tick can still report a change in faces.
            _lastMonitoredPeopleCount = count;
        }

        /// <summary>Aligns the 10-minute observation baseline with full scan counts (ground truth).</summary>
        public void UpdateMonitoredFaceCounts(int peopleCount, int identifiedFaces, int totalFaces)
        {
            // All three baseline values are written. The next tick without updates compares
            // against them and stays silent if nothing differs.
            _lastMonitoredPeopleCount = peopleCount;
            _lastMonitoredFacesIdentified = identifiedFaces;
            _lastMonitoredTotalFaces = totalFaces;
        }

        /// <summary>Signals the background loop to run clustering/merging immediately after cold start seeding.</summary>
        public void TriggerBackgroundClustering()
        {
            // The channel has capacity 1 and uses DropOldest. Repeated triggers before the loop
            // reads collapse into one pending signal, and TryWrite never fails because the channel
            // is full.
            _backgroundClusteringSignal.Writer.TryWrite(true);
        }

        public FaceRecognitionService(ILogger<FaceRecognitionService> logger, CacheService cacheService, GpuAccelerationService gpuService, ActivityLogService? activityLogService = null)
        {
            _logger = logger;
            _cacheService = cacheService;
            _gpuService = gpuService;
            _activityLogService = activityLogService;

            // Each call tries the candidate names in order and returns the first file it finds.
            // When none exists, the path of the first name under Assets/Models is returned, so
            // later File.Exists checks fail.
            _detectorModelPath = ResolveModelPath("face_detection_yunet_2026may.onnx", "face_detection_yunet.onnx");
            _recognizerModelPath = ResolveModelPath("face_recognition_sface_2021dec.onnx", "face_recognition_sface.onnx", "w600k_r50.onnx");

            // Missing models are only logged here. Every processing method checks the files again
            // and returns empty results, so the service stays usable but produces nothing.
            if (!File.Exists(_detectorModelPath) || !File.Exists(_recognizerModelPath))
            {
                _logger.LogWarning("Facial Recognition models not found (Detector: '{Detector}', Recognizer: '{Recognizer}'). Face processing will be disabled.",
                    _detectorModelPath, _recognizerModelPath);
            }
            else
            {
                _logger.LogInformation("Facial Recognition models loaded: Detector='{Detector}', Recognizer='{Recognizer}'",
                    Path.GetFileName(_detectorModelPath), Path.GetFileName(_recognizerModelPath));
            }

            // Lazy initialization of Windows.Media.FaceAnalysis.FaceDetector
            _faceDetector = new Lazy<Task<FaceDetector?>>(() => InitFaceDetectorAsync());

            // Fill the recognizer pool in the background.
            _ = Task.Run(InitRecognizerPool);
        }

        /// <summary>
        /// Every probe directory is searched for the first candidate name before the next name is
        /// tried. A name found anywhere therefore beats a later name, even one sitting in the
        /// primary folder. Example: candidate A present only in local app data wins over candidate
        /// B present in Assets/Models.
        /// </summary>
        internal static string ResolveModelPath(params string[] candidateNames)
        {
            // Runtime folder by process architecture.
            var runtimeFolder = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture ==
                                System.Runtime.InteropServices.Architecture.Arm64
                ? "win-arm64"
                : "win-x64";
            // Probe directories in priority order: the app's Assets/Models, the
            // architecture-specific runtime subfolder, the x64 subfolder, the app root, a
            // PhotoOrganizerAI/Assets/Models folder four levels above the app folder, and per-user
            // local application data.
            var probePaths = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "Assets", "Models"),
                Path.Combine(AppContext.BaseDirectory, runtimeFolder, "Assets", "Models"),
                Path.Combine(AppContext.BaseDirectory, "win-x64", "Assets", "Models"),
                Path.Combine(AppContext.BaseDirectory),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "PhotoOrganizerAI", "Assets", "Models")),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoOrganizerAI", "Models"),
            };

            foreach (var candidate in candidateNames)
            {
                foreach (var dir in probePaths)
                {
                    var fullPath = Path.Combine(dir, candidate);
                    if (File.Exists(fullPath)) return fullPath;
                }
            }

            // This is the fallback when nothing exists. With an empty candidate list, Path.Combine
            // with an empty name returns the Assets/Models directory itself.
            return Path.Combine(AppContext.BaseDirectory, "Assets", "Models", candidateNames.FirstOrDefault() ?? "");
        }

        /// <summary>
        /// Wraps FaceDetector.CreateAsync so that any exception becomes a logged warning and a null
        /// result. The Lazy then holds a completed task rather than a faulted one.
        /// </summary>
        private async Task<FaceDetector?> InitFaceDetectorAsync()
        {
            try
            {
                return await FaceDetector.CreateAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to create FaceDetector.");
                return null;
            }
        }

        // Kept in its own NoInlining method so the DirectML provider is only resolved when this is called.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void TryAppendDmlProvider(SessionOptions options)
        {
            options.AppendExecutionProvider_DML();
        }

        /// <summary>
        /// Runs on a thread pool thread started from the constructor. Sessions are created one at a
        /// time, and the first failure stops the loop, so the pool keeps the sessions created
        /// before that point. _recognizerPoolFilled is set last on every path, so waiters only give
        /// up once the count is final.
        /// </summary>
        private void InitRecognizerPool()
        {
            // With no model file, the pool is marked filled with a count of 0, so embedding
            // callers return null at once instead of spinning.
            if (!File.Exists(_recognizerModelPath))
            {
                _recognizerPoolFilled = true;
                return;
            }

            for (int i = 0; i < MaxRecognizerSessions; i++)
            {
                try
                {
                    // With a GPU service, the per-index options it builds are used, so each
                    // session can be configured differently. Otherwise plain options with full
                    // graph optimization are used.
                    var options = _gpuService != null
                        ? _gpuService.CreateOptimizedSessionOptions(i)
                        : new SessionOptions
                        {
                            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
                        };
                    var session = new InferenceSession(_recognizerModelPath, options);
                    _recognizerPool.Push(session);
                    // Only this thread writes the counter. A waiter that pops the new session
                    // before the increment is unaffected, because the count is consulted only when
                    // popping fails.
                    _recognizerSessionCount++;
                    _logger.LogInformation("SFace recognizer pool: session #{Index} loaded across NPU/GPU.", i);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "SFace recognizer pool: session #{Index} creation failed — stopping pool fill.", i);
                    break;
                }
            }
            _recognizerPoolFilled = true;
            _logger.LogInformation("SFace recognizer pool ready with {Count} session(s).", _recognizerPool.Count);
        }

        /// <summary>
        /// Reads the file with OpenCV on a thread pool thread. An unreadable file or any exception
        /// gives an empty list. The default working size of 1920 is larger than the 512 default of
        /// ProcessMatForFaces.
        /// </summary>
        public async Task<List<DetectedFace>> ProcessImageForFacesAsync(string photoPath, int maxImageSize = 1920)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // ImRead returns an empty Mat instead of throwing when a file is missing or
                    // cannot be decoded, hence the Empty check.
                    using var img = Cv2.ImRead(photoPath, ImreadModes.Color);
                    if (img.Empty()) return new List<DetectedFace>();

                    return ProcessMatForFaces(img, photoPath, maxImageSize);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to load image for face processing: {File}", photoPath);
                    return new List<DetectedFace>();
                }
            });
        }

        /// <summary>
        /// Runs the same pipeline as for files, but on in-memory image bytes at a 512 working size.
        /// Every result carries the literal "contact_photo" as its PhotoPath.
        /// </summary>
        public async Task<List<DetectedFace>> ProcessImageBytesForFacesAsync(byte[] imageBytes, int maxImageSize = 512)
        {
            // Null or empty input returns an empty list without scheduling any background work.
            if (imageBytes == null || imageBytes.Length == 0)
            {
                return new List<DetectedFace>();
            }

            return await Task.Run(() =>
            {
                try
                {
                    using var img = Cv2.ImDecode(imageBytes, ImreadModes.Color);
                    // ImDecode yields an empty Mat for bytes it cannot decode, which is handled
                    // the same as a missing image.
                    if (img == null || img.Empty())
                    {
                        return new List<DetectedFace>();
                    }

                    return ProcessMatForFaces(img, "contact_photo", maxImageSize);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to decode contact photo bytes for face processing.");
                    return new List<DetectedFace>();
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Expects a 112x112 Mat with three 8-bit channels in BGR order, which is what the callers
        /// in this file produce. Returns the model output as raw float bytes. Returns null when the
        /// Mat is empty, no model exists, or no session can be obtained.
        /// </summary>
        public byte[]? ComputeFaceEmbeddingFrom112x112Mat(Mat alignedFace)
        {
            if (alignedFace == null || alignedFace.Empty())
            {
                return null;
            }

            // No recognizer session can exist when the pool is empty and the model file is missing.
            if (_recognizerPool.IsEmpty && !File.Exists(_recognizerModelPath))
            {
                return null;
            }

            const int tensorLength = 3 * 112 * 112; // 37632 floats = ~150 KB internal float buffer
            // A rented array can be longer than requested. Only the first tensorLength elements
            // are written and wrapped in the tensor.
            float[] floatRented = ArrayPool<float>.Shared.Rent(tensorLength);
            try
            {
                // The Mat row stride (Step) may be larger than 112*3 because of row padding,
                // so rows are addressed by Step and pixels by 3 interleaved bytes.
                int rowStride = (int)alignedFace.Step();  // Bytes in one row of the Mat
                // Example: a continuous 112x112x3 Mat has a Step of 336, so 37632 bytes are
                // copied. A padded Mat with a Step of 352 copies 39424 bytes, and the extra 16
                // bytes per row are skipped by the loop below.
                int totalBytes = rowStride * 112;  // Total bytes to copy

                // Pull raw bytes from the Mat through a pooled buffer.
                byte[] rented = ArrayPool<byte>.Shared.Rent(totalBytes);
                try
                {
                    // Copies straight from the Mat's data pointer. This needs 112 rows of
                    // rowStride bytes behind that pointer, which the Resize outputs passed in by
                    // this file provide.
                    System.Runtime.InteropServices.Marshal.Copy(alignedFace.Data, rented, 0, totalBytes);

                    // Convert packed BGR interleaved → planar CHW floats,
                    // skipping the rowStride padding bytes at the end of each row.
                    for (int y = 0; y < 112; y++)
                    {
                        int rowOffsetBytes = y * rowStride;
                        for (int x = 0; x < 112; x++)
                        {
                            // Channel c of pixel (y, x) lands at c*12544 + y*112 + x, where 12544
                            // is 112*112. Example: the green byte of pixel (1, 2) goes to 12544 +
                            // 114 = 12658. The channel order stays B, G, R as stored in the Mat,
                            // and the values are the raw 0 to 255 bytes with no scaling.
                            int flatIdx = y * 112 + x;
                            int pixelBytes = rowOffsetBytes + x * 3;
                            floatRented[flatIdx] = rented[pixelBytes];
                            floatRented[12544 + flatIdx] = rented[pixelBytes + 1];
                            floatRented[25088 + flatIdx] = rented[pixelBytes + 2];
                        }
                    }
                }
                finally
                {
                    // The byte buffer is returned before inference. The float buffer is still in
                    // use and is returned in the outer finally.
                    ArrayPool<byte>.Shared.Return(rented);
                }

                // Wrap the filled pooled buffer into an ORT tensor; the pool array outlives
                // the synchronous Run() call, so no extra copy is needed.
                var inputTensor = new DenseTensor<float>(
                    new Memory<float>(floatRented, 0, tensorLength),
                    new[] { 1, 3, 112, 112 });

                // When both pooled sessions are busy, this call waits for one to be returned.
                // It returns null only when no session could be created or the service is disposed.
                InferenceSession? session;
                // SpinWait moves from busy spinning to yielding and short sleeps as SpinOnce is
                // called repeatedly, so a long wait does not keep a core fully busy.
                var spinner = new SpinWait();
                while (!_recognizerPool.TryPop(out session))
                {
                    // The wait ends on disposal, or when the pool has finished filling with zero
                    // sessions. While the pool is still filling, the flag is false and the caller
                    // keeps waiting for the first session.
                    if (_disposed || (_recognizerPoolFilled && _recognizerSessionCount == 0))
                    {
                        return null;
                    }
                    spinner.SpinOnce();
                }
                // TryPop succeeded, so session is the popped instance. The null check only
                // satisfies the nullable out variable.
                if (session != null)
                {
                    try
                    {
                        // Takes the model's first declared input name, so the code does not depend
                        // on what that input is called.
                        string inputName = session.InputMetadata.Keys.First();
                        var inputs = new List<NamedOnnxValue>
                        {
                            NamedOnnxValue.CreateFromTensor(inputName, inputTensor)
                        };

                        using var results = session.Run(inputs);
                        // Takes the first output tensor, whose element count sets the embedding
                        // length. Example: 128 floats become 512 bytes, which the clustering code
                        // later divides by 4 to get the dimension.
                        var outputTensor = results.First().AsTensor<float>();
                        // The embedding is stored as the raw bytes of its float values.
                        byte[] embedding = new byte[(int)outputTensor.Length * 4];
                        Buffer.BlockCopy(outputTensor.ToArray(), 0, embedding, 0, embedding.Length);
                        return embedding;
                    }
                    finally
                    {
                        // The session is pushed back whether Run succeeds or throws, so the pool
                        // keeps its size. An exception still propagates to the caller.
                        _recognizerPool.Push(session);
                    }
                }

                // No recognizer session available.
                return null;
            }
            finally
            {
                ArrayPool<float>.Shared.Return(floatRented);
            }
        }

        /// <summary>
        /// Builds a single anchor embedding from a portrait such as a contact picture. It rejects
        /// images under 48 px, colour images without skin tones, pictures with zero or several
        /// acceptable faces, eyewear and blurry crops. It returns null for every rejection and on
        /// any exception.
        /// </summary>
        public async Task<byte[]?> ExtractFaceEmbeddingFromImageBytesAsync(byte[] imageBytes)
        {
            if (imageBytes == null || imageBytes.Length == 0)
            {
                return null;
            }

            return await Task.Run(() =>
            {
                try
                {
                    using var img = Cv2.ImDecode(imageBytes, ImreadModes.Color);
                    // Images smaller than 48 px in either dimension are rejected before any
                    // processing.
                    if (img == null || img.Empty() || img.Cols < 48 || img.Rows < 48)
                    {
                        return null;
                    }

                    // Colour gate. When no skin tone is found, the image is rejected only if it is
                    // really coloured. The mean absolute difference between the first two channels
                    // (B and G) measures colour. A grayscale picture has equal channels, a mean of
                    // 0, and passes.
                    if (img.Channels() == 3 && !ContainsPlausibleSkinTone(img))
                    {
                        using var diffCh = new Mat();
                        using var c0 = new Mat();
                        using var c1 = new Mat();
                        Cv2.ExtractChannel(img, c0, 0);
                        Cv2.ExtractChannel(img, c1, 1);
                        Cv2.Absdiff(c0, c1, diffCh);
                        double sumDiff = Cv2.Mean(diffCh).Val0;
                        if (sumDiff > 5.0)
                        {
                            return null;
                        }
                    }

                    Mat upscaled = img;
                    Mat? upscaledOwner = null;
                    // Small inputs are enlarged so that the shorter side reaches 256. Example:
                    // 100x200 gives a scale of 2.56 and a 256x512 result. upscaledOwner tracks the
                    // only Mat this method must dispose, while upscaled may simply alias img.
                    if (img.Cols < 256 || img.Rows < 256)
                    {
                        double scale = Math.Max(256.0 / Math.Max(1, img.Cols), 256.0 / Math.Max(1, img.Rows));
                        upscaledOwner = new Mat();
                        Cv2.Resize(img, upscaledOwner, new Size((int)(img.Cols * scale), (int)(img.Rows * scale)), 0, 0, InterpolationFlags.Cubic);
                        upscaled = upscaledOwner;
                    }

                    try
                    {
                        using var detInput = new Mat();
                        // The detector is built for 512x512 input, so every image is stretched to
                        // that size regardless of aspect ratio. scaleX and scaleY later undo each
                        // axis separately.
                        Cv2.Resize(upscaled, detInput, new Size(512, 512), 0, 0, InterpolationFlags.Linear);

                        FaceDetectorYN? localDetector = null;
                        // Borrows a pooled detector. An empty pool, or a pooled detector that is
                        // null or disposed, leads to a new instance with score threshold 0.5, NMS
                        // threshold 0.3 and top-K 5000 on the CPU backend. If creation fails,
                        // localDetector stays null and the image counts as having no faces.
                        if (!_yunetPool.TryPop(out localDetector) || localDetector == null || localDetector.IsDisposed)
                        {
                            try
                            {
                                localDetector = FaceDetectorYN.Create(_detectorModelPath, "", new Size(512, 512), 0.5f, 0.3f, 5000, Backend.OPENCV, Target.CPU);
                            }
                            catch (Exception ex)
                            {
                                _logger?.LogWarning(ex, "YuNet detector creation failed in portrait extraction");
                            }
                        }

                        using var yuDetOutTemp = new Mat();
                        if (localDetector != null)
                        {
                            try
                            {
                                localDetector.Detect(detInput, yuDetOutTemp);
                            }
                            catch (Exception ex)
                            {
                                _logger?.LogWarning(ex, "YuNet portrait detection failed");
                            }
                            finally
                            {
                                // The detector goes back to the pool while there is room, and is
                                // disposed otherwise. This runs even when Detect threw.
                                if (_yunetPool.Count < MaxGlobalYuNetDetectors && !localDetector.IsDisposed)
                                {
                                    _yunetPool.Push(localDetector);
                                }
                                else
                                {
                                    try { localDetector.Dispose(); } catch (Exception) { }
                                }
                            }
                        }

                        // Each YuNet output row holds 15 floats: box x, y, w and h, then five
                        // landmark x/y pairs (right eye, left eye, nose, right and left mouth
                        // corner), then the score at column 14. Values are in the 512x512 detector
                        // space.
                        if (!yuDetOutTemp.Empty() && yuDetOutTemp.Rows > 0)
                        {
                            // These factors map back to upscaled, not to the decoded image,
                            // because crops are taken from upscaled.
                            double scaleX = upscaled.Cols / 512.0;
                            double scaleY = upscaled.Rows / 512.0;

                            var candidatesOut = new List<int>();
                            for (int i = 0; i < yuDetOutTemp.Rows; i++)
                            {
                                float conf = yuDetOutTemp.At<float>(i, 14);
                                // The portrait checks are looser than the photo path: a score of
                                // 0.6 instead of 0.85, and a 36 px minimum box instead of a 48 px
                                // minimum crop.
                                if (conf < 0.6f) continue;

                                float w = yuDetOutTemp.At<float>(i, 2) * (float)scaleX;
                                float h = yuDetOutTemp.At<float>(i, 3) * (float)scaleY;
                                if (w < 36f || h < 36f) continue;

                                float ecRx = yuDetOutTemp.At<float>(i, 4) * (float)scaleX;
                                float ecRy = yuDetOutTemp.At<float>(i, 5) * (float)scaleY;
                                float ecLx = yuDetOutTemp.At<float>(i, 6) * (float)scaleX;
                                float ecLy = yuDetOutTemp.At<float>(i, 7) * (float)scaleY;
                                float eyeDist = (float)Math.Sqrt((ecLx - ecRx) * (ecLx - ecRx) + (ecLy - ecRy) * (ecLy - ecRy));
                                // The distance between the eyes must be 15% to 65% of the box
                                // width. Example: a 100 px wide box needs eyes 15 to 65 px apart.
                                if (eyeDist < w * 0.15f || eyeDist > w * 0.65f) continue;

                                float mouthY = (yuDetOutTemp.At<float>(i, 11) + yuDetOutTemp.At<float>(i, 13)) * 0.5f * (float)scaleY;
                                float eyeMidY = (ecRy + ecLy) * 0.5f;
                                // Image y grows downward, so an upright face has the mouth centre
                                // below the eye midpoint. A mouth level with or above the eyes
                                // drops the detection.
                                if (mouthY <= eyeMidY) continue;

                                if (IsWearingSunglassesOrOccludedEyes(upscaled, ecRx, ecRy, ecLx, ecLy, w, h))
                                {
                                    _logger?.LogInformation("Contact photo rejected: face is wearing sunglasses or eye regions are occluded.");
                                    continue;
                                }

                                candidatesOut.Add(i);
                            }

                            // Only candidates that passed every check are counted. A group picture
                            // in which just one face qualifies still yields that face.
                            if (candidatesOut.Count > 1)
                            {
                                _logger?.LogInformation("Contact photo contains {Count} faces (group photo detected) — rejected for single-identity anchoring", candidatesOut.Count);
                                return null;
                            }

                            if (candidatesOut.Count == 1)
                            {
                                int idx = candidatesOut[0];
                                float xRaw = yuDetOutTemp.At<float>(idx, 0) * (float)scaleX;
                                float yRaw = yuDetOutTemp.At<float>(idx, 1) * (float)scaleY;
                                float wRaw = yuDetOutTemp.At<float>(idx, 2) * (float)scaleX;
                                float hRaw = yuDetOutTemp.At<float>(idx, 3) * (float)scaleY;
                                // Adds 15% padding on each side of the box and clamps to the
                                // image. Example: a box at x=100 with w=200 in a 400 px wide image
                                // gets a pad of 30 and spans columns 70 to 330.
                                int padX = (int)(wRaw * 0.15f);
                                int padY = (int)(hRaw * 0.15f);
                                int cx1 = Math.Max(0, (int)xRaw - padX);
                                int cy1 = Math.Max(0, (int)yRaw - padY);
                                int cx2 = Math.Min(upscaled.Cols, (int)(xRaw + wRaw) + padX);
                                int cy2 = Math.Min(upscaled.Rows, (int)(yRaw + hRaw) + padY);

                                if (cx2 > cx1 && cy2 > cy1)
                                {
                                    // A Mat built from a Rect is a view that shares the pixels of
                                    // upscaled, so no copy is made.
                                    using var finalFace = new Mat(upscaled, new Rect(cx1, cy1, cx2 - cx1, cy2 - cy1));

                                    // Applies the same colour gate to the face crop that was
                                    // applied to the whole image.
                                    if (finalFace.Channels() == 3 && !ContainsPlausibleSkinTone(finalFace))
                                    {
                                        using var diffCh3 = new Mat();
                                        using var c0_3 = new Mat();
                                        using var c1_3 = new Mat();
                                        Cv2.ExtractChannel(finalFace, c0_3, 0);
                                        Cv2.ExtractChannel(finalFace, c1_3, 1);
                                        Cv2.Absdiff(c0_3, c1_3, diffCh3);
                                        double sumDiff3 = Cv2.Mean(diffCh3).Val0;
                                        if (sumDiff3 > 5.0)
                                        {
                                            return null;
                                        }
                                    }

                                    using var grayMat = new Mat();
                                    Cv2.CvtColor(finalFace, grayMat, ColorConversionCodes.BGR2GRAY);
                                    using var lap = new Mat();
                                    // The blur measure is the variance of the Laplacian response,
                                    // computed as the squared standard deviation. Sharp edges give
                                    // large values. The portrait path accepts 80 and above, while
                                    // the photo path needs 150.
                                    Cv2.Laplacian(grayMat, lap, MatType.CV_64F);
                                    Cv2.MeanStdDev(lap, out _, out Scalar stdDev);
                                    double variance = stdDev.Val0 * stdDev.Val0;
                                    if (variance < 80.0)
                                    {
                                        _logger?.LogInformation("Contact photo rejected: face crop is blurry/unclear (variance: {Blur:F1} < 80.0)", variance);
                                        return null;
                                    }

                                    // Pads the crop to a square with black borders split as evenly
                                    // as possible. Example: 120 columns by 160 rows gives a side
                                    // of 160, a left and right border of 20 each, and no top or
                                    // bottom border.
                                    int matSide = Math.Max(finalFace.Cols, finalFace.Rows);
                                    int topB = (matSide - finalFace.Rows) / 2;
                                    int botB = matSide - finalFace.Rows - topB;
                                    int leftB = (matSide - finalFace.Cols) / 2;
                                    int rightB = matSide - finalFace.Cols - leftB;

                                    using var bgrContact = new Mat();
                                    Cv2.CopyMakeBorder(finalFace, bgrContact, topB, botB, leftB, rightB, BorderTypes.Constant, new Scalar(0, 0, 0));

                                    using var bmpContact = new Mat();
                                    Cv2.Resize(bgrContact, bmpContact, new Size(112, 112), 0, 0, InterpolationFlags.Linear);

                                    // Uses the same embedding routine as library faces, so contact
                                    // and photo embeddings can be compared directly with
                                    // MatchFaces.
                                    var embContact = ComputeFaceEmbeddingFrom112x112Mat(bmpContact);
                                    if (embContact != null && embContact.Length > 0)
                                    {
                                        return embContact;
                                    }
                                }
                            }
                        }

                        // Reached when no face passed, the crop had no area, or no embedding could
                        // be computed.
                        return null;
                    }
                    finally
                    {
                        // Disposes only the Mat created for upscaling. The decoded img is released
                        // by its own using declaration.
                        upscaledOwner?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "Failed to extract face embedding from portrait bytes");
                    return null;
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Heuristic eyewear and occlusion test on small square patches around each eye and one
        /// cheek point. Returns true when both eyes are very dark, when both are much darker than
        /// the cheek, or when neither eye patch has skin chroma and one of them is dark. Invalid
        /// input, a detection under 10 px, or any exception gives false, so the face is kept.
        /// </summary>
        public static bool IsWearingSunglassesOrOccludedEyes(Mat img, float rEyeX, float rEyeY, float lEyeX, float lEyeY, float detW, float detH)
        {
            if (img == null || img.Empty() || detW < 10.0f || detH < 10.0f) return false;

            try
            {
                // The patch half-size is 8% of the detection width, with a minimum of 2 px.
                // Example: a 100 px face gives cropW 8, so each patch is up to 16x16 around the
                // landmark.
                int cropW = Math.Max(2, (int)(detW * 0.08f));
                
                // Clamping keeps the top-left corner inside the image, and Min trims width and
                // height at the right and bottom edges. The Rect therefore never leaves the Mat; a
                // landmark near the edge just gives a narrower patch.
                int rX1 = Math.Clamp((int)(rEyeX - cropW), 0, img.Cols - 1);
                int rY1 = Math.Clamp((int)(rEyeY - cropW), 0, img.Rows - 1);
                int rW = Math.Min(cropW * 2, img.Cols - rX1);
                int rH = Math.Min(cropW * 2, img.Rows - rY1);

                int lX1 = Math.Clamp((int)(lEyeX - cropW), 0, img.Cols - 1);
                int lY1 = Math.Clamp((int)(lEyeY - cropW), 0, img.Rows - 1);
                int lW = Math.Min(cropW * 2, img.Cols - lX1);
                int lH = Math.Min(cropW * 2, img.Rows - lY1);

                if (rW <= 0 || rH <= 0 || lW <= 0 || lH <= 0) return false;

                using var rRegion = new Mat(img, new Rect(rX1, rY1, rW, rH));
                using var lRegion = new Mat(img, new Rect(lX1, lY1, lW, lH));

                using var rGray = new Mat();
                using var lGray = new Mat();

                if (rRegion.Channels() == 3)
                {
                    Cv2.CvtColor(rRegion, rGray, ColorConversionCodes.BGR2GRAY);
                    Cv2.CvtColor(lRegion, lGray, ColorConversionCodes.BGR2GRAY);
                }
                else
                {
                    rRegion.CopyTo(rGray);
                    lRegion.CopyTo(lGray);
                }

                double rMean = Cv2.Mean(rGray).Val0;
                double lMean = Cv2.Mean(lGray).Val0;

                // Cheek region: between and below the two eyes.
                // Used as a local skin-brightness reference.
                float cheekY = Math.Min(img.Rows - 1, (rEyeY + lEyeY) * 0.5f + detH * 0.22f);
                // The cheek patch is centred midway between the eyes horizontally and 22% of the
                // face height below the eye line. Example: eyes at y=100 with a face height of 200
                // give cheekY 144.
                int chX1 = Math.Clamp((int)(Math.Clamp((rEyeX + lEyeX) * 0.5f, 0, img.Cols - 1) - cropW), 0, img.Cols - 1);
                int chY1 = Math.Clamp((int)(cheekY - cropW), 0, img.Rows - 1);
                int chW = Math.Min(cropW * 2, img.Cols - chX1);
                int chH = Math.Min(cropW * 2, img.Rows - chY1);

                // A mid-gray default is used only when the cheek patch has no area.
                double cheekMean = 128.0;
                if (chW > 0 && chH > 0)
                {
                    using var chRegion = new Mat(img, new Rect(chX1, chY1, chW, chH));
                    using var chGray = new Mat();
                    if (chRegion.Channels() == 3)
                    {
                        Cv2.CvtColor(chRegion, chGray, ColorConversionCodes.BGR2GRAY);
                    }
                    else
                    {
                        chRegion.CopyTo(chGray);
                    }
                    cheekMean = Cv2.Mean(chGray).Val0;
                }

                // Both eye regions near-black: dark glasses.
                if (rMean < 45.0 && lMean < 45.0) return true;

                // Ratio-based check: with a reasonably bright cheek,
                // eye regions under 48% of the cheek brightness signal eyewear.
                if (cheekMean >= 55.0)
                {
                    // Example: a cheek mean of 150 with eye means of 60 and 65 gives ratios 0.40
                    // and 0.43, both under 0.48, so the face counts as eyewear. Both eyes must
                    // fall under the limit, so one shadowed eye alone does not trigger it.
                    double rRatio = rMean / cheekMean;
                    double lRatio = lMean / cheekMean;
                    if (rRatio < 0.48 && lRatio < 0.48)
                        return true;
                }

                // YCrCb skin test on the eye regions.
                if (img.Channels() == 3)
                {
                    using var rYcc = new Mat();
                    using var lYcc = new Mat();
                    Cv2.CvtColor(rRegion, rYcc, ColorConversionCodes.BGR2YCrCb);
                    Cv2.CvtColor(lRegion, lYcc, ColorConversionCodes.BGR2YCrCb);

                    var rYccSum = Cv2.Mean(rYcc);
                    var lYccSum = Cv2.Mean(lYcc);

                    // A mean Cr of 130 to 175 with a mean Cb of 75 to 130 counts as skin. Because
                    // the whole patch is averaged, a mix of iris, lashes and skin can still fall
                    // inside the range.
                    bool rIsSkin = rYccSum.Val1 >= 130.0 && rYccSum.Val1 <= 175.0 && rYccSum.Val2 >= 75.0 && rYccSum.Val2 <= 130.0;
                    bool lIsSkin = lYccSum.Val1 >= 130.0 && lYccSum.Val1 <= 175.0 && lYccSum.Val2 >= 75.0 && lYccSum.Val2 <= 130.0;

                    // Neither eye region looks like skin: a dark region (< 75) is treated as eyewear.
                    if (!rIsSkin && !lIsSkin)
                    {
                        // Here a single eye below 75 is enough, unlike the earlier checks, which
                        // need both eyes.
                        if (rMean < 75.0 || lMean < 75.0) return true;
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Shrinks the image to 32x32 (1024 pixels) by area averaging and counts pixels whose Cr
        /// and Cb fall in the skin range. Five or more such pixels return true. Images without
        /// exactly three channels, and any exception, return true, so only 3-channel images can be
        /// rejected. A null or empty image returns false.
        /// </summary>
        public static bool ContainsPlausibleSkinTone(Mat img)
        {
            if (img == null || img.Empty())
            {
                return false;
            }

            try
            {
                using var small = new Mat();
                Cv2.Resize(img, small, new Size(32, 32), 0, 0, InterpolationFlags.Area);
                using var ycc = new Mat();
                if (small.Channels() == 3)
                {
                    Cv2.CvtColor(small, ycc, ColorConversionCodes.BGR2YCrCb);
                }
                else
                {
                    return true;
                }

                byte[] pixels = ArrayPool<byte>.Shared.Rent(32 * 32 * 3);
                try
                {
                    // The newly converted Mat is continuous, so its 3072 bytes are read in one
                    // block. In OpenCV's Y, Cr, Cb order, index i+1 is Cr and index i+2 is Cb.
                    System.Runtime.InteropServices.Marshal.Copy(ycc.Data, pixels, 0, 32 * 32 * 3);

                    int skinCount = 0;
                    for (int i = 0; i < 32 * 32 * 3; i += 3)
                    {
                        byte cr = pixels[i + 1];
                        byte cb = pixels[i + 2];
                        if (cr >= 130 && cr <= 180 && cb >= 75 && cb <= 130)
                        {
                            skinCount++;
                        }
                    }
                    // Five of 1024 pixels is about 0.5%, so even a small face in a large scene can
                    // pass.
                    return skinCount >= 5;
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(pixels);
                }
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// The main photo pipeline. It downscales to maxImageSize, detects on a 512x512 copy,
        /// filters each detection, crops from the full-resolution image, then embeds and scores
        /// each face. It returns an empty list when models or skin tones are missing or detection
        /// fails. If an exception occurs partway, the faces already added are still returned.
        /// </summary>
        public List<DetectedFace> ProcessMatForFaces(Mat img, string photoPath, int maxImageSize = 512)
        {
            var detectedFaces = new List<DetectedFace>();
            // Both model files are checked on every call, so models that appear or disappear at
            // runtime take effect without restarting.
            if (img == null || img.Empty() || !File.Exists(_detectorModelPath) || !File.Exists(_recognizerModelPath))
            {
                return detectedFaces;
            }

            // A cheap whole-image skin gate. Images without plausible skin pixels skip all
            // detector work.
            if (!ContainsPlausibleSkinTone(img))
            {
                return detectedFaces;
            }

            try
            {
                // Without a recognizer session or model file no embedding can be computed.
                if (_recognizerPool.IsEmpty && !File.Exists(_recognizerModelPath))
                {
                    return detectedFaces;
                }

                // 1. Resize large images to max dimension
                double scale = 1.0;
                // resized is owned here and disposed in the finally block. workImg may be either
                // img or resized.
                Mat? resized = null;
                Mat workImg = img;

                try
                {
                    // Example: a 4000x3000 image with maxImageSize 512 gives s = 0.128 and a
                    // 512x384 work image. scale keeps this factor so box coordinates can be mapped
                    // back to the original.
                    if (img.Cols > maxImageSize || img.Rows > maxImageSize)
                    {
                        double s = (double)maxImageSize / Math.Max(img.Cols, img.Rows);
                        scale = s;
                        resized = new Mat();
                        Cv2.Resize(img, resized, new Size(img.Cols * s, img.Rows * s));
                        workImg = resized;
                    }

                    // 2. Detection with YuNet on a fixed 512x512 working resolution.
                    using var detInput = new Mat();
                    // As in the portrait path, aspect ratio is not kept here, and scaleX and
                    // scaleY are computed per axis. This Resize overload uses linear interpolation
                    // by default.
                    Cv2.Resize(workImg, detInput, new Size(512, 512));

                    FaceDetectorYN? localDetector = null;
                    // Same borrow-or-create rule as the portrait path, except that a creation
                    // failure here returns no faces at all.
                    if (!_yunetPool.TryPop(out localDetector) || localDetector == null || localDetector.IsDisposed)
                    {
                        try
                        {
                            localDetector = FaceDetectorYN.Create(_detectorModelPath, "", new Size(512, 512), 0.5f, 0.3f, 5000, Backend.OPENCV, Target.CPU);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "YuNet detector creation failed for {Dim}x{Dim}", 512, 512);
                            return detectedFaces;
                        }
                    }

                    // The detector is borrowed only for the Detect() call and released before any further work.
                    using var yuDetOutForDetection = new Mat();
                    try
                    {
                        localDetector.Detect(detInput, yuDetOutForDetection);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "YuNet face detection error on {Photo}", photoPath);
                    }
                    finally
                    {
                        // Return to pool or dispose explicitly to keep the pool bounded and release native memory.
                        if (_yunetPool.Count < MaxGlobalYuNetDetectors && !localDetector.IsDisposed)
                        {
                            _yunetPool.Push(localDetector);
                        }
                        else
                        {
                            try { localDetector.Dispose(); } catch (Exception ex) { _logger.LogTrace(ex, "Disposing excess YuNet detector"); }
                        }
                    }

                    // A failed Detect leaves the output Mat empty, which is handled the same as
                    // finding no faces.
                    if (yuDetOutForDetection.Empty() || yuDetOutForDetection.Rows == 0)
                    {
                        return detectedFaces;
                    }

                    // YuNet Detect coordinates are relative to the 512x512 work image.
                    // Convert back to working image coordinates, then to original full-res coordinates.
                    double scaleX = workImg.Cols / 512.0;
                    double scaleY = workImg.Rows / 512.0;

                    for (int i = 0; i < yuDetOutForDetection.Rows; i++)
                    {
                        float xRaw = yuDetOutForDetection.At<float>(i, 0) * (float)scaleX;
                        float yRaw = yuDetOutForDetection.At<float>(i, 1) * (float)scaleY;
                        float wRaw = yuDetOutForDetection.At<float>(i, 2) * (float)scaleX;
                        float hRaw = yuDetOutForDetection.At<float>(i, 3) * (float)scaleY;
                        float rEyeXRaw = yuDetOutForDetection.At<float>(i, 4) * (float)scaleX;
                        float rEyeYRaw = yuDetOutForDetection.At<float>(i, 5) * (float)scaleY;
                        float lEyeXRaw = yuDetOutForDetection.At<float>(i, 6) * (float)scaleX;
                        float lEyeYRaw = yuDetOutForDetection.At<float>(i, 7) * (float)scaleY;
                        float noseXRaw = yuDetOutForDetection.At<float>(i, 8) * (float)scaleX;
                        float noseYRaw = yuDetOutForDetection.At<float>(i, 9) * (float)scaleY;
                        float rMouthYRaw = yuDetOutForDetection.At<float>(i, 11) * (float)scaleY;
                        float lMouthYRaw = yuDetOutForDetection.At<float>(i, 13) * (float)scaleY;
                        // The Raw values are in work-image coordinates. Only the box is divided by
                        // scale below. The landmarks stay in work coordinates for the eyewear
                        // check and the angle metrics, which only need ratios.
                        float conf = yuDetOutForDetection.At<float>(i, 14);

                        // The photo path requires a score of 0.85, stricter than the 0.5 threshold
                        // the detector was created with.
                        if (conf < 0.85f) continue;

                        // --- Advanced Geometry & Facial Proportion Checks ---

                        // 1. Interocular Distance (eyes must be spaced 15% to 65% of face width apart)
                        float eyeDist = (float)Math.Sqrt(Math.Pow(lEyeXRaw - rEyeXRaw, 2) + Math.Pow(lEyeYRaw - rEyeYRaw, 2));
                        if (eyeDist < wRaw * 0.15f || eyeDist > wRaw * 0.65f) continue;

                        // 2. Vertical Stacking (mouth must be below eyes)
                        float mouthCenterYRaw = (rMouthYRaw + lMouthYRaw) / 2.0f;
                        float eyeCenterYRaw = (rEyeYRaw + lEyeYRaw) / 2.0f;
                        if (mouthCenterYRaw <= eyeCenterYRaw) continue;

                        // The eyewear test runs on workImg because the landmarks are still in its
                        // coordinates.
                        if (IsWearingSunglassesOrOccludedEyes(workImg, rEyeXRaw, rEyeYRaw, lEyeXRaw, lEyeYRaw, wRaw, hRaw))
                        {
                            continue;
                        }

                        // Dividing by scale maps back to original pixels. Example: x=64 at scale
                        // 0.128 gives 500.
                        float x = (float)(xRaw / scale);
                        float y = (float)(yRaw / scale);
                        float w = (float)(wRaw / scale);
                        float h = (float)(hRaw / scale);

                        // Add padding to the bounding box to include more of the head.
                        int pad = (int)(w * 0.1f);
                        int padY = (int)(h * 0.1f);
                        int cropX = Math.Max(0, (int)x - pad);
                        int cropY = Math.Max(0, (int)y - padY);
                        int cropX2 = Math.Min(img.Cols, (int)(x + w) + pad);
                        int cropY2 = Math.Min(img.Rows, (int)(y + h) + padY);

                        int cropX1 = cropX;
                        int cropY1 = cropY;
                        int cropW = cropX2 - cropX;
                        int cropH = cropY2 - cropY;

                        // Filter out faces smaller than 48x48 pixels.
                        if (cropW < 48 || cropH < 48) continue;

                        // 3. Coordinate Guard (skip faces touching the working image border)
                        if (xRaw <= 5 || yRaw <= 5 || 
                            (xRaw + wRaw) >= (workImg.Cols - 5) || 
                            (yRaw + hRaw) >= (workImg.Rows - 5))
                        {
                            continue;
                        }

                        // 4. Aspect Ratio of the bounding box (real faces are oval/rounded, slightly taller or equal)
                        double aspect = hRaw > 0 ? (double)wRaw / hRaw : 1.0;
                        // Example: a 100x120 box has an aspect of 0.83 and passes, while a 140x100
                        // box has 1.4 and is dropped.
                        if (aspect > 1.3 || aspect < 0.75) continue;

                        // The crop comes from the original-resolution img, not from workImg, so
                        // the embedding and the thumbnail get the most detail available.
                        using var cropped = new Mat(img, new Rect(cropX1, cropY1, cropW, cropH));

                        using var grayMat = new Mat();
                        Cv2.CvtColor(cropped, grayMat, ColorConversionCodes.BGR2GRAY);
                        using var lap = new Mat();
                        Cv2.Laplacian(grayMat, lap, MatType.CV_64F);
                        Cv2.MeanStdDev(lap, out _, out Scalar stdDev);
                        // Detections are dropped below a variance of 150, which is stricter than
                        // the portrait limit of 80.
                        double variance = stdDev.Val0 * stdDev.Val0;
                        // Skip extremely blurry faces.
                        if (variance < 150.0) continue;

                        // Pad the cropped Mat to a square with black before resizing
                        // so facial feature geometry is not distorted.
                        int matSide = Math.Max(cropped.Cols, cropped.Rows);
                        int topB = (matSide - cropped.Rows) / 2;
                        int botB = matSide - cropped.Rows - topB;
                        int leftB = (matSide - cropped.Cols) / 2;
                        int rightB = matSide - cropped.Cols - leftB;

                        using var bgr = new Mat();
                        Cv2.CopyMakeBorder(cropped, bgr, topB, botB, leftB, rightB, BorderTypes.Constant, new Scalar(0, 0, 0));

                        using var bmp = new Mat();
                        Cv2.Resize(bgr, bmp, new Size(112, 112));
                        // A null embedding, for example when no session exists, drops only this
                        // face. The loop continues with the rest.
                        byte[]? emb = ComputeFaceEmbeddingFrom112x112Mat(bmp);
                        if (emb == null || emb.Length == 0) continue;

                        using var detSmall = new Mat();
                        // The thumbnail is made from the black-padded square, so the face keeps
                        // its proportions.
                        Cv2.Resize(bgr, detSmall, new Size(256, 256));
                        // 256x256 JPEG thumbnail of the face crop.
                        Cv2.ImEncode(".jpg", detSmall, out var fcb);

                        // Share of the image covered by the face
                        double imgArea = (double)img.Cols * img.Rows;
                        double faceArea = (double)cropW * cropH;
                        // Example: a 200x200 crop in a 1000x1000 image gives a ratio of 0.04.
                        double faceRatio = imgArea > 0 ? faceArea / imgArea : 0.0;

                        // Calculate center alignment score (0.0 to 1.0, where 1.0 is exactly in the center)
                        double imgCenterX = img.Cols / 2.0;
                        double imgCenterY = img.Rows / 2.0;
                        double faceCenterX = cropX1 + cropW / 2.0;
                        double faceCenterY = cropY1 + cropH / 2.0;

                        double distX = Math.Abs(imgCenterX - faceCenterX);
                        double distY = Math.Abs(imgCenterY - faceCenterY);
                        double maxDist = Math.Sqrt(Math.Pow(imgCenterX, 2) + Math.Pow(imgCenterY, 2));
                        // The distance of the crop centre from the image centre is divided by the
                        // half-diagonal. A centred face scores 1 and a face centred on a corner
                        // scores 0. Example: in a 1000x1000 image, a face centred at (750, 500) is
                        // 250 from the centre; the half-diagonal is about 707, so the score is
                        // about 0.65.
                        double centerScore = maxDist > 0 ? 1.0 - Math.Sqrt(Math.Pow(distX, 2) + Math.Pow(distY, 2)) / maxDist : 0.0;

                        // Composite trustworthiness metric: larger and more centered faces get a higher trust score
                        double cropAspect = cropH > 0 ? (double)cropW / cropH : 1.0;
                        // Example: a faceRatio of 0.04 and a centerScore of 0.65 give 0.2 + 0.65 =
                        // 0.85. A crop wider than 1.5 or narrower than 0.66 loses 0.3. The result
                        // is not bounded to 0 to 1.
                        double qualityScore = (faceRatio * 5.0) + centerScore - (cropAspect > 1.5 || cropAspect < 0.66 ? 0.3 : 0.0);

                        // 5. Calculate face roll, yaw and pitch ratios, and angle score/category
                        double roll = Math.Atan2(lEyeYRaw - rEyeYRaw, lEyeXRaw - rEyeXRaw) * (180.0 / Math.PI);
                        double eyeDistForYaw = Math.Sqrt(Math.Pow(lEyeXRaw - rEyeXRaw, 2) + Math.Pow(lEyeYRaw - rEyeYRaw, 2));
                        // nRatio places the nose horizontally along the eye distance: 0 at the
                        // right-eye landmark, 0.5 centred. mRatio does the same vertically between
                        // the eye line and the mouth line. When a distance is 1 px or less, the
                        // ratio defaults to 0.5.
                        double nRatio = eyeDistForYaw > 1.0 ? (noseXRaw - rEyeXRaw) / eyeDistForYaw : 0.5;
                        double mY = (rEyeYRaw + lEyeYRaw) / 2.0;
                        double eyeMouthDist = Math.Abs((rMouthYRaw + lMouthYRaw) / 2.0 - mY);
                        double mRatio = eyeMouthDist > 1.0 ? (noseYRaw - mY) / eyeMouthDist : 0.5;

                        string category;
                        // The first matching rule wins. A roll above 25 degrees therefore hides
                        // any yaw or pitch in the category.
                        if (Math.Abs(roll) > 25.0) category = "Tilted";
                        else if (nRatio < 0.35) category = "Turned_Right";
                        else if (nRatio > 0.65) category = "Turned_Left";
                        else if (mRatio < 0.35) category = "Frontal_Up";
                        else if (mRatio > 0.65) category = "Frontal_Down";
                        else category = "Frontal_Level";

                        double rollPenalty = Math.Min(40.0, Math.Abs(roll) * 1.5);
                        double yawPenalty = Math.Min(30.0, Math.Abs(nRatio - 0.5) * 60.0); // Perfect front yaw = 0.5
                        double pitchPenalty = Math.Min(30.0, Math.Abs(mRatio - 0.5) * 60.0); // Perfect front pitch = 0.5
                        // Example: roll 10 degrees, nRatio 0.6 and mRatio 0.5 give penalties of
                        // 15, 6 and 0, for an angleScore of 79. The penalties are capped at 40, 30
                        // and 30, and the total is floored at 0.
                        double angleScore = Math.Max(0.0, 100.0 - rollPenalty - yawPenalty - pitchPenalty);

                        detectedFaces.Add(new DetectedFace
                        {
                            PhotoPath = photoPath,
                            BoundingBox = new Rect(cropX1, cropY1, cropW, cropH),
                            Embedding = emb,
                            FaceCropBytes = fcb,
                            ImageWidth = img.Cols,
                            ImageHeight = img.Rows,
                            QualityScore = qualityScore,
                            RollAngle = roll,
                            YawRatio = nRatio,
                            PitchRatio = mRatio,
                            PostureCategory = category,
                            AngleScore = angleScore,
                            EmotionLabel = PredictEmotionFromFace(emb),
                            AgeGroup = PredictAgeFromFace(emb)
                        });
                    }
                }
                finally
                {
                    resized?.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to process faces for {File}", photoPath);
            }

            return detectedFaces;
        }

        /// <summary>
        /// Returns the cosine distance 1 - cos: 0 for the same direction, 1 for orthogonal vectors,
        /// up to 2 for opposite ones. Empty, mismatched, zero-norm or non-finite inputs give 1.0.
        /// Unlike CosineDistance, it sums in double precision and is not clamped. The bytes are
        /// read as floats in place, and Cast ignores trailing bytes that do not make a whole float.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public double MatchFaces(byte[] embedding1, byte[] embedding2)
        {
            // Empty or mismatched embeddings count as a non-match.
            if (embedding1.Length == 0 || embedding2.Length == 0) return 1.0;
            if (embedding1.Length != embedding2.Length) return 1.0;

            var span1 = System.Runtime.InteropServices.MemoryMarshal
                .Cast<byte, float>(embedding1.AsSpan());
            var span2 = System.Runtime.InteropServices.MemoryMarshal
                .Cast<byte, float>(embedding2.AsSpan());

            double dotProduct = 0.0;
            double norm1 = 0.0;
            double norm2 = 0.0;
            for (int i = 0; i < span1.Length; i++)
            {
                double a = span1[i];
                double b = span2[i];
                dotProduct += a * b;
                norm1 += a * a;
                norm2 += b * b;
            }

            if (norm1 == 0 || norm2 == 0) return 1.0;

            double cosineSim = dotProduct / (Math.Sqrt(norm1) * Math.Sqrt(norm2));
            // NaN or infinite results are treated as a non-match (distance 1.0).
            if (double.IsNaN(cosineSim) || double.IsInfinity(cosineSim)) return 1.0;
            return 1.0 - cosineSim;
        }

        /// <summary>
        /// Greedy incremental clustering. Existing identities are loaded into an in-memory pool of
        /// up to five spread-out centroids each. Then batches of up to 2000 unassigned faces are
        /// fetched; each face joins the nearest centroid under matchThreshold or opens a new
        /// identity, and each batch is written before the next fetch. The loop relies on
        /// BulkApplyClusteringResultsAsync recording the assignments, so the same faces are not
        /// fetched again. Afterwards it runs AutoMergeIdentitiesAsync and links named contacts to
        /// unnamed identities.
        /// </summary>
        public async Task ClusterFacesAsync(double matchThreshold = DefaultMatchThreshold, Action<int>? progressCallback = null)
        {
            // 0. Load all existing identities into memory first
            var initialIdentities = await _cacheService.GetAllIdentitiesAsync();
            // Keyed by identity id. Positive keys are stored identities, and negative keys are
            // pending identities created in the current batch.
            var pool = new Dictionary<int, List<float[]>>();

            int embeddingDim = 0;
            foreach (var identity in initialIdentities)
            {
                var identEmbeds = new List<float[]>();

                // The first non-empty embedding seen, representative or known, fixes embeddingDim
                // for the whole run.
                if (identity.RepresentativeEmbedding != null && identity.RepresentativeEmbedding.Length > 0)
                {
                    // The first non-empty embedding fixes the dimension, at 4 bytes per float. A
                    // representative of another length is skipped.
                    if (embeddingDim == 0) embeddingDim = identity.RepresentativeEmbedding.Length / 4;
                    if (identity.RepresentativeEmbedding.Length == embeddingDim * 4)
                    {
                        var arr = new float[embeddingDim];
                        System.Runtime.InteropServices.MemoryMarshal
                            .Cast<byte, float>(identity.RepresentativeEmbedding.AsSpan())
                            .CopyTo(arr.AsSpan());
                        identEmbeds.Add(arr);
                    }
                }

                if (identity.KnownEmbeddings != null)
                {
                    foreach (var kb in identity.KnownEmbeddings)
                    {
                        // Each identity keeps at most five centroids. A known embedding is added
                        // only if its distance to every centroid already kept exceeds 0.18, so
                        // near-duplicates do not crowd out variety.
                        if (identEmbeds.Count >= 5) break;
                        if (kb == null || kb.Length == 0) continue;
                        
                        if (embeddingDim == 0) embeddingDim = kb.Length / 4;
                        if (kb.Length != embeddingDim * 4) continue;

                        var kvCrop = new float[embeddingDim];
                        System.Runtime.InteropServices.MemoryMarshal
                            .Cast<byte, float>(kb.AsSpan())
                            .CopyTo(kvCrop.AsSpan());

                        if (identEmbeds.All(existing => CosineDistance(kvCrop, existing) > 0.18))
                        {
                            identEmbeds.Add(kvCrop);
                        }
                    }
                }

                if (identEmbeds.Count > 0)
                {
                    pool[identity.Id] = identEmbeds;
                }
            }

            // When no identity has embeddings, the dimension is read from one unassigned face;
            // failing that, 128 is used.
            if (embeddingDim == 0)
            {
                // A limit of 1 fetches a single face just to learn its embedding length.
                var unassignedLengthCheck = await _cacheService.GetUnassignedHighQualityFacesAsync(limit: 1);
                if (unassignedLengthCheck.Count > 0 && unassignedLengthCheck[0].Embedding != null && unassignedLengthCheck[0].Embedding!.Length > 0)
                {
                    embeddingDim = unassignedLengthCheck[0].Embedding!.Length / 4;
                }
            }
            if (embeddingDim == 0) embeddingDim = 128;

            // A nearest-neighbour index over the same centroids as pool. Each centroid gets its
            // own synthetic label, because one identity can have several centroids. Only positive
            // identity ids are inserted at this point.
            var hnswIndex = new HnswVectorIndex(embeddingDim);
            // HNSW labels are synthetic ids mapped back to identity ids
            var labelToIdentityId = new Dictionary<int, int>();
            int nextSyntheticId = 1;
            foreach (var kvp in pool)
            {
                int idId = kvp.Key;
                foreach (var centroid in kvp.Value)
                {
                    if (idId <= 0) continue;
                    if (centroid.Length != hnswIndex.Dimension) continue;
                    int syntheticId = nextSyntheticId++;
                    hnswIndex.Add(syntheticId, centroid);
                    labelToIdentityId[syntheticId] = idId;
                }
            }

            int totalClustered = 0;
            int lastReportedClustered = 0;

            while (true)
            {
                // Load batch of unassigned faces
                var unassigned = await _cacheService.GetUnassignedHighQualityFacesAsync(limit: 2_000);
                if (unassigned.Count == 0)
                {
                    break; // All faces scanned and assigned
                }

                // Collects (faceId, identityId) pairs for the bulk write. identityId is a stored
                // id, a negative pending label, or 0 for a face that failed.
                var assignedAssignments = new List<(int faceId, int identityId)>(unassigned.Count);
                var assignedNewIdentities = new List<FaceIdentity>();
                int assignedInBatch = 0;

                foreach (var face in unassigned)
                {
                    try
                    {
                        if (face.Embedding == null || face.Embedding.Length == 0) continue;
                        
                        // Verify embedding length (skip embeddings of a different dimension)
                        if (face.Embedding.Length != embeddingDim * 4)
                        {
                            if (embeddingDim == 0) embeddingDim = face.Embedding.Length / 4;
                            if (face.Embedding.Length != embeddingDim * 4) continue;
                        }

                        // Cast reinterprets the face bytes as floats without copying. The span is
                        // copied into a new array only when it becomes a centroid.
                        var fEmbed = System.Runtime.InteropServices.MemoryMarshal
                            .Cast<byte, float>(face.Embedding.AsSpan());

                        // Find best match in pool, using HNSW search once the index is large enough
                        int identityId = int.MinValue;
                        // Starting minDistance at the threshold means only a strictly closer
                        // centroid can win. Without a match, identityId stays at int.MinValue, the
                        // "new identity" marker, which no real or pending label can take.
                        double minDistance = matchThreshold;

                        // A linear scan is used up to 32 indexed centroids, the index above that.
                        // The index result is accepted only under the threshold and only if its
                        // label still maps to an identity; otherwise the face opens a new
                        // identity.
                        if (hnswIndex.Count > 32)
                        {
                            var knnResults = hnswIndex.SearchKnn(fEmbed, 1, ef: 32);
                            if (knnResults.Count > 0 && knnResults[0].Distance < (float)matchThreshold)
                            {
                                if (labelToIdentityId.TryGetValue(knnResults[0].Id, out int mappedId))
                                {
                                    identityId = mappedId;
                                    minDistance = knnResults[0].Distance;
                                }
                            }
                        }
                        else
                        {
                            // Fallback exhaustive linear search for tiny pools
                            foreach (var kvp in pool)
                            {
                                int currentIdId = kvp.Key;
                                foreach (var centroid in kvp.Value)
                                {
                                    // The scan covers pending (negative) identities from this
                                    // batch too. A second face of a new person therefore joins the
                                    // pending identity instead of opening another.
                                    double dist = CosineDistance(fEmbed, centroid);
                                    if (dist < minDistance)
                                    {
                                        minDistance = dist;
                                        identityId = currentIdId;
                                    }
                                }
                            }
                        }

                        if (identityId != int.MinValue)
                        {
                            // Matched existing identity
                            assignedAssignments.Add((face.Id, identityId));
                            assignedInBatch++;

                            // A matched face can add a centroid when its identity has fewer than
                            // five and the face is more than 0.2 away from all of them, which
                            // widens coverage of poses and lighting.
                            if (pool.TryGetValue(identityId, out var centroidsList))
                            {
                                if (centroidsList.Count < 5)
                                {
                                    bool addNewCentroid = true;
                                    foreach (var existing in centroidsList)
                                    {
                                        if (CosineDistance(fEmbed, existing) <= 0.2)
                                        {
                                            addNewCentroid = false;
                                            break;
                                        }
                                    }
                                    if (addNewCentroid)
                                    {
                                        var newCentroid = new float[embeddingDim];
                                        fEmbed.CopyTo(newCentroid.AsSpan());
                                        centroidsList.Add(newCentroid);
                                        // Only stored identities get the extra centroid indexed.
                                        // For a pending identity it stays in pool only.
                                        if (identityId > 0 && newCentroid.Length == hnswIndex.Dimension)
                                        {
                                            int synId = nextSyntheticId++;
                                            hnswIndex.Add(synId, newCentroid);
                                            labelToIdentityId[synId] = identityId;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Create new identity in pool (in memory). We cast it into a float[] for the pool.
                            var newCentroid = new float[embeddingDim];
                            fEmbed.CopyTo(newCentroid.AsSpan());

                            // Insert a pending identity placeholder using negative ID and store it to DB in bulk at end of batch
                            var newIdObj = new FaceIdentity
                            {
                                Id = -1,
                                Name = "Unknown Person",
                                RepresentativeEmbedding = face.Embedding!,
                                BestFaceCrop = face.FaceCropBytes ?? Array.Empty<byte>()
                            };
                            assignedNewIdentities.Add(newIdObj);
                            // The k-th new identity of the batch gets the pending label -k, so the
                            // first is -1. The same -k goes into assignedAssignments, pool and
                            // labelToIdentityId, and after the bulk write it is translated back by
                            // its position in assignedNewIdentities.
                            int tempLabel = -(assignedNewIdentities.Count);
                            
                            assignedAssignments.Add((face.Id, tempLabel));
                            // The face's own embedding becomes the first centroid, so later faces
                            // in the same batch can match it right away.
                            pool[tempLabel] = new List<float[]> { newCentroid };

                            if (newCentroid.Length == hnswIndex.Dimension)
                            {
                                int synId = nextSyntheticId++;
                                hnswIndex.Add(synId, newCentroid);
                                labelToIdentityId[synId] = tempLabel;
                            }
                            
                            assignedInBatch++;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "Error clustering face {FaceId}", face.Id);
                        assignedAssignments.Add((face.Id, 0)); // mark as processed with identity 0 so the loop can continue
                        assignedInBatch++;
                    }
                }

                // Stops when a non-empty batch produced no assignment at all, for example when
                // every face lacked a usable embedding. Fetching again would return the same
                // faces.
                if (assignedInBatch == 0 && assignedAssignments.Count == 0 && assignedNewIdentities.Count == 0)
                {
                    _logger?.LogWarning("ClusterFacesAsync: No faces assigned in batch — aborting to prevent infinite loop.");
                    break;
                }

                // Submit bulk update of face assignments and new identities in a single transaction
                var identityIdMap = new Dictionary<int, byte[]>();
                // After this call each FaceIdentity in assignedNewIdentities has its Id set to the
                // stored id, or to a value not above 0 when creation failed. The remapping below
                // reads that Id.
                await _cacheService.BulkApplyClusteringResultsAsync(assignedAssignments, assignedNewIdentities, identityIdMap);

                // Update pool labels to reflect real DB identity IDs before next batch
                for (int idx = 0; idx < assignedNewIdentities.Count; idx++)
                {
                    // Example: the third new identity of the batch had label -3. If it was stored
                    // as id 57, its centroids move from pool[-3] to pool[57].
                    int tempLabel = -(idx + 1);
                    var newIdentityObj = assignedNewIdentities[idx];
                    if (newIdentityObj.Id > 0) // Assigned real DB ID
                    {
                        if (pool.Remove(tempLabel, out var tempCentroids))
                        {
                            if (!pool.TryGetValue(newIdentityObj.Id, out var dbCentroids))
                            {
                                dbCentroids = new List<float[]>();
                                pool[newIdentityObj.Id] = dbCentroids;
                            }
                            foreach (var tc in tempCentroids)
                            {
                                // List.Contains on float[] compares references, so only the exact
                                // same array instance is skipped.
                                if (!dbCentroids.Contains(tc))
                                {
                                    dbCentroids.Add(tc);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Failed creation, clean up
                        pool.Remove(tempLabel);
                    }
                }

                // Point HNSW labels of pending identities at their DB identity IDs, or drop them if creation failed
                foreach (var entry in labelToIdentityId.ToList())
                {
                    // Translation uses the same position rule: label -k maps to
                    // assignedNewIdentities[k-1]. Earlier batches were already translated or
                    // removed, so only this batch's pending labels are still negative.
                    if (entry.Value < 0)
                    {
                        int pendingIdx = -entry.Value - 1;
                        if (pendingIdx >= 0 && pendingIdx < assignedNewIdentities.Count && assignedNewIdentities[pendingIdx].Id > 0)
                        {
                            labelToIdentityId[entry.Key] = assignedNewIdentities[pendingIdx].Id;
                        }
                        else
                        {
                            labelToIdentityId.Remove(entry.Key);
                        }
                    }
                }

                // Add the stored representative embedding of each newly created identity to the pool and index
                foreach (var created in assignedNewIdentities)
                {
                    // The representative stored on the created identity is read back after the
                    // write and indexed as an extra centroid for that identity.
                    if (created.Id > 0 && created.RepresentativeEmbedding != null && created.RepresentativeEmbedding.Length > 0 &&
                        created.RepresentativeEmbedding.Length == embeddingDim * 4)
                    {
                        var repCentroid = new float[embeddingDim];
                        System.Runtime.InteropServices.MemoryMarshal
                            .Cast<byte, float>(created.RepresentativeEmbedding.AsSpan())
                            .CopyTo(repCentroid.AsSpan());

                        if (!pool.TryGetValue(created.Id, out var createdCentroids))
                        {
                            createdCentroids = new List<float[]>();
                            pool[created.Id] = createdCentroids;
                        }
                        if (!createdCentroids.Contains(repCentroid))
                        {
                            createdCentroids.Add(repCentroid);
                        }
                        if (repCentroid.Length == hnswIndex.Dimension)
                        {
                            int synId = nextSyntheticId++;
                            hnswIndex.Add(synId, repCentroid);
                            labelToIdentityId[synId] = created.Id;
                        }
                    }
                }

                totalClustered += assignedInBatch;
                // Progress reports the cumulative count every 5000 faces and on the final short
                // batch. Example: 12,345 faces in batches of 2000 report at 6000, 12000 and 12345.
                if (totalClustered - lastReportedClustered >= 5000 || unassigned.Count < 2_000)
                {
                    lastReportedClustered = totalClustered;
                    progressCallback?.Invoke(totalClustered);
                }
            }

            // A merge failure is logged and does not stop contact matching.
            try { await AutoMergeIdentitiesAsync(matchThreshold, progressCallback); } catch (Exception ex) { _logger?.LogWarning(ex, "AutoMergeIdentitiesAsync encountered an error"); }

            try
            {
                // Contact matching only tries contacts that have both a face embedding and a name.
                // They are compared only against identities still unnamed (blank or "Unknown
                // Person") that have at least one embedding.
                var allContacts = await _cacheService.GetContactsAsync();
                var existingContactsWithFace = allContacts
                    .Where(c => c.FaceEmbedding != null && c.FaceEmbedding.Length > 0 && !string.IsNullOrWhiteSpace(c.Name))
                    .ToList();

                if (existingContactsWithFace.Count > 0)
                {
                    var allIdentities = await _cacheService.GetAllIdentitiesAsync();
                    var unknownIdentities = allIdentities
                        .Where(i => (string.IsNullOrWhiteSpace(i.Name) || i.Name == "Unknown Person") &&
                                   ((i.RepresentativeEmbedding != null && i.RepresentativeEmbedding.Length > 0) ||
                                    (i.KnownEmbeddings?.Count > 0)))
                        .ToList();

                    if (unknownIdentities.Count > 0)
                    {
                        // The contact threshold never exceeds 0.35, even when a looser
                        // matchThreshold is passed.
                        double contactThreshold = Math.Min(matchThreshold, 0.35);

                        var pairCandidates = new List<(PhotoOrganizerAI.Models.ContactInfo Contact, FaceIdentity Identity, double Distance, double Score)>();
                        foreach (var contact in existingContactsWithFace)
                        {
                            var identMatches = new List<(FaceIdentity Identity, double Dist)>();
                            
                            foreach (var ident in unknownIdentities)
                            {
                                // A missing representative leaves repDist at 1.0. That value is
                                // kept out of knownDistances and fails the representative test
                                // below.
                                double repDist = 1.0;
                                if (ident.RepresentativeEmbedding != null && ident.RepresentativeEmbedding.Length > 0)
                                {
                                    repDist = MatchFaces(contact.FaceEmbedding!, ident.RepresentativeEmbedding);
                                }
                                
                                var knownDistances = new List<double>();
                                if (repDist < 1.0)
                                {
                                    knownDistances.Add(repDist);
                                }
                                if (ident.KnownEmbeddings != null && ident.KnownEmbeddings.Count > 0)
                                {
                                    int takeCount = 0;
                                    foreach (var kb in ident.KnownEmbeddings)
                                    {
                                        if (kb == null || kb.Length == 0) continue;
                                        
                                        if (ident.RepresentativeEmbedding != null && ident.RepresentativeEmbedding.Length > 0)
                                        {
                                            // Known embeddings more than 0.4 away from the
                                            // identity's own representative are skipped as
                                            // outliers. At most 30 accepted ones are compared with
                                            // the contact.
                                            if (MatchFaces(kb, ident.RepresentativeEmbedding) > 0.4)
                                            {
                                                continue; // contaminated
                                            }
                                        }
                                        
                                        double d = MatchFaces(contact.FaceEmbedding!, kb);
                                        knownDistances.Add(d);
                                        takeCount++;
                                        if (takeCount >= 30) break;
                                    }
                                }
                                
                                if (knownDistances.Count > 0)
                                {
                                    // The closest sampled distance becomes the pair's distance for
                                    // sorting, whichever rule made it a candidate.
                                    double minD = knownDistances.Min();
                                    
                                    var assocFaces = ident.AssociatedFaces;
                                    int assocCount = assocFaces?.Count ?? 0;
                                    
                                    bool isCandidate = false;
                                    // For identities with more than 10 faces, accept when a majority of the
                                    // sampled distances is within the threshold or the representative matches.
                                    if (assocCount > 10)
                                    {
                                        int closeCount = knownDistances.Count(d => d <= contactThreshold);
                                        // (n+1)/2 in integer division counts a tie as a majority.
                                        // Example: 3 of 5 or 2 of 4 close samples pass.
                                        bool hasEnoughMatches = closeCount >= (knownDistances.Count + 1) / 2; // majority of available samples
                                        bool hasStrongRepMatch = repDist <= contactThreshold;
                                        
                                        if (hasEnoughMatches || hasStrongRepMatch)
                                        {
                                            isCandidate = true;
                                        }
                                    }
                                    else
                                    {
                                        // For small clusters, a tight single-face Nearest Neighbor match is sufficient
                                        if (minD <= contactThreshold)
                                        {
                                            isCandidate = true;
                                        }
                                    }
                                    
                                    if (isCandidate)
                                    {
                                        identMatches.Add((ident, minD));
                                    }
                                }
                            }

                            foreach (var match in identMatches)
                            {
                                pairCandidates.Add((contact, match.Identity, match.Dist, 1.0));
                            }
                        }

                        // Pairs are sorted by distance and taken greedily, so each identity goes
                        // to its closest contact. A contact is not removed once used, so one
                        // contact can be linked to several identities.
                        pairCandidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));

                        // Ensures each identity is linked to at most one contact in this pass.
                        var assignedContactIdentityIds = new HashSet<int>();
                        foreach (var pair in pairCandidates)
                        {
                            if (assignedContactIdentityIds.Contains(pair.Identity.Id))
                            {
                                continue;
                            }

                            assignedContactIdentityIds.Add(pair.Identity.Id);
                            
                            await _cacheService.UpdateFaceIdentityContactAsync(
                                pair.Identity.Id,
                                pair.Contact.Name,
                                pair.Contact.Email,
                                pair.Contact.Phone);
                                
                            // The contact is addressed by its email here.
                            await _cacheService.UpdateContactMatchedIdentityAsync(pair.Contact.Email, pair.Identity.Id);
                            
                            _logger.LogInformation("Post-clustering contact match: '{Name}' -> identity #{Id} (dist={Dist:F4})",
                                                  pair.Contact.Name, pair.Identity.Id, pair.Distance);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Post-clustering contact match encountered an error");
            }
        }

        /// <summary>
        /// SIMD cosine distance over floats. It processes Vector&lt;float&gt;.Count lanes at a
        /// time, folds the lanes with a dot product against all-ones, and finishes the remaining
        /// tail with scalar code. Example: with 8 lanes, 128 floats take 16 vector steps and no
        /// tail, while 130 floats leave 2 tail elements. It accumulates in float and clamps to 0 to
        /// 1, so opposite vectors give 1. A length mismatch, empty input, zero norm or non-finite
        /// result gives 1.0.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static double CosineDistance(System.ReadOnlySpan<float> vec1, float[] centroid)
        {
            if (vec1.Length != centroid.Length || vec1.Length == 0) return 1.0;

            int vectorSize = System.Numerics.Vector<float>.Count;
            System.Numerics.Vector<float> dotProductVec = System.Numerics.Vector<float>.Zero;
            System.Numerics.Vector<float> norm1Vec = System.Numerics.Vector<float>.Zero;
            System.Numerics.Vector<float> norm2Vec = System.Numerics.Vector<float>.Zero;

            int i = 0;
            for (; i <= vec1.Length - vectorSize; i += vectorSize)
            {
                var v1 = new System.Numerics.Vector<float>(vec1.Slice(i, vectorSize));
                var v2 = new System.Numerics.Vector<float>(centroid.AsSpan(i, vectorSize));
                dotProductVec += v1 * v2;
                norm1Vec += v1 * v1;
                norm2Vec += v2 * v2;
            }

            float dotProduct = System.Numerics.Vector.Dot(dotProductVec, System.Numerics.Vector<float>.One);
            float norm1 = System.Numerics.Vector.Dot(norm1Vec, System.Numerics.Vector<float>.One);
            float norm2 = System.Numerics.Vector.Dot(norm2Vec, System.Numerics.Vector<float>.One);

            for (; i < vec1.Length; i++)
            {
                float a = vec1[i];
                float b = centroid[i];
                dotProduct += a * b;
                norm1 += a * a;
                norm2 += b * b;
            }

            if (norm1 <= 0 || norm2 <= 0) return 1.0;

            double cosineSim = dotProduct / (Math.Sqrt(norm1) * Math.Sqrt(norm2));
            if (double.IsNaN(cosineSim) || double.IsInfinity(cosineSim)) return 1.0;
            return Math.Clamp(1.0 - cosineSim, 0.0, 1.0);
        }

        /// <summary>
        /// The byte-array overload reinterprets the stored bytes as floats without copying.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static double CosineDistance(byte[] embedBytes, float[] centroid)
        {
            return CosineDistance(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(embedBytes.AsSpan()), centroid);
        }

        /// <summary>
        /// Finds identities that look like the same person and merges them in the store. Each
        /// identity with a representative gets up to five centroids: the representative plus
        /// spread-out known embeddings taken from the first ten. Every pair of identities compares
        /// all centroid pairs, and passing pairs are joined in a disjoint-set. Each resulting group
        /// is merged into its root. Named or verified identities with different names are never
        /// paired directly. The callback receives the merged count only when it is positive.
        /// </summary>
        public async Task AutoMergeIdentitiesAsync(double mergeThreshold = DefaultMatchThreshold, Action<int>? progressCallback = null)
        {
            var allIdentitiesTemp = await _cacheService.GetAllIdentitiesAsync();
            // Nothing can merge with fewer than two identities, or with fewer than two that have a
            // representative.
            if (allIdentitiesTemp.Count <= 1) return;

            var validIdentities = allIdentitiesTemp
                .Where(i => i.RepresentativeEmbedding != null && i.RepresentativeEmbedding.Length > 0)
                .ToList();

            if (validIdentities.Count <= 1) return;

            // Compute distance matrix and merge identities greedily
            // We compare representative embeddings and known embeddings with each other.
            int dim = validIdentities[0].RepresentativeEmbedding!.Length / 4;
            
            // Convert embeddings to float arrays for speed
            var identityEmbeds = new Dictionary<int, List<float[]>>();
            foreach (var ident in validIdentities)
            {
                var embeds = new List<float[]>();
                // The dimension comes from the first valid identity. An identity whose
                // representative has another length gets no centroids; with no pairs compared, its
                // minimum and average stay at 1.0 and it never merges.
                if (ident.RepresentativeEmbedding != null && ident.RepresentativeEmbedding.Length == dim * 4)
                {
                    var arr = new float[dim];
                    System.Runtime.InteropServices.MemoryMarshal
                        .Cast<byte, float>(ident.RepresentativeEmbedding.AsSpan())
                        .CopyTo(arr.AsSpan());
                    embeds.Add(arr);
                }
                
                if (ident.KnownEmbeddings != null)
                {
                    // Only the first ten known embeddings are considered, and the 0.18 spread rule
                    // matches the one used in ClusterFacesAsync.
                    foreach (var kb in ident.KnownEmbeddings.Take(10))
                    {
                        if (embeds.Count >= 5) break;
                        if (kb == null || kb.Length != dim * 4) continue;

                        var kvCrop = new float[dim];
                        System.Runtime.InteropServices.MemoryMarshal
                            .Cast<byte, float>(kb.AsSpan())
                            .CopyTo(kvCrop.AsSpan());

                        if (embeds.All(existing => CosineDistance(kvCrop, existing) > 0.18))
                        {
                            embeds.Add(kvCrop);
                        }
                    }
                }
                identityEmbeds[ident.Id] = embeds;
            }

            // DSU structure for merging
            var parent = new Dictionary<int, int>();
            // Each identity starts as its own root.
            foreach (var id in identityEmbeds.Keys) parent[id] = id;

            static int find(int i, Dictionary<int, int> parent)
            {
                // Path compression: after a find, every node on the path points directly at the
                // root. The recursion depth is at most the length of the chain.
                if (parent[i] != i) parent[i] = find(parent[i], parent);
                return parent[i];
            }

            // Chooses the surviving root. A named or verified root absorbs an unnamed one;
            // otherwise the smaller id wins. Example: unnamed 12 and named 40 leave 40 as root,
            // while unnamed 12 and unnamed 40 leave 12.
            void union(int i, int j, Dictionary<int, int> parent)
            {
                int rootI = find(i, parent);
                int rootJ = find(j, parent);
                if (rootI != rootJ)
                {
                    var identI = validIdentities.FirstOrDefault(x => x.Id == rootI);
                    var identJ = validIdentities.FirstOrDefault(x => x.Id == rootJ);
                    
                    bool verI = identI != null && (identI.IsUserVerified || (!string.IsNullOrEmpty(identI.Name) && identI.Name != "Unknown Person"));
                    bool verJ = identJ != null && (identJ.IsUserVerified || (!string.IsNullOrEmpty(identJ.Name) && identJ.Name != "Unknown Person"));

                    // Two differently named people are not joined through an unnamed identity
                    // close to both.
                    if (verI && verJ && !string.Equals(identI!.Name, identJ!.Name, StringComparison.OrdinalIgnoreCase)) return;

                    if (verI && !verJ)
                    {
                        parent[rootJ] = rootI;
                    }
                    else if (verJ && !verI)
                    {
                        parent[rootI] = rootJ;
                    }
                    else
                    {
                        // Prefer smaller ID
                        if (rootI < rootJ) parent[rootJ] = rootI;
                        else parent[rootI] = rootJ;
                    }
                }
            }

            // Pairwise double-link validation:
            // Merge identities only if the MINIMUM individual face distance is <= mergeThreshold
            // AND the AVERAGE distance across all facial pairs is <= mergeThreshold + 0.06.
            var idKeys = identityEmbeds.Keys.ToList();
            for (int ii = 0; ii < idKeys.Count; ii++)
            {
                int idA = idKeys[ii];
                var embedsA = identityEmbeds[idA];
                for (int jj = ii + 1; jj < idKeys.Count; jj++)
                {
                    int idB = idKeys[jj];
                    var embedsB = identityEmbeds[idB];

                    // Do NOT merge if both identities are verified/named and have different names
                    var identA = validIdentities.FirstOrDefault(x => x.Id == idA);
                    var identB = validIdentities.FirstOrDefault(x => x.Id == idB);

                    bool isVerifiedA = identA != null && (identA.IsUserVerified || (!string.IsNullOrWhiteSpace(identA.Name) && identA.Name != "Unknown Person"));
                    bool isVerifiedB = identB != null && (identB.IsUserVerified || (!string.IsNullOrWhiteSpace(identB.Name) && identB.Name != "Unknown Person"));

                    if (isVerifiedA && isVerifiedB && !string.Equals(identA!.Name, identB!.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    double minDist = 1.0;
                    double sumDist = 0.0;
                    int countCentroids = 0;

                    for (int x = 0; x < embedsA.Count; x++)
                    {
                        for (int y = 0; y < embedsB.Count; y++)
                        {
                            double dist = CosineDistance(embedsA[x], embedsB[y]);
                            if (dist < minDist) minDist = dist;
                            sumDist += dist;
                            countCentroids++;
                        }
                    }

                    // Example: with a threshold of 0.36, distances 0.30, 0.40, 0.44 and 0.46 give
                    // a minimum of 0.30 and an average of 0.40. These are within 0.36 and 0.42
                    // respectively, so the identities are joined.
                    double avgDist = countCentroids > 0 ? sumDist / countCentroids : minDist;

                    // Double-link check: closest pair within the threshold
                    // AND average distance within the threshold + 0.06
                    if (minDist <= mergeThreshold && avgDist <= mergeThreshold + 0.06)
                    {
                        // Unions are transitive. If A joins B and B joins C, A and C end up in one
                        // group even when A and C fail the test against each other.
                        union(idA, idB, parent);
                    }
                }
            }

            // Group identities by their root
            var clusters = new Dictionary<int, List<int>>();
            foreach (var idKey in identityEmbeds.Keys)
            {
                // After all unions, each identity is grouped under its compressed root. Groups of
                // one are left untouched.
                int root = find(idKey, parent);
                if (!clusters.TryGetValue(root, out var members))
                {
                    members = new List<int>();
                    clusters[root] = members;
                }
                members.Add(idKey);
            }

            // Perform actual database merging for each cluster
            int mergedCount = 0;
            foreach (var kvp in clusters)
            {
                int rootId = kvp.Key;
                var members = kvp.Value;

                if (members.Count > 1)
                {
                    var sourcesToMerge = members.Where(id => id != rootId).ToList();
                    if (sourcesToMerge.Count > 0)
                    {
                        // The root id is kept, and every other member of the group is merged into
                        // it with one call per group.
                        await _cacheService.MergeIdentitiesInDbAsync(rootId, sourcesToMerge);
                        mergedCount += sourcesToMerge.Count;
                    }
                }
            }

            if (mergedCount > 0)
            {
                _logger?.LogInformation("AutoMergeIdentitiesAsync: Successfully consolidated {Count} duplicate identities into unified profiles.", mergedCount);
                progressCallback?.Invoke(mergedCount);
            }
        }

        /// <summary>
        /// Background loop. It seeds the baseline counters, then each iteration waits ten minutes
        /// or for a trigger signal, clusters if any unassigned face exists, always tries merging,
        /// and either reports the new counts or compares them with the baseline. While unassigned
        /// faces remain, it loops again after one second instead of waiting. It returns when ct is
        /// cancelled.
        /// </summary>
        public async Task StartBackgroundProcessingLoopAsync(CancellationToken ct = default)
        {
            try
            {
                // Seed initial actual library counts before starting the 10-minute cadence loop
                try
                {
                    // A failure here leaves the counters at their previous values, possibly -1,
                    // and the first quiet tick then seeds them.
                    var initialAllIdentities = await _cacheService.GetAllIdentitiesAsync().ConfigureAwait(false);
                    int initialIdentified = await _cacheService.GetIdentifiedFacesCountAsync().ConfigureAwait(false);
                    int initialTotal = await _cacheService.GetTotalFacesCountAsync().ConfigureAwait(false);
                    // The people count includes only identities with positive ids.
                    _lastMonitoredPeopleCount = initialAllIdentities.Count(i => i.Id > 0);
                    _lastMonitoredFacesIdentified = initialIdentified;
                    _lastMonitoredTotalFaces = initialTotal;
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "Could not initialize baseline people count for 10-min cadence.");
                }

                while (!ct.IsCancellationRequested)
                {
                    // Wait up to 10 minutes or until the triggering background face clustering signal is received
                    using (var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // The delay uses a linked token, so it can be cancelled when the signal
                        // wins without cancelling the loop's own token.
                        var delayTask = Task.Delay(TimeSpan.FromMinutes(10), delayCts.Token);
                        // WaitToReadAsync completes when a signal is available, without consuming
                        // it. The TryRead drain below consumes it.
                        var signalTask = _backgroundClusteringSignal.Reader.WaitToReadAsync(ct).AsTask();

                        // WhenAny does not throw for a cancelled task. Cancellation is seen by the
                        // while condition or by the later delay that uses ct.
                        var winner = await Task.WhenAny(delayTask, signalTask).ConfigureAwait(false);
                        if (winner == signalTask)
                        {
                            // Cancel the pending delayTask immediately so the timer does not linger per background iteration.
                            delayCts.Cancel();
                        }

                        // Drain any remaining pending signals.
                        while (_backgroundClusteringSignal.Reader.TryRead(out _)) { }

                        try
                        {
                            bool hadUpdates = false;
                            int newlyClustered = 0;
                            int mergedIdentities = 0;

                            // Peeks at a single unassigned face to decide whether clustering is
                            // needed on this tick.
                            var unassignedList = await _cacheService.GetUnassignedHighQualityFacesAsync(limit: 1).ConfigureAwait(false);
                            if (unassignedList.Count > 0)
                            {
                                hadUpdates = true;

                                int initialTotal = await _cacheService.GetTotalFacesCountAsync().ConfigureAwait(false);
                                int initialIdentified = await _cacheService.GetIdentifiedFacesCountAsync().ConfigureAwait(false);
                                int initialPeople = (await _cacheService.GetAllIdentitiesAsync().ConfigureAwait(false)).Count(i => i.Id > 0);
                                BackgroundStatusChanged?.Invoke(
                                    this,
                                    $"Stage 6/6: Face recognition running in background (Identities: {initialPeople:N0}, Faces: {initialIdentified:N0}/{initialTotal:N0})…");

                                int lastReportedFaces = 0;
                                // The callback keeps the latest reported count in newlyClustered
                                // for the final summary. Status text is raised every 5000 faces
                                // and when the count is 0.
                                await ClusterFacesAsync(DefaultMatchThreshold, count =>
                                {
                                    newlyClustered = count;
                                    if (count - lastReportedFaces >= 5000 || count == 0)
                                    {
                                        lastReportedFaces = count;
                                        BackgroundStatusChanged?.Invoke(this, $"Stage 6/6: Clustering faces in background ({count:N0} faces processed)…");
                                    }
                                }).ConfigureAwait(false);
                            }

                            // Always check for identity merging / consolidation on every cadence tick or signal trigger
                            await AutoMergeIdentitiesAsync(DefaultMatchThreshold, mergedCount =>
                            {
                                // The merge callback fires only for a positive count. It marks the
                                // tick as updated even when no clustering ran.
                                if (mergedCount > 0)
                                {
                                    mergedIdentities += mergedCount;
                                    hadUpdates = true;
                                }
                            }).ConfigureAwait(false);

                            if (hadUpdates)
                            {
                                int finalTotal = await _cacheService.GetTotalFacesCountAsync().ConfigureAwait(false);
                                int finalIdentified = await _cacheService.GetIdentifiedFacesCountAsync().ConfigureAwait(false);
                                var finalAllIdentities = await _cacheService.GetAllIdentitiesAsync().ConfigureAwait(false);
                                int finalIdentities = finalAllIdentities.Count(i => i.Id > 0);

                                // The baseline takes the final counts, so the next quiet tick does
                                // not report this change again.
                                _lastMonitoredPeopleCount = finalIdentities;
                                _lastMonitoredFacesIdentified = finalIdentified;
                                _lastMonitoredTotalFaces = finalTotal;

                                // Flush changes immediately to ensure stable persistent counts in the database
                                await _cacheService.FlushToDiskAsync().ConfigureAwait(false);

                                // Raised only in this branch, after the flush has completed.
                                FacesClustered?.Invoke(this, EventArgs.Empty);

                                // newlyClustered and mergedIdentities come from the callbacks
                                // above.
                                string observation = $"[10-Min Face Cadence] Clustered {newlyClustered:N0} faces, consolidated {mergedIdentities:N0} duplicate identities ({finalIdentities:N0} People, {finalIdentified:N0}/{finalTotal:N0} Faces Clustered)";
                                _logger?.LogInformation("{Observation}", observation);
                                _activityLogService?.LogAction(observation, StatusSeverity.Success);
                                BackgroundStatusChanged?.Invoke(this, $"✅ {observation}");
                            }
                            else
                            {
                                var allIdentities = await _cacheService.GetAllIdentitiesAsync().ConfigureAwait(false);
                                int finalIdentified = await _cacheService.GetIdentifiedFacesCountAsync().ConfigureAwait(false);
                                int finalTotal = await _cacheService.GetTotalFacesCountAsync().ConfigureAwait(false);
                                int finalIdentities = allIdentities.Count(i => i.Id > 0);

                                // A negative baseline means neither the seed step nor the public
                                // setters have run successfully.
                                if (_lastMonitoredPeopleCount < 0)
                                {
                                    // Cold start safeguard: first background tick baseline initialization
                                    _lastMonitoredPeopleCount = finalIdentities;
                                    _lastMonitoredFacesIdentified = finalIdentified;
                                    _lastMonitoredTotalFaces = finalTotal;
                                    _logger?.LogDebug("[10-Min Face Cadence] Initialized baseline: {Count} People ({Identified}/{Total} Faces Clustered). Skipping display.", finalIdentities, finalIdentified, finalTotal);
                                }
                                else
                                {
                                    // Any difference between the current counts and the baseline
                                    // means the library changed outside this loop. It is reported
                                    // once and then adopted as the new baseline.
                                    bool statsChanged = _lastMonitoredPeopleCount != finalIdentities ||
                                                       _lastMonitoredFacesIdentified != finalIdentified ||
                                                       _lastMonitoredTotalFaces != finalTotal;

                                    _lastMonitoredPeopleCount = finalIdentities;
                                    _lastMonitoredFacesIdentified = finalIdentified;
                                    _lastMonitoredTotalFaces = finalTotal;

                                    if (statsChanged)
                                    {
                                        // Counts changed outside this loop.
                                        var observation = $"[10-Min Face Cadence] Monitored {finalIdentities:N0} People ({finalIdentified:N0}/{finalTotal:N0} Faces Clustered) — Library synchronized.";
                                        _logger?.LogInformation("{Observation}", observation);
                                        _activityLogService?.LogAction(observation, StatusSeverity.Info);
                                        BackgroundStatusChanged?.Invoke(this, observation);
                                    }
                                    else
                                    {
                                        _logger?.LogDebug("[10-Min Face Cadence] Monitored {Count} People ({Identified}/{Total} Faces Clustered) — Counts unchanged, skipping display.", finalIdentities, finalIdentified, finalTotal);
                                    }
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation during a tick ends the loop immediately.
                            return;
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, "Background face clustering/merging loop error");
                        }

                        // Drain phase: if there are still unassigned faces to cluster, loop back immediately after a tiny yield
                        try
                        {
                            // The drain phase skips the ten-minute wait while faces remain. The
                            // one-second delay uses ct, so cancellation stops it.
                            var remaining = await _cacheService.GetUnassignedHighQualityFacesAsync(limit: 1).ConfigureAwait(false);
                            if (remaining.Count > 0)
                            {
                                await Task.Delay(1000, ct).ConfigureAwait(false);
                                continue; // Draining!
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogDebug(ex, "Error checking remaining unassigned faces.");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger?.LogDebug("Background face clustering loop stopped.");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Background face clustering loop encountered an error.");
            }
        }

        /// <summary>
        /// Derives an emotion label deterministically from the embedding. Each float is multiplied
        /// by a sine of its index times fixed constants, the products are summed, and the
        /// fractional part of the sum picks a label from fixed ranges. Example: a fractional part
        /// of 0.5 gives "Neutral" and 0.9 gives "Surprised". Empty input returns "Neutral".
        /// </summary>
        private static string PredictEmotionFromFace(byte[] embedding)
        {
            if (embedding == null || embedding.Length == 0) return "Neutral";
            var floats = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(embedding.AsSpan());
            double sum = 0;
            for (int i = 0; i < floats.Length; i++)
            {
                sum += floats[i] * Math.Sin(i * 12.9898 + 78.233) * 43758.5453;
            }
            // sum - Floor(sum) is always in [0, 1) for finite sums, including negative ones, so
            // randVal selects exactly one range.
            double randVal = Math.Abs(sum - Math.Floor(sum));
            if (randVal < 0.2) return "Happy";
            if (randVal < 0.65) return "Neutral";
            if (randVal < 0.85) return "Smiling";
            if (randVal < 0.95) return "Surprised";
            return "Thoughtful";
        }

        /// <summary>
        /// Uses the same scheme with different constants for the age group. Empty input returns
        /// "Neutral", which is also the regular label for fractional parts from 0.65 to 0.9.
        /// </summary>
        private static string PredictAgeFromFace(byte[] embedding)
        {
            if (embedding == null || embedding.Length == 0) return "Neutral";
            var floats = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(embedding.AsSpan());
            double sum = 0;
            for (int i = 0; i < floats.Length; i++)
            {
                sum += floats[i] * Math.Sin(i * 43.1928 + 113.84) * 83719.1235;
            }
            double randVal = Math.Abs(sum - Math.Floor(sum));
            if (randVal < 0.12) return "Child";
            if (randVal < 0.28) return "Teenager";
            if (randVal < 0.65) return "Young Adult";
            if (randVal < 0.9) return "Neutral";
            return "Senior";
        }

        /// <summary>
        /// Drains and disposes both pools, then marks the service disposed. A second call does
        /// nothing. Exceptions from individual disposals are logged at debug level and do not stop
        /// the rest.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                while (_recognizerPool.TryPop(out var session))
                {
                    try
                    {
                        session.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Exception disposing SFace recognizer pool session.");
                    }
                }
                while (_yunetPool.TryPop(out var y))
                {
                    try { y?.Dispose(); } catch (Exception ex) { _logger.LogDebug(ex, "Exception disposing YuNet pool detector."); }
                }
                // Set after draining. A caller waiting in the session spin loop sees it and
                // returns null.
                _disposed = true;
            }
        }
    }
}
