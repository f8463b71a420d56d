namespace CallaVia.Studio.Engine.MiniAudio;

/// <summary>
/// The audio backend or endpoint is absent or dropped; device recovery treats it as retryable.
/// </summary>
public sealed class NativeAudioUnavailableException : Exception
{
    public NativeAudioUnavailableException(string message) : base(message) { }

    internal NativeAudioUnavailableException(string message, MiniAudioEx.Native.ma_result result) : base(message)
        => Result = result;

    internal MiniAudioEx.Native.ma_result? Result { get; }
}
