/*
 * Finds which hardware H.264 encoders the bundled FFmpeg can use on Windows. Each of three fixed
 * candidates is checked in three steps: driver files or hardware hints, then the encoder's runtime
 * libraries, then an ffmpeg run that encodes a short synthetic clip. Only a clean exit from that
 * run marks the candidate available. DetectBestEncoder and GetAvailableEncoders rerun the whole
 * detection on every call, refilling one list, and select entries by availability and Priority.
 * Any exception during detection counts as unavailable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Recording.Platform;

public class WindowsHardwareEncoderDetector
{
    /// <summary>
    /// Every public call rebuilds this list from scratch; results are not cached between calls.
    /// </summary>
    private readonly List<HardwareEncoder> _availableEncoders = new();

    public string? DetectBestEncoder()
    {
        DetectAvailableEncoders();

        // The lowest Priority number wins. If h264_nvenc and h264_qsv both pass, h264_nvenc
        // (priority 1) is returned; if none pass, the result is null.
        var best = _availableEncoders
            .Where(e => e.IsAvailable)
            .OrderBy(e => e.Priority)
            .FirstOrDefault();

        return best?.Name;
    }

    public List<HardwareEncoder> GetAvailableEncoders()
    {
        DetectAvailableEncoders();
        // Returns a new list, so callers can change it without touching the detector's internal
        // list.
        return _availableEncoders.Where(e => e.IsAvailable).ToList();
    }

    private void DetectAvailableEncoders()
    {
        _availableEncoders.Clear();

        // Each entry runs its probe while being added, so one detection can start ffmpeg up to
        // three times.
        _availableEncoders.Add(new HardwareEncoder
        {
            Name = "h264_nvenc",
            DisplayName = "NVIDIA NVENC H.264",
            Priority = 1,
            IsAvailable = DetectNVENC()
        });

        _availableEncoders.Add(new HardwareEncoder
        {
            Name = "h264_qsv",
            DisplayName = "Intel QuickSync H.264",
            Priority = 2,
            IsAvailable = DetectQuickSync()
        });

        _availableEncoders.Add(new HardwareEncoder
        {
            Name = "h264_amf",
            DisplayName = "AMD AMF H.264",
            Priority = 3,
            IsAvailable = DetectAMF()
        });
    }

    private bool DetectNVENC()
    {
        // The checks run cheapest first and stop at the first failure, so ffmpeg starts only when
        // both file checks pass.
        try
        {
            // Check for NVIDIA drivers
            if (!HasNvidiaDrivers())
                return false;
                
            // Check for NVENC support in FFmpeg
            if (!HasNvencSupport())
                return false;
                
            return TestEncoder("h264_nvenc");
        }
        catch
        {
            return false;
        }
    }

    private bool DetectQuickSync()
    {
        try
        {
            // Check for Intel GPU
            if (!HasIntelGPU())
                return false;
                
            // Check for QuickSync support
            if (!HasQuickSyncSupport())
                return false;
                
            return TestEncoder("h264_qsv");
        }
        catch
        {
            return false;
        }
    }

    private bool DetectAMF()
    {
        try
        {
            // Check for AMD GPU
            if (!HasAMDGPU())
                return false;
                
            // Check for AMF support
            if (!HasAMFSupport())
                return false;
                
            return TestEncoder("h264_amf");
        }
        catch
        {
            return false;
        }
    }

    private bool HasNvidiaDrivers()
    {
        try
        {
            // Check common NVIDIA installation paths
            string[] paths = {
                @"C:\Program Files\NVIDIA Corporation",
                @"C:\Windows\System32\nvcuda.dll",
                @"C:\Windows\System32\nvapi64.dll"
            };
            
            return paths.Any(path => Directory.Exists(path) || File.Exists(path));
        }
        catch
        {
            return false;
        }
    }

    private bool HasNvencSupport()
    {
        // Check if NVENC libraries are available
        string[] nvencLibs = {
            @"C:\Windows\System32\nvEncodeAPI64.dll",
            @"C:\Windows\System32\nvEncodeAPI.dll"
        };
        
        return nvencLibs.Any(File.Exists);
    }

    private bool HasIntelGPU()
    {
        try
        {
            // Check for Intel processor
            var processor = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            // A processor identifier containing the vendor name is enough to return true, without
            // looking for graphics drivers.
            if (!string.IsNullOrEmpty(processor) && 
                processor.Contains("Intel", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            
            // Alternative: check for Intel UHD/Iris drivers
            string[] intelPaths = {
                @"C:\Windows\System32\igdumdim64.dll",
                @"C:\Windows\System32\DriverStore\FileRepository\iigd_dch.inf*",
                @"C:\Program Files\Intel"
            };
            
            // For each candidate path, the lambda also searches the driver store for a matching
            // folder, so one such folder makes the result true. If the driver store cannot be
            // read, it throws and the catch returns false.
            return intelPaths.Any(path => 
                File.Exists(path) || Directory.Exists(path) || 
                Directory.GetDirectories(@"C:\Windows\System32\DriverStore\FileRepository", "iigd_dch.inf*").Any());
        }
        catch
        {
            return false;
        }
    }

    private bool HasQuickSyncSupport()
    {
        try
        {
            // QuickSync is available on Intel CPUs with integrated graphics
            return HasIntelGPU();
        }
        catch
        {
            return false;
        }
    }

    private bool HasAMDGPU()
    {
        try
        {
            // Check for AMD GPU drivers and software
            string[] paths = {
                @"C:\Program Files\AMD",
                @"C:\AMD",
                @"C:\Windows\System32\amdvlk64.dll",
                @"C:\Windows\System32\amdgpu.dll"
            };
            
            return paths.Any(path => Directory.Exists(path) || File.Exists(path));
        }
        catch
        {
            return false;
        }
    }

    private bool HasAMFSupport()
    {
        string[] amfLibs = {
            @"C:\Windows\System32\amfrt64.dll",
            @"C:\Windows\System32\amdvce64.dll"
        };
        
        // The program folder alone satisfies this check, and that folder is also one of the paths
        // HasAMDGPU accepts.
        return amfLibs.Any(File.Exists) || 
               Directory.Exists(@"C:\Program Files\AMD");
    }

    private bool TestEncoder(string encoderName)
    {
        try
        {
            var ffmpegPath = FindFFmpegPath();
            if (ffmpegPath == null)
                return false;
                
            // Encodes 30 frames of a generated 320x240 test pattern and discards the output, so
            // success depends only on the encoder opening and running.
            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = $"-hide_banner -v error -f lavfi -i testsrc2=duration=1:size=320x240:rate=30 -c:v {encoderName} -frames:v 30 -f null -",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Configure FFmpeg environment
            FFmpegOptions.ConfigureEnvironment(psi);

            using var process = Process.Start(psi);
            if (process == null) return false;
            
            // If ffmpeg is still running after 5000 ms, reading ExitCode throws, and the catch
            // turns that into false.
            process.WaitForExit(5000); // 5 second timeout
            
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
    
    private string? FindFFmpegPath()
    {
        try
        {
            // Check local FFmpeg
            var localFFmpeg = Path.Combine(FFmpegOptions.BinDirPath, "ffmpeg.exe");
            // Only the bundled directory is searched. Without ffmpeg.exe there, every candidate
            // tests as unavailable.
            if (File.Exists(localFFmpeg))
                return localFFmpeg;
                
            return null;
        }
        catch
        {
            return null;
        }
    }
}

public class HardwareEncoder
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// DetectBestEncoder prefers lower numbers.
    /// </summary>
    public int Priority { get; set; }
    public bool IsAvailable { get; set; }

    /// <summary>
    /// Shows the readable name wherever the encoder is converted to text.
    /// </summary>
    public override string ToString() => DisplayName;
}
