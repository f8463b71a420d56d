/*
 * Turns a stream of R8 foreground masks into a square, normalized crop that follows the subject.
 * UpdateMask thresholds the mask, takes the bounding box of foreground pixels, pads it, adds
 * headroom above, and makes that the target. Advance moves toward the existing target without a
 * new mask. Both share Move, which eases the crop toward the target under smoothing, pan and zoom
 * limits, and falls back to full frame once detection is older than the hold time. Out-of-order
 * input returns the current crop unchanged.
 */
using System.Diagnostics;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Tracking;

/// <summary>Deterministic owner of hysteresis, motion caps, and zoom state for one source stream.</summary>
public sealed class AutoFrameController
{
    private CameraAutoFrameCrop _crop = CameraAutoFrameCrop.FullFrame(0, VideoRotation.None);
    private CameraAutoFrameCrop _target = CameraAutoFrameCrop.FullFrame(0, VideoRotation.None);
    private long _lastMaskVersion;
    private long _lastTimestampNs;
    /// <summary>
    /// -1 means no detection since the last Start, so Move targets the full frame.
    /// </summary>
    private long _lastDetectionNs = -1;
    private int _maskWidth;
    private int _maskHeight;
    private bool _initialized;

    public void Reset()
    {
        _crop = CameraAutoFrameCrop.FullFrame(0, VideoRotation.None);
        _target = _crop;
        _lastMaskVersion = 0;
        _lastTimestampNs = 0;
        _lastDetectionNs = -1;
        _maskWidth = 0;
        _maskHeight = 0;
        _initialized = false;
    }

