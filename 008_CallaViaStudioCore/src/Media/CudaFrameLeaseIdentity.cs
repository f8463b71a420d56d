namespace CallaVia.Studio.Core.Media;

/// <summary>Immutable identity of one acquired CUDA frame lease.</summary>
public readonly record struct CudaFrameLeaseIdentity(long Token, long ResourceGeneration, int ThreadId);
