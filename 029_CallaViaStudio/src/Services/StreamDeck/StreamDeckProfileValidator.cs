/*
 * Checks a StreamDeckProfile and returns the problems it finds as StreamDeckProfileIssue entries,
 * each with a code, a message and, where it applies, a page ID and key index; an empty list means
 * none were found. Validate first checks the header: schema version 2, 15 keys, and the length of
 * the ID and name. It then runs ValidatePage on each page, collecting page IDs into a shared set.
 * Finally it requires a "home" page and checks that every page-open key targets a collected ID.
 * ValidatePage checks page identity, the key count and each key's action, then the layout of full
 * pages, while ValidateBinding checks text lengths and argument formats. Checking stops early only
 * for a null profile or one without pages.
 */
using System.Globalization;
using CallaVia.Studio.Domain.Draw;

namespace CallaVia.Studio.Services.StreamDeck;

/// <summary>
/// Проверяет обязательную структуру, типы команд и строковые параметры профиля.
/// Не проверяет исполняемость действия: она зависит от текущего состояния приложения.
/// </summary>
public static class StreamDeckProfileValidator
{
    private const int SupportedSchemaVersion = 2;
    private const int SupportedKeyCount = 15;
    /// <summary>
    /// Keys 10 to 14 of every full page must hold these actions in this order; ValidatePage pairs
    /// offset i with key 10 + i.
    /// </summary>
    private static readonly string[] RequiredTransportActions =
    [
        "callavia.slide.previous",
        "callavia.slide.next",
        "callavia.edit.undo",
        "callavia.edit.redo",
        "callavia.output.record.toggle"
    ];

    /// <summary>
    /// Инструменты, которые можно назначить на клавишу выбора инструмента.
    /// </summary>
    private static readonly HashSet<InkTool> SupportedTools =
    [
        InkTool.Interact, InkTool.Selection, InkTool.VectorEraser,
        InkTool.Line, InkTool.Arrow, InkTool.Rectangle, InkTool.Circle,
        InkTool.Image, InkTool.Browser, InkTool.Map, InkTool.Model3D,
        InkTool.Media, InkTool.ScreenCapture, InkTool.Camera, InkTool.WebRTC,
        InkTool.EllipseFilled, InkTool.EllipseOutline,
        InkTool.LineSolid, InkTool.LineArrow, InkTool.RectangleSolid,
        InkTool.Freehand, InkTool.PolygonLasso, InkTool.Eraser,
        InkTool.PixelEraser, InkTool.Pencil, InkTool.HeatTrace,
        InkTool.Highlighter, InkTool.TextOnly, InkTool.TextOnPath,
        InkTool.MarkerPen, InkTool.RectangleOutline, InkTool.LineDashed
    ];

    public static IReadOnlyList<StreamDeckProfileIssue> Validate(StreamDeckProfile? profile)
    {
        var issues = new List<StreamDeckProfileIssue>();
        // A null profile yields this single issue and nothing else is checked.
        if (profile == null)
        {
            issues.Add(new StreamDeckProfileIssue(
                "streamdeck.profile.null",
                "Профиль Stream Deck отсутствует."));
            return issues;
        }
        // Version, key count and identity problems are recorded but do not stop the remaining
        // checks.
        if (profile.SchemaVersion != SupportedSchemaVersion)
        {
            issues.Add(new StreamDeckProfileIssue(
                "streamdeck.profile.version.unsupported",
                $"Версия профиля {profile.SchemaVersion} не поддерживается."));
        }
        if (profile.DeviceKeyCount != SupportedKeyCount)
        {
            issues.Add(new StreamDeckProfileIssue(
                "streamdeck.profile.device.unsupported",
                "В этой версии поддерживается профиль Stream Deck на 15 клавиш."));
        }
        // Whitespace-only values count as empty; 80 characters is still accepted, 81 is not.
        if (string.IsNullOrWhiteSpace(profile.ProfileId) || profile.ProfileId.Length > 80 ||
            string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 80)
        {
            issues.Add(new StreamDeckProfileIssue(
                "streamdeck.profile.identity.invalid",
                "Идентификатор и название профиля должны содержать от 1 до 80 символов."));
        }
        // Without pages the method returns here, so neither the home check nor the target check
        // runs.
        if (profile.Pages == null || profile.Pages.Count == 0)
        {
            issues.Add(new StreamDeckProfileIssue(
                "streamdeck.profile.pages.empty",
                "Профиль не содержит страниц."));
            return issues;
        }
        // An oversized profile is reported, but every page is still validated.
        if (profile.Pages.Count > 32)
        {
            issues.Add(new StreamDeckProfileIssue(
                "streamdeck.profile.pages.too-many",
                "Профиль Stream Deck не может содержать больше 32 страниц."));
        }
        // ValidatePage fills this with each valid, first-seen page ID. The ordinal comparer means
        // "Home" does not satisfy the home check.
        var pageIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (StreamDeckPageProfile page in profile.Pages)
        {
            ValidatePage(page, pageIds, issues);
        }
        if (!pageIds.Contains("home"))
        {
            issues.Add(new StreamDeckProfileIssue(
                "streamdeck.profile.home.missing",
                "Профиль Stream Deck не содержит обязательную страницу Home."));
        }
        // A second pass is needed because a key may open a page declared later in the list, which
        // the first pass had not yet collected.
        foreach (StreamDeckPageProfile page in profile.Pages)
        {
            if (page?.Keys == null) continue;
            for (int keyIndex = 0; keyIndex < page.Keys.Count; keyIndex++)
            {
                StreamDeckKeyBinding key = page.Keys[keyIndex];
                // The property pattern also skips null keys.
                if (key is not { ActionId: "callavia.page.open" }) continue;
                // A target whose page was rejected for a blank or over-long ID was never added to
                // the set, so it is reported here as unknown too.
                if (string.IsNullOrWhiteSpace(key.TargetPageId) || !pageIds.Contains(key.TargetPageId))
                {
                    issues.Add(new StreamDeckProfileIssue(
                        "streamdeck.profile.page.target.unknown",
                        "Клавиша ссылается на неизвестную страницу '" + key.TargetPageId + "'.",
                        page.Id,
                        keyIndex));
                }
            }
        }
        return issues;
    }

