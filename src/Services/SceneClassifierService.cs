/*
 * Picks a scene and a subject for photos by running an ImageNet classifier through ONNX Runtime.
 * The constructor finds the model and label files and, when the model exists, loads the session on
 * a background task. Until that load succeeds, or if it fails, every call returns SceneType.None
 * with an empty subject. ClassifyAndDetectSubjectBatch writes each Mat into one shared input
 * tensor through FillInput, runs the model once per chunk, takes each image's highest-scoring
 * class and maps its label through ToScene. The single-image method is a one-element batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Services
{
    /// <summary>
    /// Classifies the scene of a photo with a MobileNetV2 ImageNet classifier (ONNX Runtime) and
    /// names its main subject after the top-1 class label. The label sets the SceneType flags.
    /// Without the model file every photo gets SceneType.None and an empty subject.
    /// </summary>
    public class SceneClassifierService : IDisposable
    {
        /// <summary>
        /// Every image is squashed to this square side, ignoring its aspect ratio, before it goes
        /// into the model.
        /// </summary>
        private const int InputSize = 224;
        /// <summary>
        /// The per-channel mean and deviation, in RGB order, that FillInput uses to normalize pixel
        /// values scaled to 0..1.
        /// </summary>
        private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
        private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };

        // ImageNet class names (the text before the first comma) that mark each scene.
        private static readonly HashSet<string> DocumentLabels = new(StringComparer.OrdinalIgnoreCase) { "envelope", "menu", "crossword puzzle", "web site", "book jacket", "comic book", "binder" };
        private static readonly HashSet<string> MountainLabels = new(StringComparer.OrdinalIgnoreCase) { "alp", "volcano", "valley", "cliff", "promontory" };
        private static readonly HashSet<string> WaterLabels = new(StringComparer.OrdinalIgnoreCase) { "seashore", "lakeside", "sandbar", "coral reef", "geyser", "breakwater" };
        private static readonly HashSet<string> RainLabels = new(StringComparer.OrdinalIgnoreCase) { "umbrella" };

        private readonly ILogger<SceneClassifierService> _logger;
        private readonly GpuAccelerationService _gpuService;
        private readonly string _modelPath;
        private readonly string _labelsPath;
        /// <summary>
        /// Stays null until InitSession succeeds; a null session makes every classification return
        /// the defaults.
        /// </summary>
        private InferenceSession? _session;
        /// <summary>
        /// Replaced by the model's first input name once the session loads.
        /// </summary>
        private string _inputName = "input";
        /// <summary>
        /// True when the model's batch dimension is not fixed, so several images can share one run.
        /// </summary>
        private bool _dynamicBatch;
        /// <summary>
        /// Stays empty when no labels file is found; every class index then lies past its end and
        /// maps to an empty subject.
        /// </summary>
        private string[] _labels = Array.Empty<string>();
        private bool _disposed;

        public SceneClassifierService(ILogger<SceneClassifierService> logger, GpuAccelerationService gpuService)
        {
            _logger = logger;
            _gpuService = gpuService;

            // The candidate file names are handed to FaceRecognitionService.ResolveModelPath; the
            // File.Exists check below decides whether the classifier runs at all.
            _modelPath = FaceRecognitionService.ResolveModelPath("mobilenetv2-12.onnx", "mobilenetv2-7.onnx", "mobilenet_v2.onnx");
            _labelsPath = FaceRecognitionService.ResolveModelPath("synset.txt", "imagenet_classes.txt");

            if (!File.Exists(_modelPath))
            {
                _logger.LogWarning("Scene classifier model not found ('{Model}'). Scene classification will be disabled.", _modelPath);
                return;
            }

            // The constructor returns at once; calls made before this background load finishes get
            // the default results.
            _ = Task.Run(InitSession);
        }

        private void InitSession()
        {
            try
            {
                var session = new InferenceSession(_modelPath, _gpuService.CreateOptimizedSessionOptions(0));
                _inputName = session.InputMetadata.Keys.First();
                // ONNX Runtime reports a symbolic dimension as a non-positive number, so zero or
                // less here means the batch size is free.
                _dynamicBatch = session.InputMetadata[_inputName].Dimensions[0] <= 0;

                // A synset line reads "n09193705 alp"; a plain list holds the name alone.
                if (File.Exists(_labelsPath))
                {
                    // A line such as "n01440764 tench, Tinca tinca" passes the length, 'n' and
                    // space checks and becomes "tench, Tinca tinca"; a line that fails them is
                    // kept whole.
                    _labels = File.ReadAllLines(_labelsPath)
                        .Select(l => l.Length > 10 && l[0] == 'n' && l[9] == ' ' ? l[10..] : l)
                        .Select(l => l.Trim())
                        .ToArray();
                }
                else
                {
                    _logger.LogWarning("Scene classifier labels not found ('{Labels}'). Subjects stay empty.", _labelsPath);
                }

                // Assigned after the input name, batch flag and labels, so classification, which
                // tests only _session, starts once those are in place.
                _session = session;
                _logger.LogInformation("Batched MobileNetV2 scene classifier loaded: '{Model}' ({Count} labels).", Path.GetFileName(_modelPath), _labels.Length);
            }
            catch (Exception ex)
            {
                // A failed load leaves _session null for the life of the service.
                _logger.LogWarning(ex, "Scene classifier model failed to load. Scene classification will be disabled.");
            }
        }

        public (SceneType, string subject) ClassifyAndDetectSubject(Mat image)
        {
            return ClassifyAndDetectSubjectBatch(new List<Mat> { image })[0];
        }

        public IReadOnlyList<(SceneType, string subject)> ClassifyAndDetectSubjectBatch(List<Mat> images)
        {
            // Every entry starts as the default, so images in a failed chunk, or all of them
            // without a session, keep None and an empty subject.
            var results = Enumerable.Repeat((SceneType.None, string.Empty), images.Count).ToList();
            // A local copy keeps this call working on one session even if Dispose clears the field
            // meanwhile.
            var session = _session;
            if (session == null || _disposed) return results;

            // A model with a fixed batch of one runs each image in turn.
            int step = _dynamicBatch ? Math.Max(1, images.Count) : 1;
            // With a free batch size, step covers the whole list in one run; with a fixed batch of
            // one, five images take five runs of one. An empty list runs nothing and returns an
            // empty list.
            for (int start = 0; start < images.Count; start += step)
            {
                int count = Math.Min(step, images.Count - start);
                // A failing chunk is only logged at debug level; the loop moves on to the next
                // chunk.
                try
                {
                    // The new tensor starts at zero, so a slot FillInput skips stays all zero and
                    // is still run.
                    var input = new DenseTensor<float>(new[] { count, 3, InputSize, InputSize });
                    for (int b = 0; b < count; b++)
                    {
                        FillInput(images[start + b], input, b);
                    }

                    using var output = session.Run(new[] { NamedOnnxValue.CreateFromTensor(_inputName, input) });
                    var logits = output.First().AsTensor<float>();
                    // The model's output is flat per image, so a 1000-class model on a batch of 4
                    // gives 4000 values and classes comes to 1000.
                    int classes = (int)(logits.Length / count);
                    for (int b = 0; b < count; b++)
                    {
                        int best = 0;
                        for (int c = 1; c < classes; c++)
                        {
                            // A strict comparison keeps the lower index when two classes score the
                            // same.
                            if (logits.GetValue(b * classes + c) > logits.GetValue(b * classes + best)) best = c;
                        }
                        // A class index past the label list maps to an empty label, which gives
                        // SceneType.None.
                        results[start + b] = ToScene(best < _labels.Length ? _labels[best] : string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Scene classification failed for {Count} image(s).", count);
                }
            }
            return results;
        }

        /// <summary>Writes one image as normalized RGB planes (CHW) into slot b of the input.</summary>
        private static void FillInput(Mat image, DenseTensor<float> input, int b)
        {
            // A null or empty image leaves its slot as the zeros the tensor was created with.
            if (image == null || image.Empty()) return;

            using var resized = new Mat();
            Cv2.Resize(image, resized, new Size(InputSize, InputSize), 0, 0, InterpolationFlags.Area);
            using var rgb = new Mat();
            // OpenCV keeps colour as BGR or BGRA, while the model expects RGB, so each channel
            // count gets its own conversion; anything but 1 or 4 channels is treated as BGR.
            var code = resized.Channels() switch
            {
                1 => ColorConversionCodes.GRAY2RGB,
                4 => ColorConversionCodes.BGRA2RGB,
                _ => ColorConversionCodes.BGR2RGB
            };
            Cv2.CvtColor(resized, rgb, code);

            var indexer = rgb.GetGenericIndexer<Vec3b>();
            for (int y = 0; y < InputSize; y++)
            {
                for (int x = 0; x < InputSize; x++)
                {
                    var px = indexer[y, x];
                    // A red value of 255 becomes (1 - 0.485) / 0.229, about 2.25; a value of 0
                    // becomes about -2.12.
                    input[b, 0, y, x] = (px.Item0 / 255f - Mean[0]) / Std[0];
                    input[b, 1, y, x] = (px.Item1 / 255f - Mean[1]) / Std[1];
                    input[b, 2, y, x] = (px.Item2 / 255f - Mean[2]) / Std[2];
                }
            }
        }

        private static (SceneType, string subject) ToScene(string label)
        {
            // "tench, Tinca tinca" gives the name "tench"; only that name is looked up in the
            // label sets, while the full label is returned as the subject.
            string name = label.Split(',')[0].Trim();
            var scene = SceneType.None;
            if (DocumentLabels.Contains(name)) scene |= SceneType.Document;
            // Mountain and water labels also set Landscape, so one label can yield several flags.
            if (MountainLabels.Contains(name)) scene |= SceneType.Mountain | SceneType.Landscape;
            if (WaterLabels.Contains(name)) scene |= SceneType.Water | SceneType.Landscape;
            if (RainLabels.Contains(name)) scene |= SceneType.Rain;
            return (scene, label);
        }

        public void Dispose()
        {
            // Repeated calls do nothing; once _disposed is set, batch calls return the defaults
            // without touching the session.
            if (_disposed) return;
            _disposed = true;
            _session?.Dispose();
            _session = null;
            GC.SuppressFinalize(this);
        }
    }
}
