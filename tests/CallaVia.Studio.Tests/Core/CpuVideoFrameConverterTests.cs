using CallaVia.Studio.Core.Media;
using Xunit;

namespace CallaVia.Studio.Tests.Core;

public class CpuVideoFrameConverterTests
{
    [Fact]
    public void UyvyFrameBecomesNv12WithAveragedChroma()
    {
        // 2x2 UYVY: row 0 = U0 Y0 V0 Y1, row 1 = U1 Y2 V1 Y3.
        byte[] uyvy = [100, 16, 200, 32, 120, 64, 220, 128];
        var nv12 = new byte[CpuVideoFrameConverter.Nv12Bytes(2, 2)];

        CpuVideoFrameConverter.ConvertToNv12(uyvy, 2, 2, 4, VideoSurfaceDescriptor.SdrUyvyBt709Limited, nv12);

        Assert.Equal(new byte[] { 16, 32, 64, 128, 110, 210 }, nv12);
    }
}
