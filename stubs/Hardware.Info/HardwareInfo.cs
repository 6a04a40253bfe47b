// Stands in for the Hardware.Info NuGet package (namespace Hardware.Info), which the package feed here does not
// serve. Only the members HardwareClassificationService and GpuAccelerationService call are present. The facts
// are the real ones of the machine it runs on: on Linux read from /proc/cpuinfo, /proc/meminfo and
// /sys/class/drm; elsewhere the CPU comes from Environment, the memory from the GC, and no video controller is listed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Hardware.Info;

public class CPU
{
    public string Name { get; set; } = string.Empty;
    public uint NumberOfLogicalProcessors { get; set; }
}

public class MemoryStatus
{
    public ulong TotalPhysical { get; set; }
}

public class VideoController
{
    public string Name { get; set; } = string.Empty;
    public ulong AdapterRAM { get; set; }
}

public interface IHardwareInfo
{
    List<CPU> CpuList { get; }
    MemoryStatus MemoryStatus { get; }
    List<VideoController> VideoControllerList { get; }

    void RefreshCPUList(bool includePercentProcessorTime = true, int millisecondsDelayBetweenTwoMeasurements = 500, bool includePerformanceCounters = true);
    void RefreshMemoryStatus();
    void RefreshVideoControllerList(bool includeDriverInfo = true);
}

public class HardwareInfo : IHardwareInfo
{
    public List<CPU> CpuList { get; private set; } = new();
    public MemoryStatus MemoryStatus { get; private set; } = new();
    public List<VideoController> VideoControllerList { get; private set; } = new();

    public void RefreshCPUList(bool includePercentProcessorTime = true, int millisecondsDelayBetweenTwoMeasurements = 500, bool includePerformanceCounters = true)
    {
        string name = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? string.Empty;
        uint logical = (uint)Environment.ProcessorCount;

        if (OperatingSystem.IsLinux() && File.Exists("/proc/cpuinfo"))
        {
            var lines = File.ReadAllLines("/proc/cpuinfo");
            name = lines.Where(l => l.StartsWith("model name", StringComparison.Ordinal))
                        .Select(l => l[(l.IndexOf(':') + 1)..].Trim())
                        .FirstOrDefault() ?? name;
            uint count = (uint)lines.Count(l => l.StartsWith("processor", StringComparison.Ordinal));
            if (count > 0) logical = count;
        }

        CpuList = new List<CPU> { new CPU { Name = name, NumberOfLogicalProcessors = logical } };
    }

    public void RefreshMemoryStatus()
    {
        ulong total = 0;
        if (OperatingSystem.IsLinux() && File.Exists("/proc/meminfo"))
        {
            var line = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemTotal:", StringComparison.Ordinal));
            var kb = line?.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1);
            if (ulong.TryParse(kb, out var value)) total = value * 1024;
        }
        if (total == 0)
        {
            total = (ulong)Math.Max(0, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
        }
        MemoryStatus = new MemoryStatus { TotalPhysical = total };
    }

    public void RefreshVideoControllerList(bool includeDriverInfo = true)
    {
        var list = new List<VideoController>();
        const string drm = "/sys/class/drm";
        if (OperatingSystem.IsLinux() && Directory.Exists(drm))
        {
            foreach (var card in Directory.GetDirectories(drm, "card*").Where(d => !Path.GetFileName(d).Contains('-')).OrderBy(d => d))
            {
                string device = Path.Combine(card, "device");
                string vendorId = ReadTrimmed(Path.Combine(device, "vendor"));
                string vendor = vendorId switch
                {
                    "0x10de" => "NVIDIA",
                    "0x1002" => "AMD Radeon",
                    "0x8086" => "Intel Graphics",
                    _ => "Graphics Adapter"
                };
                string driver = ReadTrimmed(Path.Combine(device, "uevent")).Split('\n')
                    .FirstOrDefault(l => l.StartsWith("DRIVER=", StringComparison.Ordinal))?[7..] ?? string.Empty;
                string deviceId = ReadTrimmed(Path.Combine(device, "device"));
                ulong.TryParse(ReadTrimmed(Path.Combine(device, "mem_info_vram_total")), out var vram);

                string name = string.Join(" ", new[] { vendor, deviceId, driver.Length > 0 ? $"({driver})" : "" }.Where(s => s.Length > 0));
                list.Add(new VideoController { Name = name, AdapterRAM = vram });
            }
        }
        VideoControllerList = list;
    }

    private static string ReadTrimmed(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty; }
        catch (IOException) { return string.Empty; }
        catch (UnauthorizedAccessException) { return string.Empty; }
    }
}
