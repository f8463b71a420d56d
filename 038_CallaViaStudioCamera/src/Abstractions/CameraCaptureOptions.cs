/*
 * Holds the camera capture settings as an immutable value. The parameters after AutoRotation have
 * defaults, so callers can leave out the backend, the connector and the audio choices. Default
 * asks for 60 fps output with automatic decode and automatic backend choice, and turns on auto
 * rotation.
 */
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// キャプチャ設定
/// </summary>
/// <param name="PreferredBackend">
/// 明示的に要求されたネイティブキャプチャバックエンド。<see cref="CameraCaptureBackend.None"/> は自動選択を意味する。
/// </param>
/// <param name="InputConnection">
/// 音声 stream が使用する検出済みの入力コネクタ
/// </param>
public readonly record struct CameraCaptureOptions(
    int FpsMode,
    int OutputFps,
    string ColorSpace,
    string ColorRange,
    CameraDecodePreference Decode,
    int BufferingMode,
    bool AutoRotation,
    CameraCaptureBackend PreferredBackend = CameraCaptureBackend.None,
    CameraVideoConnection InputConnection = CameraVideoConnection.None,
    int CapturedAudioChannels = 2,
    int SelectedAudioPair = 0)
{
    /// <summary>
    /// The optional values given here equal the constructor defaults, so only the first seven
    /// values differ from a plain constructor call.
    /// </summary>
    public static CameraCaptureOptions Default { get; } = new(
        FpsMode: 0,
        OutputFps: 60,
        ColorSpace: "default",
        ColorRange: "default",
        Decode: CameraDecodePreference.Auto,
        BufferingMode: 0,
        AutoRotation: true,
        PreferredBackend: CameraCaptureBackend.None,
        InputConnection: CameraVideoConnection.None,
        CapturedAudioChannels: 2,
        SelectedAudioPair: 0
    );
}
