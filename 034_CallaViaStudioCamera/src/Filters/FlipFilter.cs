/*
 * Maps the two flags to a fixed FFmpeg name given to the base constructor, so that name is also
 * the whole filter string; both flags give a two-filter chain.
 */
namespace CallaVia.Studio.Camera.Filters;

/// <summary>
/// 翻转滤镜
///
/// 对应 FFmpeg 滤镜: hflip（水平翻转）、vflip（垂直翻转）
/// 两者都开启时，使用 hflip,vflip（水平+垂直）
/// </summary>
public sealed class FlipFilter : Filter
{
    private readonly bool _horizontal;
    private readonly bool _vertical;

    public bool IsHorizontal => _horizontal;
    public bool IsVertical => _vertical;

    public FlipFilter(bool horizontal = true, bool vertical = false)
        : base(GetFilterName(horizontal, vertical))
    {
        _horizontal = horizontal;
        _vertical = vertical;
    }

    private static string GetFilterName(bool horizontal, bool vertical)
    {
        if (horizontal && vertical)
            return "hflip,vflip";

        if (horizontal)
            return "hflip";

        if (vertical)
            return "vflip";

        // With both flags false, the pass-through filter "null" keeps the entry non-empty.
        return "null";
    }

    public override string GetFilterString()
    {
        return Name;
    }
}
