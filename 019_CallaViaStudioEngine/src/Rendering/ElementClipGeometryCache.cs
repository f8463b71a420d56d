/*
 * Builds Skia paths from vector path data in a unit square, caches them, and applies them as clips
 * by mapping that square onto an element's bounds through each clip's affine transform. GetPath
 * looks entries up by reference identity and evicts the least recently used entry once 128 are
 * held. Apply and ApplyRotated restore the canvas matrix they started with, but ApplyElementPose
 * leaves its rotation on the canvas for the caller. Clips are not undone by matrix resets and
 * persist until the caller restores the canvas save state.
 */
using SkiaSharp;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Engine.Rendering;

/// <summary>Retained local-space clip paths projected through each element's placement.</summary>
public sealed class ElementClipGeometryCache : IDisposable
{
    private const int MaximumPaths = 128;
    /// <summary>
    /// Keys compare by reference, so two value-equal VectorPathData instances get separate entries.
    /// </summary>
    private readonly Dictionary<VectorPathData, Entry> _paths = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Each hit or insert takes the next value, so a lower stamp means a path used less recently.
    /// </summary>
    private long _stamp;

    public SKPath GetPath(VectorPathData data)
    {
        if (_paths.TryGetValue(data, out var cached))
        {
            // A hit refreshes the stamp so this path is not the next one evicted.
            cached.Stamp = ++_stamp;
            return cached.Path;
        }
        // At capacity, a linear scan finds the smallest stamp and disposes that path before
        // removing it; a 129th distinct key evicts the path touched longest ago.
        if (_paths.Count >= MaximumPaths)
        {
            VectorPathData? oldest = null;
            var oldestStamp = long.MaxValue;
            foreach (var item in _paths)
                if (item.Value.Stamp < oldestStamp)
                {
                    oldest = item.Key;
                    oldestStamp = item.Value.Stamp;
                }
            if (oldest is not null)
            {
                _paths[oldest].Path.Dispose();
                _paths.Remove(oldest);
            }
        }
        var path = new SKPath();
        // The path is built in the 1×1 rectangle at the origin, the local unit space that Apply
        // later stretches to the element bounds.
        GeometricShapePath.BuildVectorPath(path, SKRect.Create(1f, 1f), data);
        _paths.Add(data, new Entry(path, ++_stamp));
        return path;
    }

    public void Apply(SKCanvas canvas, ElementClipChain chain, Rect2D bounds, AnimationClipBounds animationClip = default)
    {
        // With no clips and no active animation clip, the canvas is left untouched.
        if (chain.IsEmpty && !animationClip.IsActive) return;
        var original = canvas.TotalMatrix;
        try
        {
            foreach (var clip in chain.Clips)
            {
                var transform = clip.Transform;
                // A local point (u,v) maps to x = bounds.X + Width*(u*M11 + v*M21 + M31), and
                // likewise for y with Height, M12, M22 and M32. With an identity transform and
                // bounds (10,20,100,50), the unit square lands exactly on that rectangle.
                var matrix = new SKMatrix
                {
                    ScaleX = (float)(bounds.Width * transform.M11),
                    SkewX = (float)(bounds.Width * transform.M21),
                    TransX = (float)(bounds.X + bounds.Width * transform.M31),
                    SkewY = (float)(bounds.Height * transform.M12),
                    ScaleY = (float)(bounds.Height * transform.M22),
                    TransY = (float)(bounds.Y + bounds.Height * transform.M32),
                    Persp0 = 0f, Persp1 = 0f, Persp2 = 1f,
                };
                // Each clip starts from the entry matrix rather than stacking on the previous
                // clip's transform, while the clip regions themselves still intersect.
                canvas.SetMatrix(in original);
                canvas.Concat(matrix);
                canvas.ClipPath(GetPath(clip.Path), antialias: true);
            }
            // Animation clip edges are fractions of the bounds in the entry space; Left 0 and
            // Right 0.5 with X 10 and width 100 keep x from 10 to 60.
            if (animationClip.IsActive)
            {
                canvas.SetMatrix(in original);
                canvas.ClipRect(
                    new SKRect(
                        (float)(bounds.X + bounds.Width * animationClip.Left),
                        (float)(bounds.Y + bounds.Height * animationClip.Top),
                        (float)(bounds.X + bounds.Width * animationClip.Right),
                        (float)(bounds.Y + bounds.Height * animationClip.Bottom)),
                    antialias: true);
            }
        }
        finally { canvas.SetMatrix(in original); }
    }

    public void ApplyRotated(SKCanvas canvas, ElementClipChain chain, Rect2D centeredBounds,
        float rotation, AnimationClipBounds animationClip = default)
    {
        if (chain.IsEmpty && !animationClip.IsActive) return;
        var original = canvas.TotalMatrix;
        try
        {
            // The rotation turns about the bounds' center only when nonzero, and Apply builds its
            // matrices on top of it. The finally block removes the rotation but not the clips.
            if (rotation != 0f)
                canvas.RotateDegrees(rotation, (float)centeredBounds.Center.X, (float)centeredBounds.Center.Y);
            Apply(canvas, chain, centeredBounds, animationClip);
        }
        finally { canvas.SetMatrix(in original); }
    }

    /// <summary>
    /// Applies the element's rotation about its centered bounds through a square-pixel transform,
    /// then applies the clip chain and returns the centered bounds.
    /// </summary>
    public Rect2D ApplyElementPose(SKCanvas canvas, ElementClipChain chain, Rect2D bounds,
        Point2D pivot, float rotation, double pixelScaleX = 1, double pixelScaleY = 1)
    {
        var centered = ElementTransformGeometry.CenteredRotationBounds(bounds, pivot, rotation, pixelScaleX, pixelScaleY);
        if (rotation != 0f)
        {
            // Undoing the pixel scale before rotating and reapplying it afterwards makes the
            // rotation act in units where x and y are scaled equally. It still pivots on the
            // centered bounds' center.
            canvas.Translate((float)centered.Center.X, (float)centered.Center.Y);
            canvas.Scale((float)(1.0 / pixelScaleX), (float)(1.0 / pixelScaleY));
            canvas.RotateDegrees(rotation);
            canvas.Scale((float)pixelScaleX, (float)pixelScaleY);
            canvas.Translate((float)-centered.Center.X, (float)-centered.Center.Y);
        }
        // The rotation is not undone here, so it stays on the canvas for the caller's drawing; no
        // animation clip is passed.
        Apply(canvas, chain, centered);
        return centered;
    }

    /// <summary>
    /// Releases every cached native path; paths handed out earlier are disposed too.
    /// </summary>
    public void Dispose()
    {
        foreach (var entry in _paths.Values) entry.Path.Dispose();
        _paths.Clear();
    }

    private sealed class Entry(SKPath path, long stamp)
    {
        public SKPath Path { get; } = path;
        /// <summary>
        /// This is a mutable field so a hit can refresh it in place.
        /// </summary>
        public long Stamp = stamp;
    }
}
