using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// 1 スライドぶんの jpres アニメーション情報を事前抽出した、エンジン非依存のスナップショット。
/// </summary>
/// <param name="Transition">スライドの transition XML（無ければ空文字列）。</param>
/// <param name="Animations">jpres_extension の myei:animations ノード（不在なら空配列）。</param>
/// <param name="EntryIdsByAction">
/// animations 配下のサニタイズ済み Action JsonObject → 推定 ElementGroup UID 列。
/// </param>
internal sealed record JpresSlideAnimations(
    string Transition,
    JsonArray Animations,
    IReadOnlyDictionary<JsonObject, IReadOnlyList<string>> EntryIdsByAction);
