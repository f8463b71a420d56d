namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>Generic copy/density counter for one byte-copy class.</summary>
public readonly record struct CameraCopyCounter(long Count, long Bytes, double BytesPerPublishedFrame);
