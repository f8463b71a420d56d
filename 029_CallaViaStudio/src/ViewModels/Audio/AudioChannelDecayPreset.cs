/*
 * Three decay speed presets for an audio channel.
 */
namespace CallaVia.Studio.ViewModels.Audio;

public enum AudioChannelDecayPreset { Fast, Medium, Slow }
