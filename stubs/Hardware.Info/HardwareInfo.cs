// Stand-in for the Hardware.Info package (not served here): only the memory status the app reads; Linux from /proc/meminfo, elsewhere not supported.
namespace Hardware.Info;

public interface IHardwareInfo
{
    MemoryStatus MemoryStatus { get; }

    void RefreshMemoryStatus();
}

public sealed class MemoryStatus
{
    public ulong TotalPhysical { get; internal set; }

    public ulong AvailablePhysical { get; internal set; }
}

public sealed class HardwareInfo(bool useAsteriskInWMI = true) : IHardwareInfo
{
    public bool UseAsteriskInWmi { get; } = useAsteriskInWMI;

    public MemoryStatus MemoryStatus { get; } = new();

    /// <summary>Reads MemTotal and MemAvailable (kB) from /proc/meminfo.</summary>
    public void RefreshMemoryStatus()
    {
        // This throws on every other platform, unlike Hardware.Info, which also reads the memory
        // status on Windows and macOS.
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("Memory status is read from /proc/meminfo on Linux only.");
        ulong? total = null, available = null;
        foreach (var line in File.ReadLines("/proc/meminfo"))
        {
            if (line.StartsWith("MemTotal:", StringComparison.Ordinal)) total = Kilobytes(line);
            else if (line.StartsWith("MemAvailable:", StringComparison.Ordinal)) available = Kilobytes(line);
        }
        MemoryStatus.TotalPhysical = total ?? throw new InvalidDataException("/proc/meminfo has no MemTotal.");
        MemoryStatus.AvailablePhysical = available ?? 0;
    }

    private static ulong Kilobytes(string line) =>
        ulong.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1], System.Globalization.CultureInfo.InvariantCulture) * 1024;
}
