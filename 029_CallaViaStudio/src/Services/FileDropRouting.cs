using Avalonia;
using Avalonia.Controls;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Services.DocumentImport.Books;

namespace CallaVia.Studio.Services;

/// <summary>The kind of asset dropped onto the canvas.</summary>
internal enum FileDropKind { Unsupported, Image, Audio, Video, Model, Document, Presentation, Browser }

/// <summary>Pure helpers for canvas drag&amp;drop routing (the window owns all side effects).</summary>
internal static class FileDropRouting
{
    /// <summary>Classify a dropped path exactly as the canvas drop handler does.</summary>
    internal static FileDropKind Classify(string path)
    {
        // Null, empty or blank paths are rejected before any extension check.
        if (string.IsNullOrWhiteSpace(path))
        {
            return FileDropKind.Unsupported;
        }

        var extension = Path.GetExtension(path);
        // Checked first, so any path it matches is a Document even if its extension is listed
        // below.
        if (BookDocumentFormats.Matches(path)) { return FileDropKind.Document; }
        // Extensions are compared case-insensitively, so ".PDF" and ".pdf" classify the same.
        if (extension.Equals(".vlsp", StringComparison.OrdinalIgnoreCase)) { return FileDropKind.Presentation; }
        if (extension.Equals(".jpres", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".pptx", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return FileDropKind.Document;
        }

        // Checked in order, so a path matching several pattern sets takes the first: image, then
        // audio, video, model.
        if (MediaFileFormats.Matches(path, MediaFileFormats.ImagePatterns)) { return FileDropKind.Image; }
        if (MediaFileFormats.Matches(path, MediaFileFormats.AudioPatterns)) { return FileDropKind.Audio; }
        if (MediaFileFormats.Matches(path, MediaFileFormats.VideoPatterns)) { return FileDropKind.Video; }

        return MediaFileFormats.Matches(path, MediaFileFormats.ModelPatterns)
            ? FileDropKind.Model
            : FileDropKind.Unsupported;
    }

    /// <summary>True for the media kinds that land on a media element (the rest are handled inline).</summary>
    internal static bool IsMedia(FileDropKind kind)
        => kind is FileDropKind.Image or FileDropKind.Audio or FileDropKind.Video
            or FileDropKind.Model or FileDropKind.Browser;

    /// <summary>Map a point from <paramref name="root"/> into <paramref name="canvas"/> space, scaled to
    /// scene units. Null when the canvas is hidden, has zero size, or the point lies outside it.</summary>
    internal static Domain.Vector2D? GetScenePoint(Visual root, Control canvas, Point point, Domain.Size2D sceneSize)
    {
        // The zero-size check also prevents dividing by zero in the scaling below.
        if (!canvas.IsEffectivelyVisible || canvas.Bounds.Width <= 0 || canvas.Bounds.Height <= 0)
        {
            return null;
        }

        var translated = root.TranslatePoint(point, canvas);
        // TranslatePoint gives null when the visuals share no common ancestor; points on or
        // outside the canvas edge are also rejected.
        if (translated is not { } local || !new Rect(canvas.Bounds.Size).Contains(local))
        {
            return null;
        }

        // Scales linearly; e.g. a 960-wide canvas on a 1920-wide scene maps local X 480 to scene X
        // 960.
        return new Domain.Vector2D(local.X * sceneSize.Width / canvas.Bounds.Width,
            local.Y * sceneSize.Height / canvas.Bounds.Height);
    }
}
