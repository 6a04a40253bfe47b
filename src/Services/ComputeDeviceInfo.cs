/*
 * Defines an immutable record holding one device's identifier, name, two kind flags and a byte
 * count.
 */
using System.Text.Json;
using PhotoOrganizerAI.Services;
using Microsoft.ML.OnnxRuntime;
using Hardware.Info;
using OpenCvSharp;
using OpenCvSharp.Dnn;
using System.Net.Http;
using Microsoft.UI.Dispatching;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace PhotoOrganizerAI.Services;

/// <summary>
/// Record equality compares all five values, and nothing here stops IsNpu and IsGpu from both being
/// true.
/// </summary>
public record ComputeDeviceInfo(int DeviceId, string Name, bool IsNpu, bool IsGpu, ulong MemoryBytes);
