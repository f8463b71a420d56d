/*
 * Builds the built-in Stream Deck profile in memory. Every page gets exactly ten page-specific key
 * bindings, and CreatePage then appends the same five transport keys, so each page has fifteen
 * keys. Pages link to each other through callavia.page.open bindings that name a target page id,
 * so the ids passed to CreatePage and to Page must match. Color pickers are generated rather than
 * listed: CreateDrawingColorPages builds the palette, and CreateColorPages splits it six colors
 * per page and chains the pages with NEXT PAGE keys. The teleprompter pickers reuse the same path
 * with their own action and transparency target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CallaVia.Studio.Domain.Draw;

namespace CallaVia.Studio.Services.StreamDeck;

public static class StreamDeckProfileFactory
{
    /// <summary>
    /// Total keys on a finished page: ten contextual keys from the caller plus the five-key
    /// transport row. CreatePage checks the sum against this value.
    /// </summary>
    private const int DeviceKeyCount = 15;

    /// <summary>
    /// Lays a color list out as a chain of pages holding six colors each. The iterator is lazy, so
    /// pages are built when AddRange enumerates it. An empty list yields no pages.
    /// </summary>
    private static IEnumerable<StreamDeckPageProfile> CreateColorPages(
        string id,
        string name,
        string moreId,
        string target,
        IReadOnlyList<StreamDeckKeyBinding> colors)
    {
        for (int offset = 0; offset < colors.Count; offset += 6)
        {
            int page = offset / 6;
            // Page ids: index 0 uses id, index 1 uses moreId, and later pages append the index.
            // With moreId "m", the third page is "m:2".
            string pageId = page == 0 ? id : page == 1 ? moreId : moreId + ":" + page.ToString(CultureInfo.InvariantCulture);
            // Key order on each page is Back, MORE TRANSPARENT, three colors, the navigation key,
            // LESS TRANSPARENT, then three more colors. The transparency keys pass target plus a
            // step of 1 or -1, e.g. "drawing:1".
            var keys = new List<StreamDeckKeyBinding>(10)
            {
                Back(),
                Action("MORE TRANSPARENT", "callavia.color.transparency.change", target + ":1")
            };
            // Slots past the end of the list become disabled keys, so the page still has exactly
            // ten keys. With 15 colors, the last page (offset 12) gets three colors and three
            // blanks.
            for (int index = 0; index < 3; index++)
                keys.Add(offset + index < colors.Count ? colors[offset + index] : Disabled());
            // NEXT PAGE appears only while colors remain after this page's six, and its target
            // follows the id scheme above for page + 1. The last page links to home instead.
            keys.Add(offset + 6 < colors.Count
                ? Page("NEXT PAGE", page == 0 ? moreId : moreId + ":" + (page + 1).ToString(CultureInfo.InvariantCulture))
                : Page("HOME", "home"));
            keys.Add(Action("LESS TRANSPARENT", "callavia.color.transparency.change", target + ":-1"));
            for (int index = 3; index < 6; index++)
                keys.Add(offset + index < colors.Count ? colors[offset + index] : Disabled());
            yield return CreatePage(pageId, name, keys);
        }
    }

    /// <summary>
    /// Assembles all pages in a fixed order. Each Page key's target id names one of the pages
    /// created here, including the generated color page ids.
    /// </summary>
    public static StreamDeckProfile CreateCallaViaDefault()
    {
        var profile = new StreamDeckProfile();
        // Home links to the other sections, and its NEXT PAGE key opens home-more, whose SLIDES
        // and ELEMENTS keys lead further.
        var pages = new List<StreamDeckPageProfile>
        {
            CreatePage("home", "CallaVia", new[]
            {
                Tool("MOVE", "NavigationPair"), Tool("ERASER", "EraserPair"), Page("DRAW", "draw"), Page("SHAPES", "shapes"),
                Action("CLEAR", "callavia.annotations.clear"), Action("SLIDE", "callavia.slide.create"), Page("PROMPT", "teleprompter"), Page("COMPOSE", "elements"),
                Page("SCENE", "scene"), Page("NEXT PAGE", "home-more")
            }),
            CreatePage("home-more", "CallaVia · 2", new[]
            {
                Back(), Page("SLIDES", "slides"), Page("ELEMENTS", "other-elements"), Action("LIVE", "callavia.output.stream.toggle"), Disabled(), Disabled(), Disabled(), Disabled(), Disabled(), Disabled()
            }),
            CreatePage("slides", "Слайды", new[]
            {
                Back(), Action("NEW SLIDE", "callavia.slide.create"), Action("DELETE SLIDE", "callavia.slide.delete"), Disabled(), Disabled(), Disabled(), Disabled(), Disabled(), Disabled(), Disabled()
            }),
            CreatePage("draw", "Рисование", new[]
            {
                Back(), DrawingPreset("pencil"), DrawingPreset("pen"), DrawingPreset("marker"), DrawingThicknessStep("THICKER", "1"), Page("COLOR", "drawing-colors"),
                Action("CLEAR", "callavia.annotations.clear"), Tool("ERASER", "EraserPair"), Tool("SELECT", "Selection"), DrawingThicknessStep("THINNER", "-1")
            })
        };
        // Drawing colors use the default target "drawing" and the action
        // callavia.drawing.color.set, so their transparency keys send "drawing:1" and
        // "drawing:-1".
        pages.AddRange(CreateDrawingColorPages("drawing-colors", "Цвет рисования", "drawing-colors-more"));

        pages.AddRange(new[]
        {
            CreatePage("scene", "Студия", new[]
            {
                Back(), Action("CHROMA", "callavia.camera.chromakey.toggle"), Action("СУФЛЁР", "callavia.teleprompter.projection.toggle"), Action("MAIN", "callavia.light.toggle", "Main"), Action("BACKGROUND", "callavia.light.toggle", "Background"),
                Action("RIM", "callavia.light.toggle", "Rim"), Action("ВКЛЮЧИТЬ", "callavia.androidtv.power.on"), Action("ВЫКЛЮЧИТЬ", "callavia.androidtv.power.off"), Action("ALL LIGHTS", "callavia.light.toggle"), Disabled()
            }),
            CreatePage("shapes", "Фигуры", new[]
            {
                Back(), Tool("CIRCLE", "Circle"), Tool("RECT", "Rectangle"), Page("OUTLINE COLOR", "shape-colors"), DrawingThicknessStep("THICKER", "1"), Tool("SELECT", "Selection"),
                Tool("ARROW", "Arrow"), Tool("LINE", "Line"), Page("FILL COLOR", "shape-fill-colors"), DrawingThicknessStep("THINNER", "-1")
            })
        });
        // Outline and fill pickers reuse the drawing palette but rewrite each color key's action
        // and use their own transparency target.
        pages.AddRange(CreateDrawingColorPages(
            "shape-colors",
            "Цвет обводки",
            "shape-colors-more",
            "shape-outline",
            "callavia.drawing.shape.outline-color.set"));
        pages.AddRange(CreateDrawingColorPages(
            "shape-fill-colors",
            "Цвет заливки",
            "shape-fill-colors-more",
            "shape-fill",
            "callavia.drawing.shape.fill-color.set"));
        pages.AddRange(new[]
        {
            CreatePage("elements", "Компоновка", new[]
            {
                Back(), Tool("MOVE", "NavigationPair"), Action("FRONT", "callavia.selection.front"), Action("BACK", "callavia.selection.back"), Action("DUPL", "callavia.selection.duplicate"),
                Action("DELETE", "callavia.selection.delete"), Action("GROUP", "callavia.selection.group"), Action("UNGROUP", "callavia.selection.ungroup"), Action("PIN", "callavia.selection.pin"), Action("ROTATE", "callavia.selection.rotate.clockwise45")
            }),
            CreatePage("other-elements", "Прочие элементы", new[]
            {
                Back(), Tool("TEXT", "Text"), Tool("IMAGE", "Image"), Tool("BROWSER", "Browser"), Tool("MAP", "Map"),
                Tool("3D", "Model3D"), Tool("MEDIA", "Media"), Tool("SCREEN", "ScreenCapture"),
                Tool("CAMERA", "Camera"), Tool("WEBRTC", "WebRTC")
            }),
            CreatePage("teleprompter", "Телесуфлёр", new[]
            {
                Back(), Action("BIGGER", "callavia.teleprompter.font-size.change", "1"),
                Action("PLAY", "callavia.teleprompter.playback.toggle"), Action("UP", "callavia.teleprompter.scroll", "-1"),
                Action("FASTER", "callavia.teleprompter.speed.change", "0.1"),
                Page("SETTINGS", "teleprompter-settings"),
                Action("SMALLER", "callavia.teleprompter.font-size.change", "-1"), Action("RESET", "callavia.teleprompter.position.reset"),
                Action("DOWN", "callavia.teleprompter.scroll", "1"), Action("SLOWER", "callavia.teleprompter.speed.change", "-0.1")
            }),
            CreatePage("teleprompter-settings", "Настройки телесуфлёра", new[]
            {
                Back(),
                Action("BIGGER", "callavia.teleprompter.padding.change", "10"),
                Page("TEXT COLOR", "teleprompter-text-colors"),
                Disabled(),
                Disabled(),
                Action("STATUS", "callavia.teleprompter.projection.toggle"),
                Action("SMALLER", "callavia.teleprompter.padding.change", "-10"),
                Page("BG COLOR", "teleprompter-background-colors"),
                Disabled(),
                Disabled()
            })
        });
        // Teleprompter pickers get ids ending in "-more" for their follow-up pages, e.g.
        // teleprompter-text-colors-more.
        pages.AddRange(CreateTeleprompterColorPages(
            "teleprompter-text-colors",
            "Цвет текста телесуфлёра",
            "callavia.teleprompter.text-color.set"));
        pages.AddRange(CreateTeleprompterColorPages(
            "teleprompter-background-colors",
            "Цвет фона телесуфлёра",
            "callavia.teleprompter.background-color.set"));
        profile.Pages = pages;
        return profile;
    }

    /// <summary>
    /// Rejects any count other than ten and clones the given bindings so the page owns its own
    /// instances. It then appends a new transport row.
    /// </summary>
    private static StreamDeckPageProfile CreatePage(string id, string name, IReadOnlyList<StreamDeckKeyBinding> contextualKeys)
    {
        if (contextualKeys.Count != 10)
            throw new ArgumentException("A CallaVia page must define exactly ten contextual keys.", nameof(contextualKeys));

        var keys = contextualKeys.Select(static key => key.Clone()).ToList();
        keys.AddRange(CreateTransportRow());
        // This second check keeps the fifteen-key rule if the transport row or DeviceKeyCount is
        // ever changed.
        if (keys.Count != DeviceKeyCount)
            throw new InvalidOperationException("The factory produced an invalid Stream Deck page.");

        return new StreamDeckPageProfile { Id = id, Name = name, Keys = keys };
    }

    /// <summary>
    /// Returns a new array on each call, so pages never share transport binding instances.
    /// </summary>
    private static IReadOnlyList<StreamDeckKeyBinding> CreateTransportRow() => new[]
    {
        Action("PREV", "callavia.slide.previous"), Action("NEXT", "callavia.slide.next"), Action("UNDO", "callavia.edit.undo"), Action("REDO", "callavia.edit.redo"), Action("REC", "callavia.output.record.toggle")
    };

    private static StreamDeckKeyBinding Action(string label, string actionId, string? argument = null)
        => new() { Label = label, ActionId = actionId, Argument = argument };

    /// <summary>
    /// Navigation keys carry the destination in TargetPageId and leave Argument unset.
    /// </summary>
    private static StreamDeckKeyBinding Page(string label, string targetPageId)
        => new() { Label = label, ActionId = "callavia.page.open", TargetPageId = targetPageId };

    /// <summary>
    /// Argument is a tool name, or NavigationPair / EraserPair, which StreamDeckSettings resolves
    /// to the remembered member of that pair.
    /// </summary>
    private static StreamDeckKeyBinding Tool(string label, string tool)
        => Action(label, "callavia.tool.select", tool);

    private static StreamDeckKeyBinding Back()
        => Action("BACK", "callavia.page.back");

    /// <summary>
    /// An empty label together with callavia.none marks an unused slot.
    /// </summary>
    private static StreamDeckKeyBinding Disabled()
        => Action(string.Empty, "callavia.none");

    /// <summary>
    /// Looks the preset up in DrawingQuickSettingsCatalog, so the key shows the catalog's label and
    /// sends its id. An unknown id throws while the default profile is being built.
    /// </summary>
    private static StreamDeckKeyBinding DrawingPreset(string presetId)
    {
        if (!DrawingQuickSettingsCatalog.TryGetToolPreset(presetId, out DrawingToolPreset preset))
            throw new ArgumentException("Unknown drawing preset '" + presetId + "'.", nameof(presetId));
        return Action(preset.Label, "callavia.drawing.preset.apply", preset.Id);
    }

    private static StreamDeckKeyBinding DrawingColor(string label, string color)
        => Action(label, "callavia.drawing.color.set", color);

    private static StreamDeckKeyBinding DrawingThicknessStep(string label, string delta)
        => Action(label, "callavia.drawing.thickness.change", delta);

    /// <summary>
    /// Builds the palette from the catalog colors followed by nine extra ones, then sets each color
    /// key's ActionId to colorAction. The target parameter only feeds the transparency keys.
    /// </summary>
    private static IEnumerable<StreamDeckPageProfile> CreateDrawingColorPages(
        string id,
        string name,
        string nextPageId,
        string target = "drawing",
        string colorAction = "callavia.drawing.color.set")
    {
        // Substring(3) keeps everything after the first three characters and a '#' is put back, so
        // an input such as "#FF00FFFF" becomes "#00FFFF".
        var colors = DrawingQuickSettingsCatalog.Colors
            .Select(preset => DrawingColor(preset.Label, "#" + preset.ColorHex.Substring(3)))
            .ToList();
        string[] additionalColors =
        {
            "#FF00FFFF", "#FFFF00FF", "#FF80FF80", "#FFFF8080", "#FF80C0FF",
            "#FFFFC080", "#FFC0C0C0", "#FF404040", "#FF8040FF"
        };
        // Extra colors are labeled by position starting at 9, so the first becomes "COLOR 9" and
        // the last "COLOR 17".
        colors.AddRange(additionalColors.Select((color, index) =>
            DrawingColor($"COLOR {index + 9}", "#" + color.Substring(3))));
        // Overwrites the action set by DrawingColor. For the drawing picker this is the same
        // value; for the shape and teleprompter pickers it redirects the keys while the color
        // stays in Argument.
        foreach (StreamDeckKeyBinding color in colors)
            color.ActionId = colorAction;

        return CreateColorPages(
            id,
            name,
            nextPageId,
            target,
            colors);
    }

    /// <summary>
    /// Maps the action to a transparency target: the text-color action gives "text", and any other
    /// action gives "background".
    /// </summary>
    private static IEnumerable<StreamDeckPageProfile> CreateTeleprompterColorPages(
        string id,
        string name,
        string actionId)
        => CreateDrawingColorPages(
            id,
            name,
            id + "-more",
            actionId == "callavia.teleprompter.text-color.set" ? "text" : "background",
            actionId);
}
