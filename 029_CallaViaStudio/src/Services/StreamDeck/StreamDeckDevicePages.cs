/*
 * Builds paged key layouts of up to 15 keys. Scene pages continue a scene whose content overflows,
 * and device pages list snapshot devices seven at a time. Page ids are "scene", "scene:N",
 * "devices" and "devices:N". Resolve parses the id, clamps the number to the last page, and
 * assembles a navigation key, the content keys, a next key and the scene profile's keys 10–14.
 * Both page kinds need a non-default snapshot.Devices, and Resolve returns null otherwise or for
 * ids it does not recognize, including bare "scene".
 */
using System.Globalization;
using CallaVia.Studio.Services.LightControl;

namespace CallaVia.Studio.Services.StreamDeck;

internal static class StreamDeckDevicePages
{
    internal const string Id = "devices";
    /// <summary>
    /// Seven device slots per page. The remaining slots hold navigation, the all-devices key and
    /// the five shared keys.
    /// </summary>
    private const int PageSize = 7;

    internal static string ScenePageId(int number) =>
        "scene:" + number.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A bare "scene" counts as a scene page id here, even though TryGetScenePageNumber rejects it.
    /// </summary>
    internal static bool IsScenePageId(string pageId) =>
        pageId == "scene" || TryGetScenePageNumber(pageId, out _);

    private static bool TryGetScenePageNumber(string? pageId, out int number)
    {
        number = 0;
        // NumberStyles.None rejects signs and spaces, and the check rejects numbers below 1, so
        // "scene:+2" and "scene:0" are not numbered scene ids.
        return pageId is not null &&
            pageId.StartsWith("scene:", StringComparison.Ordinal) &&
            int.TryParse(
                pageId.AsSpan("scene".Length + 1),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out number) &&
            number >= 1;
    }

    private static StreamDeckPageProfile ResolveScenePage(
        StreamDeckPageProfile scene,
        int number,
        StudioControlSnapshot snapshot)
    {
        List<StreamDeckKeyBinding> sceneKeys =
            StreamDeckDynamicPageLayout.GetSceneContent(scene, snapshot);
        // The base scene shows content keys 0–8, and each further page holds 8, so pageCount =
        // ceil((count − 9) / 8). With 11 keys there is one page holding keys 9–10. With 18 there
        // are two pages: 9–16 and 17. At 10 or fewer keys the scene is returned unchanged.
        int pageCount = sceneKeys.Count <= 10
            ? 0
            : (sceneKeys.Count - 9 + 7) / 8;
        if (pageCount == 0)
        {
            return scene;
        }

        // An out-of-range number is clamped: "scene:5" with two pages shows page 2 and gets the id
        // "scene:2".
        number = Math.Min(number, pageCount);
        List<StreamDeckKeyBinding> keys = new(capacity: 15)
        {
            new()
            {
                ActionId = "callavia.page.open",
                Label = "PREV",
                TargetPageId = number == 1 ? "scene" : ScenePageId(number - 1)
            }
        };
        int sourceIndex = 9 + ((number - 1) * 8);
        for (int offset = 0; offset < 8; offset++)
        {
            keys.Add(sourceIndex + offset < sceneKeys.Count
                ? sceneKeys[sourceIndex + offset]
                : new StreamDeckKeyBinding());
        }

        keys.Add(number < pageCount
            ? new()
            {
                ActionId = "callavia.page.open",
                Label = "NEXT PAGE",
                TargetPageId = ScenePageId(number + 1)
            }
            : new StreamDeckKeyBinding());
        // Keys 10–14 of the scene profile stay fixed on every overflow page.
        keys.AddRange(scene.Keys.Skip(10).Take(5));
        return new StreamDeckPageProfile
        {
            Id = ScenePageId(number),
            Name = scene.Name,
            Keys = keys
        };
    }

    internal static bool IsPageId(string pageId) => TryGetPageNumber(pageId, out _);

    private static bool TryGetPageNumber(string? pageId, out int number)
    {
        number = 0;
        // A bare "devices" parses as page 0; numbered ids must be 1 or higher.
        return pageId == Id || (
            pageId is not null &&
            pageId.StartsWith(Id + ":", StringComparison.Ordinal) &&
            int.TryParse(
                pageId.AsSpan(Id.Length + 1),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out number) &&
            number >= 1);
    }

    /// <summary>
    /// Page 0 maps back to the bare id, so it round-trips with TryGetPageNumber.
    /// </summary>
    private static string PageId(int number) =>
        number == 0 ? Id : Id + ":" + number.ToString(CultureInfo.InvariantCulture);

    internal static StreamDeckPageProfile? Resolve(
        StreamDeckPageProfile scene,
        string? pageId,
        StudioControlSnapshot snapshot)
    {
        if (!snapshot.Devices.IsDefault && TryGetScenePageNumber(pageId, out int sceneNumber))
        {
            return ResolveScenePage(scene, sceneNumber, snapshot);
        }

        if (snapshot.Devices.IsDefault || !TryGetPageNumber(pageId, out int number))
        {
            return null;
        }

        // pageCount is the zero-based index of the last page. 7 devices give 0, 8 give 1 and 15
        // give 2. With no devices the result is 0, and page 0 then shows only blanks.
        int pageCount = Math.Max(0, (snapshot.Devices.Length - 1) / PageSize);
        if (number > pageCount)
        {
            number = pageCount;
        }

        List<StreamDeckKeyBinding> keys = new(capacity: 15)
        {
            number == 0
                ? new() { ActionId = "callavia.page.back", Label = "BACK" }
                : new()
                {
                    ActionId = "callavia.page.open",
                    Label = "PREV",
                    TargetPageId = PageId(number - 1)
                },
            new() { ActionId = "callavia.light.toggle", Label = "ALL DEVICES" }
        };
        int offset = number * PageSize;
        for (int index = 0; index < PageSize; index++)
        {
            int deviceIndex = offset + index;
            // Slots past the end get empty bindings. For example, page 1 of 10 devices shows
            // devices 7–9 followed by four blanks.
            keys.Add(deviceIndex < snapshot.Devices.Length
                ? new()
                {
                    ActionId = "callavia.light.toggle",
                    Argument = snapshot.Devices[deviceIndex].Argument,
                    Label = snapshot.Devices[deviceIndex].Name.ToUpperInvariant()
                }
                : new StreamDeckKeyBinding());
        }

        int nextOffset = offset + PageSize;
        // NEXT PAGE appears only while devices remain beyond this page.
        keys.Add(nextOffset < snapshot.Devices.Length
            ? new()
            {
                ActionId = "callavia.page.open",
                TargetPageId = PageId(number + 1),
                Label = "NEXT PAGE"
            }
            : new StreamDeckKeyBinding());
        keys.AddRange(scene.Keys.Skip(10).Take(5));
        return new StreamDeckPageProfile
        {
            Id = PageId(number),
            Name = "Devices",
            Keys = keys
        };
    }
}
