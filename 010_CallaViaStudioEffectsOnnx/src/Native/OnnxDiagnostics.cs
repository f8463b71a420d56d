/*
 * Holds the fixed-size diagnostic record that native calls fill in. It is tagged with the
 * operation and the execution provider, and its helpers read and write an inline UTF-16 message.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CallaVia.Studio.Effects.Onnx.Native;

internal enum OnnxOperation
{
    None = 0,
    Init = 1,
    Prewarm = 2,
    Process = 3,
    Reconfigure = 4,
    Shutdown = 5,
    ClearSessions = 6,
    GetDiagnostic = 7
}

internal enum OnnxExecutionProvider
{
    Unknown = 0,
    Cpu = 1,
    DirectMl = 2
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal unsafe struct OnnxDiagnostic
{
    public const int MessageCapacity = 1024;

    public OnnxOperation Operation;
    public OnnxExecutionProvider ExecutionProvider;
    public int NativeHResult;
    public int MessageLength;
    public int RequiredMessageLength;
    /// <summary>
    /// The inline buffer holds 1024 chars, and SetMessage keeps its last slot for a null
    /// terminator.
    /// </summary>
    public fixed char Message[MessageCapacity];

    public readonly bool IsTruncated => RequiredMessageLength > MessageLength;

    public string ReadMessage()
    {
        fixed (char* characters = Message)
        {
            // Clamping to 0..1023 stops a bad native length from reading outside the buffer.
            return new string(characters, 0, Math.Clamp(MessageLength, 0, MessageCapacity - 1));
        }
    }

    internal void SetMessage(ReadOnlySpan<char> message)
    {
        RequiredMessageLength = message.Length;
        MessageLength = Math.Min(message.Length, MessageCapacity - 1);
        // For a 1500-char message, MessageLength becomes 1023 and IsTruncated becomes true. If
        // that cut splits a surrogate pair, the high half is dropped as well, giving 1022.
        if (MessageLength < message.Length && MessageLength > 0 && char.IsHighSurrogate(message[MessageLength - 1]) && char.IsLowSurrogate(message[MessageLength]))
        {
            MessageLength--;
        }
        fixed (char* characters = Message)
        {
            message[..MessageLength].CopyTo(new Span<char>(characters, MessageCapacity));
            characters[MessageLength] = '\0';
        }
    }
}
