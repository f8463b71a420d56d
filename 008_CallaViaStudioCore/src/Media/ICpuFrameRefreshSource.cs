/*
 * Lets a caller ask a source to produce a CPU frame.
 */
namespace CallaVia.Studio.Core.Media;

public interface ICpuFrameRefreshSource
{
    void RequestCpuFrame();
}
