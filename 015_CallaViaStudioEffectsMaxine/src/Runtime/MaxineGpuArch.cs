namespace CallaVia.Studio.Effects.Maxine.Runtime;

/// <summary>NVIDIA GPU generation, as far as a Video Effects installer build exists for it.</summary>
public enum MaxineGpuArch
{
    Unsupported,
    Turing,
    Ampere,
    Ada,
    Blackwell,
    /// <summary>The name the app uses for <see cref="Unsupported"/>.</summary>
    None = Unsupported,
}

/// <summary>Stage reported with each <see cref="MaxineInstallProgress"/>.</summary>
public enum MaxineInstallPhase
{
    Downloading,
    Installing,
    Done,
    Failed,
    Unsupported,
}