    /// <summary>
    /// Records identity and key-count issues for one page and checks each key. Only when the page
    /// has at least 15 keys does it check the opening back-key layout and the reserved bottom row.
    /// </summary>
    private static void ValidatePage(
        StreamDeckPageProfile? page,
        ISet<string> pageIds,
        ICollection<StreamDeckProfileIssue> issues)
    {
        if (page == null)
        {
            issues.Add(new StreamDeckProfileIssue(
                "streamdeck.profile.page.null",
                "Профиль содержит пустую страницу."));
            return;
        }
        // Because of short-circuiting, Add runs only for non-blank IDs of up to 80 characters. A
        // repeated ID fails Add and is reported, while its first occurrence stays in the set.
        if (string.IsNullOrWhiteSpace(page.Id) || page.Id.Length > 80 || !pageIds.Add(page.Id))
        {
            issues.Add(new StreamDeckProfileIssue(
                "streamdeck.profile.page.id.invalid",
                "Идентификатор страницы '" + page.Id + "' пуст или повторяется.",
                page.Id));
        }
        if (string.IsNullOrWhiteSpace(page.Name) || page.Name.Length > 80)
        {
            issues.Add(new StreamDeckProfileIssue(
                "streamdeck.profile.page.name.invalid",
                "Название страницы должно содержать от 1 до 80 символов.",
                page.Id));
        }
        // A wrong count is reported, yet any keys present are still checked below.
        if (page.Keys == null || page.Keys.Count != SupportedKeyCount)
        {
            issues.Add(new StreamDeckProfileIssue(
                "streamdeck.profile.page.key-count.invalid",
                $"Страница должна содержать {SupportedKeyCount} клавиш.",
                page.Id));
        }
        if (page.Keys == null) return;
        for (int keyIndex = 0; keyIndex < page.Keys.Count; keyIndex++)
        {
            StreamDeckKeyBinding? key = page.Keys[keyIndex];
            // Null keys and unknown actions get one issue each and skip the argument checks in
            // ValidateBinding.
            if (key == null || !StreamDeckActionIds.IsKnown(key.ActionId))
            {
                issues.Add(new StreamDeckProfileIssue(
                    "streamdeck.profile.action.unknown",
                    "Неизвестное действие '" + key?.ActionId + "'.",
                    page.Id,
                    keyIndex));
                continue;
            }
            ValidateBinding(key, page.Id, keyIndex, issues);
        }
        // The layout checks read indices 0 to 14, so shorter pages stop here. Longer pages were
        // already reported, and only their first 15 keys are checked.
        if (page.Keys.Count < SupportedKeyCount) return;
        // The alternative opening: two transparency keys at 0 and 1, followed by back at 2.
        bool hasColorAndPageBack = page.Keys[0]?.ActionId == "callavia.color.transparency.change"
            && page.Keys[1]?.ActionId == "callavia.color.transparency.change"
            && page.Keys[2]?.ActionId == "callavia.page.back";
        // The home page is exempt. Every other page needs back at key 0 or the alternative
        // opening, and the issue points at key 0.
        if (!string.Equals(page.Id, "home", StringComparison.Ordinal)
            && page.Keys[0]?.ActionId != "callavia.page.back"
            && !hasColorAndPageBack)
        {
            issues.Add(new StreamDeckProfileIssue(
                "streamdeck.profile.back.missing",
                "Вложенная страница должна начинаться с кнопки возврата или двух кнопок прозрачности и возврата.",
                page.Id,
                0));
        }
        // This applies to home as well. Offset 0 checks key 10 for slide.previous, offset 4 checks
        // key 14 for the record toggle, and each mismatch is its own issue.
        for (int transportOffset = 0; transportOffset < RequiredTransportActions.Length; transportOffset++)
        {
            int keyIndex = 10 + transportOffset;
            if (page.Keys[keyIndex]?.ActionId != RequiredTransportActions[transportOffset])
            {
                issues.Add(new StreamDeckProfileIssue(
                    "streamdeck.profile.transport.modified",
                    "Нижний навигационный ряд зарезервирован CallaVia.",
                    page.Id,
                    keyIndex));
            }
        }
    }

