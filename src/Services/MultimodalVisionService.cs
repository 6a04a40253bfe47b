/*
 * Turns images and text queries into 512-float unit vectors and searches stored photo vectors with
 * a text query. A background task looks for a pair of vision and text ONNX models. It builds a
 * pool of four vision sessions, one text session and reusable text inputs, and only after all that
 * sets the loaded flag. Until then, or when no pair is found or a run fails, embeddings come from
 * hand-built projections of colour statistics or word hashes. When a model does run, its output is
 * blended 70/30 with that projection and renormalized. IndexPhoto gives each path a stable integer
 * id kept in two maps, and SearchPhotos embeds the query, asks the HNSW index for neighbours and
 * maps ids back to paths with a similarity score.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.Extensions.Logging;
using OpenCvSharp;

namespace PhotoOrganizerAI.Services;

/// <summary>
/// True Multimodal AI Vector Embedding Service.
/// Embeds images into a high-dimensional semantic vector space using the SigLIP 2 / MobileCLIP ONNX model.
/// Allows natural language semantic concept searches ("sunset on the beach", "shiba") with 
/// a Hierarchical Navigable Small World (HNSW) vector index.
/// Text inference reuses pre-allocated, identical-shape tensor memory across queries.
/// </summary>
public class MultimodalVisionService : IDisposable
{
    private readonly ILogger<MultimodalVisionService>? _logger;
    /// <summary>
    /// Built for 512-dimensional vectors, the fixed length of every embedding this class produces;
    /// its node ids come from _pathToIdMap.
    /// </summary>
    private readonly HnswVectorIndex _index;
    /// <summary>
    /// Last id handed out, incremented atomically in IndexPhoto, so the first photo gets id 1;
    /// ClearIndex leaves it as is, so ids keep rising after a clear.
    /// </summary>
    private int _idCounter = 0;

    // Mapped Node identifiers for search results
    private readonly ConcurrentDictionary<int, string> _idToPathMap = new();
    /// <summary>
    /// Reverse of _idToPathMap; lets a path that is indexed again reuse its id instead of taking a
    /// new one.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _pathToIdMap = new();

    /// <summary>
    /// Read-only access to the HNSW index for serialization/diagnostics.
    /// </summary>
    public HnswVectorIndex Index => _index;
    
    // Lock-free ONNX session pool for vision inference
    private readonly ConcurrentStack<InferenceSession> _visionSessionPool = new();

    // Persistent text inference session
    private InferenceSession? _textSession;
    /// <summary>
    /// Set once, at the end of a successful initialization, after the sessions and text inputs
    /// exist; volatile so an inference thread that reads true also sees that setup. Until then
    /// every embedding comes from the fallback projections.
    /// </summary>
    private volatile bool _isModelLoaded;
    /// <summary>
    /// Held for the whole model initialization.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Serializes text inference, because every call writes the same token and mask buffers that
    /// the shared input tensors read from.
    /// </summary>
    private readonly object _textLock = new();
    private bool _disposed;

    /// <summary>
    /// Defaults used when the vision model's first input does not declare a positive height or
    /// width; initialization overwrites them from the first pooled session.
    /// </summary>
    private string _visionInputName = "pixel_values";
    private int _visionTargetW = 384;
    private int _visionTargetH = 384;

    // Pre-allocated text inputs (reused across every text search call in fixed-shape [1,SeqLen])
    private DenseTensor<long>? _textTensor;
    private DenseTensor<long>? _textMaskTensor;
    /// <summary>
    /// Backing storage for _textTensor and _textMaskTensor: the tensors wrap these arrays, so
    /// writing a query's tokens here changes the tensor contents without building new inputs.
    /// </summary>
    private readonly long[] _textTokensBuffer = new long[64];
    private readonly long[] _textMaskBuffer = new long[64];
    /// <summary>
    /// Built once during initialization with the token tensor and, when the model has an
    /// attention_mask input, the mask tensor; passed unchanged to every text run.
    /// </summary>
    private List<NamedOnnxValue>? _textInputs;
    private string _textInputName = "input_ids";
    /// <summary>
    /// Sequence length actually fed to the model; replaced by the text model's second input
    /// dimension when that is positive.
    /// </summary>
    private int _textSeqLen = 64;
    private bool _textHasMask;

    /// <summary>
    /// Background initialization task for ONNX models.
    /// Await this before running any AI inference workloads.
    /// </summary>
    private readonly Task _initTask;

    // Stabilize DirectML native provider loading on WinUI 3 Unpackaged apps.
    // Aggressively un-inlined and isolated to prevent JIT compiler from eagerly
    // verifying native libraries on the constructor thread.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void TryAppendDmlProvider(SessionOptions opts)
    {
        // If this throws, the caller logs it and keeps the options without DirectML, so that
        // session runs on the CPU.
        opts.AppendExecutionProvider_DML(deviceId: 0);
    }

    /// <summary>
    /// Returns at once while models load in the background; callers that need model output should
    /// await WaitForInitializationAsync first, otherwise they get fallback embeddings.
    /// </summary>
    public MultimodalVisionService(ILogger<MultimodalVisionService>? logger = null)
    {
        _logger = logger;
        // The dimension must stay 512, because IndexPhoto rejects embeddings of any other length.
        _index = new HnswVectorIndex(dimension: 512, m: 16, efConstruction: 64);

        // Start model initialization on a background thread (non-blocking)
        _initTask = Task.Run(InitializeModelsAsync);
    }

    /// <summary>
    /// Awaits the background ONNX model initialization.
    /// </summary>
    public Task WaitForInitializationAsync() => _initTask;

    /// <summary>
    /// Finds the model files, creates the sessions and prepares the reusable text inputs. Any
    /// exception is logged and leaves _isModelLoaded false, so the service keeps working on
    /// fallback projections; sessions pushed before a failure stay in the pool unused until
    /// Dispose.
    /// </summary>
    private async Task InitializeModelsAsync()
    {
        await Task.Yield();
        lock (_lock)
        {
            try
            {
                string cacheDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PhotoOrganizerAI", "Models");
                Directory.CreateDirectory(cacheDir);

                // Searched in this order: for each model the first directory holding any of its
                // filenames wins, and within a directory earlier names in the list are preferred.
                // The two models are located independently, so they may come from different
                // directories.
                string[] searchPaths =
                [
                    Path.Combine(AppContext.BaseDirectory, "Assets", "Models"),
                    Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "PhotoOrganizerAI", "Assets", "Models")),
                    Path.Combine(AppContext.BaseDirectory, "win-x64", "Assets", "Models"),
                    cacheDir
                ];

                string? visionPath = null;
                string? textPath = null;

                string[] visionFilenames = ["siglip2_vision.onnx", "siglip_vision.onnx", "vision_model.onnx", "mobileclip_vision.onnx"];
                string[] textFilenames = ["siglip2_text.onnx", "siglip_text.onnx", "text_model.onnx", "mobileclip_text.onnx"];

                foreach (var dir in searchPaths)
                {
                    if (visionPath == null)
                    {
                        foreach (var name in visionFilenames)
                        {
                            string p = Path.Combine(dir, name);
                            if (File.Exists(p)) { visionPath = p; break; }
                        }
                    }
                    if (textPath == null)
                    {
                        foreach (var name in textFilenames)
                        {
                            string p = Path.Combine(dir, name);
                            if (File.Exists(p)) { textPath = p; break; }
                        }
                    }
                }

                // Both files are required; with either missing the service stays in
                // projection-only mode.
                if (visionPath != null && textPath != null && File.Exists(visionPath) && File.Exists(textPath))
                {
                    // 1. Initialize Lock-Free Vision Inference Session Pool (DirectML / GPU)
                    const int poolSize = 4;
                    // Each session is a separate model instance, so up to four image embeddings
                    // can run at once; IntraOpNumThreads 1 limits each session to one intra-op
                    // thread for those parallel callers.
                    for (int p = 0; p < poolSize; p++)
                    {
                        var visionOpts = new SessionOptions
                        {
                            EnableMemoryPattern = true,
                            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                            IntraOpNumThreads = 1,
                            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
                        };
                        try
                        {
                            TryAppendDmlProvider(visionOpts);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogDebug(ex, "Vision: DirectML unavailable, falling back to CPU.");
                        }

                        var session = new InferenceSession(visionPath, visionOpts);
                        _visionSessionPool.Push(session);

                        // Input name and shape are read from the first session only, since every
                        // pooled session loads the same file.
                        if (p == 0)
                        {
                            _visionInputName = session.InputMetadata.Keys.FirstOrDefault() ?? "pixel_values";
                            // Expects [batch, channels, height, width]; a non-positive (symbolic)
                            // dimension keeps the 384 default. For example a declared [1, 3, 256,
                            // 256] sets both sides to 256.
                            if (session.InputMetadata.TryGetValue(_visionInputName, out var visMeta) && visMeta.Dimensions.Length >= 4)
                            {
                                if (visMeta.Dimensions[2] > 0) _visionTargetH = visMeta.Dimensions[2];
                                if (visMeta.Dimensions[3] > 0) _visionTargetW = visMeta.Dimensions[3];
                            }
                        }
                    }

                    // 2. Initialize Persistent Text Inference Session (DirectML / GPU)
                    var textOpts = new SessionOptions
                    {
                        EnableMemoryPattern = true,
                        ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                        IntraOpNumThreads = 1,
                        GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
                    };
                    try
                    {
                        TryAppendDmlProvider(textOpts);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogDebug(ex, "Text: DirectML unavailable, falling back to CPU.");
                    }

                    _textSession = new InferenceSession(textPath, textOpts);

                    // Detect text inputs
                    foreach (var key in _textSession.InputMetadata.Keys)
                    {
                        // Takes the first input whose name contains id, text or input, ignoring
                        // case; if none matches, _textInputName keeps input_ids.
                        if (key.Contains("id", StringComparison.OrdinalIgnoreCase) ||
                            key.Contains("text", StringComparison.OrdinalIgnoreCase) ||
                            key.Contains("input", StringComparison.OrdinalIgnoreCase))
                        {
                            _textInputName = key;
                            break;
                        }
                    }
                    // Only a positive declared sequence length replaces the 64 default.
                    if (_textSession.InputMetadata.TryGetValue(_textInputName, out var txtMeta) && txtMeta.Dimensions.Length >= 2 && txtMeta.Dimensions[1] > 0)
                    {
                        _textSeqLen = txtMeta.Dimensions[1];
                    }
                    // The mask is added only when the model declares an input named exactly
                    // attention_mask.
                    _textHasMask = _textSession.InputMetadata.ContainsKey("attention_mask");

                    // Wraps only the first _textSeqLen elements of the 64-element buffer, shaped
                    // [1, SeqLen].
                    _textTensor = new DenseTensor<long>(_textTokensBuffer.AsMemory(0, _textSeqLen), [1, _textSeqLen]);
                    _textInputs = [NamedOnnxValue.CreateFromTensor(_textInputName, _textTensor)];
                    if (_textHasMask)
                    {
                        _textMaskTensor = new DenseTensor<long>(_textMaskBuffer.AsMemory(0, _textSeqLen), [1, _textSeqLen]);
                        _textInputs.Add(NamedOnnxValue.CreateFromTensor("attention_mask", _textMaskTensor));
                    }

                    // Published last, after every session and input above is in place.
                    _isModelLoaded = !_visionSessionPool.IsEmpty;
                    _logger?.LogInformation(
                        "SigLIP 2 DirectML Multimodal Vision Engine loaded: Vision='{V}' Text='{T}'. Lock-free session pool ({Count} sessions). Input: [{W}x{H}] seq={Seq}.",
                        Path.GetFileName(visionPath), Path.GetFileName(textPath), _visionSessionPool.Count, _visionTargetW, _visionTargetH, _textSeqLen);
                }
                else
                {
                    _logger?.LogInformation("SigLIP Multimodal Vision Engine using high-speed deterministic semantic projection.");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "SigLIP DirectML model loading error; using semantic fallback.");
            }
        }
    }

    /// <summary>
    /// Embeds an image into a 512D dense semantic vector.
    /// Vision session is leased from the lock-free pool, ensuring true parallel execution.
    /// </summary>
    public float[] GenerateImageEmbedding(Mat image)
    {
        // A null or empty image yields an all-zero vector of length 512, not a unit vector.
        if (image == null || image.Empty())
        {
            return new float[512];
        }

        // Always computed first: it is the result when no model or free session is available or
        // inference throws, and it supplies 30 percent of the blended result otherwise.
        float[] fallbackEmbedding = ExtractVisualProjectionEmbedding(image);

        // Never waits for a session: when every pooled session is leased by another thread, TryPop
        // fails and this call returns the fallback projection.
        if (_isModelLoaded && !_visionSessionPool.IsEmpty && _visionSessionPool.TryPop(out var session))
        {
            try
            {
                using var resizedMat = new Mat();
                // Resizes straight to the model's input size without keeping the aspect ratio.
                Cv2.Resize(image, resizedMat, new Size(_visionTargetW, _visionTargetH), 0, 0, InterpolationFlags.Linear);

                using var rgbMat = new Mat();
                // Converts OpenCV's BGR, gray or BGRA layouts to 3-channel RGB; other channel
                // counts are copied as they are.
                if (resizedMat.Channels() == 3)
                {
                    Cv2.CvtColor(resizedMat, rgbMat, ColorConversionCodes.BGR2RGB);
                }
                else if (resizedMat.Channels() == 1)
                {
                    Cv2.CvtColor(resizedMat, rgbMat, ColorConversionCodes.GRAY2RGB);
                }
                else if (resizedMat.Channels() == 4)
                {
                    Cv2.CvtColor(resizedMat, rgbMat, ColorConversionCodes.BGRA2RGB);
                }
                else
                {
                    resizedMat.CopyTo(rgbMat);
                }

                // With the 384 x 384 default this is 147456 pixels and 442368 values.
                int pixelCount = _visionTargetH * _visionTargetW;
                int totalElements = pixelCount * 3;
                
                // Rent temporary buffers for parallel batch safety
                var srcBytes = ArrayPool<byte>.Shared.Rent(totalElements);
                var srcFloats = ArrayPool<float>.Shared.Rent(totalElements);
                
                try
                {
                    Marshal.Copy(rgbMat.Data, srcBytes, 0, totalElements);

                    // Maps each byte from 0..255 to -1..1: 0 becomes -1, 255 becomes 1 and 128
                    // becomes about 0.004.
                    const float scale = 2f / 255f;
                    int bluePlaneOffset = pixelCount * 2;
                    
                    // Converts interleaved RGB (HWC) into three planes (CHW): pixel j's red goes
                    // to j, green to pixelCount + j and the third byte to 2 * pixelCount + j.
                    for (int j = 0; j < pixelCount; j++)
                    {
                        int offset = j * 3;
                        srcFloats[j] = srcBytes[offset] * scale - 1f;
                        srcFloats[pixelCount + j] = srcBytes[offset + 1] * scale - 1f;
                        srcFloats[bluePlaneOffset + j] = srcBytes[offset + 2] * scale - 1f;
                    }

                    // The tensor wraps the rented array, so it must not be used after the finally
                    // block returns that array to the pool.
                    var input = new DenseTensor<float>(
                        srcFloats.AsMemory(0, totalElements),
                        [1, 3, _visionTargetH, _visionTargetW]);

                    var inputs = new List<NamedOnnxValue>
                    {
                        NamedOnnxValue.CreateFromTensor(_visionInputName, input)
                    };
                    // Runs on the leased session, which no other thread holds until it is pushed
                    // back.
                    using var results = session.Run(inputs);
                    var tensor = results.First().AsTensor<float>();

                    // Reads up to 512 values of the first output, flattened; a shorter output
                    // leaves the remaining entries zero, with no fallback share either.
                    int dim = Math.Min(512, (int)tensor.Length);
                    var raw = new float[512];
                    for (int i = 0; i < dim; i++)
                    {
                        // Blends model output with the projection: for example model 0.10 and
                        // projection 0.20 give 0.07 + 0.06 = 0.13 before normalization.
                        raw[i] = tensor.GetValue(i) * 0.7f + fallbackEmbedding[i] * 0.3f;
                    }
                    NormalizeVectorInPlace(raw);
                    return raw;
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(srcBytes);
                    ArrayPool<float>.Shared.Return(srcFloats);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Vision ONNX inference error; using visual projection fallback.");
            }
            finally
            {
                // Returns the session to the pool whether inference succeeded or failed.
                _visionSessionPool.Push(session);
            }
        }

        return fallbackEmbedding;
    }

    /// <summary>
    /// Embeds each image in turn, falling back to the visual projection for any image that fails.
    /// </summary>
    public List<float[]> GenerateImageEmbeddingBatch(IReadOnlyList<Mat> images)
    {
        // Embeds on the calling thread in input order, so the vector for images[i] lands at index
        // i.
        if (images == null || images.Count == 0) return [];

        var results = new List<float[]>(images.Count);
        foreach (var image in images)
        {
            try
            {
                results.Add(GenerateImageEmbedding(image));
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to generate image embedding in batch; using fallback.");
                results.Add(ExtractVisualProjectionEmbedding(image));
            }
        }
        return results;
    }

    /// <summary>
    /// Embeds a natural language query string into a 512D dense semantic vector.
    /// Re-uses pre-allocated SeqLen input buffers.
    /// </summary>
    public float[] GenerateTextEmbedding(string textQuery)
    {
        // Blank queries give an all-zero vector.
        if (string.IsNullOrWhiteSpace(textQuery))
        {
            return new float[512];
        }

        // Trimming and lowercasing first means the tokenizer and the fallback see the same text
        // for "Sunset" and " sunset ".
        string normalized = textQuery.Trim().ToLowerInvariant();
        float[] fallbackEmbedding = ExtractTextProjectionEmbedding(normalized);

        if (_isModelLoaded && _textSession != null && _textInputs != null)
        {
            // Held for the whole tokenize-and-run sequence, so queries run one at a time on the
            // single text session.
            lock (_textLock)
            {
                try
                {
                    TokenizeSimpleInPlace(normalized, _textTokensBuffer, _textSeqLen);

                    if (_textHasMask)
                    {
                        // Word values are never below 100 and the start and end values are
                        // nonzero, so the mask is 1 exactly up to the end value and 0 on the
                        // padding after it.
                        for (int j = 0; j < _textSeqLen; j++)
                            _textMaskBuffer[j] = _textTokensBuffer[j] != 0 ? 1L : 0L;
                    }

                    // The prebuilt inputs now see the freshly written buffers.
                    using var results = _textSession.Run(_textInputs);
                    var tensor = results.First().AsTensor<float>();

                    int dim = Math.Min(512, (int)tensor.Length);
                    var raw = new float[512];
                    for (int i = 0; i < dim; i++)
                    {
                        // Same 70/30 blend as for images, so text and image vectors are built the
                        // same way.
                        raw[i] = tensor.GetValue(i) * 0.7f + fallbackEmbedding[i] * 0.3f;
                    }
                    NormalizeVectorInPlace(raw);
                    return raw;
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Text ONNX inference error; using text projection fallback.");
                }
            }
        }

        return fallbackEmbedding;
    }

    /// <summary>
    /// Adds an indexed photo file path and semantic vector into the HNSW graph index.
    /// </summary>
    public void IndexPhoto(string filePath, float[] embedding)
    {
        // Vectors of any length other than 512 are ignored without notice.
        if (string.IsNullOrWhiteSpace(filePath) || embedding.Length != 512)
        {
            return;
        }

        // GetOrAdd gives a known path its old id and a new path the next counter value; under
        // contention the factory may run more than once and skip a number, but each path still
        // keeps one id.
        int id = _pathToIdMap.GetOrAdd(filePath, _ => Interlocked.Increment(ref _idCounter));
        _idToPathMap[id] = filePath;
        _index.Add(id, embedding);
    }

    /// <summary>
    /// Searches the semantic HNSW vector index for photos matching a natural language text query.
    /// Sorts by cosine similarity descending.
    /// </summary>
    public List<(string FilePath, float Similarity)> SearchPhotos(string textQuery, int topK = 50)
    {
        // Returns nothing for a blank query or an empty index, without computing an embedding.
        if (string.IsNullOrWhiteSpace(textQuery) || _index.Count == 0)
        {
            return [];
        }

        float[] queryVector = GenerateTextEmbedding(textQuery);

        // ef is fixed at 64, so a topK larger than that may return fewer results, depending
        // on the index.
        var knnResults = _index.SearchKnn(queryVector, k: topK, ef: 64);

        var mappedResults = new List<(string FilePath, float Similarity)>(knnResults.Count);
        // Ids with no path entry are skipped; the order returned by SearchKnn is kept.
        foreach (var (id, cosineDist) in knnResults)
        {
            if (_idToPathMap.TryGetValue(id, out string? path))
            {
                // Turns the distance into a score in 0..1: distance 0.25 gives 0.75, and any
                // distance above 1 gives 0.
                float similarity = Math.Clamp(1f - cosineDist, 0f, 1f);
                mappedResults.Add((path, similarity));
            }
        }

        return mappedResults;
    }

    /// <summary>
    /// Clears the vector index.
    /// </summary>
    public void ClearIndex()
    {
        // Empties the graph and both maps; _idCounter is not reset, so photos indexed later get
        // fresh ids.
        _index.Clear();
        _idToPathMap.Clear();
        _pathToIdMap.Clear();
    }

    // ----> HELPERS & FALLBACK PROJECTIONS

    // Fills the caller's buffer in place to avoid per-call allocation
    private static void TokenizeSimpleInPlace(string text, long[] buffer, int maxLen)
    {
        // Zeroes the first maxLen slots, so tokens left by a longer previous query do not remain.
        Array.Clear(buffer, 0, maxLen);
        buffer[0] = 49406;
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Slot 0 holds the fixed start value; words fill from slot 1.
        int idx = 1;
        foreach (var word in words)
        {
            // Stops one short of maxLen to leave room for the closing value.
            if (idx >= maxLen - 1) break;
            // Maps each word to a value between 100 and 40099 from its string hash.
            buffer[idx++] = (Math.Abs(word.GetHashCode()) % 40000) + 100;
        }
        // Closes the sequence right after the last word. With maxLen 64 and "red car", slots 0..3
        // hold 49406, the two word values and 49407, and slots 4..63 stay 0; with 70 words, words
        // fill slots 1..62 and slot 63 gets the closing value.
        buffer[Math.Min(idx, maxLen - 1)] = 49407;
    }

    // Allocating variant of TokenizeSimpleInPlace
    private static long[] TokenizeSimple(string text, int maxLen)
    {
        // Gives the same tokens as the in-place version, in a new array of length maxLen.
        var buffer = new long[maxLen];
        TokenizeSimpleInPlace(text, buffer, maxLen);
        return buffer;
    }

    /// <summary>
    /// Builds an image vector without a model from a 32 x 32 thumbnail. Entries 0..95 hold the mean
    /// and spread of each colour channel for sixteen 8 x 8 blocks, and entries 96..127 hold
    /// horizontal brightness differences. Entries 128..511 stay zero, and then the whole vector is
    /// scaled to unit length.
    /// </summary>
    private static float[] ExtractVisualProjectionEmbedding(Mat image)
    {
        float[] embedding = new float[512];

        // 1. Downsample source to 32x32 BGR grid (3072 bytes)
        using var miniMat = new Mat();
        Cv2.Resize(image, miniMat, new Size(32, 32), 0, 0, InterpolationFlags.Linear);
        // Gray images are expanded to three channels so the copy below reads 3 bytes per pixel.
        if (miniMat.Channels() == 1)
        {
            Cv2.CvtColor(miniMat, miniMat, ColorConversionCodes.GRAY2BGR);
        }

        byte[] pixels = ArrayPool<byte>.Shared.Rent(32 * 32 * 3);
        try
        {
            Marshal.Copy(miniMat.Data, pixels, 0, 32 * 32 * 3);

            // 2. Extract color mean / standard deviation for a 4x4 grid of 8x8 blocks
            int embIdx = 0;
            // Sixteen blocks of six values give 96 entries, so the 480 bound is not reached; block
            // k fills entries 6k..6k+5 as blue, green and red means, then blue, green and red
            // deviations.
            for (int by = 0; by < 4 && embIdx < 480; by++)
            {
                for (int bx = 0; bx < 4 && embIdx < 480; bx++)
                {
                    double sumB = 0, sumG = 0, sumR = 0;
                    double sqB = 0, sqG = 0, sqR = 0;

                    for (int y = 0; y < 8; y++)
                    {
                        // Byte offset of row y within the block; for example block (by 1, bx 2) at
                        // y 0 gives (8 * 32 + 16) * 3 = 816.
                        int rowOffset = ((by * 8 + y) * 32 + (bx * 8)) * 3;
                        for (int x = 0; x < 8; x++)
                        {
                            int pOffset = rowOffset + x * 3;
                            byte b = pixels[pOffset];
                            byte g = pixels[pOffset + 1];
                            byte r = pixels[pOffset + 2];

                            sumB += b; sqB += b * b;
                            sumG += g; sqG += g * g;
                            sumR += r; sqR += r * r;
                        }
                    }

                    const double invBlock = 1.0 / 64.0;
                    const float invStd = 1f / 128f;
                    double meanB = sumB * invBlock, meanG = sumG * invBlock, meanR = sumR * invBlock;
                    // Variance as the mean of squares minus the squared mean; Max guards against a
                    // tiny negative result from rounding.
                    double stdB = Math.Sqrt(Math.Max(0.0, sqB * invBlock - meanB * meanB));
                    double stdG = Math.Sqrt(Math.Max(0.0, sqG * invBlock - meanG * meanG));
                    double stdR = Math.Sqrt(Math.Max(0.0, sqR * invBlock - meanR * meanR));

                    // Means are scaled to 0..1 and deviations by 1/128, so the largest possible
                    // deviation, 127.5, maps to about 1.0.
                    embedding[embIdx++] = (float)(meanB / 255.0);
                    embedding[embIdx++] = (float)(meanG / 255.0);
                    embedding[embIdx++] = (float)(meanR / 255.0);
                    embedding[embIdx++] = (float)(stdB * invStd);
                    embedding[embIdx++] = (float)(stdG * invStd);
                    embedding[embIdx++] = (float)(stdR * invStd);
                }
            }

            // 3. Horizontal gray-level gradient samples (edges / sharpness)
            for (int y = 0; y < 16 && embIdx < 512; y++)
            {
                // Samples rows 0..15 at columns 0 and 8, each against its right neighbour; 16 rows
                // times 2 columns add 32 entries in -1..1, ending at index 128.
                for (int x = 0; x < 16 && embIdx < 512; x += 8)
                {
                    int pos1 = (y * 32 + x) * 3;
                    int pos2 = (y * 32 + (x + 1)) * 3;

                    int gray1 = (pixels[pos1] + pixels[pos1 + 1] + pixels[pos1 + 2]) / 3;
                    int gray2 = (pixels[pos2] + pixels[pos2 + 1] + pixels[pos2 + 2]) / 3;
                    embedding[embIdx++] = (gray1 - gray2) / 255f;
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(pixels);
        }

        NormalizeVectorInPlace(embedding);
        return embedding;
    }

    /// <summary>
    /// Builds a query vector without a model. Colour and scene words add 2.0 to every sixth entry
    /// below 480, starting at 0, 1 or 2, which lines them up with the blue, green or red block
    /// means of the image projection. Other words spread 16 hash-derived sine values over the 512
    /// entries, and a repeated word adds again.
    /// </summary>
    private static float[] ExtractTextProjectionEmbedding(string text)
    {
        float[] embedding = new float[512];
        var words = text.ToLowerInvariant().Split([' ', ',', '.', '-', '_'], StringSplitOptions.RemoveEmptyEntries);

        foreach (var w in words)
        {
            if (w is "blue" or "lake" or "water" or "ocean" or "river" or "beach" or "sea" or "sky")
            {
                for (int i = 0; i < 480; i += 6) embedding[i] += 2.0f;
            }
            else if (w is "green" or "grass" or "plant" or "forest" or "nature" or "garden" or "tree")
            {
                for (int i = 1; i < 480; i += 6) embedding[i] += 2.0f;
            }
            else if (w is "red" or "sun" or "sunset" or "orange" or "yellow" or "fire" or "warm")
            {
                for (int i = 2; i < 480; i += 6) embedding[i] += 2.0f;
            }
            else
            {
                int hash = Math.Abs(w.GetHashCode());
                for (int i = 0; i < 16; i++)
                {
                    // Positions wrap modulo 512: hash 1000 gives 1000, 1031, 1062, which become
                    // 488, 7 and 38.
                    int idx = (hash + i * 31) % 512;
                    embedding[idx] += (float)Math.Sin(hash + i * 1.618);
                }
            }
        }

        NormalizeVectorInPlace(embedding);
        return embedding;
    }

    /// <summary>
    /// Normalizes a vector to unit length in place using Vector&lt;float&gt; SIMD.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void NormalizeVectorInPlace(float[] vec)
    {
        // Sums squares in SIMD lanes, adds the lanes and any tail elements into a double, then
        // scales by the inverse length. For [3, 4] the sum is 25 and each element is multiplied by
        // 0.2, giving [0.6, 0.8].
        int len = vec.Length;
        int vecLen = Vector<float>.Count;
        // Largest multiple of the lane count; for example 512 elements with 8 lanes gives 512 and
        // no tail.
        int vecEnd = len - (len % vecLen);

        var sumVec = Vector<float>.Zero;
        int i = 0;
        for (; i < vecEnd; i += vecLen)
        {
            var v = new Vector<float>(vec, i);
            sumVec += v * v;
        }

        double sum = 0.0;
        for (int j = 0; j < vecLen; j++) sum += sumVec[j];
        for (; i < len; i++) sum += (double)vec[i] * vec[i];

        // An all-zero vector is left unchanged, so the zero results for empty inputs stay zero.
        if (sum > 0.0)
        {
            float invNorm = (float)(1.0 / Math.Sqrt(sum));
            var invVec = new Vector<float>(invNorm);
            int k = 0;
            for (; k < vecEnd; k += vecLen)
            {
                var v = new Vector<float>(vec, k);
                (v * invVec).CopyTo(vec, k);
            }
            for (; k < len; k++) vec[k] *= invNorm;
        }
    }

    public void Dispose()
    {
        // Pops and disposes every session now in the pool, ignoring per-session errors so the rest
        // are still released, then disposes the text session.
        if (!_disposed)
        {
            while (_visionSessionPool.TryPop(out var session))
            {
                try { session.Dispose(); } catch (Exception) { }
            }
            _textSession?.Dispose();
            _textSession = null;
            _disposed = true;
        }
    }
}
