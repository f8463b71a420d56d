using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Domain.Slides.Generation;

/// <summary>
/// 幻灯片生成模型的抽象边界。实现是可替换的：测试可注入假实现。
/// Domain 零基础设施依赖；实现类在 Host 层。
/// </summary>
public interface IGenerationModel
{
    /// <summary>
    /// systemPrompt + userOutline + 主题约束 → N 张 SlideSpec。
    /// </summary>
    Task<ImmutableArray<SlideSpec>> GenerateAsync(
        string systemPrompt, string userOutline, SlideTheme theme,
        int? slideCountHint, CancellationToken ct);
}

/// <summary>三档详细度。</summary>
public enum Verbosity { Brief, Medium, Detailed }
