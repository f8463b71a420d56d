using System.Collections.Generic;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// jpres のアニメ対象グループを変換前に取得した、エンジン非依存のデータ。
/// </summary>
internal sealed record JpresAnimationTarget(
    string GroupUid,
    IReadOnlySet<string> ElementIds,
    int ObjectCount,
    bool IsVisible,
    IReadOnlyDictionary<string, string>? ObjectUids = null);
