/*
 * A sealed engine that adds nothing to MediaCaptureEngine: both constructors pass their arguments
 * unchanged to the base class. One takes a target visual, size and optional settings; the other
 * takes a RecorderConfiguration.
 */
using System.Buffers;
using Avalonia;
using SkiaSharp;
using CallaVia.Studio.Recording.Base;
using CallaVia.Studio.Recording.Components;
using CallaVia.Studio.Recording.Interfaces;

namespace CallaVia.Studio.Recording;

/// <summary>
/// Универсальный движок записи медиа, работающий на любой платформе
/// </summary>
public sealed class UniversalMediaCaptureEngine : MediaCaptureEngine
{
    public UniversalMediaCaptureEngine(Avalonia.Visual target, int w, int h, RecorderSettings settings = null, CallaVia.Studio.Recording.StreamingSettings streamingSettings = null) : base(target, w, h, settings, streamingSettings) { }
    
    // Перегрузка для RecorderConfiguration
    public UniversalMediaCaptureEngine(RecorderConfiguration config) : base(config) { }
}
