/*
 * Tests the mapping between key names and RemoteKeyCode values, and the parsing of key directions.
 * The cases include several spellings of one name, the wire names, and a null direction. Unknown
 * input has to fail: TryResolve returns false and the throwing forms raise ArgumentException.
 */
using BelreLio.Protocol;
using BelreLio.Protocol.Remote;

using Xunit;

namespace CallaVia.Studio.Tests.BelreLioProtocol;

public class KeyNameTests
{
    [Theory]
    [InlineData("KEYCODE_DPAD_CENTER")]
    [InlineData("dpad_center")]
    [InlineData("Keycode Dpad Center")]
    public void KeyNames_ResolveToKeyCodes(string name) =>
        Assert.Equal(RemoteKeyCode.KeycodeDpadCenter, KeyCodes.Resolve(name));

    [Fact]
    public void UnknownKey_IsRefused()
    {
        Assert.False(KeyCodes.TryResolve("warp drive", out var code));
        // On failure, the out value is set to KeycodeUnknown, not left as some other code.
        Assert.Equal(RemoteKeyCode.KeycodeUnknown, code);
        Assert.Throws<ArgumentException>(() => KeyCodes.Resolve("warp drive"));
    }

    [Fact]
    public void Names_AreTheWireNames()
    {
        Assert.Equal("KEYCODE_VOLUME_UP", KeyCodes.NameOf(RemoteKeyCode.KeycodeVolumeUp));
        Assert.Contains("KEYCODE_HOME", KeyCodes.Names);
    }

    [Theory]
    [InlineData(null, KeyDirection.Short)]
    [InlineData("start_long", KeyDirection.StartLong)]
    [InlineData("EndLong", KeyDirection.EndLong)]
    [InlineData("KEY_DIR_SHORT", KeyDirection.Short)]
    public void Directions_Parse(string? value, KeyDirection expected)
    {
        Assert.True(Directions.TryParse(value, out var direction));
        Assert.Equal(expected, direction);
    }

    [Fact]
    public void UnknownDirection_IsRefused() =>
        Assert.Throws<ArgumentException>(() => Directions.Parse("sideways"));
}
