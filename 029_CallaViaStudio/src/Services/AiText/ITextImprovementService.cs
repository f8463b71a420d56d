using CallaVia.Studio.Ai.Generation;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services.AiText;

/// <summary>文本改进服务：发起改进、撤销式应用。</summary>
public interface ITextImprovementService
{
    /// <summary>调用 AI 生成改进预览。Cancelled / Failed / InvalidResponse 三态；无瞬发 Ready。</summary>
    Task<TextImprovementResult> ImproveAsync(TextProperties? text, CancellationToken ct);

    /// <summary>
    /// 撤销式应用：一步撤销整条替换；撤销后视觉属性逐字节恢复
    /// （元素尺寸按固定输入 fit 重算——元素尺寸是字号可见文本的派生量）。
    /// </summary>
    void Apply(Scene scene, SceneElement element, TextProperties text, TextImprovementResult result);
}
