/*
 * Draws an Avalonia visual subtree into a DrawingContext for capture, one node at a time. Each
 * node's transform is pushed, plus an opacity layer when it is translucent, the node draws itself,
 * and then its children follow in ZIndex order. Per-node matrices and transformed bounds are kept
 * in a weak table and reused until the node's bounds, render transform or mirror flag change.
 * Hidden, fully transparent and opted-out slide elements are skipped together with their subtrees.
 * Ink canvases use their own capture drawing, and selected controls are drawn with their border
 * cleared and then restored.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.VisualTree;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain.Interfaces;

namespace CallaVia.Studio.Recording.Components;

/// <summary>
/// 可视化树渲染器 — 将 Avalonia UI 树渲染到 DrawingContext。
/// 核心渲染设计：
/// 1. 递归渲染控件树
/// 2. 缓存每个节点的变换矩阵与外接框，按 ZIndex 排序子节点
/// </summary>
public sealed class VisualTreeRenderer : IVisualTreeRenderer, IDisposable
{
    // 几何缓存：存储变换矩阵及外接框 (AABB)，避免重复的数学运算
    private readonly ConditionalWeakTable<Visual, GeoCache> _geometryCache = new();

    public VisualTreeRenderer() { }

    /// <summary>
    /// 渲染单个 Visual（选中元素不绘制边框）
    /// </summary>
    private static void RenderVisualWithCapture(DrawingContext ctx, Visual visual)
    {
        // Ink canvases draw through RenderForCapture and never reach their own Render call.
        if (visual is InkCanvas inkCanvas)
        {
            inkCanvas.RenderForCapture(ctx);
            return;
        }

        // The border is cleared only for the duration of the Render call and put back straight
        // after, so the live UI keeps its selection border.
        if (visual is ControlElement element && element.IsSelected)
        {
            // Hide border
            var prevBorderBrush = element.BorderBrush;
            var prevBorderThickness = element.BorderThickness;
            element.BorderBrush = null;
            element.BorderThickness = new Thickness(0);

            visual.Render(ctx);

            // Restore border
            element.BorderBrush = prevBorderBrush;
            element.BorderThickness = prevBorderThickness;
        }
        else
        {
            visual.Render(ctx);
        }
    }

    /// <summary>
    /// 渲染 Avalonia UI 可视化
    /// </summary>
    public void RenderVisualTree(DrawingContext context, Visual visual, Rect clipBounds)
    {
        // The given visual is treated as the root, so its own Bounds offset is not applied and
        // drawing starts at the context's current origin.
        RenderVisualTreeInternal(context, visual, clipBounds, true);
    }

    /// <summary>
    /// 递归渲染 Avalonia 可视化树
    /// （OBS: CaptureUI 使用 sceneio 递归节点遍历）
    /// </summary>
    private void RenderVisualTreeInternal(DrawingContext ctx, Visual visual, Rect clip, bool isRoot = false)
    {
        // Returning here skips the node's whole subtree, not just the node itself.
        if (!visual.IsVisible || visual.Opacity <= 0)
            return;

        // Per-element capture filter: skip elements that opt out via ISlideElement.IsIncludedInCapture.
        if (visual is ISlideElement { IsIncludedInCapture: false })
            return;

        // 计算矩阵 (Computes transformation matrix for the node)
        var (currentMatrix, _) = GetCachedGeometry(visual, isRoot);

        // 瞬间堆叠并执行 (State Machine Engagement)
        void DrawAndRecurse() 
        {
            // Children are ordered before the clip is pushed; the clip covers both this node's
            // drawing and its children.
            var children = GetOrderedChildren(visual);
            using IDisposable? clipScope = visual.ClipToBounds ? ctx.PushClip(new Rect(visual.Bounds.Size)) : null;
            RenderVisualWithCapture(ctx, visual);
            
            foreach (var child in children)
            {
                // Each child's cached box comes from the same cache entry its own recursive call
                // reads, so the geometry is computed at most once per change.
                var tAabb = GetCachedGeometry(child, false).Item2;
                // 向子节点传递“局部坐标相对差分” (-Position)
                var childClip = child.RenderTransform is null ? clip.Translate((Vector)(-tAabb.Position)) : clip;
                RenderVisualTreeInternal(ctx, child, childClip);
            }
        }

        // Opacity of 0.999 or more counts as opaque, so no opacity layer is pushed.
        if (visual.Opacity < 0.999)
        {
            using var opPop = ctx.PushOpacity(visual.Opacity);
            if (!currentMatrix.IsIdentity) { using var matPop = ctx.PushTransform(currentMatrix); DrawAndRecurse(); }
            else DrawAndRecurse();
        }
        else if (!currentMatrix.IsIdentity) { using var matPop = ctx.PushTransform(currentMatrix); DrawAndRecurse(); }
        else { DrawAndRecurse(); }
    }

    private (Matrix currentMatrix, Rect cachedAabb) GetCachedGeometry(Visual visual, bool isRoot)
    {
        // An entry is created the first time a visual is seen; the weak table keeps it only as
        // long as the visual itself is alive.
        var cache = _geometryCache.GetValue(visual, _ => new GeoCache());

        bool hasMirror = visual.HasMirrorTransform;
        var currentRtMatrix = visual.RenderTransform?.Value ?? Matrix.Identity;
        // A cache hit needs equal bounds, render transform value and mirror flag. Any change to
        // one of them recomputes the matrix and box.
        if (visual.Bounds == cache.LastBounds && currentRtMatrix == cache.LastRtMatrix && hasMirror == cache.LastMirror)
        {
            return (cache.CachedMatrix, cache.CachedAabb);
        }

        var currentMatrix = Matrix.Identity;
        // Non-root nodes are shifted to their Bounds position inside the parent.
        if (!isRoot) currentMatrix *= Matrix.CreateTranslation(visual.Bounds.X, visual.Bounds.Y);
        if (hasMirror)
        {
            // This flips x around the node's width; for example, with width 100, x=10 maps to 90.
            currentMatrix = new Matrix(-1, 0, 0, 1, visual.Bounds.Width, 0) * currentMatrix;
        }
        if (visual.RenderTransform is not null)
        {
            var origin = visual.RenderTransformOrigin.ToPixels(new Avalonia.Size(visual.Bounds.Width, visual.Bounds.Height));
            var originMatrix = Matrix.CreateTranslation((Vector)origin);
            // A point is transformed in this order: moved so the transform origin is at zero, put
            // through the render transform, moved back, mirrored, and finally offset to its Bounds
            // position.
            currentMatrix = (-originMatrix) * visual.RenderTransform.Value * originMatrix * currentMatrix;
        }

        // The Bounds rectangle is put through the node matrix and wrapped in an axis-aligned box;
        // its Position is what the parent uses to shift the clip handed to this child.
        var aabb = visual.Bounds.TransformToAABB(currentMatrix);
        cache.LastBounds = visual.Bounds;
        cache.LastRtMatrix = currentRtMatrix;
        cache.LastMirror = hasMirror;
        cache.CachedMatrix = currentMatrix;
        cache.CachedAabb = aabb;

        return (currentMatrix, aabb);
    }

    private IReadOnlyList<Visual> GetOrderedChildren(Visual visual)
    {
        // Children are scanned on every call, so a ZIndex change on any child takes effect at once.
        var children = visual.GetVisualChildren();
        
        // The scan stops at the first non-zero ZIndex, since one is enough to require sorting.
        bool needsSort = false;
        foreach (var child in children)
        {
            if (child.ZIndex != 0)
            {
                needsSort = true;
                break;
            }
        }

        // With every ZIndex at 0, the children keep tree order, and the collection is returned
        // without copying when it is already a list.
        if (!needsSort) 
            return children is IReadOnlyList<Visual> r ? r : children.ToList();

        // 只有发现带显式 ZIndex 的罕见节点，才执行 LINQ 排序
        // OrderBy is stable, so children with equal ZIndex keep their visual-tree order.
        return children.OrderBy(c => c.ZIndex).ToArray();
    }

    public void ClearCaches() 
    {
        // This forces a full garbage collection. The weak table is not emptied directly; entries
        // go only when their visuals are collected.
        GC.Collect();
    }

    public void Dispose() => ClearCaches();

    /// <summary>
    /// Holds the inputs of the last computation (bounds, render transform, mirror flag) next to its
    /// results, so GetCachedGeometry can compare and reuse them.
    /// </summary>
    private sealed class GeoCache
    {
        public Rect LastBounds;
        public Matrix LastRtMatrix;
        public bool LastMirror;
        public Matrix CachedMatrix;
        public Rect CachedAabb;
    }
}
