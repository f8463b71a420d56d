/*
 * Tests for how a saved display path is matched against the monitors that are present, and for the
 * status given when no usable monitor results. Each case builds its monitor list with the Display
 * helper. Each test then reads the Status or Monitor of the resolution that Resolve or
 * ResolveCalibration returns.
 */
using System.Drawing;
using CallaVia.Studio.Services;
using Xunit;
using CameraMonitor = CallaVia.Studio.Camera.Monitor;

namespace CallaVia.Studio.Tests.App;

public class StudioDisplayResolverTests
{
    /// <summary>
    /// Name and Path are both set to the given path. Height is fixed at 1080, and only the width
    /// varies, so a width of 0 makes bounds that cannot be used.
    /// </summary>
    private static CameraMonitor Display(string path, bool primary = false, int width = 1920)
        => new() { Name = path, Path = path, Rect = new Rectangle(0, 0, width, 1080), Primary = primary };

    [Fact]
    public void SavedDisplayResolvesAmongThePresentOnes()
    {
        var studio = Display(@"\\?\DISPLAY#B");

        // The saved path is in lower case and the monitors' paths are in upper case, so this match
        // only succeeds if it ignores case.
        var resolution = StudioDisplayResolver.Resolve(@"\\?\display#b", [Display(@"\\?\DISPLAY#A", true), studio]);

        Assert.True(resolution.IsAvailable);
        // Assert.Same checks that the caller gets the very monitor object from the list, not a
        // copy that compares equal.
        Assert.Same(studio, resolution.Monitor);
    }

    [Fact]
    public void UnusableMatchesAreReportedWithTheirReason()
    {
        // The four cases are: no saved path, a path no monitor has, two monitors that share the
        // path, and a single match whose width is 0.
        Assert.Equal(StudioDisplayResolutionStatus.Unassigned, StudioDisplayResolver.Resolve(null, [Display("A")]).Status);
        Assert.Equal(StudioDisplayResolutionStatus.Missing, StudioDisplayResolver.Resolve("B", [Display("A")]).Status);
        Assert.Equal(StudioDisplayResolutionStatus.Ambiguous, StudioDisplayResolver.Resolve("A", [Display("A"), Display("A")]).Status);
        Assert.Equal(StudioDisplayResolutionStatus.InvalidBounds, StudioDisplayResolver.Resolve("A", [Display("A", width: 0)]).Status);
    }

    [Fact]
    public void CalibrationWithoutASavedDisplayTakesThePrimary()
    {
        var primary = Display("P", primary: true);

        // With no saved path, calibration falls back to whichever monitor is marked primary,
        // wherever it sits in the list.
        Assert.Same(primary, StudioDisplayResolver.ResolveCalibration(null, [Display("S"), primary]).Monitor);
        // When no monitor is primary, there is nothing to fall back to, and the status stays
        // Unassigned.
        Assert.Equal(StudioDisplayResolutionStatus.Unassigned,
            StudioDisplayResolver.ResolveCalibration(null, [Display("S"), Display("T")]).Status);
    }
}