    public CameraAutoFrameCrop UpdateMask(
        ReadOnlySpan<byte> mask,
        int width,
        int height,
        long sourceVersion,
        VideoRotation rotation,
        long timestampNs,
        in CameraAutoFrameSettings settings)
    {
        settings.Validate();
        ValidateIdentity(sourceVersion, rotation, timestampNs);
        if (width <= 0 || height <= 0 || (long)width * height > mask.Length)
            throw new ArgumentException("Mask geometry must fit the borrowed R8 span.", nameof(mask));
        // An equal version is dropped as well as an older one, so the same mask is never applied
        // twice; an earlier timestamp is also ignored.
        if (_initialized && (sourceVersion <= _lastMaskVersion || timestampNs < _lastTimestampNs))
            return _crop;
        // A new rotation or mask size restarts from full frame and discards the previous target.
        if (!_initialized || rotation != _crop.Rotation || width != _maskWidth || height != _maskHeight)
            Start(sourceVersion, rotation, timestampNs, width, height);
        _lastMaskVersion = sourceVersion;
        // Sentinels sit outside the valid index range so the first foreground pixel sets all four
        // edges.
        var left = width;
        var right = -1;
        var top = height;
        var bottom = -1;
        long pixels = 0;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (mask[y * width + x] < settings.MaskThresholdU8) continue;
                pixels++;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
            }
        }
        // Too few pixels leaves the target and detection time untouched, so the hold timer keeps
        // running; for example, a 100x100 mask with fraction 0.01 needs at least 100 pixels.
        if (pixels > 0 && pixels >= (double)width * height * settings.MinimumForegroundFraction)
        {
            var x0 = left / (float)width;
            // Adding one covers the whole last pixel; pixels x=10..29 of width 100 give
            // 0.10..0.30.
            var x1 = (right + 1) / (float)width;
            var y0 = top / (float)height;
            var y1 = (bottom + 1) / (float)height;
            var marginX = (x1 - x0) * settings.Padding;
            var marginY = (y1 - y0) * settings.Padding;
            x0 = Math.Max(0, x0 - marginX);
            x1 = Math.Min(1, x1 + marginX);
            // Headroom extends the box upward only, in proportion to its height.
            y0 = Math.Max(0, y0 - marginY - (y1 - y0) * settings.Headroom);
            y1 = Math.Min(1, y1 + marginY);
            // The larger extent becomes the square side, floored so zoom never exceeds MaxZoom;
            // MaxZoom 4 gives a minimum side of 0.25.
            var side = Math.Clamp(Math.Max(x1 - x0, y1 - y0), 1 / settings.MaxZoom, 1);
            var cx = (x0 + x1) * 0.5f;
            var cy = (y0 + y1) * 0.5f;
            _target = FromCenter(cx, cy, side, sourceVersion, rotation);
            _lastDetectionNs = timestampNs;
        }
        return Move(timestampNs, sourceVersion, rotation, settings);
    }

    public CameraAutoFrameCrop Advance(
        long timestampNs,
        long sourceVersion,
        VideoRotation rotation,
        in CameraAutoFrameSettings settings)
    {
        settings.Validate();
        ValidateIdentity(sourceVersion, rotation, timestampNs);
        // Unlike UpdateMask, an equal source version is accepted here; only a lower version or
        // earlier timestamp is rejected.
        if (_initialized && (sourceVersion < _crop.SourceFrameVersion || timestampNs < _lastTimestampNs))
            return _crop;
        // Recording a 0x0 mask size makes the next UpdateMask restart again, since its width must
        // be positive.
        if (!_initialized || rotation != _crop.Rotation)
            Start(sourceVersion, rotation, timestampNs, 0, 0);
        return Move(timestampNs, sourceVersion, rotation, settings);
    }

    private void Start(
        long sourceVersion, VideoRotation rotation, long timestampNs, int width, int height)
    {
        _crop = CameraAutoFrameCrop.FullFrame(sourceVersion, rotation);
        _target = _crop;
        _lastDetectionNs = -1;
        _lastTimestampNs = timestampNs;
        _maskWidth = width;
        _maskHeight = height;
        _initialized = true;
    }

    private CameraAutoFrameCrop Move(
        long timestampNs,
        long sourceVersion,
        VideoRotation rotation,
        in CameraAutoFrameSettings settings)
    {
        // Capping dt keeps a long gap from causing a large jump; timestamps 2 s apart with a 0.1
        // cap give dt 0.1.
        var dt = (float)Math.Min((timestampNs - _lastTimestampNs) / 1e9,
            settings.MaximumDeltaSeconds);
        if (_lastDetectionNs < 0 ||
            (timestampNs - _lastDetectionNs) / 1e9 > settings.TargetLossHoldSeconds)
            _target = CameraAutoFrameCrop.FullFrame(sourceVersion, rotation);
        var currentSide = _crop.Width;
        var currentX = _crop.X + currentSide * 0.5f;
        var currentY = _crop.Y + currentSide * 0.5f;
        var targetX = _target.X + _target.Width * 0.5f;
        var targetY = _target.Y + _target.Height * 0.5f;
        var targetSide = _target.Width;
        // A full-frame target skips the dead zone so the crop eases all the way back out.
        var unityZoom = targetSide == 1;
        if (!unityZoom)
        {
            if (Math.Abs(targetX - currentX) <= settings.DeadZone) targetX = currentX;
            if (Math.Abs(targetY - currentY) <= settings.DeadZone) targetY = currentY;
            if (Math.Abs(targetSide - currentSide) <= settings.DeadZone) targetSide = currentSide;
        }
        // Frame-rate independent easing; dt 0.033 with smoothing 0.1 gives alpha about 0.28.
        var alpha = settings.SmoothingSeconds == 0
            ? 1f
            : (float)(1 - Math.Exp(-dt / settings.SmoothingSeconds));
        var speed = settings.MaxPanVelocityPerSecond * dt;
        var zoomLimit = settings.MaxZoomVelocityPerSecond * dt;
        // Shrinking is limited by the zoom limit alone; growing is limited by the smaller of the
        // zoom and pan limits.
        var zoomStep = Math.Clamp((targetSide - currentSide) * alpha, -zoomLimit, Math.Min(zoomLimit, speed));
        // Zooming in spends part of the shared motion budget, leaving the rest for panning.
        var panBudget = speed - Math.Max(0, zoomStep);
        var panX = (targetX - currentX) * alpha;
        var panY = (targetY - currentY) * alpha;
        var panLength = MathF.Sqrt(panX * panX + panY * panY);
        // Scaling keeps the pan direction but limits its length to the budget; the positive-length
        // check avoids dividing by zero.
        if (panLength > panBudget && panLength > 0)
        {
            panX *= panBudget / panLength;
            panY *= panBudget / panLength;
        }
        var nextSide = currentSide + zoomStep;
        // A step too small to change the float still advances by one ulp toward the full frame.
        if (unityZoom && zoomStep > 0 && nextSide == currentSide &&
            MathF.BitIncrement(currentSide) - currentSide <= Math.Min(zoomLimit, speed))
            nextSide = MathF.BitIncrement(currentSide);
        currentSide = Math.Clamp(nextSide, 1 / settings.MaxZoom, 1);
        _crop = FromCenter(currentX + panX, currentY + panY, currentSide,
            Math.Max(sourceVersion, _crop.SourceFrameVersion), rotation);
        _lastTimestampNs = timestampNs;
        return _crop;
    }

    /// <summary>
    /// Clamping the corner keeps the square inside the frame; center 0.9 with side 0.4 gives x =
    /// 0.6 rather than 0.7.
    /// </summary>
    private static CameraAutoFrameCrop FromCenter(
        float x, float y, float side, long sourceVersion, VideoRotation rotation) =>
        new(Math.Clamp(x - side * 0.5f, 0, 1 - side),
            Math.Clamp(y - side * 0.5f, 0, 1 - side),
            side, side, sourceVersion, rotation);

    private static void ValidateIdentity(long sourceVersion, VideoRotation rotation, long timestampNs)
    {
        // The unsigned cast turns negative rotations into large values, so one comparison rejects
        // both ends of the 0..3 range.
        if (sourceVersion <= 0 || timestampNs < 0 || (uint)rotation > 3)
            throw new ArgumentOutOfRangeException(nameof(sourceVersion),
                "Frame version, timestamp and quarter-turn rotation must be valid.");
    }

    [Conditional("DEBUG_VERBOSE")]
    private static void TraceUpdate()
    {
    }
}
