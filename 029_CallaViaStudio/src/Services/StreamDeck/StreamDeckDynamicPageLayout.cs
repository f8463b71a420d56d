
/*
 * Decides which binding appears on each of the first ten keys of the "scene" page. Other pages,
 * and key indexes of 10 or more, return the stored binding unchanged. When the snapshot has a
 * device list, GetSceneContent builds a compacted list of controls followed by light devices, and
 * Resolve maps the key index into that list. Without a device list, Resolve skips keys whose
 * targets are unavailable and returns the index-th key that remains.
 */
namespace CallaVia.Studio.Services.StreamDeck;

internal static class StreamDeckDynamicPageLayout
{
    /// <summary>
    /// One shared blank instance is returned for every slot that has no content.
    /// </summary>
    private static readonly StreamDeckKeyBinding Empty = new();

    internal static StreamDeckKeyBinding Resolve(
        StreamDeckPageProfile page, int index, StudioControlSnapshot snapshot)
    {
        if (page.Id != "scene" || index >= 10) return page.Keys[index];
        if (!snapshot.Devices.IsDefault)
        {
            var content = GetSceneContent(page, snapshot);
            // Example: with 12 entries, the first nine fill keys 0–8 and key 9 becomes a NEXT PAGE
            // link, so entries 9–11 do not appear on this page.
            if (content.Count > 10 && index == 9) return new() { ActionId = "callavia.page.open", TargetPageId = StreamDeckDevicePages.ScenePageId(1), Label = "NEXT PAGE" };
            return index < content.Count ? content[index] : Empty;
        }
        var controlIndex = 0;
        for (var i = 0; i < 10 && i < page.Keys.Count; i++)
        {
            var key = page.Keys[i];
            if ((key.ActionId == "callavia.androidtv.power.on" || key.ActionId == "callavia.androidtv.power.off") && !snapshot.HasAndroidTvTargets)
                continue;
            if (key.ActionId == "callavia.wol.send" && !snapshot.HasWakeOnLanTargets) continue;
            if (key.ActionId == "callavia.light.toggle" && key.Argument switch
            {
                "Main" => !snapshot.IsMainLightAvailable,
                "Background" => !snapshot.IsBackgroundLightAvailable,
                "Rim" => !snapshot.IsRimLightAvailable,
                _ => !snapshot.IsLightAvailable && !snapshot.IsMainLightAvailable &&
                     !snapshot.IsBackgroundLightAvailable && !snapshot.IsRimLightAvailable
            }) continue;
            // controlIndex counts only the keys that were kept, so when page keys 0 and 1 are
            // skipped, index 0 resolves to page key 2.
            if (controlIndex++ == index) return key;
        }

        return Empty;
    }

    internal static List<StreamDeckKeyBinding> GetSceneContent(
        StreamDeckPageProfile page, StudioControlSnapshot snapshot)
    {
        var controls = new List<StreamDeckKeyBinding>();
        var devices = new List<StreamDeckKeyBinding>();
        for (var i = 0; i < 10 && i < page.Keys.Count; i++)
        {
            var key = page.Keys[i];
            if ((key.ActionId == "callavia.androidtv.power.on" || key.ActionId == "callavia.androidtv.power.off") && !snapshot.HasAndroidTvTargets)
                continue;
            if (key.ActionId == "callavia.wol.send" && !snapshot.HasWakeOnLanTargets) continue;

            // A light toggle with no argument expands into one toggle for each snapshot device,
            // labelled with the device name in upper case.
            if (key.ActionId == "callavia.light.toggle" && key.Argument == null)
            {
                foreach (var device in snapshot.Devices)
                    devices.Add(new() { ActionId = "callavia.light.toggle", Argument = device.Argument, Label = device.Name.ToUpperInvariant() });
                continue;
            }

            // "callavia.none" keys and the fixed Main/Background/Rim light toggles are dropped.
            // Any other light toggle joins the devices list, and everything else joins the
            // controls list.
            if (key.ActionId != "callavia.none" &&
                !(key.ActionId == "callavia.light.toggle" &&
                  key.Argument is "Main" or "Background" or "Rim"))
            {
                if (key.ActionId == "callavia.light.toggle") devices.Add(key);
                else controls.Add(key);
            }
        }

        if (snapshot.HasAndroidTvTargets)
        {
            // TV power on and off keys are added only when targets exist and the page does not
            // already bind that action.
            foreach (var (actionId, label) in new[] { ("callavia.androidtv.power.on", "ВКЛЮЧИТЬ"), ("callavia.androidtv.power.off", "ВЫКЛЮЧИТЬ") })
                if (!controls.Any(key => key.ActionId == actionId)) controls.Add(new() { ActionId = actionId, Label = label });
        }

        // Devices are appended after controls, so controls take the lowest key slots.
        controls.AddRange(devices);
        return controls;
    }
}
