/*
 * Checks Wake-on-LAN from end to end. It opens the settings window on the smart-devices page,
 * selects the Wake-on-LAN tab, adds a target, fills in its address and MAC, and sends. A UDP
 * listener on loopback catches the result. Each step waits with PumpUntil for the controls the
 * step before it creates, because the settings window, the tab content and the new target's text
 * boxes all appear only after the UI has been pumped.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using CallaVia.Studio.Controls.Properties;
using Xunit;

namespace CallaVia.Studio.Tests.App;

[Collection(AppProfileCollection.Name)]
public class WakeOnLanSettingsTests
{
    [AvaloniaFact]
    public Task TargetAddedOnTheSmartDevicesPageIsWoken() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        // The program sends to the WoL port, 9, at the target's address.
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9));
        // The receive is started before anything is sent, so the packet cannot arrive while no one
        // is listening.
        var received = listener.ReceiveAsync(TestContext.Current.CancellationToken).AsTask();
        window.OpenSettingsWindow(viewModel.Settings.SmartDevicesPage);
        await ProgramWindow.PumpUntil(() => window.OwnedWindows.Count == 1
            && window.OwnedWindows[0].GetVisualDescendants().OfType<TabItem>().Any(tab => tab.Header as string == "Wake-on-LAN"));
        // Selecting the tab makes its content, the WakeOnLanSettingsPanel, exist in the visual
        // tree.
        window.OwnedWindows[0].GetVisualDescendants().OfType<TabItem>().Single(tab => tab.Header as string == "Wake-on-LAN").IsSelected = true;
        await ProgramWindow.PumpUntil(() => window.OwnedWindows[0].GetVisualDescendants().OfType<WakeOnLanSettingsPanel>().Any());
        var panel = window.OwnedWindows[0].GetVisualDescendants().OfType<WakeOnLanSettingsPanel>().Single();
        var wol = viewModel.Settings.SmartDevicesPage.Wol!;
        await ProgramWindow.PumpUntil(() => panel.GetVisualDescendants().OfType<Button>().Any(button => button.Command == wol.AddCommand));
        panel.GetVisualDescendants().OfType<Button>().Single(button => button.Command == wol.AddCommand).Command!.Execute(null);
        // Two text boxes mean the new target row exists: the first is the address and the second
        // is the MAC.
        await ProgramWindow.PumpUntil(() => panel.GetVisualDescendants().OfType<TextBox>().Count() == 2);
        var boxes = panel.GetVisualDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = "127.0.0.1";
        boxes[1].Text = "01:23:45:67:89:ab";
        panel.GetVisualDescendants().OfType<Button>().Single(button => button.Command == wol.SendCommand).Command!.Execute(null);
        await ProgramWindow.PumpUntil(() => received.IsCompleted, TimeSpan.FromSeconds(10));

        // A standard magic packet is 6 bytes of 0xFF followed by the MAC repeated 16 times: 6 + 16
        // × 6 = 102 bytes.
        Assert.Equal(102, (await received).Buffer.Length);
    });
}