    /// <summary>
    /// Called only for keys with a known action. It checks text lengths for all of them, then the
    /// argument of the actions listed below; any other action passes without further checks.
    /// </summary>
    private static void ValidateBinding(
        StreamDeckKeyBinding key,
        string pageId,
        int keyIndex,
        ICollection<StreamDeckProfileIssue> issues)
    {
        // Label is required but may be empty. Argument and TargetPageId may be null, since
        // comparing a null length with > gives false.
        if (key.Label == null || key.Label.Length > 24 ||
            key.Argument?.Length > 64 ||
            key.TargetPageId?.Length > 80)
        {
            issues.Add(new StreamDeckProfileIssue(
                "streamdeck.profile.binding.text.invalid",
                "Подпись, параметр или идентификатор страницы превышает допустимую длину.",
                pageId,
                keyIndex));
        }
        switch (key.ActionId)
        {
            // A back key with neither value matches no case and passes.
            case "callavia.page.back" when key.Argument != null || key.TargetPageId != null:
                issues.Add(new StreamDeckProfileIssue(
                    "streamdeck.profile.back.invalid",
                    "Клавиша «Назад» не должна содержать параметр или страницу назначения.",
                    pageId,
                    keyIndex));
                break;
            case "callavia.tool.select":
                // Beyond the two pair names, the name must parse to an enum value whose declared
                // name equals the text exactly, which rejects numeric strings such as "3" and comma
                // lists that Enum.TryParse would accept.
                if (!(string.Equals(key.Argument, "NavigationPair", StringComparison.Ordinal)
                    || string.Equals(key.Argument, "EraserPair", StringComparison.Ordinal)
                    || Enum.TryParse(key.Argument, ignoreCase: false, out InkTool tool)
                    && string.Equals(key.Argument, tool.Name(), StringComparison.Ordinal)
                    && SupportedTools.Contains(tool)))
                {
                    issues.Add(new StreamDeckProfileIssue(
                        "streamdeck.profile.tool.invalid",
                        "Инструмент '" + key.Argument + "' не поддерживается.",
                        pageId,
                        keyIndex));
                }
                break;
            case "callavia.drawing.preset.apply":
                if (!DrawingQuickSettingsCatalog.TryGetToolPreset(key.Argument, out _))
                {
                    issues.Add(new StreamDeckProfileIssue(
                        "streamdeck.profile.preset.invalid",
                        "Пресет рисования '" + key.Argument + "' не поддерживается.",
                        pageId,
                        keyIndex));
                }
                break;
            case "callavia.drawing.color.set":
            case "callavia.drawing.shape.fill-color.set":
            case "callavia.drawing.shape.outline-color.set":
            case "callavia.teleprompter.text-color.set":
            case "callavia.teleprompter.background-color.set":
                if (!IsValidColor(key.Argument))
                {
                    issues.Add(new StreamDeckProfileIssue(
                        "streamdeck.profile.color.invalid",
                        "Цвет должен иметь формат #RRGGBB или #AARRGGBB.",
                        pageId,
                        keyIndex));
                }
                break;
            case "callavia.color.transparency.change":
                if (!StreamDeckColorTransparency.TryParse(key.Argument, out _, out _))
                {
                    issues.Add(new StreamDeckProfileIssue(
                        "streamdeck.profile.transparency.invalid",
                        "Некорректное изменение прозрачности цвета.",
                        pageId,
                        keyIndex));
                }
                break;
            case "callavia.drawing.thickness.set":
                // Accepts invariant-culture decimals, signs and exponents, so "2.5" and "5e0" pass
                // while "2,5" fails; both 0.5 and 50 are allowed. The NaN check is needed because
                // "NaN" parses and fails neither comparison.
                if (!double.TryParse(key.Argument,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out double thickness)
                    || double.IsNaN(thickness) || double.IsInfinity(thickness) || thickness < 0.5 || thickness > 50.0)
                {
                    issues.Add(new StreamDeckProfileIssue(
                        "streamdeck.profile.thickness.invalid",
                        $"Толщина рисования должна быть числом от 0,5 до {50.0}.",
                        pageId,
                        keyIndex));
                }
                break;
            case "callavia.selection.layer.move":
                // This is an exact text match, so "+1", " 1" and "1.0" are all rejected.
                if (!string.Equals(key.Argument, "-1", StringComparison.Ordinal)
                    && !string.Equals(key.Argument, "1", StringComparison.Ordinal))
                {
                    issues.Add(new StreamDeckProfileIssue(
                        "streamdeck.profile.layer-direction.invalid",
                        "Направление слоя должно быть -1 или 1.",
                        pageId,
                        keyIndex));
                }
                break;
            case "callavia.light.toggle":
                // A null argument is allowed; otherwise the text must be one of the three group
                // names or a value that StreamDeckDeviceArguments.TryParse accepts.
                if (key.Argument != null
                    && !string.Equals(key.Argument, "Main", StringComparison.Ordinal)
                    && !string.Equals(key.Argument, "Background", StringComparison.Ordinal)
                    && !string.Equals(key.Argument, "Rim", StringComparison.Ordinal)
                    && !StreamDeckDeviceArguments.TryParse(key.Argument, out _, out _))
                {
                    issues.Add(new StreamDeckProfileIssue(
                        "streamdeck.profile.light-group.invalid",
                        "Группа света '" + key.Argument + "' не поддерживается.",
                        pageId,
                        keyIndex));
                }
                break;
            case "callavia.teleprompter.alignment.set":
                if (!string.Equals(key.Argument, "Left", StringComparison.Ordinal)
                    && !string.Equals(key.Argument, "Center", StringComparison.Ordinal)
                    && !string.Equals(key.Argument, "Right", StringComparison.Ordinal))
                {
                    issues.Add(new StreamDeckProfileIssue(
                        "streamdeck.profile.teleprompter-alignment.invalid",
                        "Выравнивание телесуфлёра должно быть Left, Center или Right.",
                        pageId,
                        keyIndex));
                }
                break;
            case "callavia.teleprompter.scroll":
            case "callavia.drawing.thickness.change":
            case "callavia.teleprompter.font-size.change":
            case "callavia.teleprompter.padding.change":
            case "callavia.teleprompter.background-opacity.change":
            case "callavia.teleprompter.speed.change":
                // Because && binds tighter than ||, the zero test is a separate alternative. The
                // is-list names all six case labels, so a zero step is rejected for each of them,
                // while negative values pass. For example, "0" parses, is finite and equals zero,
                // so it is invalid, while "-2" is valid.
                bool invalidNumeric = !double.TryParse(key.Argument,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out double argument)
                    || double.IsNaN(argument) || double.IsInfinity(argument)
                    || (key.ActionId is "callavia.teleprompter.scroll"
                        or "callavia.drawing.thickness.change"
                        or "callavia.teleprompter.font-size.change"
                        or "callavia.teleprompter.padding.change"
                        or "callavia.teleprompter.background-opacity.change"
                        or "callavia.teleprompter.speed.change") && argument == 0;
                if (invalidNumeric)
                {
                    issues.Add(new StreamDeckProfileIssue(
                        "streamdeck.profile.numeric-argument.invalid",
                        "Числовой параметр команды некорректен.",
                        pageId,
                        keyIndex));
                }
                break;
        }
    }

    private static bool IsValidColor(string? value)
    {
        // Accepts # followed by 6 or 8 hex digits, so "#FF8800" and "#80FF8800" pass. Eight digits
        // still fit in a uint, and the parsed value is discarded.
        return value is { Length: 7 or 9 } &&
               value[0] == '#' &&
               uint.TryParse(
                   value.AsSpan(1),
                   NumberStyles.HexNumber,
                   CultureInfo.InvariantCulture,
                   out _);
    }
}
