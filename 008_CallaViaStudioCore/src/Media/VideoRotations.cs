using System.Numerics;

namespace CallaVia.Studio.Core.Media;

public static class VideoRotations
{
    /// <summary>True when the rotation turns the image a quarter turn.</summary>
    public static bool SwapsAxes(this VideoRotation rotation) => (rotation & VideoRotation.Ccw90) != 0;

    /// <summary>Counter-clockwise angle in degrees, for display and metadata reports.</summary>
    public static int ToDegrees(this VideoRotation rotation) => (byte)rotation * 90;

    /// <summary>The picture dimensions once the rotation is applied.</summary>
    public static (int Width, int Height) VisibleSize(this VideoRotation rotation, int width, int height)
        => rotation.SwapsAxes() ? (height, width) : (width, height);

    public static VideoRotation FromCounterClockwiseDegrees(long degrees, out bool exact)
    {
        // Maps negative input into 0..359: -90 becomes 270.
        long normalized = ((degrees % 360) + 360) % 360;
        exact = normalized % 90 == 0;
        // Valid cardinal angles use exact multiples. Arbitrary angles bias by 45° and wrap 315..359° into the
        // same nearest counter-clockwise quarter turn as 0°.
        return (VideoRotation)(byte)(((normalized + 45) / 90) %4);
    }

    /// <summary>Media Foundation's <c>MF_MT_VIDEO_ROTATION</c> counts clockwise from upright.</summary>
    public static VideoRotation FromMediaFoundation(uint rotatedCounterClockwise, out bool exact)
        => FromCounterClockwiseDegrees(360 - rotatedCounterClockwise % 360, out exact);
}
